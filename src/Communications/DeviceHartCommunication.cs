/*
 * Talks to one HART device over a serial port: it holds the port settings and device addresses,
 * checks that the device answers, and writes, refreshes and reads parameter values. Each public
 * parameter operation first runs the private online check, which borrows a pooled serial
 * connection, compares values from the online-check and conflict-check services, records an
 * identity hash and a long address, then releases the connection. Writing, updating and reading
 * then borrow a second pooled connection and handle parameters one at a time through each
 * parameter's HartParameterCommunication. These calls all share SharedReadBuffer and the short and
 * long addresses. Attribute, reread, ping and auto-detect operations throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Communication.HartLite;
using CommunicationManager;
using CommonFileConfigurationCommunication.Services;
using Configurer.CommonObjects;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.Exceptions;
using Configurer.CommonObjects.ProjectClasses;
using Jalmenex.CommonConfiguration.Extensions;
using Jalmenex.Common.HartConfigurations;
using Jalmenex.Common.HartConfigurations.Auxiliary;
using Jalmenex.Common.HartConfigurations.Communications;
using Jalmenex.Common.Tools.Logging;
using Attribute = Configurer.CommonObjects.ConfigurationClasses.Attribute;
using Resources = Jalmenex.Configurer.Localization.Properties.Resources;
using BrandResources = Jalmenex.Configurer.Brand.Properties.Resources;

namespace CommonFileConfigurationCommunication.Communications
{
    /// <summary>
    /// Коммуникация по протоколу Hart
    /// </summary>
    [DataContract]
    public class DeviceHartCommunication : IDeviceCommunication
    {
        #region Поля модели

        /// <summary>
        /// Скорость подключения порта
        /// </summary>
        [DataMember]
        private readonly int _baudRate;

        /// <summary>
        /// Бит четности
        /// </summary>
        [DataMember]
        private readonly Parity _parity;

        /// <summary>
        /// Количество бит данных
        /// </summary>
        [DataMember]
        private readonly int _dataBits;

        /// <summary>
        /// Количество стоп битов
        /// </summary>
        [DataMember]
        private readonly StopBits _stopBits;

        /// <summary>
        /// Имя порта
        /// </summary>
        [DataMember]
        private readonly string _serialPort;

        /// <summary>
        /// Список доступных сервисов
        /// </summary>
        [DataMember]
        private Dictionary<string, IDeviceService> _availableServices;

        #endregion

        #region Свойства

        /// <summary>
        /// Not a data member; it is read from the localized resources on every access, so it
        /// follows the current UI language.
        /// </summary>
        public string ProtocolName => Resources.HartProtocol_Name;

        /// <summary>
        /// Display text built only in the constructor as "address (port)", for example address 5 on
        /// port COM3 gives "5 (COM3)"; the exceptions thrown by the parameter operations carry this
        /// text.
        /// </summary>
        [DataMember]
        public string Address { get; private set; }

        [DataMember]
        public ShortAddress ShortAddress { get; private set; }

        /// <summary>
        /// No constructor sets this, so it stays null until an online check gets past its value
        /// checks and builds it from the command 0 data in SharedReadBuffer; every read and write
        /// receives its current value.
        /// </summary>
        [DataMember]
        public LongAddress LongAddress { get; private set; }

        [DataMember]
        public string Version { get; private set; }

        /// <summary>
        /// Not a data member: it is recomputed by each online check that gets past the value checks
        /// and is null after deserialization until then.
        /// </summary>
        public string IdentityHash { get; private set; }

        public ICommunicationSettings GetCommunicationSettings() => null;

        [DataMember]
        public string AdditionalInfo { get; private set; }

        [DataMember]
        public Device CurrentDevice { get; set; }

        [DataMember]
        public Bitmap OnlineImage { get; private set; }

        [DataMember]
        public Bitmap OfflineImage { get; private set; }

        /// <summary>
        /// Not serialized, so both constructors and OnDeserialized create it; every read and write
        /// of this instance passes the same buffer.
        /// </summary>
        public SharedReadBuffer SharedReadBuffer { get; set; }

        /// <summary>
        /// When the field is null this returns a new empty dictionary that is not stored back, so
        /// lookups find nothing and anything added to the returned dictionary is lost.
        /// </summary>
        internal Dictionary<string, IDeviceService> AvailableServices => _availableServices ??
                                                                         new Dictionary<string, IDeviceService>();

        #endregion

        #region Конструкторы

        /// <summary>
        /// Stores the serial settings used by every pooled connection request, the short address
        /// and a copy of the services map. It throws if services is null.
        /// </summary>
        public DeviceHartCommunication(byte address, string version, string additionalInfo, int baudRate,
           Parity parity, int dataBits,
           StopBits stopBits, string serialPort, IReadOnlyDictionary<string, IDeviceService> services,
           Bitmap onlineImage, Bitmap offlineImage)
        {
            _baudRate = baudRate;
            _parity = parity;
            _dataBits = dataBits;
            _stopBits = stopBits;
            _serialPort = serialPort;
            Address = $"{address} ({serialPort})";
            ShortAddress = new ShortAddress(address);

            Version = version;
            AdditionalInfo = additionalInfo;

            // ToDictionary copies only the map; the service objects are the same instances the
            // caller holds.
            _availableServices = services.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            OnlineImage = onlineImage;
            OfflineImage = offlineImage;

            // A new instance starts with an empty shared buffer, which the online check resets
            // again before use.
            SharedReadBuffer = new SharedReadBuffer();
        }

        /// <summary>
        /// Rebuilds a communication with new serial settings while keeping the version, info,
        /// images and services of an existing one. byte.Parse throws for an address that is not a
        /// number from 0 to 255.
        /// </summary>
        public DeviceHartCommunication(DeviceHartCommunication communication, SerialPortDeviceCommunicationSettings settings) :
            this(byte.Parse(settings.Address), communication.Version, communication.AdditionalInfo, settings.BaudRate,
                settings.Parity, settings.DataBits, settings.StopBits,
                settings.SerialPort, communication.AvailableServices, communication.OnlineImage, communication.OfflineImage)
        {
            // The service objects are shared with the source communication (see the dictionary
            // copy above), so this also points the source's loaders at the new settings.
            foreach (var service in communication.AvailableServices.Values.OfType<ICommunicationRequiredService>())
            {
                service.Loader.CommunicationSettings = settings;
            }
        }

        #endregion
        #region Методы
        
        /// <summary>
        /// CurrentDevice must be set; its AllDeviceParameters are passed to the private check,
        /// which may use the first one when no online-check service exists.
        /// </summary>
        public async Task<DeviceOnlineStatus> CheckIsOnline()
        {
            return await CheckIsOnline(CurrentDevice.AllDeviceParameters);
        }
        
        public Task<DeviceOnlineStatus> CheckIsAutoDetected()
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Returns Offline for any failure instead of throwing: the inner catch logs errors raised
        /// during the value checks, and the outer catch silently covers errors from getting,
        /// closing or releasing the connection. The connection is always released before returning.
        /// </summary>
        private async Task<DeviceOnlineStatus> CheckIsOnline(IEnumerable<Parameter> parameters)
        {
            try
            {
                var comCommunication = CommunicationPool.GetSerialPortConnection(
                    _serialPort, _baudRate, _parity, _dataBits, _stopBits, true);

                HartCommunicationLite hartMaster = null;
                try
                {
                    hartMaster = new HartCommunicationLite(comCommunication.Transport);
                    // A port that fails to open counts as Offline; the finally block still closes
                    // the master and returns the connection to the pool.
                    if (hartMaster.Open() != OpenResult.Ok)
                    {
                        return DeviceOnlineStatus.Offline;
                    }

                    try
                    {
                        // Clears data left by earlier exchanges so the command 0 data read below
                        // belongs to this check.
                        SharedReadBuffer.Reset();
                        var parametersArray = parameters.ToList();
                        var hashList = new List<string>();

                        // Both checks report each read value's hash through the callback, so
                        // hashList holds the online-check hashes first, then the conflict-check
                        // hashes.
                        var result = await CheckOnlineParameters(hartMaster, parametersArray, parameterHash =>
                        {
                            hashList.Add(parameterHash);
                        });
                        if (result == DeviceOnlineStatus.Offline)
                        {
                            return DeviceOnlineStatus.Offline;
                        }

                        // True when any conflict-check parameter differs from its expected value,
                        // which turns the result into Conflict.
                        var sameType = await CheckConflictParameters(hartMaster, parameterHash =>
                        {
                            hashList.Add(parameterHash);
                        });
                        // The identity is recomputed from the collected hashes; with no services
                        // present the list is empty.
                        IdentityHash = hashList.CalculateCollectionHashMd5Xor();

                        // Builds the long address from the two device type bytes and the device id
                        // in the buffer's command 0 data, so later reads and writes can use long
                        // addressing.
                        LongAddress = new LongAddress(SharedReadBuffer.Command0Buffer.DeviceType[0], SharedReadBuffer.Command0Buffer.DeviceType[1], SharedReadBuffer.Command0Buffer.DeviceId);

                        return sameType ? DeviceOnlineStatus.Conflict : DeviceOnlineStatus.Online;
                    }
                    catch (Exception e)
                    {
                        JalmenexLogging.LogErrorException(typeof(DeviceHartCommunication), "", "", e, "");
                        return DeviceOnlineStatus.Offline;
                    }
                }
                finally
                {
                    hartMaster?.Close();
                    CommunicationPool.ReleaseConnection(comCommunication);
                }
            }
            catch (Exception)
            {
                return DeviceOnlineStatus.Offline;
            }
        }
        
        /// <summary>
        /// Without an online-check service, reading the first parameter is the whole test: success
        /// means Online, and an exception (including First on an empty list) reaches the caller's
        /// catch and gives Offline. With the service, every listed value must equal its expected
        /// value.
        /// </summary>
        private async Task<DeviceOnlineStatus> CheckOnlineParameters(HartCommunicationLite hartMaster, IEnumerable<Parameter> parameters, Action<string> addParameterToHashList)
        {
            var onlineCheckService = GetService<OnlineCheckService>();
            if (onlineCheckService == null)
            {
                var parameter = parameters.First();
                var hartCommunication = (HartParameterCommunication)parameter.CommunicationParameters;
                await hartCommunication.ReadData(hartMaster, ShortAddress, LongAddress, SharedReadBuffer, parameter.Value);
            }
            else
            {
                foreach (var parameter in onlineCheckService.OnlineCheckParameters)
                {
                    var hartCommunication = (HartParameterCommunication)parameter.CommunicationParameters;
                    var data = await hartCommunication.ReadData(hartMaster, ShortAddress, LongAddress, SharedReadBuffer, parameter.Value);
                    // The first mismatch stops the loop and returns Offline, so later parameters
                    // are not read and not hashed.
                    if (!data.Equals(parameter.Value))
                    {
                        return DeviceOnlineStatus.Offline;
                    }
                    // Only matching values reach the hash list.
                    addParameterToHashList(hartCommunication.GetIdentityHashCodeMd5(data));
                }
            }

            return DeviceOnlineStatus.Online;
        }
        
        /// <summary>
        /// Unlike the online check, every conflict parameter is read and hashed even after a
        /// mismatch, so the identity hash always covers the full list.
        /// </summary>
        private async Task<bool> CheckConflictParameters(HartCommunicationLite hartMaster, Action<string> addParameterToHashList)
        {
            var conflictCheckService = GetService<ConflictCheckService>();
            if (conflictCheckService == null)
            {
                return false;
            }

            var isConflict = false;
            foreach (var parameter in conflictCheckService.ConflictCheckParameters)
            {
                var hartCommunication = (HartParameterCommunication)parameter.CommunicationParameters;
                var data = await hartCommunication.ReadData(hartMaster, ShortAddress, LongAddress, SharedReadBuffer, parameter.Value);
                // Equals compares the boxed read value with the expected one, so a value of
                // another type counts as a mismatch.
                if (!data.Equals(parameter.Value))
                {
                    isConflict = true;
                }
                addParameterToHashList(hartCommunication.GetIdentityHashCodeMd5(data));
            }

            return isConflict;
        }
        
        /// <summary>
        /// Throws DeviceConflictException or DeviceOfflineException when the check does not return
        /// Online. The check releases its connection before this method borrows a new one.
        /// </summary>
        public async Task<ReadWriteResult> WriteParameters(IEnumerable<Parameter> parameters)
        {
            // Materialised once because the list is walked by the online check and again by the
            // writer.
            var paramList = parameters as IList<Parameter> ?? parameters.ToList();

            var isOnline = await CheckIsOnline(paramList);
            if (isOnline == DeviceOnlineStatus.Conflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }
            if (isOnline != DeviceOnlineStatus.Online)
            {
                throw new DeviceOfflineException(Address);
            }

            var comCommunication = CommunicationPool.GetSerialPortConnection(
                _serialPort, _baudRate, _parity, _dataBits, _stopBits, true);

            HartCommunicationLite hartMaster = null;
            try
            {
                hartMaster = new HartCommunicationLite(comCommunication.Transport);
                // The result of Open is not checked here, so an open failure shows up as errors in
                // the write loop.
                hartMaster.Open();

                return await WriteHartParameters(hartMaster, paramList);
            }
            finally
            {
                hartMaster?.Close();
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }
        
        /// <summary>
        /// Same flow as WriteParameters, but values are read from the device and stored into the
        /// parameters.
        /// </summary>
        public async Task<ReadWriteResult> UpdateParameters(IEnumerable<Parameter> parameters)
        {
            var paramList = parameters as IList<Parameter> ?? parameters.ToList();

            var isOnline = await CheckIsOnline(paramList);
            if (isOnline == DeviceOnlineStatus.Conflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }
            if (isOnline != DeviceOnlineStatus.Online)
            {
                throw new DeviceOfflineException(Address);
            }

            var comCommunication = CommunicationPool.GetSerialPortConnection(
                _serialPort, _baudRate, _parity, _dataBits, _stopBits, true);

            HartCommunicationLite hartMaster = null;
            try
            {
                hartMaster = new HartCommunicationLite(comCommunication.Transport);
                hartMaster.Open();

                return await UpdateHartParameters(hartMaster, paramList);
            }
            finally
            {
                hartMaster?.Close();
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }
        
        /// <summary>
        /// Writes each parameter in order. A disconnect (InvalidOperationException or IOException)
        /// stops the loop, and a timeout or other error fails only that parameter. Start, finish
        /// and elapsed time are logged in every case.
        /// </summary>
        private async Task<ReadWriteResult> WriteHartParameters(HartCommunicationLite master, IEnumerable<Parameter> parameters)
        {
            const string method = "WriteHartParameters";
            var type = GetType();
            var sw = new System.Diagnostics.Stopwatch();

            sw.Start();
            JalmenexLogging.LogMethodStartingFinished(type, method, "", true, "");

            var sucessful = new List<Parameter>();
            var failed = new List<Parameter>();
            var message = string.Empty;
            try
            {
                foreach (var parameter in parameters)
                {
                    // Cleared before every write so each parameter's exchange starts from an empty
                    // buffer.
                    SharedReadBuffer.Reset();
                    var parameterCom = (HartParameterCommunication) parameter.CommunicationParameters;
                    try
                    {
                        await parameterCom.WriteData(master, ShortAddress, LongAddress, SharedReadBuffer, parameter.Value);

                        // Cleared only after the device accepted the write, so failed parameters
                        // stay marked as changed.
                        parameter.IsChanged = false;
                        sucessful.Add(parameter);
                    }
                    catch (InvalidOperationException e)
                    {
                        JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
                        // After a disconnect all parameters not yet written fail. For example,
                        // with four parameters where the second throws IOException, failed becomes
                        // {2, 3, 4} and the result is Partial with {1} successful; Union removes
                        // duplicates of items that already failed.
                        failed = failed.Union(parameters.Except(sucessful)).ToList();
                        message = string.Format(Resources.WriteParamsDisconnectError,
                            BrandResources.AppTitleMessage);
                        break;
                    }
                    catch (System.IO.IOException e)
                    {
                        JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
                        failed = failed.Union(parameters.Except(sucessful)).ToList();
                        message = string.Format(Resources.WriteParamsDisconnectError,
                            BrandResources.AppTitleMessage);
                        break;
                    }
                    catch (TimeoutException)
                    {
                        // A timeout is not logged and always replaces the message, even one set by
                        // an earlier error.
                        failed.Add(parameter);
                        message = string.Format(Resources.WriteParamsTimeoutError,
                            BrandResources.AppTitleMessage);
                    }
                    catch (Exception)
                    {
                        // The generic message is set only when no message exists, so a timeout
                        // message is kept over it.
                        failed.Add(parameter);
                        if (string.IsNullOrWhiteSpace(message))
                        {
                            message = string.Format(Resources.WriteUnknownError,
                                BrandResources.AppTitleMessage);
                        }
                    }
                }

                if (!failed.Any())
                {
                    return new ReadWriteResult(sucessful, "");
                }

                // Some successes give Partial and none give Error; an empty input yields no
                // failures and is reported as success above.
                return sucessful.Any()
                    ? new ReadWriteResult(sucessful, failed, ReadWriteStatus.Partial, message)
                    : new ReadWriteResult(sucessful, failed, ReadWriteStatus.Error, message);
            }
            finally
            {
                JalmenexLogging.LogMethodStartingFinished(type, method, "", false, "");
                sw.Stop();
                JalmenexLogging.LogElapsedTime(type, method, sw.Elapsed);
            }
        }
        
        /// <summary>
        /// Reads each parameter and stores the value through UpdateValueFromDevice. Out-of-range
        /// values are kept in a separate list from read failures. Unlike the write loop, it does
        /// not reset the shared buffer between parameters.
        /// </summary>
        private async Task<ReadWriteResult> UpdateHartParameters(HartCommunicationLite master, IEnumerable<Parameter> parameters)
        {
            const string method = "UpdateHartParameters";
            var type = typeof(DeviceHartCommunication);

            var sucessful = new List<Parameter>();
            var failed = new List<Parameter>();
            var failedOutOfRange = new List<Parameter>();
            var enumerableParams = parameters as IList<Parameter> ?? parameters.ToList();
            var message = string.Empty;
            foreach (var parameter in enumerableParams)
            {
                var parameterCom = (HartParameterCommunication)parameter.CommunicationParameters;
                try
                {
                    var value = await parameterCom.ReadData(master, ShortAddress, LongAddress, SharedReadBuffer, parameter.Value);
                    // The parameter decides whether the device value fits; OutOfRange leaves it
                    // out of the successful list.
                    var result = parameter.UpdateValueFromDevice(value);
                    if (result == ParameterUpdateResult.OutOfRange)
                    {
                        JalmenexLogging.LogErrorMessage(type, method, parameter.Name,
                            Resources.ReadParamsOutOfRangeError, parameterCom.ToString());

                        failedOutOfRange.Add(parameter);
                        message = Resources.ReadParamsOutOfRangeError;
                        // The later message assignments overwrite this one, so a timeout after an
                        // out-of-range value reports the timeout text.
                        continue;
                    }
                    

                    sucessful.Add(parameter);
                }
                catch (InvalidOperationException e)
                {
                    JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
                    // A disconnect fails every parameter not yet sorted into a list, including the
                    // current one, and stops the loop.
                    failed.AddRange(enumerableParams.Except(sucessful).Except(failed).Except(failedOutOfRange).ToList());
                    message = string.Format(Resources.ReadParamsDisconnectError,
                        BrandResources.AppTitleMessage);
                    break;
                }
                catch (System.IO.IOException e)
                {
                    JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
                    failed.AddRange(enumerableParams.Except(sucessful).Except(failed).Except(failedOutOfRange).ToList());
                    message = string.Format(Resources.ReadParamsDisconnectError,
                        BrandResources.AppTitleMessage);
                    break;
                }
                catch (TimeoutException ex)
                {
                    JalmenexLogging.LogErrorException(type, method, parameter.Name, ex, parameterCom.ToString());
                    failed.Add(parameter);
                    message = string.Format(Resources.ReadParamsTimeoutError,
                        BrandResources.AppTitleMessage);
                }
                catch (Exception e)
                {
                    JalmenexLogging.LogErrorException(type, method, parameter.Name, e, parameterCom.ToString());
                    failed.Add(parameter);
                    // The generic read message is set only when no other message exists.
                    if (string.IsNullOrWhiteSpace(message))
                    {
                        message = string.Format(Resources.ReadUnknownError,
                            BrandResources.AppTitleMessage, BrandResources.AppTitleMessageLowecase);
                    }
                }
            }

            // Example: with three parameters where the first reads, the second is out of range and
            // the third times out, this check fails. The next branch returns Partial with
            // successful {1}, failed {3} and out of range {2}, and the message is the timeout
            // text.
            if (!failed.Any() && !failedOutOfRange.Any())
            {
                return new ReadWriteResult(sucessful, "");
            }

            if (failedOutOfRange.Any() && sucessful.Any())
            {
                return new ReadWriteResult(sucessful, failed, failedOutOfRange, ReadWriteStatus.Partial,
                    message);
            }

            // Out-of-range values with no successes give Error while still passing the
            // out-of-range list.
            if (failedOutOfRange.Any() && !sucessful.Any())
            {
                return new ReadWriteResult(sucessful, failed, failedOutOfRange, ReadWriteStatus.Error, message);
            }

            // Reached only when there are read failures and no out-of-range values.
            return sucessful.Any()
                ? new ReadWriteResult(sucessful, failed, ReadWriteStatus.Partial, message)
                : new ReadWriteResult(sucessful, failed, ReadWriteStatus.Error, message);
        }

        /// <summary>
        /// Same online check and connection handling as WriteParameters, but the values are
        /// returned without changing the parameters.
        /// </summary>
        public async Task<Dictionary<Parameter, object>> ReadParametersValues(IEnumerable<Parameter> parameters)
        {
            var paramList = parameters as IList<Parameter> ?? parameters.ToList();

            var isOnline = await CheckIsOnline(paramList);
            if (isOnline == DeviceOnlineStatus.Conflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }
            if (isOnline != DeviceOnlineStatus.Online)
            {
                throw new DeviceOfflineException(Address);
            }

            var comCommunication = CommunicationPool.GetSerialPortConnection(
                _serialPort, _baudRate, _parity, _dataBits, _stopBits, true);

            HartCommunicationLite hartMaster = null;
            try
            {
                hartMaster = new HartCommunicationLite(comCommunication.Transport);
                hartMaster.Open();

                return await ReadHartParametersValues(hartMaster, paramList);
            }
            finally
            {
                hartMaster?.Close();
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }
        
        /// <summary>
        /// Errors are logged per parameter and never thrown, so a parameter whose read fails or
        /// returns null is simply absent from the dictionary.
        /// </summary>
        private async Task<Dictionary<Parameter, object>> ReadHartParametersValues(HartCommunicationLite master,
            IEnumerable<Parameter> parameters)
        {
            var result = new Dictionary<Parameter, object>();
            foreach (var parameter in parameters)
            {
                try
                {
                    var hartCommunication = (HartParameterCommunication)parameter.CommunicationParameters;
                    var data = await hartCommunication.ReadData(master, ShortAddress, LongAddress, SharedReadBuffer, parameter.Value);
                    if (data != null)
                    {
                        result[parameter] = data;
                    }
                }
                catch (Exception e)
                {
                    // FullName may be null, so an empty string is logged instead.
                    JalmenexLogging.LogErrorException(typeof(DeviceHartCommunication),
                        "ReadHartParametersValues", parameter.FullName ?? "", e, "");
                }
            }
            return result;
        }

        /// <summary>
        /// The HART communication handles no attributes; all three attribute operations always
        /// throw.
        /// </summary>
        public Task<ReadWriteResult> WriteAttributes(IEnumerable<Attribute> attributes,
            IEnumerable<Parameter> parametersWithAttributes) => throw new NotSupportedException();

        public Task<ReadWriteResult> UpdateAttributes(IEnumerable<Attribute> attributes,
            IEnumerable<Parameter> parametersWithAttributes) => throw new NotSupportedException();

        public Task<Dictionary<Attribute, object>> ReadAttributesValues(IEnumerable<Attribute> attributes,
            IEnumerable<Parameter> parametersWithAttributes) => throw new NotSupportedException();

        public Task<Device> RereadDevice(string password, System.Threading.CancellationToken cancellationToken)
            => throw new NotSupportedException();

        public Task<bool> Ping(System.Threading.CancellationToken cancellationToken) => throw new NotSupportedException();

        /// <summary>
        /// Looks services up by the short type name of T, so the map key must equal that name. It
        /// returns null when the key is missing or the stored service is not a T.
        /// </summary>
        public T GetService<T>() where T : class
        {
            AvailableServices.TryGetValue(typeof(T).Name, out var service);
            return service as T;
        }

        public IDictionary<string, IDeviceService> GetServices() => AvailableServices;
        
        /// <summary>
        /// DataContract deserialization does not run constructors and SharedReadBuffer is not a
        /// data member, so without this the buffer would be null and the first Reset in an online
        /// check would throw.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            SharedReadBuffer = new SharedReadBuffer();
        }
        #endregion
    }
}
