// Stand-in for the programmer's FPGA SPI engine (AlgoApi) with one MX25V512F in its socket: no hardware here.
using System;
using System.Linq;

namespace AlgoApi
{
    public enum VoltageLevel { Volt33 }
    public enum ClockFrequency { Clock9 }
    public enum Cqspi_Addr_Size { ZERO, THREE }
    public enum Mod_Clks { NONE }

    public class SQspiCommandParameters
    {
        public string Name;
        public byte Opcode;

        public SQspiCommandParameters(string name, byte opcode, int addr = 0, Cqspi_Addr_Size addrsize = Cqspi_Addr_Size.ZERO, int dumyclks = 0, int adv_mode = 0,
            Mod_Clks modbits = Mod_Clks.NONE, int dll_mode = 0, int polling_quad_dummy = 0, int polling_quad_read = 0, int polling_quad_feature = 0)
        {
            Name = name;
            Opcode = opcode;
        }
    }

    public record FpgaResult(bool Fail);

    public class AlgoFpgaApiv04
    {
        public byte[] ChipId = { 0xC2, 0x23, 0x10 };
        public byte[] Flash = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray(), Otp = Enumerable.Repeat((byte)0xFF, 0x200).ToArray();
        public byte Status, Configuration, Security;
        public bool Powered, OtpMode;

        public FpgaResult PowerUp(VoltageLevel voltage, ClockFrequency clock) => new(!(Powered = true));

        public FpgaResult PowerOff() => new(Powered = false);

        public FpgaResult ReadDataFifo(SQspiCommandParameters cmd, int addr, int clocks, int numBytes, out byte[] data)
        {
            var source = cmd.Opcode switch
            {
                0x9F => ChipId ?? new byte[] { 0xFF, 0xFF, 0xFF },
                0x05 => new[] { Status },
                0x15 => new[] { Configuration },
                0x2B => new[] { Security },
                _ => OtpMode ? Otp : Flash,
            };
            data = Powered ? source.Skip(addr).Take(numBytes).ToArray() : Array.Empty<byte>();
            return new FpgaResult(!Powered);
        }

        public FpgaResult WriteDataFifo(SQspiCommandParameters cmd, int addr, byte[] data)
        {
            if (!Powered || OtpMode && (Security & 0x02) != 0 && cmd.Opcode is 0x02 or 0x38)
                return new FpgaResult(true);
            switch (cmd.Opcode)
            {
                case 0x01: (Status, Configuration) = (data[0], data[1]); break;
                case 0x2F: Security |= 0x02; break;
                case 0xB1: OtpMode = true; break;
                case 0xC1: OtpMode = false; break;
                case 0x60: Array.Fill(Flash, (byte)0xFF); break;
                case 0x02 or 0x38:
                    var memory = OtpMode ? Otp : Flash;
                    for (var i = 0; i < data.Length; i++)
                        memory[addr + i] &= data[i];
                    break;
            }
            return new FpgaResult(false);
        }
    }
}
