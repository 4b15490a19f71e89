// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here:
// the device of a project and the clipboard that parameters are copied to, written from their callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.Options;

namespace Configurer.CommonObjects.ProjectClasses
{
    [DataContract(IsReference = true)]
    public class Device
    {
        [DataMember]
        public Guid Id { get; private set; }

        [DataMember]
        public string DeviceName { get; private set; }

        [DataMember]
        public ParameterCatalogue Root { get; private set; }

        [DataMember]
        public IDeviceCommunication DeviceCommunication { get; private set; }

        [DataMember]
        public List<AdditionalStatus> AdditionalStatuses { get; private set; }

        public IEnumerable<Parameter> AllDeviceParameters => Root?.AllParameters ?? Enumerable.Empty<Parameter>();

        public Device(ParameterCatalogue root, IDeviceCommunication communication, string deviceName,
            List<AdditionalStatus> additionalStatuses, Guid? id)
        {
            Id = id ?? Guid.NewGuid();
            Root = root;
            DeviceCommunication = communication;
            DeviceName = deviceName;
            AdditionalStatuses = additionalStatuses;
            if (communication != null)
            {
                communication.CurrentDevice = this;
            }
        }
    }

    /// <summary>Parameters copied from a device, to be pasted into another.</summary>
    public class Clipboard
    {
        private readonly List<Parameter> _items;

        public Clipboard(IEnumerable<Parameter> copiedParameters)
        {
            _items = copiedParameters.ToList();
        }

        public ConfigurationElement GetClipboardItemById(object id)
        {
            return id == null ? null : _items.FirstOrDefault(item => Equals(item.CommunicationParameters?.Id, id));
        }

        public ConfigurationElement GetClipboardItemByAdditionalId(string id)
        {
            return id == null
                ? null
                : _items.FirstOrDefault(item => item.Options.OfType<AdditionalIdOption>().Any(option => option.Id == id));
        }
    }
}
