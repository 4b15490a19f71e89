/*
 * Builds the lookup of device services, keyed by service name, for one device from its protocol
 * name, parameter groups taken from the parameter tree, services declared in the configuration
 * file, and communication settings. CreateServices starts from the base set made by
 * CreateProtocolBasedServices, which rejects any protocol other than Modbus, Jalmenex or Hart. It
 * then adds services specific to that protocol. Next come the online check, conflict check and
 * configuration saving services, each only when its parameter group is non-empty. Last,
 * ConvertServices turns file-declared services into entries that may replace existing ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.Services;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Communications.Loaders;
using CommonFileConfigurationCommunication.Services;
using CommonFileConfigurationCommunication.Services.Firmware;
using CommonFileConfigurationCommunication.Services.HartProtocol;
using CommonFileConfigurationCommunication.Services.ModbusRtu;
using CommonFileConfigurationCommunication.Services.JalmenexProtocol;

namespace CommonFileConfigurationCommunication.Factories
{
    /// <summary>
    /// Фабрика сервисов
    /// </summary>
    internal static class ServiceFactory
    {
        /// <summary>
        /// Создание сервисов
        /// </summary>
        /// <param name="services">Сервисы</param>
        /// <param name="protocol">Протокол</param>
        /// <param name="onlineCheckParameters">Параметры для чтения статуса сети</param>
        /// <param name="conflictCheckParameters">Параметры для проверки конфликтов</param>
        /// <param name="timeServiceParameter">Параметры для сервиса времени</param>
        /// <param name="deviceInfoParameter">Параметры для сервиса информации об устройстве</param>
        /// <param name="saveConfigParameters">Параметры для сервиса сохранения конфигурации</param>
        /// <param name="rebootParameters">Параметры для перезапуска устройства</param>
        /// <param name="settings">Настройки связи с устройством</param>
        /// <returns>Загруженные сервисы</returns>
        internal static IReadOnlyDictionary<string, IDeviceService> CreateServices(
            IEnumerable<Jalmenex.CommonConfiguration.Services.BaseService> services, string protocol,
            IEnumerable<Parameter> onlineCheckParameters, IEnumerable<Parameter> conflictCheckParameters, IEnumerable<Parameter> timeServiceParameter, IEnumerable<Parameter> deviceInfoParameter, IEnumerable<Parameter> saveConfigParameters, IEnumerable<Parameter> rebootParameters, IDeviceCommunicationSettings settings)
        {
            // The base set is copied into a new mutable dictionary so entries can be added.
            // Because CreateProtocolBasedServices throws for an unknown protocol, the switch below
            // needs no default branch.
            var result = new Dictionary<string, IDeviceService>(CreateProtocolBasedServices(protocol));
            switch (protocol)
            {
                case "Jalmenex":
                {
                    // One loader instance is shared by the time and info services created in this
                    // branch.
                    var loader = new JalmenexMasterLoader
                    {
                        CommunicationSettings = settings
                    };

                    if (timeServiceParameter != null && timeServiceParameter.Any())
                    {
                        // Only the first time parameter is used. Its communication parameters must
                        // be JalmenexParameterCommunication, or the cast throws
                        // InvalidCastException.
                        var timePar = (JalmenexParameterCommunication)timeServiceParameter.First().CommunicationParameters;
                        var timeService = new JalmenexTimeService(loader, timePar.Hash, timePar.ChannelIndex, timePar.Index,
                            timePar.Converter);
                        // Add throws ArgumentException on a duplicate key. The Jalmenex base set
                        // holds only the read/write entry, so this key and the info key cannot
                        // clash with it.
                        result.Add(typeof(ITimeService).Name, timeService);
                    }

                    if (deviceInfoParameter != null && deviceInfoParameter.Any())
                    {
                        result.Add(typeof(IInfoService).Name,
                            new JalmenexInfoService(loader, deviceInfoParameter));
                    }

                    // The auto-update service is added for every Jalmenex device, whatever the
                    // parameter groups hold. Its key is a literal string, not an interface name.
                    result.Add("IFirmwareAutoUpdateService", new FirmwareAutoUpdateService());
                    break;
                }
                case "Modbus":
                {
                    // A Modbus device gets a reboot service only when reboot parameters exist. A
                    // Hart device gets one in every case.
                    if (rebootParameters != null && rebootParameters.Any())
                        result.Add(typeof(IRebootService).Name, new ModbusProtocolRebootService(rebootParameters));
                    break;
                }
                case "Hart":
                {
                    // Both Hart services are built from the communication settings alone, not from
                    // tree parameters.
                    result.Add(typeof(IZeroAdjustmentService).Name, new ZeroAdjustmentService(settings));
                    result.Add(typeof(IRebootService).Name, new RebootService(settings));
                    break;
                }
            }

            // These three keys are literal strings. They are added after the protocol branch, and
            // Add would throw if a key were already present.
            if (onlineCheckParameters != null && onlineCheckParameters.Any())
            {
                result.Add("OnlineCheckService", new OnlineCheckService(onlineCheckParameters));
            }

            if (conflictCheckParameters != null && conflictCheckParameters.Any())
            {
                result.Add("ConflictCheckService", new ConflictCheckService(conflictCheckParameters));
            }
            if (saveConfigParameters != null && saveConfigParameters.Any())
            {
                result.Add("SaveConfigService", new SaveConfigService(saveConfigParameters));
            }
            // The indexer, unlike Add, overwrites an existing key, so a later file service
            // replaces an earlier entry of the same name. For example, two firmware services leave
            // only the last one. Entries with a blank name are skipped.
            foreach (var baseService in services)
            {
                var (serviceName, service) = ConvertServices(baseService, settings);
                if (!string.IsNullOrWhiteSpace(serviceName))
                    result[serviceName] = service;
            }
            return result;
        }

        private static (string serviceName, IDeviceService service)
            ConvertServices(Jalmenex.CommonConfiguration.Services.BaseService service, IDeviceCommunicationSettings settings)
        {
            switch (service)
            {
                case Jalmenex.CommonConfiguration.Services.FirmwarePr200Service firmwarePr200Service:
                {
                    // When the settings are not SerialPortDeviceCommunicationSettings, the `as`
                    // cast gives null and the loader receives null.
                    var loader = new Pr200Loader(settings as SerialPortDeviceCommunicationSettings);
                    return ("IFirmwareUpdateService", new FirmwareLocalUpdateService(firmwarePr200Service.FirmwareInfoFileName, loader));
                }
            }

            // Service types not matched above yield an empty name, which CreateServices uses as
            // the signal to skip them.
            return (string.Empty, null);
        }
        /// <summary>
        /// Создание сервисов, зависимых от протокола
        /// </summary>
        /// <param name="protocol">Протокол</param>
        /// <returns>используемые для протокола сервисы</returns>
        private static Dictionary<string, IDeviceService> CreateProtocolBasedServices(string protocol)
        {
            // Every supported protocol gets a ReadWriteService. Modbus also gets its protocol info
            // service, named from a localized resource.
            switch (protocol)
            {
                case "Modbus":
                    return new Dictionary<string, IDeviceService>
                    {
                        {
                            typeof(IProtocolInfoService).Name,
                            new ModbusProtocolInfo(Jalmenex.Configurer.Localization.Properties.Resources.ModbusRtu)
                        },

                        {
                            typeof(IReadWriteService).Name,
                            new ReadWriteService()
                        },
                    };
                case "Jalmenex":
                    return new Dictionary<string, IDeviceService>
                    {
                        {
                            typeof(IReadWriteService).Name,
                            new ReadWriteService()
                        },
                    };
                case "Hart":
                    return new Dictionary<string, IDeviceService>
                    {
                        {
                            typeof(IReadWriteService).Name,
                            new ReadWriteService()
                        },
                    };
                default:
                    // The protocol string is passed as the exception's parameter-name argument.
                    throw new ArgumentOutOfRangeException(protocol);
            }
        }
    }
}
