/*
 * Chooses the 32-pixel icons that show a device as on or off, based on its protocol and its
 * catalog group. Modbus and Hart devices share one pair of tables and Jalmenex devices use
 * another. The keys are localized group-name strings from Resources. A group missing from a table
 * falls back to a default icon. A protocol outside these three throws ArgumentException, which
 * DeviceFactory catches and records as a critical status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using UIThemes;
using Jalmenex.Configurer.Localization.Properties;

namespace CommonFileConfigurationCommunication.Factories
{
    public static class DeviceImageFactory
    {
        /// <summary>
        /// "On" icons for Modbus and Hart groups. Every group maps to DeviceMX110 except Sensors,
        /// which uses SensorOn. The keys are filled with Dictionary.Add, so if two Resources
        /// strings resolved to the same text, the type initializer would throw and every member of
        /// this class would become unusable.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> ModbusDeviceOnImages = new Dictionary
            <string, Bitmap>
        {
            {Resources.GroupNameControllersPumps, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameControllersSystems, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameFrequency, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameImpulseCounter, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameIndication, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameMeasurers, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameMeasurersCircuits, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesAI, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesAO, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesCircuits, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesDI, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesDio, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesDO, Icons32Pixel.DeviceMX110},
            {Resources.GroupNamePanels, Icons32Pixel.DeviceMX110},
            {Resources.GroupNamePid, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameProgrammable, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameRegulators, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameSensors, Icons32Pixel.SensorOn},
            {Resources.GroupNameTachometer, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameTimers, Icons32Pixel.DeviceMX110}
        };

        /// <summary>
        /// Mirrors ModbusDeviceOnImages key for key with the gray or "off" variants. Any group
        /// added to one table needs a matching entry here, or the off lookup falls back to
        /// SensorOff while the on icon comes from the table.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> ModbusDeviceOffImages = new Dictionary
            <string, Bitmap>
        {
            {Resources.GroupNameControllersPumps, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameControllersSystems, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameFrequency, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameImpulseCounter, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameIndication, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameMeasurers, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameMeasurersCircuits, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesAI, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesAO, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesCircuits, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesDI, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesDio, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesDO, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNamePanels, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNamePid, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameProgrammable, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameRegulators, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameSensors, Icons32Pixel.SensorOff},
            {Resources.GroupNameTachometer, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameTimers, Icons32Pixel.DeviceMX110Gray}
        };

        /// <summary>
        /// "On" icons for Jalmenex groups. It holds every Modbus group plus screen-type groups such
        /// as Ktr121, Suna121/122, Trm1032/1032m/1033, KXY, KAT1 and KOS1, which map to ScreenOn.
        /// Unlike the Modbus table, Sensors maps to DeviceMX110 here.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> JalmenexDeviceOnImages = new Dictionary<string, Bitmap>
        {
            {Resources.GroupNameControllersPumps, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameControllersSystems, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameFrequency, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameImpulseCounter, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameIndication, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameKtr121, Icons32Pixel.ScreenOn},
            {Resources.GroupNameMeasurers, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameMeasurersCircuits, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesAI, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesAO, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesCircuits, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesDI, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesDio, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameModulesDO, Icons32Pixel.DeviceMX110},
            {Resources.GroupNamePanels, Icons32Pixel.DeviceMX110},
            {Resources.GroupNamePid, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameProgrammable, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameRegulators, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameSensors, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameSuna121, Icons32Pixel.ScreenOn},
            {Resources.GroupNameSuna122, Icons32Pixel.ScreenOn},
            {Resources.GroupNameTachometer, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameTimers, Icons32Pixel.DeviceMX110},
            {Resources.GroupNameTrm1032, Icons32Pixel.ScreenOn},
            {Resources.GroupNameTrm1032m, Icons32Pixel.ScreenOn},
            {Resources.GroupNameTrm1033, Icons32Pixel.ScreenOn},
            {Resources.GroupNameKXY, Icons32Pixel.ScreenOn},
            {Resources.GroupNameKAT1, Icons32Pixel.ScreenOn},
            {Resources.GroupNameKOS1, Icons32Pixel.ScreenOn}
        };

        /// <summary>
        /// Gray/"off" counterpart of JalmenexDeviceOnImages, with the same keys. Screen-type groups
        /// map to ScreenOff and the rest map to DeviceMX110Gray.
        /// </summary>
        private static readonly Dictionary<string, Bitmap> JalmenexDeviceOffImages = new Dictionary<string, Bitmap>
        {
            {Resources.GroupNameControllersPumps, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameControllersSystems, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameFrequency, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameImpulseCounter, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameIndication, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameKtr121, Icons32Pixel.ScreenOff},
            {Resources.GroupNameMeasurers, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameMeasurersCircuits, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesAI, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesAO, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesCircuits, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesDI, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesDio, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameModulesDO, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNamePanels, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNamePid, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameProgrammable, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameRegulators, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameSensors, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameSuna121, Icons32Pixel.ScreenOff},
            {Resources.GroupNameSuna122, Icons32Pixel.ScreenOff},
            {Resources.GroupNameTachometer, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameTimers, Icons32Pixel.DeviceMX110Gray},
            {Resources.GroupNameTrm1032, Icons32Pixel.ScreenOff},
            {Resources.GroupNameTrm1032m, Icons32Pixel.ScreenOff},
            {Resources.GroupNameTrm1033, Icons32Pixel.ScreenOff},
            {Resources.GroupNameKXY, Icons32Pixel.ScreenOff},
            {Resources.GroupNameKAT1, Icons32Pixel.ScreenOff},
            {Resources.GroupNameKOS1, Icons32Pixel.ScreenOff}
        };

        /// <summary>
        /// Looks up catalog in the table for the protocol's family. Protocol names are matched by
        /// ordinary string equality against the localized Resources values. A null catalog makes
        /// TryGetValue throw ArgumentNullException.
        /// </summary>
        public static Bitmap GetDeviceOnImage(string protocolName, string catalog)
        {
            if (protocolName == Resources.Modbus || protocolName == Resources.Hart)
            {
                Bitmap image;
                // A group that only the Jalmenex table knows falls back to SensorOn here. For
                // example, Resources.Hart with GroupNameTrm1032 misses the Modbus table and
                // returns SensorOn, not ScreenOn.
                return !ModbusDeviceOnImages.TryGetValue(catalog, out image)
                    ? Icons32Pixel.SensorOn
                    : image;
            }
            if (protocolName == Resources.Jalmenex)
            {
                Bitmap image;
                // A missing Jalmenex group falls back to the screen icon, not the sensor icon.
                return !JalmenexDeviceOnImages.TryGetValue(catalog, out image)
                    ? Icons32Pixel.ScreenOn
                    : image;
            }
            // The text "protocolName" becomes the exception message, not its parameter name.
            throw new ArgumentException("protocolName");
        }

        /// <summary>
        /// Same selection logic as GetDeviceOnImage, using the off tables and the SensorOff or
        /// ScreenOff fallbacks. The two methods must stay aligned so that a device's on and off
        /// icons come from the same group.
        /// </summary>
        public static Bitmap GetDeviceOffImage(string protocolName, string catalog)
        {
            if (protocolName == Resources.Modbus || protocolName == Resources.Hart)
            {
                Bitmap image;
                return !ModbusDeviceOffImages.TryGetValue(catalog, out image)
                    ? Icons32Pixel.SensorOff
                    : image;
            }
            if (protocolName == Resources.Jalmenex)
            {
                Bitmap image;
                return !JalmenexDeviceOffImages.TryGetValue(catalog, out image)
                    ? Icons32Pixel.ScreenOff
                    : image;
            }
            // Unknown protocols fail here too, in the same way as GetDeviceOnImage.
            throw new ArgumentException("protocolName");
        }
    }
}
