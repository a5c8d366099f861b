// Stand-in for the Viper programmer host's driver interface (DataIO.Viper.DriverInterface) and its ViperExceptions.
using System;

namespace DataIO.Viper.DriverInterface.Driver
{
    public enum DriverReleaseStatus { New }
    public enum ExecutionFlowType { FullFlow, DataOperationsOnly }
    public enum DriverOperationType { ContextOperation, EnterOtpMode, EnterRelockMode, MethodOperation, DoRegionOperation, DeviceInterrogation, DataOperationsOnly }
    public enum ConfigurationAccess { ReadOnly, ReadWrite }

    public class ConfigurableAttribute(ConfigurationAccess access) : Attribute
    {
        public ConfigurationAccess Access = access;
    }

    public class MemoryRegionAttribute(string name) : Attribute
    {
        public string Name = name;
    }

    public record DriverOperation(DriverOperationType Type, object Operation, int[] Regions = null);

    public record DriverValidationError(string Message);
}

namespace ViperExceptions
{
    public enum ErrorCodes { RuntimeConfigurationError }

    public class ViperException(ErrorCodes code, string message) : Exception(message)
    {
        public ErrorCodes Code = code;
    }
}
