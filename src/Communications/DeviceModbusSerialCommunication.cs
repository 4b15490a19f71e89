/*
 * Talks Modbus RTU over a serial port to one device at a fixed address: it reads and writes the
 * device's parameters and attributes, and decides whether the device is online, auto-detected,
 * offline or in conflict. Each public read or write first runs the private online check. That
 * check borrows a pooled serial connection, reads the online-check and then the conflict-check
 * parameters, and stores an identity hash built from the values read. Only an OnlineUnmanaged
 * result lets the operation go on; a conflict or offline result throws. The operation then borrows
 * a connection again, wraps it in an RTU master with a timeout from settings, hands off to
 * base-class helpers, and releases the connection in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CommonFileConfigurationCommunication.Options;
using CommonFileConfigurationCommunication.Properties;
using CommonFileConfigurationCommunication.Services;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.Exceptions;
using Configurer.CommonObjects.ProjectClasses;
using CommunicationManager;
using Modbus.Device;
using Jalmenex.Common.ModbusConfigurations.Communications;
using Jalmenex.Common.Tools.Logging;
using Jalmenex.CommonConfiguration.Extensions;

namespace CommonFileConfigurationCommunication.Communications
{
    [DataContract]
    public class DeviceModbusSerialCommunication : DeviceModbusCommunication
    {
        /// <summary>
        /// The serial line settings are serialized with the data contract and, being readonly, are
        /// fixed once the constructor runs; every connection request passes all five of them to the
        /// pool.
        /// </summary>
        [DataMember] private readonly int _baudRate;
        [DataMember] private readonly Parity _parity;
        [DataMember] private readonly int _dataBits;
        [DataMember] private readonly StopBits _stopBits;
        [DataMember] private readonly string _serialPort;

        /// <summary>
        /// Falls back to 150 when the setting is null or empty; otherwise it parses the setting on
        /// every access, so a non-numeric setting makes int.Parse throw wherever the timeout is
        /// read.
        /// </summary>
        public static int ModbusReadTimeout =>
            string.IsNullOrEmpty(Settings.Default.ModbusReadWriteTimeout)
                ? 150
                : int.Parse(Settings.Default.ModbusReadWriteTimeout);

        /// <summary>
        /// Reads the same setting as the read timeout, so the read and write timeouts always have
        /// the same value.
        /// </summary>
        public static int ModbusWriteTimeout =>
            string.IsNullOrEmpty(Settings.Default.ModbusReadWriteTimeout)
                ? 150
                : int.Parse(Settings.Default.ModbusReadWriteTimeout);

        /// <summary>
        /// The display name joins address and port, e.g. address 5 on COM3 gives "5 (COM3)".
        /// </summary>
        public DeviceModbusSerialCommunication(byte address, string version, Bitmap onlineImage, Bitmap offlineImage,
            string additionalInfo, int baudRate, Parity parity, int dataBits, StopBits stopBits, string serialPort,
            IReadOnlyDictionary<string, IDeviceService> services)
            : base(string.Format("{0} ({1})", address, serialPort), address, version, onlineImage, offlineImage,
                additionalInfo, services)
        {
            _baudRate = baudRate;
            _parity = parity;
            _dataBits = dataBits;
            _stopBits = stopBits;
            _serialPort = serialPort;
        }

        /// <summary>
        /// Takes version, images, info and services from an existing communication, but takes the
        /// address and line settings from the new settings; byte.Parse throws if the address text
        /// is not a whole number from 0 to 255.
        /// </summary>
        public DeviceModbusSerialCommunication(DeviceModbusSerialCommunication communication,
            SerialPortDeviceCommunicationSettings settings)
            : base(
                  settings.Address + " (" + settings.SerialPort + ")", byte.Parse(settings.Address),
                communication.Version, communication.OnlineImage, communication.OfflineImage,
                communication.AdditionalInfo, communication.AvailableServices)
        {
            // Each service that needs communication gets its loader pointed at the new settings,
            // so its later loads use this port and address.
            foreach (var service in communication.AvailableServices.Values.OfType<ICommunicationRequiredService>())
            {
                service.Loader.CommunicationSettings = settings;
            }
            _baudRate = settings.BaudRate;
            _parity = settings.Parity;
            _dataBits = settings.DataBits;
            _stopBits = settings.StopBits;
            _serialPort = settings.SerialPort;
        }

        public override ICommunicationSettings GetCommunicationSettings()
        {
            // Serial communication hands back null here instead of a settings object.
            return null;
        }

        public override async Task<DeviceOnlineStatus> CheckIsOnline()
        {
            // Checks against all of the current device's parameters; the list only matters when
            // there is no online-check service, in which case only its first entry is read.
            return await CheckIsOnline(CurrentDevice.AllDeviceParameters);
        }

        public override async Task<DeviceOnlineStatus> CheckIsAutoDetected()
        {
            // A parameter counts only if it has communication settings, one of the three listed
            // access rights, and an auto-discovery option.
            List<Parameter> onlineParameters = CurrentDevice.AllDeviceParameters
                .Where(parameter => (parameter.AccessRights == AccessRights.ReadOnly ||
                                     parameter.AccessRights == AccessRights.ReadWrite ||
                                     parameter.AccessRights == AccessRights.WriteOnly) &&
                                    parameter.CommunicationParameters != null && parameter.Options.Any(option => option is AutoDiscoverDeviceOption)).ToList();
            List<Parameter> versionParameters = CurrentDevice.AllDeviceParameters
                .Where(parameter => (parameter.AccessRights == AccessRights.ReadOnly ||
                                     parameter.AccessRights == AccessRights.ReadWrite ||
                                     parameter.AccessRights == AccessRights.WriteOnly) &&
                                    parameter.CommunicationParameters != null && parameter.Options.Any(option => option is VersionInfoOption)).ToList();
            // Detection needs at least one auto-discovery parameter and at least one version-info
            // parameter; the version parameters are used only for this presence test.
            if (!onlineParameters.Any() || !versionParameters.Any())
            {
                return DeviceOnlineStatus.Offline;
            }
            // The connection is borrowed only after the early return, so a device with no
            // candidate parameters never touches the port.
            SerialConnection comCommunication = CommunicationPool.GetSerialPortConnection(_serialPort, _baudRate, _parity,
                _dataBits, _stopBits, false);
            try
            {
                // Detection only reads, so only the read timeout is set.
                var master = ModbusSerialMaster.CreateRtu(comCommunication.Transport);
                master.Transport.ReadTimeout = ModbusReadTimeout;
                foreach (var onlineParameter in onlineParameters)
                {
                    //костыль не позволяющий обнаружить устройство данной разработки
                    //(ибо на некоторых параметрах ычитывание с отключенного устройства действительно проходит без ошибки)
                    var data = await ReadParameterOrNull(master, onlineParameter);
                    // A failed read, which comes back as null, or a value that differs from the
                    // parameter's configured value rejects the device; every auto-discovery
                    // parameter must match for detection to succeed.
                    if (data == null || !IsDefaultValueEqualToReadValue(onlineParameter, data))
                    {
                        return DeviceOnlineStatus.Offline;
                    }
                }             
                return DeviceOnlineStatus.OnlineUnmanaged;
            }
            finally
            {
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }

        public override async Task<ReadWriteResult> WriteParameters(IEnumerable<Parameter> parameters)
        {
            // Reuses the sequence if it is already a list, so a lazy sequence is enumerated only
            // once across the online check and the write.
            var paramList = parameters as IList<Parameter> ?? parameters.ToList();
            // The online check borrows and releases its own connection before this method borrows
            // one again for the write.
            var isOnline = await CheckIsOnline(paramList);
            if (isOnline == DeviceOnlineStatus.OnlineConflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }
            // Any status other than OnlineUnmanaged, Offline included, is reported as an offline
            // device.
            if (isOnline != DeviceOnlineStatus.OnlineUnmanaged)
            {
                throw new DeviceOfflineException(Address);
            }
            SerialConnection comCommunication = CommunicationPool.GetSerialPortConnection(_serialPort, _baudRate,
                _parity, _dataBits, _stopBits, false);
            try
            {
                var master = ModbusSerialMaster.CreateRtu(comCommunication.Transport);
                master.Transport.WriteTimeout = ModbusWriteTimeout;
                var result = await WriteModbusParameters(master, ModbusAddress, paramList);
                // Save parameters are written only after the main write fully succeeds.
                if (result.Status == ReadWriteStatus.Success)
                {
                    // Without a save service, the main write result is returned unchanged.
                    var saveService = GetService<SaveConfigService>();
                    if (saveService != null)
                    {
                        var saveResult = await WriteModbusParameters(master, ModbusAddress,
                            saveService.SaveConfigParameters.ToList());
                        if (saveResult.Status != ReadWriteStatus.Success)
                        {
                            // A failed save keeps the parameters updated by the main write but
                            // reports the save's failed parameters and message with Error status.
                            result = new ReadWriteResult(result.UpdatedParameters, saveResult.FailedParameters,
                                ReadWriteStatus.Error,
                                saveResult.Message);
                        }
                    }
                }
                return result;
            }
            finally
            {
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }

        public override async Task<ReadWriteResult> UpdateParameters(IEnumerable<Parameter> parameters)
        {
            var paramList = parameters as IList<Parameter> ?? parameters.ToList();
            var isOnline = await CheckIsOnline(paramList);
            if (isOnline == DeviceOnlineStatus.OnlineConflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }
            if (isOnline != DeviceOnlineStatus.OnlineUnmanaged)
            {
                throw new DeviceOfflineException(Address);
            }
            SerialConnection comCommunication = CommunicationPool.GetSerialPortConnection(_serialPort, _baudRate,
                _parity, _dataBits, _stopBits, false);
            try
            {
                var master = ModbusSerialMaster.CreateRtu(comCommunication.Transport);
                // This method sets only the read timeout, like the read operations below, and
                // leaves the write timeout at its existing value.
                master.Transport.ReadTimeout = ModbusReadTimeout;
                return await UpdateModbusParameters(master, ModbusAddress, paramList);
            }
            finally
            {
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }

        public override async Task<Dictionary<Parameter, object>> ReadParametersValues(
            IEnumerable<Parameter> parameters)
        {
            var paramList = parameters as IList<Parameter> ?? parameters.ToList();
            var isOnline = await CheckIsOnline(paramList);
            if (isOnline == DeviceOnlineStatus.OnlineConflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }
            if (isOnline != DeviceOnlineStatus.OnlineUnmanaged)
            {
                throw new DeviceOfflineException(Address);
            }
            SerialConnection comCommunication = CommunicationPool.GetSerialPortConnection(_serialPort, _baudRate,
                _parity, _dataBits, _stopBits, false);
            try
            {
                var master = ModbusSerialMaster.CreateRtu(comCommunication.Transport);
                master.Transport.ReadTimeout = ModbusReadTimeout;
                return await ReadModbusParametersValues(master, ModbusAddress, paramList);
            }
            finally
            {
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }

        public override async Task<ReadWriteResult> WriteAttributes(IEnumerable<Configurer.CommonObjects.ConfigurationClasses.Attribute> attributes,
            IEnumerable<Parameter> parametersWithAttributes)
        {
            var paramList = parametersWithAttributes as IList<Parameter> ?? parametersWithAttributes.ToList();
            // The online check runs against the parameters that own the attributes, not against
            // the attributes themselves.
            var isOnline = await CheckIsOnline(paramList);
            if (isOnline == DeviceOnlineStatus.OnlineConflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }
            if (isOnline != DeviceOnlineStatus.OnlineUnmanaged)
            {
                throw new DeviceOfflineException(Address);
            }
            // Attributes are turned into a list only after the device has passed the online check.
            var attributesList = attributes as IList<Configurer.CommonObjects.ConfigurationClasses.Attribute> ?? attributes.ToList();
            SerialConnection comCommunication = CommunicationPool.GetSerialPortConnection(_serialPort, _baudRate,
                _parity, _dataBits, _stopBits, false);
            try
            {
                var master = ModbusSerialMaster.CreateRtu(comCommunication.Transport);
                master.Transport.WriteTimeout = ModbusWriteTimeout;
                return await WriteModbusAttributes(master, ModbusAddress, attributesList);
            }
            finally
            {
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }

        public override async Task<ReadWriteResult> UpdateAttributes(IEnumerable<Configurer.CommonObjects.ConfigurationClasses.Attribute> attributes,
            IEnumerable<Parameter> parametersWithAttributes)
        {
            var paramList = parametersWithAttributes as IList<Parameter> ?? parametersWithAttributes.ToList();
            var isOnline = await CheckIsOnline(paramList);
            if (isOnline == DeviceOnlineStatus.OnlineConflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }
            if (isOnline != DeviceOnlineStatus.OnlineUnmanaged)
            {
                throw new DeviceOfflineException(Address);
            }
            var attributesList = attributes as IList<Configurer.CommonObjects.ConfigurationClasses.Attribute> ?? attributes.ToList();
            SerialConnection comCommunication = CommunicationPool.GetSerialPortConnection(_serialPort, _baudRate,
                _parity, _dataBits, _stopBits, false);
            try
            {
                var master = ModbusSerialMaster.CreateRtu(comCommunication.Transport);
                master.Transport.ReadTimeout = ModbusReadTimeout;
                return await UpdateModbusAttributes(master, ModbusAddress, attributesList);
            }
            finally
            {
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }

        public override async Task<Dictionary<Configurer.CommonObjects.ConfigurationClasses.Attribute, object>> ReadAttributesValues(
            IEnumerable<Configurer.CommonObjects.ConfigurationClasses.Attribute> attributes, IEnumerable<Parameter> parametersWithAttributes)
        {
            var paramList = parametersWithAttributes as IList<Parameter> ?? parametersWithAttributes.ToList();
            var isOnline = await CheckIsOnline(paramList);
            if (isOnline == DeviceOnlineStatus.OnlineConflict)
            {
                throw new DeviceConflictException(Address, CurrentDevice.Id, false);
            }
            if (isOnline != DeviceOnlineStatus.OnlineUnmanaged)
            {
                throw new DeviceOfflineException(Address);
            }
            var attributesList = attributes as IList<Configurer.CommonObjects.ConfigurationClasses.Attribute> ?? attributes.ToList();
            SerialConnection comCommunication = CommunicationPool.GetSerialPortConnection(_serialPort, _baudRate,
                _parity, _dataBits, _stopBits, false);
            try
            {
                var master = ModbusSerialMaster.CreateRtu(comCommunication.Transport);
                master.Transport.ReadTimeout = ModbusReadTimeout;
                return await ReadModbusAttributesValues(master, ModbusAddress, attributesList);
            }
            finally
            {
                CommunicationPool.ReleaseConnection(comCommunication);
            }
        }

        public override Task<Device> RereadDevice(string password, CancellationToken cancellationToken)
        {
            // Rereading the device is not supported over this transport; every call throws.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reports failures as a status instead of throwing: an error while getting a connection is
        /// caught by the outer handler, and an error while reading is logged; both give Offline.
        /// </summary>
        private async Task<DeviceOnlineStatus> CheckIsOnline(IEnumerable<Parameter> parameters)
        {
            try
            {
                SerialConnection comCommunication = CommunicationPool.GetSerialPortConnection(_serialPort, _baudRate,
                   _parity, _dataBits, _stopBits, false);
                try
                {
                    var master = ModbusSerialMaster.CreateRtu(comCommunication.Transport);
                    master.Transport.ReadTimeout = ModbusReadTimeout;
                    try
                    {
                        var paramList = parameters.ToList();
                        // Hashes from the online and conflict reads go into one list in that
                        // order; they are combined into IdentityHash only when the device is not
                        // offline.
                        var hashList = new List<string>();
                        if (await CheckOnlineParameters(master, paramList, parameterHash => hashList.Add(parameterHash)) == DeviceOnlineStatus.Offline)
                        {
                            return DeviceOnlineStatus.Offline;
                        }
                        // The conflict check runs on the same master and connection, before the
                        // connection is released.
                        var isConflict = await CheckConflictParameters(master, parameterHash => hashList.Add(parameterHash));
                        IdentityHash = hashList.CalculateCollectionHashMd5Xor();
                        // e.g. online parameters that match but a conflict parameter that differs
                        // give OnlineConflict, and the public operations turn that into
                        // DeviceConflictException.
                        return isConflict ? DeviceOnlineStatus.OnlineConflict : DeviceOnlineStatus.OnlineUnmanaged;
                    }
                    catch (Exception e)
                    {
                        JalmenexLogging.LogErrorException(typeof(DeviceModbusSerialCommunication),
                        "", "", e, "");
                        // Any exception from the reads, including a timeout or an empty parameter
                        // list, ends up here as Offline after logging.
                        return DeviceOnlineStatus.Offline;
                    }
                }
                finally
                {
                    CommunicationPool.ReleaseConnection(comCommunication);
                }
            }
            catch (Exception)
            {
                return DeviceOnlineStatus.Offline;
            }
        }

        /// <summary>
        /// опраршивает обозначенные в конфигурации параметры и определяет работает ли устройство на заданных параметрах
        /// </summary>
        /// <returns>DeviceOnlineStatus</returns>
        private async Task<DeviceOnlineStatus> CheckOnlineParameters(ModbusSerialMaster master, IEnumerable<Parameter> parameters, Action<string> addParameterToHashList)
        {
            var onlineCheck = GetService<OnlineCheckService>();
            if (onlineCheck == null)
            {
                //для устройств, где не определён сервис проверки работает простая логика: опрос первого параметра
                var firstParameter = parameters.First();
                var communication = (ModbusParameterCommunication)firstParameter.CommunicationParameters;
                // The value read is thrown away; the device counts as online as long as the read
                // completes without an exception.
                await communication.ReadData(master, ModbusAddress, firstParameter.Value);
            }
            else
            {
                //однако устройства со сложной структурой данных требуют особой логики определения связи
                foreach (var parameter in onlineCheck.OnlineCheckParameters)
                {
                    // The cast assumes every online-check parameter uses Modbus communication; any
                    // other kind throws, and the caller reports Offline.
                    var communication = (ModbusParameterCommunication)parameter.CommunicationParameters;
                    var data = await communication.ReadData(master, ModbusAddress, parameter.Value);
                    // Any missing value or any value that differs from the configured one ends the
                    // check at once, so later online-check parameters are not read.
                    if (data == null || !IsDefaultValueEqualToReadValue(parameter, data))
                    {
                        return DeviceOnlineStatus.Offline;
                    }
                    // Only values that passed the comparison reach the hash list, in service
                    // order.
                    addParameterToHashList(communication.GetIdentityHashCodeMd5(data));
                }
            }
            return DeviceOnlineStatus.OnlineUnmanaged;
        }

        /// <summary>
        /// опрашивает обозначенные в конфигурации параметры и определяет работает ли другое устройство с такими же настройками
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckConflictParameters(ModbusSerialMaster master, Action<string> addParameterToHashList)
        {
            // A device with no conflict-check service is never reported as in conflict.
            var conflictCheck = GetService<ConflictCheckService>();
            if (conflictCheck == null)
            {
                return false;
            }
            var isConflict = false;
            // Every parameter is read even after a mismatch, so all hashes are collected; one
            // mismatch or null value is enough to report a conflict.
            foreach (var parameter in conflictCheck.ConflictCheckParameters)
            {
                var communication = (ModbusParameterCommunication)parameter.CommunicationParameters;
                // Exceptions from this read are not caught here; the caller logs them and reports
                // Offline rather than a conflict.
                var data = await communication.ReadData(master, ModbusAddress, parameter.Value);
                if (data == null || !IsDefaultValueEqualToReadValue(parameter, data))
                {
                    isConflict = true;
                }
                addParameterToHashList(communication.GetIdentityHashCodeMd5(data));
            }
            return isConflict;
        }

        /// <summary>
        /// For string values, trailing whitespace is trimmed from the read value and the two are
        /// compared using the current culture, e.g. a read "ABC  " matches a configured "ABC";
        /// other types use Equals on the read value, so a boxed int 5 does not equal a configured
        /// long 5.
        /// </summary>
        private static bool IsDefaultValueEqualToReadValue(Parameter parameter, object readValue)
        {
            if (parameter.Value is string value)
            {
                // readValue must be non-null here; callers check for null before calling.
                return string.Equals(value, readValue.ToString().TrimEnd(),
                    StringComparison.CurrentCulture);
            }
            return readValue.Equals(parameter.Value);
        }

        /// <summary>
        /// считывает параметр и возвращает null в случае ошибки чтения
        /// </summary>
        /// <param name="master">мастер</param>
        /// <param name="onlineParameter">параметр</param>
        /// <returns>считанное значение/null</returns>
        private async Task<object> ReadParameterOrNull(ModbusSerialMaster master, Parameter onlineParameter)
        {
            try
            {
                // A failed cast or a failed read both come back as null, which the auto-detect
                // loop treats as a mismatch.
                var communication = (ModbusParameterCommunication)onlineParameter.CommunicationParameters;
                return await communication.ReadData(master, ModbusAddress, onlineParameter.Value);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
