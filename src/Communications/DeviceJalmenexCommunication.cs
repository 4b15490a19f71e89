/*
 * Talks to one device over the Jalmenex protocol and implements IDeviceCommunication for detecting
 * it and for reading and writing its parameters. Every parameter read or write is cast to
 * JalmenexParameterCommunication and handed the single JalmenexMasterLoader built from the
 * serial-port settings. Optional behaviour comes from a dictionary of services keyed by type name.
 * OnlineCheckService and ConflictCheckService drive the online and conflict checks, and the values
 * they read feed the identity hash. WriteParameters and UpdateParameters run that check first and
 * throw on Conflict or Offline; the read, update and write loops then sort parameters into success
 * and failure lists and stop early when the link looks lost.
 */
using Configurer.CommonObjects.Exceptions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Jalmenex.CommonConfiguration.Extensions;
using Jalmenex.Common.Tools.Logging;
using Configurer.CommonObjects.CommunicationClasses;
using System.Runtime.Serialization;
using CommonFileConfigurationCommunication.Communications.Loaders;
using CommonFileConfigurationCommunication.Options;
using CommonFileConfigurationCommunication.Services;
using CommonFileConfigurationCommunication.Services.Firmware;
using CommonFileConfigurationCommunication.Services.JalmenexProtocol;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.ProjectClasses;
using Jalmenex.Configurer.Brand.Properties;
using Jalmenex.Configurer.Localization.Properties;
using OwenioNet.Types;
using Resources = Jalmenex.Configurer.Localization.Properties.Resources;
using BrandResources = Jalmenex.Configurer.Brand.Properties.Resources;
using Attribute = Configurer.CommonObjects.ConfigurationClasses.Attribute;

namespace CommonFileConfigurationCommunication.Communications
{
    /// <summary>
    /// Serialized as a data contract, and deserialization runs no constructor. IdentityHash has no
    /// DataMember, so it comes back null until the next online check, and the service dictionary is
    /// reached through the lazy AvailableServices property.
    /// </summary>
    [DataContract]
    public class DeviceJalmenexCommunication : IDeviceCommunication
    {
        [DataMember]
        public List<Type> KnownTypes { get; private set; }

        [DataMember]
        public List<Parameter> OnlineCheckParameters;

        [DataMember]
        private AddressLengthType _addressLength;
        public string ProtocolName => Resources.JalmenexProtocol;

        [DataMember]
        public string Address { get; private set; }
        [DataMember]
        public string Version { get; private set; }
        /// <summary>
        /// Set only by the private CheckIsOnline, and only when the result is not Offline, so after
        /// an Offline result it keeps its previous value.
        /// </summary>
        public string IdentityHash { get; private set; }
        [DataMember]
        public string AdditionalInfo { get; private set; }

        [DataMember]
        private readonly int _address;
        [DataMember]
        public Device CurrentDevice { get; set; }
        [DataMember]
        public Bitmap OnlineImage { get; private set; }
        [DataMember]
        public Bitmap OfflineImage { get; private set; }
        [DataMember]
        private readonly JalmenexMasterLoader _loader;
        /// <summary>
        /// Keyed by a type's simple name, which GetService builds from typeof(T).Name; a key
        /// spelled differently from the requested type's name is never found.
        /// </summary>
        [DataMember]
        private Dictionary<string, IDeviceService> _availableServices;

        public ICommunicationSettings GetCommunicationSettings()
        {
            return null;
        }

        /// <summary>
        /// Builds the display address, the loader and the service dictionary from the settings; the
        /// other arguments are stored unchanged.
        /// </summary>
        public DeviceJalmenexCommunication(JalmenexSerialPortDeviceCommunicationSettings comSettings, string version,
            Bitmap onlineImage, Bitmap offlineImage, string addInfo,
            IReadOnlyDictionary<string, IDeviceService> services)
        {
            _addressLength = comSettings.AddressLengthType;
            // Display text used in exception messages; settings Address "5" with SerialPort "COM3"
            // gives "5 (COM3)".
            Address = $"{comSettings.Address} ({comSettings.SerialPort})";
            // int.Parse throws FormatException when Address is not an integer, so construction
            // fails for such settings.
            _address = int.Parse(comSettings.Address);
            Version = version;
            OnlineImage = onlineImage;
            OfflineImage = offlineImage;
            AdditionalInfo = addInfo;
            _loader = new JalmenexMasterLoader
            {
                CommunicationSettings = comSettings
            };
            if (services != null)
            {
                // A new dictionary is built, but ToDictionary copies references, so the service
                // objects stay shared with the caller's dictionary.
                _availableServices = services.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
            else
            {
                // With no services supplied, only protocol info is registered.
                // GetService<OnlineCheckService> then returns null, and the online check falls
                // back to a single probe read.
                _availableServices = new Dictionary<string, IDeviceService>();
                AvailableServices.Add("IProtocolInfoService", new JalmenexProtocolInfo(Resources.JalmenexProtocol));
            }
        }

        /// <summary>
        /// Clones another communication onto new settings, reusing its version, images, info and
        /// services.
        /// </summary>
        public DeviceJalmenexCommunication(JalmenexSerialPortDeviceCommunicationSettings comSettings, DeviceJalmenexCommunication communication)
            : this(
                comSettings, communication.Version, communication.OnlineImage, communication.OfflineImage,
                communication.AdditionalInfo, communication.AvailableServices)
        {
            _loader = new JalmenexMasterLoader
            {
                CommunicationSettings = comSettings
            };

            // The services are the same instances as in the source communication, because the
            // chained constructor copies references. Re-pointing their loaders to comSettings
            // therefore also changes them for the source object.
            foreach (var requiredService in communication.AvailableServices.Values.OfType<ICommunicationRequiredService>())
            {
                requiredService.Loader.CommunicationSettings = comSettings;
            }
        }

        //======================================================================================================================
        // Методы связанные с определением устройства.
        //=======================================================================================================================		
        public async Task<DeviceOnlineStatus> CheckIsOnline()
        {
            // All device parameters are passed, but they matter only without an
            // OnlineCheckService, where the first of them is read as a probe.
            return await CheckIsOnline(CurrentDevice.AllDeviceParameters);
        }

        // Есть ли устройство в сети?
        public async Task<DeviceOnlineStatus> CheckIsAutoDetected()
        {
            // Candidates must be readable or constant, have communication parameters, and carry
            // AutoDiscoverDeviceOption; version parameters are picked the same way with
            // VersionInfoOption.
            var autodiscoverParams = CurrentDevice.AllDeviceParameters.Where(
                    parameter => (parameter.AccessRights == AccessRights.ReadWrite || parameter.AccessRights == AccessRights.ReadOnly || parameter.AccessRights == AccessRights.Constant) &&
                    (parameter.CommunicationParameters != null) && parameter.Options.Any(option => option is AutoDiscoverDeviceOption))
                .ToList();

            var versionInfoParameters = CurrentDevice.AllDeviceParameters.Where(
                    parameter => (parameter.AccessRights == AccessRights.ReadWrite || parameter.AccessRights == AccessRights.ReadOnly || parameter.AccessRights == AccessRights.Constant) &&
                    (parameter.CommunicationParameters != null) && parameter.Options.Any(option => option is VersionInfoOption))
                .ToList();

            // Both groups must be non-empty; otherwise the device is reported Offline without any
            // read.
            if (!(autodiscoverParams.Any() && versionInfoParameters.Any()))
                return DeviceOnlineStatus.Offline;

            // The identity parameters are checked before the version parameters, so a wrong or
            // silent device yields Offline rather than Conflict.
            foreach (var parameter in autodiscoverParams)
            {
                var value = await TryGetValue(parameter);
                // A null from TryGetValue means a failed read. Equals on boxed values also fails
                // across runtime types, so a read int compared with a stored long counts as a
                // mismatch.
                if (value == null || !value.Equals(parameter.Value))
                    return DeviceOnlineStatus.Offline;
            }

            // The device answered as the expected kind but reports different version data, which
            // is treated as a conflict.
            foreach (var parameter in versionInfoParameters)
            {
                var value = await TryGetValue(parameter);
                if (value == null || !value.Equals(parameter.Value))
                    return DeviceOnlineStatus.Conflict;
            }

            return DeviceOnlineStatus.Online;
        }

        /// <summary>
        /// Runs the online phase, then the conflict phase, and stores the combined identity hash;
        /// any exception from either phase yields Offline.
        /// </summary>
        private async Task<DeviceOnlineStatus> CheckIsOnline(IEnumerable<Parameter> parameters)
        {
            try
            {
                var paramList = parameters.ToList();
                // Per-parameter MD5 strings from both phases are appended here in read order and
                // then combined into one hash.
                var hashList = new List<string>();

                var onlineCheckResult = await CheckOnlineParameters(paramList, (parameterHash) => hashList.Add(parameterHash));

                // Returning here skips the conflict phase and leaves IdentityHash unchanged.
                if (onlineCheckResult == DeviceOnlineStatus.Offline)
                {
                    return DeviceOnlineStatus.Offline;
                }

                var isConflict = await CheckConflictParameters((parameterHash) => hashList.Add(parameterHash));

                // The fallback probe adds no hash. With neither service present, the hash is
                // therefore computed over an empty list.
                IdentityHash = HashExtension.CalculateCollectionHashMd5Xor(hashList);

                return isConflict ? DeviceOnlineStatus.Conflict : DeviceOnlineStatus.Online;
            }
            catch (DeviceOfflineException)
            {
                return DeviceOnlineStatus.Offline;
            }
            catch (ArgumentException)
            {
                return DeviceOnlineStatus.Offline;
            }
            catch (Exception)
            {
                return DeviceOnlineStatus.Offline;
            }
        }

        /// <summary>
        /// Returns Offline on a value mismatch and otherwise Online; read errors are left to the
        /// caller's catch blocks.
        /// </summary>
        private async Task<DeviceOnlineStatus> CheckOnlineParameters(IEnumerable<Parameter> parameters, Action<string> addParameterToHashList)
        {
            var onlineCheckService = GetService<OnlineCheckService>();
            if (onlineCheckService == null)
            {
                // Fallback without the service: First() throws InvalidOperationException on an
                // empty list, and the caller maps that to Offline. The value read is not compared,
                // only whether the read succeeds.
                var acceptParameterCom = (JalmenexParameterCommunication)parameters.First().CommunicationParameters;
                await _loader.ReadData(acceptParameterCom.Hash,
                    acceptParameterCom.ChannelIndex, acceptParameterCom.Index);
            }
            else
            {
                // With the service present, its own parameter list is used and the passed
                // parameters are ignored.
                foreach (var parameter in onlineCheckService.OnlineCheckParameters)
                {
                    var com = (JalmenexParameterCommunication)parameter.CommunicationParameters;
                    var value = await com.ReadData(_loader, parameter);
                    // A null read value would throw NullReferenceException here and end up
                    // Offline. A mismatch returns at once, before later parameters are read.
                    if (!value.Equals(parameter.Value))
                    {
                        return DeviceOnlineStatus.Offline;
                    }
                    addParameterToHashList(com.GetIdentityHashCodeMd5(value));
                }
            }

            return DeviceOnlineStatus.Online;
        }

        /// <summary>
        /// Without a ConflictCheckService there is no conflict and nothing is added to the hash.
        /// </summary>
        private async Task<bool> CheckConflictParameters(Action<string> addParameterToHashList)
        {
            var conflictCheckService = GetService<ConflictCheckService>();
            if (conflictCheckService == null)
            {
                return false;
            }

            var isConflict = false;
            // The loop keeps going after a mismatch, so every conflict parameter is read and
            // hashed.
            foreach (var parameter in conflictCheckService.ConflictCheckParameters)
            {
                var com = (JalmenexParameterCommunication)parameter.CommunicationParameters;
                var value = await com.ReadData(_loader, parameter);
                if (!value.Equals(parameter.Value))
                {
                    isConflict = true;
                }
                addParameterToHashList(com.GetIdentityHashCodeMd5(value));
            }

            return isConflict;
        }

        public async Task<ReadWriteResult> WriteParameters(IEnumerable<Parameter> parameters)
        {
            // The check uses all device parameters, not only the ones being written.
            var reallyOnline = await CheckIsOnline(CurrentDevice.AllDeviceParameters);

            if (reallyOnline == DeviceOnlineStatus.Conflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }

            if (reallyOnline != DeviceOnlineStatus.Online)
            {
                throw new DeviceOfflineException(Address);
            }

            // Reached only when the check returned Online.
            return await WriteJalmenexParameters(parameters);
        }

        public async Task<ReadWriteResult> UpdateParameters(IEnumerable<Parameter> parameters)
        {
            // The parameters are materialized once because they are used both by the online check
            // and by the update loop.
            var paramList = parameters as IList<Parameter> ?? parameters.ToList();

            // Without an OnlineCheckService, the first parameter being updated is the probe, so an
            // empty list leads to DeviceOfflineException.
            var reallyOnline = await CheckIsOnline(paramList);

            if (reallyOnline == DeviceOnlineStatus.Conflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }

            if (reallyOnline != DeviceOnlineStatus.Online)
            {
                throw new DeviceOfflineException(Address);
            }

            return await UpdateJalmenexParameters(paramList);
        }

        /// <summary>
        /// Runs no online check. Each parameter is read on its own, and any failure, including a
        /// failed cast, is logged and skipped. Null values are left out, so the result can hold
        /// fewer entries than requested.
        /// </summary>
        public async Task<Dictionary<Parameter, object>> ReadParametersValues(IEnumerable<Parameter> parameters)
        {
            var result = new Dictionary<Parameter, object>();
            foreach (var parameter in parameters)
            {
                try
                {
                    var com = (JalmenexParameterCommunication)parameter.CommunicationParameters;
                    var value = await com.ReadData(_loader, parameter);
                    if (value != null)
                    {
                        result[parameter] = value;
                    }
                }
                catch (Exception e)
                {
                    JalmenexLogging.LogErrorException(typeof(DeviceModbusCommunication), nameof(ReadParametersValues),
                        parameter.FullName ?? "", e, "");
                }
            }
            return result;
        }

        public Task<ReadWriteResult> WriteAttributes(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes)
        {
            throw new NotImplementedException();
        }

        public Task<ReadWriteResult> UpdateAttributes(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes)
        {
            throw new NotImplementedException();
        }

        public Task<Dictionary<Attribute, object>> ReadAttributesValues(IEnumerable<Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes)
        {
            throw new NotImplementedException();
        }


        /// <summary>
        /// Reads each parameter and applies the value through UpdateValueFromDevice, sorting
        /// parameters into successful, failed and out-of-range lists.
        /// </summary>
        private async Task<ReadWriteResult> UpdateJalmenexParameters(IEnumerable<Parameter> parameters)
        {
            var type = typeof(DeviceJalmenexCommunication);

            List<Parameter> successful = new List<Parameter>();
            List<Parameter> failed = new List<Parameter>();
            List<Parameter> failedOutOfRange = new List<Parameter>();
            IList<Parameter> enumerableParams = parameters as IList<Parameter> ?? parameters.ToList();
            var message = string.Empty;
            foreach (var parameter in enumerableParams)
            {
                // The cast is outside the try. A parameter whose communication parameters are not
                // JalmenexParameterCommunication throws InvalidCastException out of the whole
                // method.
                var parameterCom = (JalmenexParameterCommunication)parameter.CommunicationParameters;
                try
                {
                    var value = await parameterCom.ReadData(_loader, parameter);
                    // The update result decides the list. OutOfRange is kept apart so the final
                    // status can report it separately.
                    var result = parameter.UpdateValueFromDevice(value);
                    if (result == ParameterUpdateResult.OutOfRange)
                    {
                        JalmenexLogging.LogErrorMessage(type, nameof(UpdateJalmenexParameters), parameter.Name,
                            $"{Resources.ReadParamsOutOfRangeError}",
                            parameterCom.ToString());
                        failedOutOfRange.Add(parameter);
                        message = Resources.ReadParamsOutOfRangeError;
                    }
                    else
                    {
                        successful.Add(parameter);
                    }
                }
                catch (InvalidOperationException e)
                {
                    JalmenexLogging.LogErrorException(type, nameof(UpdateJalmenexParameters),
                        parameter.Name, e, parameterCom.ToString());
                    // Treated as a lost connection. Every parameter not yet sorted, including the
                    // current one, goes to failed, and the loop stops. Except returns distinct
                    // elements, so duplicate parameters appear once.
                    failed.AddRange(enumerableParams.Except(successful).Except(failed).Except(failedOutOfRange).ToList());
                    message = string.Format(Resources.ReadParamsDisconnectError, BrandResources.AppTitleMessage);
                    break;
                }
                catch (System.IO.IOException e)
                {
                    JalmenexLogging.LogErrorException(type, nameof(UpdateJalmenexParameters),
                        parameter.Name, e, parameterCom.ToString());
                    failed.AddRange(enumerableParams.Except(successful).Except(failed).Except(failedOutOfRange).ToList());
                    message = string.Format(Resources.ReadParamsDisconnectError, BrandResources.AppTitleMessage);
                    break;
                }
                catch (TimeoutException e)
                {
                    JalmenexLogging.LogErrorException(type, nameof(UpdateJalmenexParameters), parameter.Name, e, parameterCom.ToString());
                    // A timeout fails only this parameter and the loop continues. A later error
                    // can overwrite the message.
                    failed.Add(parameter);
                    message = string.Format(Resources.ReadParamsTimeoutError,
                        BrandResources.AppTitleMessage);
                }
                catch (Exception e)
                {
                    JalmenexLogging.LogErrorException(type, nameof(UpdateJalmenexParameters), parameter.Name, e, parameterCom.ToString());
                    failed.Add(parameter);
                    // The generic message is set only when nothing else has been recorded, while
                    // later specific errors overwrite it.
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = string.Format(Resources.ReadUnknownError,
                            BrandResources.AppTitleMessage, BrandResources.AppTitleMessageLowecase);
                    }
                }
            }

            // Example: three parameters where the first succeeds, the second is out of range and
            // the third times out. That gives one parameter in each list and returns
            // ParitalOutOfRange. With no success and no out-of-range parameter the result is
            // Failure; with successes and plain failures it is PartialRead.
            if (!failed.Any() && !failedOutOfRange.Any())
            {
                return new ReadWriteResult(successful);
            }

            if (failedOutOfRange.Any() && successful.Any())
            {
                return new ReadWriteResult(successful, failed, failedOutOfRange, ReadWriteStatus.ParitalOutOfRange, message);
            }
            if (failedOutOfRange.Any() && !successful.Any())
            {
                return new ReadWriteResult(successful, failed, failedOutOfRange, ReadWriteStatus.AllOutOfRange, message);
            }
            if (!successful.Any())
            {
                return new ReadWriteResult(successful, failed, ReadWriteStatus.Failure, message);
            }
            return new ReadWriteResult(successful, failed, ReadWriteStatus.PartialRead, message);
        }

        /// <summary>
        /// Same loop as the update version, except the result of UpdateValueFromDevice is ignored,
        /// so out-of-range values count as successful. It runs no online check.
        /// </summary>
        protected async Task<ReadWriteResult> ReadJalmenexParameters(IEnumerable<Parameter> parameters)
        {
            var type = typeof(DeviceJalmenexCommunication);

            List<Parameter> successful = new List<Parameter>();
            List<Parameter> failed = new List<Parameter>();
            IList<Parameter> enumerableParams = parameters as IList<Parameter> ?? parameters.ToList();
            var message = string.Empty;
            foreach (var parameter in enumerableParams)
            {
                var parameterCom = (JalmenexParameterCommunication)parameter.CommunicationParameters;
                try
                {
                    var value = await parameterCom.ReadData(_loader, parameter);
                    parameter.UpdateValueFromDevice(value);
                    successful.Add(parameter);
                }
                catch (InvalidOperationException e)
                {
                    JalmenexLogging.LogErrorException(type, nameof(ReadJalmenexParameters),
                        parameter.Name, e, parameterCom.ToString());
                    failed.AddRange(enumerableParams.Except(successful).Except(failed).ToList());
                    message = string.Format(Resources.ReadParamsDisconnectError, BrandResources.AppTitleMessage);
                    break;
                }
                catch (System.IO.IOException e)
                {
                    JalmenexLogging.LogErrorException(type, nameof(ReadJalmenexParameters),
                        parameter.Name, e, parameterCom.ToString());
                    failed.AddRange(enumerableParams.Except(successful).Except(failed).ToList());
                    message = string.Format(Resources.ReadParamsDisconnectError, BrandResources.AppTitleMessage);
                    break;
                }
                catch (TimeoutException e)
                {
                    JalmenexLogging.LogErrorException(type, nameof(ReadJalmenexParameters), parameter.Name, e, parameterCom.ToString());
                    failed.Add(parameter);
                    message = string.Format(Resources.ReadParamsTimeoutError,
                        BrandResources.AppTitleMessage);
                }
                catch (Exception e)
                {
                    JalmenexLogging.LogErrorException(type, nameof(ReadJalmenexParameters), parameter.Name, e, parameterCom.ToString());
                    failed.Add(parameter);
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = string.Format(Resources.ReadUnknownError,
                            BrandResources.AppTitleMessage, BrandResources.AppTitleMessageLowecase);
                    }
                }
            }

            // Example: two parameters where one times out gives PartialRead; if both fail the
            // result is Failure.
            if (!failed.Any())
            {
                return new ReadWriteResult(successful);
            }
            if (successful.Any())
            {
                return new ReadWriteResult(successful, failed, ReadWriteStatus.PartialRead, message);
            }
            return new ReadWriteResult(successful, failed, ReadWriteStatus.Failure, message);
        }

        // Конфигурирует измененные параметры
        protected async Task<ReadWriteResult> WriteJalmenexParameters(IEnumerable<Parameter> parameters)
        {
            const string method = nameof(WriteJalmenexParameters);
            // GetType() logs under the runtime type, so a derived class shows its own name.
            var type = GetType();
            var stopWatch = new System.Diagnostics.Stopwatch();
            stopWatch.Start();
            // Start, finish and elapsed time are logged in the finally block, even when an
            // exception escapes the loop.
            JalmenexLogging.LogMethodStartingFinished(type, method, "", true, "");

            List<Parameter> successful = new List<Parameter>();
            List<Parameter> failed = new List<Parameter>();
            var message = string.Empty;
            try
            {
                var parametersList = parameters.ToList();
                foreach (var parameter in parametersList)
                {
                    // The cast is outside the inner try. An InvalidCastException leaves the
                    // method, and the finally block still logs.
                    var parameterCom = (JalmenexParameterCommunication)parameter.CommunicationParameters;
                    try
                    {
                        await parameterCom.WriteData(_loader, parameter);
                        // IsChanged is cleared only after a successful write, so failed parameters
                        // stay marked as changed.
                        parameter.IsChanged = false;
                        successful.Add(parameter);
                    }
                    catch (InvalidOperationException e)
                    {
                        JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
                        // Union merges earlier failures with every parameter not yet written,
                        // including the current one, without duplicates; the loop then stops.
                        failed = failed.Union(parametersList.Except(successful)).ToList();
                        message = string.Format(Resources.WriteParamsDisconnectError, BrandResources.AppTitleMessage);
                        break;
                    }
                    catch (System.IO.IOException e)
                    {
                        JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
                        failed = failed.Union(parametersList.Except(successful)).ToList();
                        message = string.Format(Resources.WriteParamsDisconnectError, BrandResources.AppTitleMessage);
                        break;
                    }
                    catch (TimeoutException)
                    {
                        // Unlike the other branches, a timeout is not logged.
                        failed.Add(parameter);
                        message = string.Format(Resources.WriteParamsTimeoutError, BrandResources.AppTitleMessage);
                    }
                    catch (Exception e)
                    {
                        JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
                        failed.Add(parameter);
                        if (string.IsNullOrWhiteSpace(message))
                        {
                            message = string.Format(Resources.WriteUnknownError, BrandResources.AppTitleMessage);
                        }
                    }
                }

                // Example: writing three parameters where the second throws IOException gives one
                // success and two failures, and the status is PartialWrite.
                if (!failed.Any())
                {
                    return new ReadWriteResult(successful);
                }
                if (successful.Any())
                {
                    return new ReadWriteResult(successful, failed, ReadWriteStatus.PartialWrite, message);
                }
                return new ReadWriteResult(successful, failed, ReadWriteStatus.Failure, message);
            }
            finally
            {
                JalmenexLogging.LogMethodStartingFinished(type, method, "", false, "");
                stopWatch.Stop();
                JalmenexLogging.LogElapsedTime(type, method, stopWatch.Elapsed);
            }
        }

        public Task<Device> RereadDevice(string password, System.Threading.CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<bool> Ping(System.Threading.CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Creates an empty dictionary on first use, covering a null field after deserialization.
        /// </summary>
        internal Dictionary<string, IDeviceService> AvailableServices =>
            _availableServices ?? (_availableServices = new Dictionary<string, IDeviceService>());

        /// <summary>
        /// Looks up the key typeof(T).Name, so GetService&lt;OnlineCheckService&gt;() looks up
        /// "OnlineCheckService". The result is null when the key is missing or the stored object is
        /// not a T.
        /// </summary>
        public T GetService<T>() where T : class
        {
            AvailableServices.TryGetValue(typeof(T).Name, out var value);
            if (value == null)
            {
                Console.WriteLine("");
            }
            return value as T;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made by callers affect this object.
        /// </summary>
        public IDictionary<string, IDeviceService> GetServices()
        {
            return AvailableServices;
        }

        /// <summary>
        /// Runs after deserialization and adds a FirmwareAutoUpdateService only when none is
        /// registered; an existing entry is kept.
        /// </summary>
        [OnDeserialized()]
        private void OnDeserialized(StreamingContext context)
        {
            if (!AvailableServices.ContainsKey(nameof(IFirmwareAutoUpdateService)))
            {
                AvailableServices[nameof(IFirmwareAutoUpdateService)] = new FirmwareAutoUpdateService();
            }
        }

        /// <summary>
        /// Returns null when the communication parameters are null, when the cast fails, or when
        /// the read throws. The detection loop treats null as a mismatch.
        /// </summary>
        private async Task<object> TryGetValue(Parameter parameter)
        {
            try
            {
                var com = ((JalmenexParameterCommunication)parameter.CommunicationParameters);
                if (com != null)
                {
                    return await com.ReadData(_loader, parameter);
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }
    }
}
