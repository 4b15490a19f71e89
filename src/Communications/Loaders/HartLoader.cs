/*
 * Holds only HART connection settings, as its single serialized data member, and performs no
 * exchange of its own.
 */
namespace CommonFileConfigurationCommunication.Communications.Loaders
{
    using System.Runtime.Serialization;

    using Configurer.CommonObjects.CommunicationClasses;

    /// <summary>
    /// Настройки связи сервисов протокола HART
    /// </summary>
    [DataContract]
    public class HartLoader : ILoader
    {
        [DataMember]
        public IDeviceCommunicationSettings CommunicationSettings { get; set; }
    }
}
