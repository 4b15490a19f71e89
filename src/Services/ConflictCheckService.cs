/*
 * Holds the parameters for a conflict check, set once through the constructor and serialized as a
 * data member; it does no communication itself.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;

namespace CommonFileConfigurationCommunication.Services
{
    [DataContract]
    public class ConflictCheckService : IDeviceService
    {
        public string Name => "ConflictCheckService";

        [DataMember]
        public IEnumerable<Parameter> ConflictCheckParameters { get; private set; }

        public ConflictCheckService(IEnumerable<Parameter> conflictCheckParameters)
        {
            // The sequence is kept as given, with no null check or copy.
            ConflictCheckParameters = conflictCheckParameters;
        }

    }
}
