/*
 * Builds a DeviceInfo by reading each configured parameter through the Jalmenex master loader and
 * turning the raw data into display text. Reads are awaited one after another in the order of the
 * parameter sequence. A parameter whose read or conversion throws still gets a row, with the
 * localized no-data text as its value. The result therefore holds one row per parameter, in input
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.Services;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Communications.Loaders;
using Jalmenex.Configurer.Localization.Properties;

namespace CommonFileConfigurationCommunication.Services.JalmenexProtocol
{
    [DataContract(IsReference = true)]
    public class JalmenexInfoService : IInfoService, ICommunicationRequiredService
    {
        [DataMember]
        private JalmenexMasterLoader _loader;

        [DataMember]
        private IEnumerable<Parameter> _parameters;

        public string Name => "JalmenexInfoService";

        public ILoader Loader => _loader;

        public async Task<DeviceInfo> GetDeviceInfo()
        {
            var mainInfo = new List<Tuple<string, string, string>>();

            foreach (var parameter in _parameters)
            {
                // Kept as the shown value when the read or conversion below throws.
                var value = Resources.NoData;

                // This cast sits outside the try, so a parameter with other communication
                // parameters makes the whole call throw instead of showing no data.
                var parameterCommunication = (JalmenexParameterCommunication)parameter.CommunicationParameters;

                try
                {
                    var data = await _loader.ReadData(parameterCommunication.Hash, parameterCommunication.ChannelIndex,
                        parameterCommunication.Index);

                    // The parameter's current Value is passed to ConvertBack along with the raw
                    // data; if ConvertBack returns null, ToString throws and the row falls back to
                    // no data.
                    value = parameterCommunication.Converter.ConvertBack(data, parameter.Value).ToString();
                }
                catch (Exception)
                {
                }

                // Each row is the parameter name, the text value and a null third item.
                mainInfo.Add(new Tuple<string, string, string>(parameter.Name, value, null));
            }

            return new DeviceInfo(mainInfo, null, null);
        }

        public JalmenexInfoService(JalmenexMasterLoader loader, IEnumerable<Parameter> parameters)
        {
            _loader = loader;
            _parameters = parameters;
        }
    }
}
