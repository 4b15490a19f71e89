/*
 * Reboots a device by writing a parameter. The first configured parameter gets the value of its
 * default-value attribute and is then written through the caller's device communication. An empty
 * parameter list, a failed write or a non-successful write status all reach the caller as a
 * CommunicationException.
 */
using System;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.Services;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading.Tasks;
using Configurer.CommonObjects.CommunicationClasses;
using Jalmenex.Configurer.Localization.Properties;

namespace CommonFileConfigurationCommunication.Services.ModbusRtu
{
    [DataContract(IsReference = true)]
    public class ModbusProtocolRebootService : IRebootService
    {
        [DataMember]
        private IEnumerable<Parameter> _parameters;
        public string Name => "ModbusProtocolRebootService";

        public ModbusProtocolRebootService(IEnumerable<Parameter> parameters)
        {
            _parameters = parameters;
        }

        /// <inheritdoc />
        public async Task Reboot(IDeviceCommunication deviceCommunication)
        {
            try
            {
                var parameter = _parameters.FirstOrDefault() ?? throw new InvalidOperationException();
                // If no attribute has the localized default-value name, value is null and null is
                // written.
                var value =
                    parameter.Attributes.FirstOrDefault(attribute => attribute.Name == Resources.DefaultValue)?.Value;
                // This changes the shared Parameter object, so the new Value stays on it after the
                // call.
                parameter.Value = value;
                var writeResult = await deviceCommunication.WriteParameters(new[] { parameter });
                if (writeResult.Status != ReadWriteStatus.Success)
                {
                    throw new CommunicationException();
                }
            }
            catch (Exception)
            {
                // Every exception, including the status failure above, is replaced by a new
                // CommunicationException, so the original exception is not passed on.
                throw new CommunicationException();
            }
        }
    }
}
