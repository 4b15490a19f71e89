/*
 * Marker option with no data other than its fixed name, "DeviceInfoOption".
 */
using System.Runtime.Serialization;
using Configurer.CommonObjects.Interfaces;

namespace CommonFileConfigurationCommunication.Options
{
    [DataContract]
    public class DeviceInfoOption : IOption
    {
        /// <summary>
        /// Название опции
        /// </summary>
        public string Name => "DeviceInfoOption";
    }
}
