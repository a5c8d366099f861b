/*
 * Describes one Macronix MX25 serial NOR part to the shared MX25 driver base and builds the
 * operations that run on it. The constructor sets the device identity, size, timing and a register
 * footnote text. Init turns these values into one shared settings object that every memory region
 * and context operation receives, so Init must run before a queue is built or validated.
 * ConstructOperationQueue reads the job and BCE selections and orders these steps into a queue: ID
 * check, OTP protection check, register clearing, erase, mode entries, region work and register
 * write-back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlgoMcxMx25;
using ViperExceptions;


namespace AlgoMcxMx25x33F
{

    /// <summary>
    /// Holds the values specific to this part; the flash and register transfers are done by the
    /// operation objects built in Init.
    /// </summary>
    public class AlgoMx25X33F : AlgoMx25
    {
        /// <summary>
        /// Assigns plain data only; nothing touches hardware until Init and the queued operations
        /// run.
        /// </summary>
        public AlgoMx25X33F()
        {
            Name = "Macronix MX25 support";
            DriverFeature = "Main and OTP Memory, Register Support: Status, Configuration, and Security";
            Keywords = "Serial NOR Flash";
            ReleaseStatus = DriverReleaseStatus.New;
            AlgoTypeVersion = 1;
            Version = 2;
            AlgoFlavor = 0x0;
            Manufacturer = ManufacturerList.Macronix;
            DeviceId = 28005;
            MemorySize = "512kBit";
            DeviceMenuName = "MX25V512FZUI";
            PartNamesString = "MX25V512FZUI";
            DevicePackage = "USON8";
            AdapterListString = "120122";

            NumUserPages = 0x100;
            NumOtpPages = 4;
            // The two flags are set here, before the footnote text below reads them, so moving
            // them after that text would print the wrong register rows; Init also reads them for
            // the status mask and the write-back value.
            SrwpBitEnabled = true;
            FactoryEnabledQeBit = false;

            IoVoltage = VoltageLevel.Volt33;

            ChipId = new byte[] { 0xC2, 0x23, 0x10 };
            // Computed from the four values set above, so any change to DeviceId, Version,
            // AlgoTypeVersion or AlgoFlavor must stay before this call.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            InitTimeoutMs = 3000;

            ClockSpeed = ClockFrequency.Clock9;
            BusyTimeoutMs = 500;

            FootNotes = "Device Register Information:";
            FootNotes += "\r\nStatus Register:\r\n  Bit        Name                            Settings";
            // The bit 7 row is added only when SrwpBitEnabled is true, and the wording of the bit
            // 6 row follows FactoryEnabledQeBit.
            if (SrwpBitEnabled)
                FootNotes += "\r\n   7         Status Register Write Protect   0: Protection Disabled(Default), 1: Protection Enabled";
            if (FactoryEnabledQeBit)
                FootNotes += "\r\n   6         Quad Enable                     1: Enabled (default) (cannot be changed)";
            else
                FootNotes += "\r\n   6         Quad Enable                     0: Disabled, 1: Enabled";
            FootNotes += "\r\n  5-2        BP[3:0]                         See Protected Area table";

            FootNotes += "\r\n\r\nConfiguration Register:\r\n  Bit        Name                            Settings:    \r\n   3         TB (top/bottom select)          0: Top area protected(default), 1: Bottom area protected";
            FootNotes += "\r\n\r\nSecurity Register:\r\n  Bit        Name                            Settings:    \r\n   1         LDSO (lock down security OTP)   0: not lock down(default), 1: lock down";

            PinResourceFilter = new[] { "EX1", "EX9", "EX10", "EX11", "EX12", "EX18" };
            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Created in Init, so it is null until Init has run.
        /// </summary>
        [MemoryRegion("OTP")]
        public AlgoMx25Otp Otp { get; set; }

        /// <summary>
        /// Set to 4 in the constructor; it sizes the OTP region in Init and chooses the OTP data
        /// check in Validate.
        /// </summary>
        [Configurable(ConfigurationAccess.ReadOnly)]
        public long NumOtpPages { get; set; }

        /// <summary>
        /// Read by the constructor and by Init; changing them after Init leaves the masks and
        /// write-back byte already built unchanged.
        /// </summary>
        public bool SrwpBitEnabled;
        public bool FactoryEnabledQeBit;

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast gives null when FpgaApi is not an AlgoFpgaApiv04; every operation below
            // receives this same reference.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            //********************* QSPI commands ********************/
            var readDataFifoDualCommand = new SQspiCommandParameters(
                "Fast Read Dual",
                0x3B,
                dumyclks: 8,
                addrsize: Cqspi_Addr_Size.THREE,
                modbits: Mod_Clks.NONE);

            // The two quad commands are shared by the flash and OTP regions, while the dual read
            // command goes only to the flash region.
            var fastReadQuadCommand = new SQspiCommandParameters(
                "Fast ProgVerify Quad",
                0x6B,
                dumyclks: 8,
                addrsize: Cqspi_Addr_Size.THREE,
                modbits: Mod_Clks.NONE);

            var pageProgramQuadCommand = new SQspiCommandParameters(
                "Page Programming Quad",
                0x38,
                modbits: Mod_Clks.NONE,
                polling_quad_dummy: 5,
                polling_quad_read: 6,
                polling_quad_feature: 0xFC);

            // One settings object is passed to every region and operation below, so all of them
            // see the same masks and timings and the JobOperation that ConstructOperationQueue
            // sets later. The two StatusRegisterMask choices differ only by 0x80, bit 7, which the
            // footnote names Status Register Write Protect.
            Parameters = new AlgoMx25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                OtpPageSize = 0x100,
                StatusRegisterMask = (byte)(SrwpBitEnabled ? 0xFC : 0x7C),
                ConfigurationRegisterMask = 0x08,
                SecurityRegisterMask = 0x02,

            };

            //********************* FlashCrc32 ********************/
            IDictionary<string, string> flashMetaData = new Dictionary<string, string>();
            // 4194304 is 4 × 1024 × 1024, passed to the CRC region as string metadata.
            flashMetaData.Add("MaxSubRangeSize", "4194304");
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashMetaData, FpgaApiV04, Parameters,
                fastReadQuadCommand, pageProgramQuadCommand, readDataFifoDualCommand);
            // Flash is added to MemoryRegions before OTP, so flash comes first in the region
            // order.
            MemoryRegions.Add(FlashCrc32);

            //********************* Otp ********************/
            IDictionary<string, string> otpMetaData = new Dictionary<string, string>();
            Otp = new AlgoMx25Otp("OTP", NumOtpPages, otpMetaData, FpgaApiV04, Parameters, fastReadQuadCommand, pageProgramQuadCommand);
            MemoryRegions.Add(Otp);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // ConstructOperationQueue picks these by index: 0 is the ID check, 1 the OTP
            // protection check, 2 the status and configuration clear. Inserting or reordering
            // entries here changes what the queue runs.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25CheckOtpProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoMx25ClearStatusAndConfig(FpgaApiV04, Parameters, 0x40, 0x00));

            // The first byte is 0x40 only when FactoryEnabledQeBit is true and 0x00 otherwise;
            // 0x40 is bit 6, the bit the footnote lists as Quad Enable.
            PostRegionOperations.Add(new AlgoMx25StatusAndConfig(FpgaApiV04, Parameters, FactoryEnabledQeBit ? (byte)0x40 : (byte)0x00, 0x00));
            PostRegionOperations.Add(new AlgoMx25SecurityRegister(FpgaApiV04, Parameters));

            EraseOperation = new AlgoMx25Erase(FpgaApiV04, Parameters);
        }

        public override bool DoContinuityTest()
        {
            return false; // Continuity test not supported for Mx25 quad
        }

        /// <summary>
        /// Returns true when the socket looks empty, meaning the ID read fails, returns other than
        /// three bytes, or returns three 0xFF bytes. Power is applied before the read and removed
        /// after it.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            var result = false;

            PowerUp.Run();

            // With the SPI interface, the device will respond with 0xFF, 0xFF, 0xFF when an
            // empty socket is detected.
            var chipIdOfEmptySocket = new byte[] { 0xFF, 0xFF, 0xFF };

            // Zero address size and no dummy clocks, with three ID bytes read back after the
            // opcode.
            var cmd = new SQspiCommandParameters("Read Device ID", 0x9F, addr: 1, addrsize: Cqspi_Addr_Size.ZERO, dumyclks: 0, adv_mode: 0, modbits: 0, dll_mode: 0);

            if (FpgaApiV04.ReadDataFifo(cmd, addr: 0, clocks: 1, numBytes: 3, out var chipId).Fail)
            {
                result = true;
            }

            if (chipId.Length != 3)
            {
                result = true;
            }

            // Any three-byte answer that is not all 0xFF counts as an occupied socket, even when
            // it differs from ChipId.
            if (chipId.SequenceEqual(chipIdOfEmptySocket))
            {
                result = true;
            }

            PowerDown.Run();
            return result;
        }

        public override string CollectDeviceInfo()
        {
            // Both info objects are newly constructed and not filled in, so the JSON holds their
            // default contents together with the value 1.
            AlgoMcxMx25FlashInfo FlashInfo = new AlgoMcxMx25FlashInfo();
            AlgoMcxMx25FlashInfo OtpInfo = new AlgoMcxMx25FlashInfo();

            var inspectionsParameters = new DeviceInfoClass<int, AlgoMcxMx25FlashInfo, AlgoMcxMx25FlashInfo>(1, FlashInfo, OtpInfo);

            return JsonConvert.SerializeObject(inspectionsParameters);
        }

        /// <summary>
        /// Example: FullFlow, job 0, BCE 3 with flash enabled queues the ID check (if enabled),
        /// then the OTP protection check and register clear. Erase, flash OTP mode entry, region
        /// work and interrogation follow, then the enabled post-region operations.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();
            // Job 0 maps to SETUP below and any other value to FINISH.
            var job = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.FullFlow)
            {
                Parameters.JobOperation = job == 0 ? JobOperation.SETUP : JobOperation.FINISH;
                var bce = Convert.ToInt32(JobBceProcessEnum);

                if (PreRegionOperations[0].Enabled)
                    queue.Enqueue(new DriverOperation(DriverOperationType.ContextOperation, PreRegionOperations[0]));
                // In SETUP the OTP protection check and register clear are queued even when their
                // Enabled flag is false; only the ID check follows Enabled.
                if (Parameters.JobOperation == JobOperation.SETUP)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.ContextOperation, PreRegionOperations[1]));
                    queue.Enqueue(new DriverOperation(DriverOperationType.ContextOperation, PreRegionOperations[2]));
                }

                // The Ota entry is queued only when job is 0.
                if (enabledRegions != null && enabledRegions.Contains((int)Regions.Ota) && job == 0)
                    queue.Enqueue(new DriverOperation(DriverOperationType.EnterOtpMode, null, new[] { (int)Regions.Ota }));
                if (enabledRegions != null && enabledRegions.Contains((int)Regions.Flash))
                {
                    // BCE 4 queues relock mode, erase and flash OTP mode; 3 queues erase and OTP
                    // mode; 2 only OTP mode; 1 only erase; any other value adds nothing here.
                    if (bce == 4)
                        queue.Enqueue(new DriverOperation(DriverOperationType.EnterRelockMode, null, new[] { (int)Regions.Flash }));
                    if (bce == 4 || bce == 3 || bce == 1)
                        queue.Enqueue(new DriverOperation(DriverOperationType.MethodOperation, EraseOperation));
                    if (bce == 4 || bce == 3 || bce == 2)
                        queue.Enqueue(new DriverOperation(DriverOperationType.EnterOtpMode, null, new[] { (int)Regions.Flash }));
                }
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Job 0 queues region work and then interrogation; job 1 queues only
                    // interrogation; any other job value adds no region step.
                    switch (job)
                    {
                        case 0:
                            queue.Enqueue(new DriverOperation(DriverOperationType.DoRegionOperation, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.DeviceInterrogation, null, enabledRegions));
                            break;
                        case 1:
                            queue.Enqueue(new DriverOperation(DriverOperationType.DeviceInterrogation, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.DataOperationsOnly)
            {
                // A data-only run always starts with the ID check whatever its Enabled flag. It
                // needs at least one region, otherwise a ViperException is thrown.
                Parameters.JobOperation = JobOperation.START;
                queue.Enqueue(new DriverOperation(DriverOperationType.ContextOperation, PreRegionOperations[0]));

                if (enabledRegions != null && enabledRegions.Length > 0)
                    queue.Enqueue(new DriverOperation(DriverOperationType.DataOperationsOnly, null, enabledRegions));
                else
                    throw new ViperException(ErrorCodes.RuntimeConfigurationError, "ConstructOperationQueue has been called without a region enabled.");
            }

            // In a data-only run every post-region operation is queued; otherwise only enabled
            // ones are. For a flow type matching neither branch above, this loop supplies the only
            // entries.
            foreach (var operation in PostRegionOperations)
            {
                if (operation.Enabled || type == ExecutionFlowType.DataOperationsOnly)
                    queue.Enqueue(new DriverOperation(DriverOperationType.ContextOperation, operation));
            }

            return queue;
        }



        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // With NumOtpPages 4 and OtpPageSize 0x100, the first branch runs with 4 × 256 / 2 =
            // 512; the 4K check is used only for two pages or fewer.
            if (NumOtpPages > 2)
                CheckForOtpData(MemoryRanges, NumOtpPages * Parameters.OtpPageSize / 2);
            else
                CheckForOtpData4K(MemoryRanges);

            // Both the returned value and the entries added to errors come from ValidateOperations
            // over both sets of pre- and post-region operations.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2);
        }
    }
}
