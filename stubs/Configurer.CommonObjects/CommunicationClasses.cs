// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here:
// the communication contracts the library implements and calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.ProjectClasses;
using Attribute = Configurer.CommonObjects.ConfigurationClasses.Attribute;

namespace Configurer.CommonObjects.CommunicationClasses
{
    public interface IDeviceCommunication
    {
        string ProtocolName { get; }
        string Address { get; }
        string Version { get; }
        string IdentityHash { get; }
        string AdditionalInfo { get; }
        Device CurrentDevice { get; set; }
        Bitmap OnlineImage { get; }
        Bitmap OfflineImage { get; }
        ICommunicationSettings GetCommunicationSettings();
        Task<DeviceOnlineStatus> CheckIsOnline();
        Task<DeviceOnlineStatus> CheckIsAutoDetected();
        Task<ReadWriteResult> WriteParameters(IEnumerable<Parameter> parameters);
        Task<ReadWriteResult> UpdateParameters(IEnumerable<Parameter> parameters);
        Task<Dictionary<Parameter, object>> ReadParametersValues(IEnumerable<Parameter> parameters);
        Task<ReadWriteResult> WriteAttributes(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes);
        Task<ReadWriteResult> UpdateAttributes(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes);
        Task<Dictionary<Attribute, object>> ReadAttributesValues(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes);
        Task<Device> RereadDevice(string password, CancellationToken cancellationToken);
        T GetService<T>() where T : class;
        IDictionary<string, IDeviceService> GetServices();
    }

    public interface IDeviceService
    {
        string Name { get; }
    }

    public interface IDeviceCommunicationSettings
    {
        string Address { get; }
    }

    public interface ICommunicationSettings
    {
    }

    public interface ILoader
    {
        IDeviceCommunicationSettings CommunicationSettings { get; set; }
    }

    public interface ICommunicationRequiredService : IDeviceService
    {
        ILoader Loader { get; }
    }

    public interface IParametersCommunication
    {
        object Id { get; }
        List<Type> KnownTypes { get; }
    }

    public interface IAttributesCommunication
    {
    }

    public enum DeviceOnlineStatus
    {
        Offline,
        Online,
        OnlineUnmanaged,
        Conflict,
        OnlineConflict
    }

    public enum ReadWriteStatus
    {
        Success,
        Partial,
        PartialRead,
        PartialWrite,
        ParitalOutOfRange,
        AllOutOfRange,
        Fail,
        Failure,
        Error
    }

    /// <summary>The outcome of a read or write of parameters or attributes.</summary>
    public class ReadWriteResult
    {
        public ReadWriteStatus Status { get; }
        public string Message { get; }
        public IReadOnlyList<ConfigurationElement> UpdatedParameters { get; }
        public IReadOnlyList<ConfigurationElement> FailedParameters { get; }
        public IReadOnlyList<ConfigurationElement> OutOfRangeParameters { get; }

        public ReadWriteResult(IEnumerable<ConfigurationElement> updated, string message = "")
            : this(updated, null, null, ReadWriteStatus.Success, message)
        {
        }

        public ReadWriteResult(IEnumerable<ConfigurationElement> updated, IEnumerable<ConfigurationElement> failed,
            ReadWriteStatus status, string message)
            : this(updated, failed, null, status, message)
        {
        }

        public ReadWriteResult(IEnumerable<ConfigurationElement> updated, IEnumerable<ConfigurationElement> failed,
            IEnumerable<ConfigurationElement> outOfRange, ReadWriteStatus status, string message)
        {
            UpdatedParameters = (updated ?? Enumerable.Empty<ConfigurationElement>()).ToList();
            FailedParameters = (failed ?? Enumerable.Empty<ConfigurationElement>()).ToList();
            OutOfRangeParameters = (outOfRange ?? Enumerable.Empty<ConfigurationElement>()).ToList();
            Status = status;
            Message = message;
        }
    }
}
