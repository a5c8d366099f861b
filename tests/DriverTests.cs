/*
 * Checks AlgoMx25X33F with xUnit against the AlgoFpgaApiv04 in chip, whose Flash, Otp, register
 * and power fields the asserts inspect. Driver fills MemoryRanges by argument position and calls
 * Init. RunJob repeats the example's loop without output and stops at the first failed step. Steps
 * names the queued steps so a whole flow compares as one string.
 */
using System.Collections.ObjectModel;
using System.IO.Hashing;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoMcxMx25;
using AlgoMcxMx25x33F;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

public class DriverTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test starts with a fresh chip. Drivers built
    /// within one test share it, which lets a locked OTP carry over to a second driver.
    /// </summary>
    readonly AlgoFpgaApiv04 chip = new();

    AlgoMx25X33F Driver(params byte[][] ranges)
    {
        var driver = new AlgoMx25X33F { FpgaApi = chip };
        for (var region = 0; region < ranges.Length; region++)
            driver.MemoryRanges[region] = ranges[region];
        driver.Init();
        return driver;
    }

    static bool RunJob(AlgoMx25X33F driver)
    {
        driver.PowerUp.Run();
        return driver.ConstructOperationQueue(ExecutionFlowType.FullFlow, driver.MemoryRanges.Keys.ToArray()).All(step =>
            step.Type == DriverOperationType.DoRegionOperation
                ? step.Regions.All(region => driver.MemoryRegions[region].Program(driver.MemoryRanges[region]))
                : step.Operation is not AlgoOperationBase operation || operation.Run());
    }

    /// <summary>
    /// Names a step by its operation's class, or by its type when Operation is null.
    /// </summary>
    static string Steps(AlgoMx25X33F driver, ExecutionFlowType type, params int[] regions) =>
        string.Join(" ", driver.ConstructOperationQueue(type, regions).Select(step => step.Operation?.GetType().Name ?? step.Type.ToString()));

    [Fact]
    public void DescribesInitsAndReportsTheDevice()
    {
        var driver = Driver();
        Assert.Equal(28005 << 16 | 0x210, driver.DriverId);
        Assert.Contains("Status Register Write Protect", driver.FootNotes);
        Assert.Equal((120122, "MX25V512FZUI"), (driver.AdapterIds.Single(), driver.PartNames.Single()));
        Assert.Equal(new AlgoRegionBase[] { driver.FlashCrc32, driver.Otp }, driver.MemoryRegions);
        Assert.Equal((3, 2), (driver.PreRegionOperations.Count, driver.PostRegionOperations.Count));
        Assert.Equal((0xFC, 0x08, 0x02), (driver.Parameters.StatusRegisterMask, driver.Parameters.ConfigurationRegisterMask, driver.Parameters.SecurityRegisterMask));
        Assert.False(driver.DoContinuityTest());
        Assert.Equal("{\"Value1\":1,\"Value2\":{},\"Value3\":{}}", driver.CollectDeviceInfo());
    }

    [Fact]
    public void EmptySocketTestFindsOnlyAMissingChip()
    {
        Assert.False(Driver().DoEmptySocketTest());
        chip.ChipId = null;
        Assert.True(Driver().DoEmptySocketTest());
        // Finding no chip leaves the socket powered off.
        Assert.False(chip.Powered);
    }

    [Fact]
    public void QueuesTheFlowOfTheJob()
    {
        var driver = Driver();
        driver.JobBceProcessEnum = 3;
        Assert.Equal("IdCheckOperation AlgoMx25CheckOtpProtection AlgoMx25ClearStatusAndConfig EnterOtpMode AlgoMx25Erase EnterOtpMode "
            + "DoRegionOperation DeviceInterrogation AlgoMx25StatusAndConfig AlgoMx25SecurityRegister", Steps(driver, ExecutionFlowType.FullFlow, 0, 1));
        (driver.JobProcessEnum, driver.JobBceProcessEnum, driver.PreRegionOperations[0].Enabled) = (1, 0, false);
        // With these settings and only region 0 queued, the flow keeps just the interrogation and
        // the two post-region steps. Asking DataOperationsOnly with no regions must throw.
        Assert.Equal("DeviceInterrogation AlgoMx25StatusAndConfig AlgoMx25SecurityRegister", Steps(driver, ExecutionFlowType.FullFlow, 0));
        Assert.Throws<ViperException>(() => Steps(driver, ExecutionFlowType.DataOperationsOnly));
    }

    [Fact]
    public void ValidatesTheJob()
    {
        var driver = Driver(new byte[16], new byte[512]);
        var errors = new Collection<DriverValidationError>();
        Assert.True(driver.Validate(ref errors));
        ((AlgoMx25StatusAndConfig)driver.PostRegionOperations[0]).Status = 0x01;
        // The collection keeps its contents between calls. Status 0x01 lies outside the 0xFC mask
        // asserted in the first test.
        Assert.False(driver.Validate(ref errors));
        driver.MemoryRanges[1] = new byte[513];
        // One byte over the 512-byte OTP limit is rejected by an exception, not by an error entry.
        Assert.Throws<ViperException>(() => driver.Validate(ref errors));
    }

    [Fact]
    public void ProgramsVerifiesAndErases()
    {
        // i * 7 is cut to a byte; the 0x10000 bytes fill the chip's whole flash, and the first 512
        // fill its OTP.
        var flash = Enumerable.Range(0, 0x10000).Select(i => (byte)(i * 7)).ToArray();
        var driver = Driver(flash, flash[..512]);
        driver.JobBceProcessEnum = 1;
        Assert.True(RunJob(driver));
        Assert.Equal(flash, chip.Flash);
        Assert.Equal(flash[..512], chip.Otp);
        Assert.Equal(Crc32.HashToUInt32(flash), driver.FlashCrc32.Crc32());
        // A new driver on the already programmed chip, given the data shifted by one byte, must
        // report a failed job.
        Assert.False(RunJob(Driver(flash[1..])));
        Assert.True(driver.EraseOperation.Run());
        Assert.True(chip.Flash.All(value => value == 0xFF));
    }

    [Fact]
    public void LockedOtpRefusesTheNextOtpJob()
    {
        // After Security 0x02 has the post-region step lock the OTP, a second driver on the same
        // chip fails the protection check while OTP data is queued, and passes once range 1 is
        // removed.
        var driver = Driver(new byte[16], new byte[16]);
        ((AlgoMx25SecurityRegister)driver.PostRegionOperations[1]).Security = 0x02;
        Assert.True(RunJob(driver));
        var next = Driver(new byte[16], new byte[16]);
        next.PowerUp.Run();
        Assert.False(next.PreRegionOperations[1].Run());
        next.MemoryRanges.Remove(1);
        Assert.True(next.PreRegionOperations[1].Run());
    }
}
