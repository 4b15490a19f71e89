/*
 * Decides whether newer firmware is available for a device, either in the remote package
 * repository or among files already unpacked on disk, and reads the device's name and firmware
 * version from its data. GetPackageToUpdate calls GetDeviceInfo, which combines GetDeviceName and
 * GetFirmwareVersion. It then picks the highest-versioned local firmware and config folders for
 * the device's category and wraps the result in a LocalPackage. Both lookup methods return null
 * when nothing suitable is found or when the VersionChecker comparison rejects the version.
 * FirmwareContentFile is a serializable item describing one firmware file by title, path and
 * checked flag.
 */
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Threading.Tasks;

using Jalmenex.Configuration;
using NuGet;

using CommonFileConfigurationCommunication.Communications;

using Configurer.CommonObjects.Firmware;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.ProjectClasses;
using Configurer.CommonObjects.Services.FirmwareServices;

using Jalmenex.Configurer.Localization.Properties;

namespace CommonFileConfigurationCommunication.Services.Firmware
{
    [System.Runtime.Serialization.DataContract(IsReference = true)]
    public class FirmwareAutoUpdateService : IFirmwareAutoUpdateService, IDeviceService
    {
        private IPackageRepository PackageRepository { get; set; }

        public string Name { get; }

        /// <summary>
        /// Queries the repository for entries whose Id equals deviceName, ignoring case, and that
        /// are flagged latest, then compares the first one's version with the given version text.
        /// Any exception ends in null, the same as finding nothing, including System.Version.Parse
        /// rejecting text such as "1.2.0-beta" or a single number like "2".
        /// </summary>
        public async Task<IPackage> GetPackageToDownload(string deviceName, string version)
        {
            try
            {
                PackageRepository = FirmwarePackageRepositoryFactory.GetInstance();

                // GetPackages and the filtering run on a worker thread through Task.Run.
                var packages = await Task.Run(() => PackageRepository.GetPackages().Where(package => package.Id.ToUpper() == deviceName.ToUpper() && package.IsLatestVersion).ToList());

                if (!packages.Any())
                {
                    return null;
                }
                // VersionChecker.IsCurrentVersionEqualOrHigher receives the repository version
                // first and the given version second; the package is returned only when that check
                // is false.
                return !VersionChecker.IsCurrentVersionEqualOrHigher(System.Version.Parse(packages.FirstOrDefault().Version.ToString()), System.Version.Parse(version))
                    ? packages.FirstOrDefault()
                    : null;
            }
            catch (WebException)
            {
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike GetPackageToDownload, this method catches nothing, so file system and parse
        /// errors reach the caller.
        /// </summary>
        public async Task<IPackage> GetPackageToUpdate(Device device)
        {
            var deviceCategoryInfoData = await Task.Run(() => GetDeviceInfo(device));

            // Both root folders are created when absent, so the EnumerateDirectories calls below
            // do not throw on a fresh install; an empty root just yields a null source.
            if (!Directory.Exists(
                Default.JalmenexFirmwareFilesPath))
            {
                Directory.CreateDirectory(
                    Default.JalmenexFirmwareFilesPath);
            }
            // The first folder whose full path contains the category text, ignoring case, becomes
            // the source; for example, category "Meters" matches ...\Meters.
            string deviceFirmwareDirSource = Directory.EnumerateDirectories(
                Default.JalmenexFirmwareFilesPath)
                .FirstOrDefault(dir => dir.IndexOf(deviceCategoryInfoData.Category,
                    StringComparison.InvariantCultureIgnoreCase) >= 0);

            if (!Directory.Exists(
                Default.JalmenexDevicesConfigurationPath))
            {
                Directory.CreateDirectory(
                    Default.JalmenexDevicesConfigurationPath);
            }
            string deviceConfigDirSource = Directory.EnumerateDirectories(
                Default.JalmenexDevicesConfigurationPath)
                .FirstOrDefault(dir => dir.IndexOf(deviceCategoryInfoData.Category,
                    StringComparison.InvariantCultureIgnoreCase) >= 0);

            // The Category check is needed because IndexOf with an empty string returns 0, which
            // would make the lookups above accept the first folder whatever its name.
            if (!string.IsNullOrEmpty(deviceCategoryInfoData.Category) && !string.IsNullOrEmpty(deviceFirmwareDirSource) && !string.IsNullOrEmpty(deviceConfigDirSource))
            {
                // A category folder without any version subfolder returns null here, before
                // sorting, where Last would throw on an empty sequence.
                if (!Directory.EnumerateDirectories(deviceFirmwareDirSource).Any() ||
                    !Directory.EnumerateDirectories(deviceConfigDirSource).Any())
                {
                    return null;
                }
                // Version folders are ordered by the SemanticVersion parsed from
                // FirmwareLocalUpdateService.GetVersion of the folder name, and Last picks the
                // highest; a name that does not parse throws.
                string firmwareDir = Directory.GetDirectories(deviceFirmwareDirSource)
                    .OrderBy(dir => SemanticVersion.Parse(FirmwareLocalUpdateService.GetVersion(Path.GetFileName(dir))))
                    .Last();

                string deviceConfigDirectory = Directory.GetDirectories(deviceConfigDirSource)
                    .OrderBy(dir => SemanticVersion.Parse(FirmwareLocalUpdateService.GetVersion(Path.GetFileName(dir))))
                    .Last();

                // The firmware file is the first one whose path contains the modification part of
                // the device name returned by GetDeviceModification.
                string packageLocalFirmware =
                    Directory.GetFiles(firmwareDir)
                    .FirstOrDefault(file => file.Contains(GetDeviceModification(device.DeviceName)));

                string packageConfigFile =
                Directory.GetFiles(deviceConfigDirectory)
                    .FirstOrDefault(file => file.EndsWith(".nupkg"));

                if (string.IsNullOrEmpty(packageLocalFirmware) ||
                    string.IsNullOrEmpty(packageConfigFile))
                {
                    return null;
                }

                // The .nupkg supplies Id and Version through LocalPackage, while PackagePath
                // points at the matching firmware file, so one object carries both.
                var package = new Configurer.CommonObjects.Firmware.LocalPackage(packageConfigFile)
                {
                    PackagePath = packageLocalFirmware
                };

                // Same comparison as in GetPackageToDownload, this time against the version read
                // from the device.
                return !VersionChecker.IsCurrentVersionEqualOrHigher(System.Version.Parse(package.Version.ToString()), System.Version.Parse(deviceCategoryInfoData.Version))
                    ? package
                    : null;
            }
            return null;
        }

        public async Task<DeviceInfoData> GetDeviceInfo(Device device)
        {
            // Only the name lookup is sent to a worker thread; the version is read after the await
            // completes.
            string deviceName = await Task.Run(() => GetDeviceName(device));
            var version = GetFirmwareVersion(device);

            return new DeviceInfoData(deviceName, version, deviceName);
        }

        private static string GetDeviceName(Device device)
        {
            try
            {
                // The name is the parameter addressed by hash "dev", channel 0, index 1. Each
                // parameter's CommunicationParameters is cast to JalmenexParameterCommunication
                // until a match is found, so a parameter of another type ahead of it raises
                // InvalidCastException, which the catch turns into an empty string.
                var nameParameter = device.AllDeviceParameters.FirstOrDefault(parameter =>
                    ((JalmenexParameterCommunication)parameter.CommunicationParameters).Hash == "dev"
                    && ((JalmenexParameterCommunication)parameter.CommunicationParameters).ChannelIndex == 0
                    && ((JalmenexParameterCommunication)parameter.CommunicationParameters).Index == 1);
                // Comparing with true folds a missing parameter (null) and a parameter without a
                // DefaultValue attribute into the same empty-string result.
                if (nameParameter?.Attributes.Any(attribute => attribute.Name == Resources.DefaultValue) == true)
                {
                    return nameParameter.Attributes.FirstOrDefault(attribute => attribute.Name == Resources.DefaultValue).Value.ToString();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
            return string.Empty;
        }

        private static string GetFirmwareVersion(Device device)
        {
            // A version reported by the communication layer takes precedence; otherwise the
            // version is taken from the device name.
            if (device.DeviceCommunication.Version != null)
            {
                return device.DeviceCommunication.Version;
            }
            if (device.DeviceName.Contains(')'))
            {
                // Example: "Unit-A2 (ver 2.1)" gives "2.1)" as its last space-separated token, and
                // Trim removes the closing parenthesis, giving "2.1".
                return device.DeviceName.Split(' ').Last().Trim(')');
            }
            // When neither source is present, "0.1" is returned, a value System.Version.Parse
            // accepts.
            return "0.1";
        }

        private static string GetDeviceModification(string fullDeviceName)
        {
            // Takes the first space-separated word and returns its part after the last hyphen:
            // "Unit-A2 (ver 2.1)" gives "A2". A word without a hyphen is returned whole, and an
            // empty name gives "", which matches any file in the Contains check of
            // GetPackageToUpdate.
            return $"{fullDeviceName.Split(' ').FirstOrDefault()?.Split('-').Last()}";
        }
    }
    /// <summary>
    /// Data contract for one firmware entry, with private setters filled by the constructor or the
    /// serializer; FirmwareContentUpdateLocal reads lists of these from JSON and uses IsChecked to
    /// pick the default entry.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Namespace = "CommonFileConfigurationCommunication.Services.Firmware")]
    public class FirmwareContentFile : IFirmwareContent
    {
        [System.Runtime.Serialization.DataMember]
        public string Title { get; private set; }

        [System.Runtime.Serialization.DataMember]
        public string FilePath { get; private set; }

        [System.Runtime.Serialization.DataMember]
        public bool IsChecked { get; private set; }

        public FirmwareContentFile(string title, string filePath, bool isChecked)
        {
            Title = title;
            FilePath = filePath;
            IsChecked = isChecked;
        }

        public FirmwareContentFile()
        {
        }
    }
}
