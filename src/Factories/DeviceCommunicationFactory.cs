/*
 * Creates the device communication object that matches a protocol name. "Modbus" and "Hart" expect
 * SerialPortDeviceCommunicationSettings and parse the device address as a byte. "Jalmenex" passes
 * its own settings type through whole. The services, version and online/offline images are
 * forwarded to every protocol.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using CommonFileConfigurationCommunication.Communications;
using Configurer.CommonObjects.CommunicationClasses;

namespace CommonFileConfigurationCommunication.Factories
{
    internal static class DeviceCommunicationFactory
    {
        internal static IDeviceCommunication CreateCommunication(string configurationProtocol, IReadOnlyDictionary<string, IDeviceService> services, IDeviceCommunicationSettings settings, Bitmap onlineImage, Bitmap offlineImage, string version = "")
        {
            // Matching is exact and case-sensitive, so "modbus" falls to the default branch, which
            // throws ArgumentException.
            switch (configurationProtocol)
            {
                case "Modbus":
                    // The cast throws InvalidCastException if the caller supplies settings of
                    // another type.
                    var modbusSettings = (SerialPortDeviceCommunicationSettings)settings;
                    // byte.Parse accepts only 0 to 255, so an address of "247" works, "300" throws
                    // OverflowException and "abc" throws FormatException.
                    return new DeviceModbusSerialCommunication(
                        byte.Parse(settings.Address),
                        version,
                        onlineImage,
                        offlineImage,
                        "",
                        modbusSettings.BaudRate,
                        modbusSettings.Parity,
                        modbusSettings.DataBits,
                        modbusSettings.StopBits,
                        modbusSettings.SerialPort,
                        services);
                case "Jalmenex":
                    return new DeviceJalmenexCommunication(
                        (JalmenexSerialPortDeviceCommunicationSettings)settings,
                        version,
                        onlineImage,
                        offlineImage,
                        "",
                        services);
                case "Hart":
                    var hartSettings = (SerialPortDeviceCommunicationSettings)settings;
                    // The argument order differs from the Modbus constructor: here the images come
                    // last, after services.
                    return new DeviceHartCommunication(byte.Parse(settings.Address),
                        version,
                        "",
                        hartSettings.BaudRate,
                        hartSettings.Parity,
                        hartSettings.DataBits,
                        hartSettings.StopBits,
                        hartSettings.SerialPort,
                        services,
                        onlineImage,
                        offlineImage);
                default:
                    throw new ArgumentException(nameof(configurationProtocol));
            }
        }
    }
}
