// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here:
// remarks made while a device is built, and what identifies a device's firmware.
using System.Runtime.Serialization;

namespace Configurer.CommonObjects.DeviceInfoClasses
{
    public enum ErrorLevel
    {
        Warning,
        Error,
        Critial
    }

    [DataContract]
    public class AdditionalStatus
    {
        [DataMember]
        public ErrorLevel Level { get; private set; }

        [DataMember]
        public string Message { get; private set; }

        public AdditionalStatus(ErrorLevel level, string message)
        {
            Level = level;
            Message = message;
        }
    }

    public class DeviceInfoData
    {
        public string Name { get; }
        public string Version { get; }
        public string Category { get; }

        public DeviceInfoData(string name, string version, string category)
        {
            Name = name;
            Version = version;
            Category = category;
        }
    }
}
