/*
 * Builds the MX25 layer on the shared driver base. AlgoMx25 fixes 256-byte pages and a 0xFF blank
 * state, and offers static checks on the OTP data size and on register values against masks.
 * AlgoMx25AlgorithmSettings carries those masks and a link back to the driver. The operations
 * check OTP protection, write and read back status and configuration, set security bits and erase,
 * while AlgoMx25Otp brackets each OTP access with enter and exit commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoMcxMx25
{
    /// <summary>
    /// Flash is 0 and Ota is 1, the same integers used as MemoryRanges keys.
    /// </summary>
    public enum Regions { Flash, Ota }

    public abstract class AlgoMx25 : AlgoDriverBase
    {
        public AlgoFpgaApiv04 FpgaApiV04;
        public AlgoMx25AlgorithmSettings Parameters;
        public FlashOperationCrc32 FlashCrc32;
        public int JobBceProcessEnum;

        protected AlgoMx25()
        {
            PageSize = 0x100;
            BlankState = 0xFF;
        }

        public static void CheckForOtpData(Dictionary<int, byte[]> ranges, long otpSize)
        {
            // With no OTP range the check passes, and exactly otpSize bytes also pass. 513 bytes
            // against 512 throw rather than adding a validation error.
            if (ranges.TryGetValue((int)Regions.Ota, out var otp) && otp.Length > otpSize)
                throw new ViperException(ErrorCodes.RuntimeConfigurationError, $"The OTP data is longer than {otpSize} bytes.");
        }

        public static void CheckForOtpData4K(Dictionary<int, byte[]> ranges) => CheckForOtpData(ranges, 512);

        public static void CheckRegister(Collection<DriverValidationError> errors, string register, byte value, byte mask)
        {
            // Flags any bit outside the mask: value 0x01 with mask 0xFC leaves 0x01 & 0x03 = 0x01,
            // so an error is added.
            if ((value & ~mask) != 0)
                errors.Add(new DriverValidationError($"The {register} register value 0x{value:X2} sets a bit outside 0x{mask:X2}."));
        }
    }

    public class AlgoMx25AlgorithmSettings(AlgoMx25 algo) : AlgoSettingsBase
    {
        public AlgoMx25 Algo = algo;
        public int OtpPageSize;
        public byte StatusRegisterMask, ConfigurationRegisterMask, SecurityRegisterMask;
    }

    public class AlgoMcxMx25FlashInfo
    {
    }

    public class AlgoMx25CheckOtpProtection(AlgoFpgaApiv04 fpgaApi, AlgoMx25AlgorithmSettings settings) : AlgoOperationBase(fpgaApi, settings)
    {
        public AlgoMx25AlgorithmSettings Parameters = settings;

        /// <summary>
        /// The list pattern needs exactly one byte back. The check passes when no masked security
        /// bit is set, or when one is set but no OTP data is queued.
        /// </summary>
        public override bool Run() => Receive(0x2B) is [var security]
            && ((security & Parameters.SecurityRegisterMask) == 0 || !Parameters.Algo.MemoryRanges.ContainsKey((int)Regions.Ota));
    }

    public class AlgoMx25ClearStatusAndConfig(AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings, byte status, byte configuration) : AlgoOperationBase(fpgaApi, settings)
    {
        public virtual byte Status { get; set; } = status;
        public virtual byte Configuration { get; set; } = configuration;

        /// <summary>
        /// Sends 0x06, then 0x01 with both bytes, then reads 0x05 and 0x15 one byte each. The two
        /// bytes read must equal [Status, Configuration], and &amp;&amp; stops at the first
        /// failure.
        /// </summary>
        public override bool Run() => Send(0x06) && Send(0x01, Status, Configuration)
            && Receive(0x05).Concat(Receive(0x15)).SequenceEqual(new[] { Status, Configuration });
    }

    public class AlgoMx25StatusAndConfig(AlgoFpgaApiv04 fpgaApi, AlgoMx25AlgorithmSettings settings, byte status, byte configuration)
        : AlgoMx25ClearStatusAndConfig(fpgaApi, settings, status, configuration)
    {
        public AlgoMx25AlgorithmSettings Parameters = settings;

        /// <summary>
        /// These overrides add the Configurable attribute; the inherited Run reads them through the
        /// virtual properties.
        /// </summary>
        [Configurable(ConfigurationAccess.ReadWrite)]
        public override byte Status { get; set; } = status;

        [Configurable(ConfigurationAccess.ReadWrite)]
        public override byte Configuration { get; set; } = configuration;

        public override void Validate(Collection<DriverValidationError> errors)
        {
            AlgoMx25.CheckRegister(errors, "status", Status, Parameters.StatusRegisterMask);
            AlgoMx25.CheckRegister(errors, "configuration", Configuration, Parameters.ConfigurationRegisterMask);
        }
    }

    public class AlgoMx25SecurityRegister(AlgoFpgaApiv04 fpgaApi, AlgoMx25AlgorithmSettings settings) : AlgoOperationBase(fpgaApi, settings)
    {
        public AlgoMx25AlgorithmSettings Parameters = settings;

        [Configurable(ConfigurationAccess.ReadWrite)]
        public byte Security { get; set; }

        /// <summary>
        /// If Security has no masked bit, nothing is sent and the step succeeds. Otherwise 0x06 and
        /// 0x2F are sent, and the byte read back must have a masked bit set. With mask 0x02,
        /// Security 0x02 sends, while 0x01 does not.
        /// </summary>
        public override bool Run() => (Security & Parameters.SecurityRegisterMask) == 0
            || Send(0x06) && Send(0x2F) && Receive(0x2B) is [var security] && (security & Parameters.SecurityRegisterMask) != 0;

        public override void Validate(Collection<DriverValidationError> errors) => AlgoMx25.CheckRegister(errors, "security", Security, Parameters.SecurityRegisterMask);
    }

    public class AlgoMx25Erase(AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings) : AlgoOperationBase(fpgaApi, settings)
    {
        /// <summary>
        /// Success means only that both sends were accepted; nothing is read back.
        /// </summary>
        public override bool Run() => Send(0x06) && Send(0x60);
    }

    public class AlgoMx25Otp(string name, long numPages, IDictionary<string, string> metaData, AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings,
        SQspiCommandParameters readCommand, SQspiCommandParameters programCommand)
        : AlgoRegionBase(name, numPages, metaData, fpgaApi, settings, readCommand, programCommand)
    {
        public override bool Program(byte[] data) => InSecuredOtp(() => base.Program(data), false);

        public override byte[] Read(int length) => InSecuredOtp(() => base.Read(length), Array.Empty<byte>());

        /// <summary>
        /// Sends 0xB1, runs access, then sends 0xC1 whatever access returned, ignoring the result
        /// of 0xC1. If 0xB1 fails, access is skipped and failed is returned. Because base.Program
        /// verifies through the virtual Read, its verify read adds a nested 0xB1/0xC1 pair inside
        /// the outer one.
        /// </summary>
        private T InSecuredOtp<T>(Func<T> access, T failed)
        {
            if (!Send(0xB1))
                return failed;
            var result = access();
            Send(0xC1);
            return result;
        }
    }
}
