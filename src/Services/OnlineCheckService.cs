/*
 * Carries the parameters used to decide whether a device is reachable, serialized as a data
 * member; its Name string is not the class name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;

namespace CommonFileConfigurationCommunication.Services
{
    /// <summary>
    /// Параметры необходимые для определения доступности устройства
    /// </summary>
    [DataContract]
    public class OnlineCheckService : IDeviceService
    {
        public string Name => "OnlineCheckParameters";

        [DataMember]
        public IEnumerable<Parameter> OnlineCheckParameters { get; private set; }

        public OnlineCheckService(IEnumerable<Parameter> onlineCheckParameters)
        {
            // Stored as given, with no null check or copy.
            OnlineCheckParameters = onlineCheckParameters;
        }
    }
}
