/*
 * Marker option with no data other than its fixed name, "TimeServiceOption".
 */
using System.Runtime.Serialization;
using Configurer.CommonObjects.Interfaces;

namespace CommonFileConfigurationCommunication.Options
{
    [DataContract]
    public class TimeServiceOption : IOption
    {
        /// <summary>
        /// Название опции
        /// </summary>
        public string Name => "TimeServiceOption";
    }
}
