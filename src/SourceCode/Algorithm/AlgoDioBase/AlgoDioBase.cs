/*
 * Provides the shared layer of the algorithm drivers. AlgoFpgaClient turns opcodes into FIFO
 * writes and reads on an AlgoFpgaApiv04, and operations and memory regions build on it: operations
 * through a Run that reports success, regions through a page-wise Program that verifies by reading
 * back. AlgoDriverBase holds a device's description, the data to program keyed by region index,
 * the regions and the operation lists a driver arranges into a queue. Its static helpers derive
 * the driver ID and parse comma-separated lists.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoDioBase
{
    public enum JobOperation { START, SETUP, FINISH }

    public class AlgoSettingsBase
    {
        public int DutId, DataWidth, DataMode;
        public long PageSize, NumUserPages;
        public ClockFrequency ClockSpeed;
        public VoltageLevel IoVoltage;
        public uint InitTimeoutMs, BusyTimeoutMs, EraseTimeoutMs;
        public byte[] ChipId;
        public byte BlankState;
        public JobOperation JobOperation;
    }

    public record DeviceInfoClass<T1, T2, T3>(T1 Value1, T2 Value2, T3 Value3);

    public abstract class AlgoFpgaClient(AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings)
    {
        public AlgoFpgaApiv04 FpgaApi = fpgaApi;
        public AlgoSettingsBase Settings = settings;

        /// <summary>
        /// Wraps a bare opcode as a command named by its two hex digits, so 0x9F becomes "9Fh",
        /// sent at address 0. Success means the FIFO write did not report Fail.
        /// </summary>
        protected bool Send(byte opcode, params byte[] data) => Send(new SQspiCommandParameters($"{opcode:X2}h", opcode), 0, data);

        protected bool Send(SQspiCommandParameters command, int addr, byte[] data) => !FpgaApi.WriteDataFifo(command, addr, data).Fail;

        protected byte[] Receive(byte opcode, int numBytes = 1) => Receive(new SQspiCommandParameters($"{opcode:X2}h", opcode), 0, numBytes);

        protected byte[] Receive(SQspiCommandParameters command, int addr, int numBytes)
        {
            FpgaApi.ReadDataFifo(command, addr, 1, numBytes, out var data);
            return data;
        }
    }

    public abstract class AlgoOperationBase(AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings) : AlgoFpgaClient(fpgaApi, settings)
    {
        public bool Enabled = true;

        public abstract bool Run();

        public virtual void Validate(Collection<DriverValidationError> errors)
        {
        }
    }

    public class AlgoRegionBase(string name, long numPages, IDictionary<string, string> metaData, AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings,
        SQspiCommandParameters readCommand, SQspiCommandParameters programCommand) : AlgoFpgaClient(fpgaApi, settings)
    {
        public string Name = name;
        public long NumPages = numPages;
        public IDictionary<string, string> MetaData = metaData;
        public SQspiCommandParameters ReadCommand = readCommand, ProgramCommand = programCommand;

        /// <summary>
        /// Writes from address 0 one page at a time, then reads back data.Length bytes and compares
        /// them with the data. With PageSize 256, 600 bytes go to addresses 0, 256 and 512 as 256,
        /// 256 and 88 bytes. Read is virtual, so a subclass's Read also serves the verify.
        /// </summary>
        public virtual bool Program(byte[] data)
        {
            var pageSize = (int)Settings.PageSize;
            for (var addr = 0; addr < data.Length; addr += pageSize)
            {
                // Opcode 0x06 precedes every page write. The first failed send returns false at
                // once and leaves later pages unwritten.
                if (!Send(0x06) || !Send(ProgramCommand, addr, data.Skip(addr).Take(pageSize).ToArray()))
                    return false;
            }
            return Read(data.Length).SequenceEqual(data);
        }

        public virtual byte[] Read(int length) => Receive(ReadCommand, 0, length);
    }

    public class FlashOperationCrc32(string name, long numPages, IDictionary<string, string> metaData, AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings,
        SQspiCommandParameters readCommand, SQspiCommandParameters programCommand, SQspiCommandParameters dualReadCommand)
        : AlgoRegionBase(name, numPages, metaData, fpgaApi, settings, readCommand, programCommand)
    {
        public SQspiCommandParameters DualReadCommand = dualReadCommand;

        /// <summary>
        /// Reads the whole region from address 0 with DualReadCommand and takes its CRC-32. The
        /// length is NumPages times PageSize, so 256 pages of 256 bytes give 65536 bytes.
        /// </summary>
        public uint Crc32() => System.IO.Hashing.Crc32.HashToUInt32(Receive(DualReadCommand, 0, (int)(NumPages * Settings.PageSize)));
    }

    public abstract class AlgoDriverBase
    {
        public string Name, DriverFeature, Keywords, MemorySize, DeviceMenuName, PartNamesString, DevicePackage, AdapterListString, FootNotes;
        public string[] PinResourceFilter;
        public DriverReleaseStatus ReleaseStatus;
        public ManufacturerList Manufacturer;
        public AlgoFoundation.AlgoVersioning AlgoVersioning;
        public int AlgoTypeVersion, Version, AlgoFlavor, DeviceId, DriverId, DutId, DataWidth, DataMode, JobProcessEnum;
        public long PageSize, NumUserPages;
        public List<int> AdapterIds;
        public List<string> PartNames;
        public object FpgaApi;
        public ClockFrequency ClockSpeed;
        public VoltageLevel IoVoltage;
        public uint InitTimeoutMs, BusyTimeoutMs, EraseTimeoutMs;
        public byte[] ChipId;
        public byte BlankState;
        /// <summary>
        /// Callers use the same key to index MemoryRegions, so key 0 is programmed into the first
        /// region.
        /// </summary>
        public Dictionary<int, byte[]> MemoryRanges = new();
        public List<AlgoRegionBase> MemoryRegions = new();
        public AlgoOperationBase PowerUp, PowerDown, EraseOperation;
        public List<AlgoOperationBase> PreRegionOperations = new(), PreRegionOperationsSet2 = new(), PostRegionOperations = new(), PostRegionOperationsSet2 = new();

        public abstract void Init();

        public abstract bool DoContinuityTest();

        public abstract bool DoEmptySocketTest();

        public abstract string CollectDeviceInfo();

        public abstract Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);

        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        /// <summary>
        /// Packs the parts into one int: (28005, 2, 1, 0) gives 28005 &lt;&lt; 16 | 0x210. Nothing
        /// is masked, so a flavor or algoTypeVersion above 15, or a version above 255, spills into
        /// the neighbouring field.
        /// </summary>
        public static int CalculateDriverId(int deviceId, int version, int algoTypeVersion, int flavor) => deviceId << 16 | version << 8 | algoTypeVersion << 4 | flavor;

        /// <summary>
        /// int.Parse accepts spaces around each number but throws on a non-numeric or empty entry,
        /// including the single empty entry an empty string yields.
        /// </summary>
        public static List<int> CreateAdapterListFromAdapterString(string adapters) => adapters.Split(',').Select(int.Parse).ToList();

        public static List<string> CreatePartNamesListFromPartNamesString(string partNames) => partNames.Split(',').Select(name => name.Trim()).ToList();

        /// <summary>
        /// Enabled operations append their findings to the shared collection. The result is true
        /// only if the collection is empty afterwards, so errors left from an earlier call also
        /// make it false.
        /// </summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<AlgoOperationBase>[] operationLists)
        {
            foreach (var operation in operationLists.SelectMany(list => list).Where(operation => operation.Enabled))
                operation.Validate(errors);
            return errors.Count == 0;
        }
    }
}
