/*
 * Holds the save-config parameters, sorted once at construction by the Order of each parameter's
 * first SaveConfigOption.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CommonFileConfigurationCommunication.Options;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;

namespace CommonFileConfigurationCommunication.Services
{
    [DataContract]
    public class SaveConfigService : IDeviceService
    {
        public string Name => "SaveConfigParameters";

        [DataMember]
        public IEnumerable<Parameter> SaveConfigParameters { get; private set; }

        public SaveConfigService(IEnumerable<Parameter> saveConfigParameters)
        {
            // Each parameter needs a SaveConfigOption, or First throws. OrderBy is stable: orders
            // 2, 1, 2 put the 1 first, then both 2s in input order.
            SaveConfigParameters = saveConfigParameters
                .OrderBy(p => p.Options.OfType<SaveConfigOption>().First().Order)
                .ToList();
        }
    }
}
