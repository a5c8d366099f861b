/*
 * Supplies basic operations: power-up with the settings' IO voltage and clock, power-off, and an
 * ID check comparing three bytes read for opcode 0x9F with Settings.ChipId.
 */
using System.Linq;
using AlgoApi;

namespace AlgoDioBase.StdOperations
{
    public class PowerUpOperation(AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings) : AlgoOperationBase(fpgaApi, settings)
    {
        public override bool Run() => !FpgaApi.PowerUp(Settings.IoVoltage, Settings.ClockSpeed).Fail;
    }

    public class PowerDownOperation(AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings) : AlgoOperationBase(fpgaApi, settings)
    {
        public override bool Run() => !FpgaApi.PowerOff().Fail;
    }

    public class IdCheckOperation(AlgoFpgaApiv04 fpgaApi, AlgoSettingsBase settings) : AlgoOperationBase(fpgaApi, settings)
    {
        public override bool Run() => Receive(0x9F, 3).SequenceEqual(Settings.ChipId);
    }
}
