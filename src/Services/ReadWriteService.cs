/*
 * Implements IReadWriteService with only a fixed name and no data or behavior of its own.
 */
using System.Runtime.Serialization;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.Services;

namespace CommonFileConfigurationCommunication.Services
{
    [DataContract(IsReference = true)]
    public class ReadWriteService : IReadWriteService
    {
        public string Name => "ReadWriteService";
    }
}
