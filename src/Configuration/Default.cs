/*
 * Gives the folders for device configurations and firmware, each defaulting to a fixed subfolder
 * under the user's local application data. Every path has a public setter, so other code can
 * redirect it at run time. Root is computed once when the type is first used, so changing one path
 * leaves the others unchanged.
 */
using System;
using System.IO;

namespace Jalmenex.Configuration
{
    /// <summary>
    /// Папки конфигураций и прошивок устройств на этом компьютере
    /// </summary>
    public static class Default
    {
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalmenex");

        public static string ModbusDevicesConfigurationPath { get; set; } = Path.Combine(Root, "ModbusDevices");

        public static string HartDevicesConfigurationPath { get; set; } = Path.Combine(Root, "HartDevices");

        public static string JalmenexDevicesConfigurationPath { get; set; } = Path.Combine(Root, "JalmenexDevices");

        public static string JalmenexFirmwareFilesPath { get; set; } = Path.Combine(Root, "Firmware");

        public static string JalmenexFirmwareLocalConfigsPath { get; set; } = Path.Combine(Root, "FirmwareConfigs");
    }
}
