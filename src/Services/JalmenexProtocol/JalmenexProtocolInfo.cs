/*
 * Carries a protocol name set once at construction and read back through Name.
 */
using System.Runtime.Serialization;
using Configurer.CommonObjects.Services;

namespace CommonFileConfigurationCommunication.Services.JalmenexProtocol
{
    /// <summary>
    /// Сведения о протоколе Jalmenex
    /// </summary>
    [DataContract(IsReference = true)]
    public class JalmenexProtocolInfo : IProtocolInfoService
    {
        /// <summary>
        /// This field is serialized instead of Name, because Name has no setter for the serializer
        /// to restore.
        /// </summary>
        [DataMember]
        private string _protocolName;

        public string Name => _protocolName;

        public JalmenexProtocolInfo(string protocolName)
        {
            _protocolName = protocolName;
        }
    }
}
