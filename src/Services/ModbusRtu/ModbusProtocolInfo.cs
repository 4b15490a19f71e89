/*
 * Holds a protocol name fixed at construction and exposed through Name. IsReference makes the
 * serializer keep an instance that is shared between references as one object.
 */
using System.Runtime.Serialization;
using Configurer.CommonObjects.Services;

namespace CommonFileConfigurationCommunication.Services.ModbusRtu
{
    /// <summary>
    /// Сведения о протоколе Modbus
    /// </summary>
    [DataContract(IsReference = true)]
    public class ModbusProtocolInfo : IProtocolInfoService
    {
        [DataMember]
        private string _protocolName;

        public string Name => _protocolName;

        public ModbusProtocolInfo(string protocolName)
        {
            _protocolName = protocolName;
        }
    }
}
