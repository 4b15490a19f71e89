/*
 * Represents a device opened from a configuration with no connection behind it. Both online checks
 * complete at once with Offline, and GetCommunicationSettings gives null. Every read, write and
 * reread method throws DeviceOfflineException with the empty Address. Only the service lookup
 * works: the constructor copies the given services into a private dictionary, GetService searches
 * it by the short type name of T, and GetServices hands it out as is. Members marked DataMember
 * are kept when the object is serialized, while Address, IdentityHash and AdditionalInfo are
 * computed each time and are not stored.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.Exceptions;
using Configurer.CommonObjects.ProjectClasses;
using Attribute = Configurer.CommonObjects.ConfigurationClasses.Attribute;

namespace CommonFileConfigurationCommunication.Communications
{
    /// <summary>
    /// Устройство, открытое из конфигурации без подключения: всегда не в сети
    /// </summary>
    [DataContract]
    public class DeviceOfflineCommunication : IDeviceCommunication
    {
        /// <summary>
        /// GetService finds an entry only when its key is the short type name, typeof(T).Name, of
        /// the requested interface.
        /// </summary>
        [DataMember]
        private Dictionary<string, IDeviceService> _availableServices;

        [DataMember]
        public string ProtocolName { get; private set; }

        public string Address => string.Empty;

        [DataMember]
        public string Version { get; private set; }

        public string IdentityHash => null;

        public string AdditionalInfo => string.Empty;

        [DataMember]
        public Device CurrentDevice { get; set; }

        [DataMember]
        public Bitmap OnlineImage { get; private set; }

        [DataMember]
        public Bitmap OfflineImage { get; private set; }

        public DeviceOfflineCommunication(IReadOnlyDictionary<string, IDeviceService> services, Bitmap onlineImage,
            Bitmap offlineImage, string protocolName, string version)
        {
            // The copy keeps later changes to the caller's dictionary from reaching this object; a
            // null services argument throws ArgumentNullException here.
            _availableServices = services.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            OnlineImage = onlineImage;
            OfflineImage = offlineImage;
            ProtocolName = protocolName;
            Version = version;
        }

        public ICommunicationSettings GetCommunicationSettings() => null;

        public Task<DeviceOnlineStatus> CheckIsOnline() => Task.FromResult(DeviceOnlineStatus.Offline);

        public Task<DeviceOnlineStatus> CheckIsAutoDetected() => Task.FromResult(DeviceOnlineStatus.Offline);

        /// <summary>
        /// These methods are not async, so the exception is thrown at the call itself rather than
        /// returned as a faulted task.
        /// </summary>
        public Task<ReadWriteResult> WriteParameters(IEnumerable<Parameter> parameters) => throw new DeviceOfflineException(Address);

        public Task<ReadWriteResult> UpdateParameters(IEnumerable<Parameter> parameters) => throw new DeviceOfflineException(Address);

        public Task<Dictionary<Parameter, object>> ReadParametersValues(IEnumerable<Parameter> parameters) =>
            throw new DeviceOfflineException(Address);

        public Task<ReadWriteResult> WriteAttributes(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes) =>
            throw new DeviceOfflineException(Address);

        public Task<ReadWriteResult> UpdateAttributes(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes) =>
            throw new DeviceOfflineException(Address);

        public Task<Dictionary<Attribute, object>> ReadAttributesValues(IEnumerable<Attribute> attributes,
            IEnumerable<Parameter> parametersWithAttributes) => throw new DeviceOfflineException(Address);

        public Task<Device> RereadDevice(string password, CancellationToken cancellationToken) => throw new DeviceOfflineException(Address);

        public T GetService<T>() where T : class
        {
            // A missing name, or a stored service that is not a T, gives null.
            _availableServices.TryGetValue(typeof(T).Name, out var service);
            return service as T;
        }

        /// <summary>
        /// Returns the internal dictionary itself, so a caller's edits change what GetService finds
        /// afterwards.
        /// </summary>
        public IDictionary<string, IDeviceService> GetServices() => _availableServices;
    }
}
