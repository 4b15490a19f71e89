// The texts the library shows, in their plainest working form: a class of string properties
// (the configurator's localization and brand assemblies are not here).
namespace Jalmenex.Configurer.Localization.Properties
{
    /// <summary>
    /// Every text is a fixed English literal returned by an expression-bodied property, so the
    /// current UI culture never changes what is shown. Brace placeholders are meant for
    /// string.Format, which throws FormatException when an argument that a placeholder needs is
    /// missing.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// These three equal the protocol names that example/Program.cs passes to its Configuration
        /// helper. HartProtocol_Name ("HART") differs from Hart only in case, so an ordinal
        /// comparison tells the two apart.
        /// </summary>
        public static string Modbus => "Modbus";
        public static string Hart => "Hart";
        public static string Jalmenex => "Jalmenex";
        public static string ModbusRtu => "Modbus RTU";
        public static string HartProtocol_Name => "HART";
        public static string JalmenexProtocol => "Jalmenex";

        public static string MinValue => "Minimum";
        public static string MaxValue => "Maximum";
        public static string DefaultValue => "Default value";
        public static string FileConfiguration_Suffix => "Unit";
        public static string NoData => "No data";

        /// <summary>
        /// Takes one argument, which the text shows inside quotes.
        /// </summary>
        public static string FileConfiguration_ParameterConstructionError => "The parameter \"{0}\" could not be built from the configuration.";
        /// <summary>
        /// Needs two arguments: {0} goes inside the quotes and {1} goes after "update".
        /// </summary>
        public static string FileConfiguration_CatalogConstructionError => "The catalogue \"{0}\" could not be built from the configuration: update {1}.";

        /// <summary>
        /// Has no placeholder, so it can be shown as is.
        /// </summary>
        public static string ReadParamsOutOfRangeError => "Values read from the device are out of the parameters' range.";
        /// <summary>
        /// Each text from here to WriteAttributesUnknownError starts with {0}. ReadUnknownError and
        /// ReadAttributesUnknownError also end with {1}, so they need two arguments; for example,
        /// string.Format(WriteUnknownError, "X") gives "X could not write the parameters."
        /// </summary>
        public static string ReadParamsDisconnectError => "{0} lost the connection with the device while reading the parameters.";
        public static string ReadParamsTimeoutError => "The device did not answer {0} in time while the parameters were read.";
        public static string ReadUnknownError => "{0} could not read the parameters: see the log of {1}.";
        public static string WriteParamsDisconnectError => "{0} lost the connection with the device while writing the parameters.";
        public static string WriteParamsTimeoutError => "The device did not answer {0} in time while the parameters were written.";
        public static string WriteUnknownError => "{0} could not write the parameters.";
        public static string ReadAttributesDisconnectError => "{0} lost the connection with the device while reading the attributes.";
        public static string ReadAttributesUnknownError => "{0} could not read the attributes: see the log of {1}.";
        public static string WriteAttributesDisconnectError => "{0} lost the connection with the device while writing the attributes.";
        public static string WriteAttributesTimeoutError => "The device did not answer {0} in time while the attributes were written.";
        public static string WriteAttributesUnknownError => "{0} could not write the attributes.";

        /// <summary>
        /// One argument, shown inside quotes.
        /// </summary>
        public static string FirmwareAlgorithmUpload => "The firmware \"{0}\" will be written to the device.";
        /// <summary>
        /// No placeholder.
        /// </summary>
        public static string FirmwareSuccessUploadReplaceDevice => "The firmware was written. Replace the device in the project if its version changed.";

        /// <summary>
        /// Labels for the connection settings; the five parity texts below cover all five
        /// System.IO.Ports.Parity members: None, Even, Odd, Mark and Space.
        /// </summary>
        public static string ConnectionSettings => "Connection";
        public static string ConfigurationProtocol_RS_AutoSettings => "Automatic";
        public static string ManualSettings => "Manual";
        public static string Speed => "Speed";
        public static string DataBits => "Data bits";
        public static string Parity => "Parity";
        public static string NoParity => "None";
        public static string EvenParity => "Even";
        public static string OddParity => "Odd";
        public static string MarkerParity => "Mark";
        public static string SpaceParity => "Space";
        public static string StopBits => "Stop bits";
        public static string AddressLength => "Address length";
        public static string VersionTxt => "Version";
        /// <summary>
        /// string.Format(WrongAddress, 1, 247) gives "The address must be a number from 1 to 247."
        /// </summary>
        public static string WrongAddress => "The address must be a number from {0} to {1}.";

        /// <summary>
        /// Device group titles. GroupNameSensors equals the "Sensors" group string that
        /// example/Program.cs passes to DeviceFactory.CreateDevice.
        /// </summary>
        public static string GroupNameControllersPumps => "Pump controllers";
        public static string GroupNameControllersSystems => "System controllers";
        public static string GroupNameFrequency => "Frequency converters";
        public static string GroupNameImpulseCounter => "Pulse counters";
        public static string GroupNameIndication => "Indicators";
        public static string GroupNameKtr121 => "KTR-121";
        public static string GroupNameMeasurers => "Measurers";
        public static string GroupNameMeasurersCircuits => "Measurer circuits";
        public static string GroupNameModulesAI => "Analog input modules";
        public static string GroupNameModulesAO => "Analog output modules";
        public static string GroupNameModulesCircuits => "Module circuits";
        public static string GroupNameModulesDI => "Discrete input modules";
        public static string GroupNameModulesDio => "Discrete input/output modules";
        public static string GroupNameModulesDO => "Discrete output modules";
        public static string GroupNamePanels => "Operator panels";
        public static string GroupNamePid => "PID regulators";
        public static string GroupNameProgrammable => "Programmable relays";
        public static string GroupNameRegulators => "Regulators";
        public static string GroupNameSensors => "Sensors";
        public static string GroupNameSuna121 => "SUNA-121";
        public static string GroupNameSuna122 => "SUNA-122";
        public static string GroupNameTachometer => "Tachometers";
        public static string GroupNameTimers => "Timers";
        public static string GroupNameTrm1032 => "TRM1032";
        public static string GroupNameTrm1032m => "TRM1032M";
        public static string GroupNameTrm1033 => "TRM1033";
        public static string GroupNameKXY => "KXY";
        public static string GroupNameKAT1 => "KAT1";
        public static string GroupNameKOS1 => "KOS1";
    }
}

namespace Jalmenex.Configurer.Brand.Properties
{
    /// <summary>
    /// This is a second class named Resources, so code that imports both this namespace and
    /// Jalmenex.Configurer.Localization.Properties must qualify which one it means.
    /// </summary>
    public static class Resources
    {
        public static string AppTitleMessage => "Jalmenex Configurator";
        /// <summary>
        /// Kept as its own literal, so a change to the title must be made in both properties.
        /// </summary>
        public static string AppTitleMessageLowecase => "jalmenex configurator";
    }
}

namespace Jalmenex.Common.CommonResources.Properties
{
    /// <summary>
    /// Err's {0:X2} writes an integer argument as at least two uppercase hex digits: 10 gives
    /// "Error code 0x0A" and 300 gives "Error code 0x12C".
    /// </summary>
    public static class ErrorCodeResources
    {
        /// <summary>An error code the device answered with, that has no text of its own.</summary>
        public static string Err => "Error code 0x{0:X2}";
    }
}

namespace Jalmenex.Common.CommonResources.Structs
{
    using System.Collections.Generic;

    /// <summary>The texts of the error codes (0xF0..0xFF) a device answers instead of a measured value.</summary>
    public static class ErrorCodeStringCollection
    {
        /// <summary>
        /// The getter always returns the same mutable dictionary of 16 entries, 0xF0 through 0xFF.
        /// Indexing any other code throws KeyNotFoundException, while TryGetValue returns false.
        /// The text for 0xFF equals Resources.NoData.
        /// </summary>
        public static IDictionary<int, string> Strings { get; } = new Dictionary<int, string>
        {
            { 0xF0, "No value yet" },
            { 0xF1, "Measurement not finished" },
            { 0xF2, "Input switched off" },
            { 0xF3, "Sensor temperature too high" },
            { 0xF4, "Sensor temperature too low" },
            { 0xF5, "Value above the range" },
            { 0xF6, "Value below the range" },
            { 0xF7, "Sensor short-circuited" },
            { 0xF8, "Sensor disconnected" },
            { 0xF9, "No answer from the module" },
            { 0xFA, "Wrong calibration" },
            { 0xFB, "Value cannot be computed" },
            { 0xFC, "Cold junction out of range" },
            { 0xFD, "Input not configured" },
            { 0xFE, "Device error" },
            { 0xFF, "No data" }
        };
    }
}
