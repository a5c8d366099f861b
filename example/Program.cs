/*
 * Runs one programming job: the file named by each argument becomes the data for the region of
 * that index. The driver is then initialised and validated, and the full operation queue runs step
 * by step with each result printed, stopping at the first failure. Finally the device is powered
 * down; the exit code is 0 only on success.
 */
#:project ../src/SourceCode/Algorithm/Algorithm.csproj
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using AlgoMcxMx25x33F;
using DataIO.Viper.DriverInterface.Driver;

var driver = new AlgoMx25X33F { FpgaApi = new AlgoFpgaApiv04(), JobBceProcessEnum = 1 };
for (var region = 0; region < args.Length; region++)
    driver.MemoryRanges[region] = File.ReadAllBytes(args[region]);
driver.Init();

var errors = new Collection<DriverValidationError>();
if (!driver.Validate(ref errors))
{
    foreach (var error in errors)
        Console.WriteLine(error.Message);
    return 1;
}
Console.WriteLine($"Empty socket: {driver.DoEmptySocketTest()}");

driver.PowerUp.Run();
var ok = true;
foreach (var step in driver.ConstructOperationQueue(ExecutionFlowType.FullFlow, driver.MemoryRanges.Keys.ToArray()))
{
    // Region steps program and verify each listed region. A step without an AlgoOperationBase,
    // such as one with a null Operation, counts as passed.
    ok = step.Type == DriverOperationType.DoRegionOperation
        ? step.Regions.All(region => driver.MemoryRegions[region].Program(driver.MemoryRanges[region]))
        : step.Operation is not AlgoOperationBase operation || operation.Run();
    var crc = step.Type == DriverOperationType.DeviceInterrogation ? $" flash CRC-32 {driver.FlashCrc32.Crc32():X8}" : "";
    Console.WriteLine($"{step.Type} {step.Operation?.GetType().Name ?? string.Join(",", step.Regions)}{crc}: {(ok ? "ok" : "failed")}");
    if (!ok)
        break;
}
driver.PowerDown.Run();
Console.WriteLine(driver.CollectDeviceInfo());
return ok ? 0 : 1;
