/*
 * Holds, for one device category, the firmware choices described by local JSON files and the
 * config packages stored on disk, and tracks which firmware and version is selected. Both
 * dictionaries are built lazily on first access from folders under FirmwareCategory, so that
 * property must be set before either dictionary is read; SelectFirmwareToUpdate sets it itself.
 * The lazy builders are recreated after deserialization, since only the info file name is a data
 * member.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using System.Runtime.Serialization.Json;
using Jalmenex.Common.Tools.Logging;
using Jalmenex.Configuration;

using Configurer.CommonObjects.Firmware;
using Configurer.CommonObjects.Services.FirmwareServices;
using Configurer.CommonObjects.DeviceInfoClasses;

using NuGet;


namespace CommonFileConfigurationCommunication.Services.Firmware
{
    [System.Runtime.Serialization.DataContract(IsReference = true)]
    public class FirmwareContentUpdateLocal : IFirmwareContentUpdate
    {
        [System.Runtime.Serialization.DataMember]
        private string _firmwareInfoFileName;
        /// <summary>
        /// Keyed by package version text taken from the folder name; each value is the list read
        /// from that folder's info file.
        /// </summary>
        private Lazy<Dictionary<string, List<IFirmwareContent>>> _firmwaresDict;
        private Lazy<Dictionary<string, IPackage>> _packagesDict;

        public Dictionary<string, List<IFirmwareContent>> FirmwaresDict => _firmwaresDict.Value;

        public Dictionary<string, IPackage> PackagesDict => _packagesDict.Value;

        public IFirmwareContent SelectedFirmware { get; set; }

        internal string FirmwareInfoFileName => _firmwareInfoFileName;

        public string FirmwareCategory { get; set; }

        public string SelectedVersion { get; set; }

        /// <summary>
        /// Normalizes the device version and selects the checked entry for it; when that version is
        /// absent, it falls back to the highest key by SemanticVersion. An empty dictionary leaves
        /// both selections null, and a key that SemanticVersion cannot parse throws.
        /// </summary>
        public void SelectFirmwareToUpdate(DeviceInfoData deviceInfoData)
        {
            // Set before FirmwaresDict is read, because the first read builds the dictionary from
            // this category's folder; a later change of category does not rebuild it.
            FirmwareCategory = deviceInfoData.Category;
            var version = VersionChecker.Normalize(deviceInfoData.Version);
            if (FirmwaresDict.ContainsKey(version.ToString()))
            {
                SelectedVersion = version.ToString();
                SelectedFirmware = FirmwaresDict[version.ToString()].FirstOrDefault(e => e.IsChecked == true);
            }
            else
            {
                SelectedVersion = FirmwaresDict.Keys.OrderBy(SemanticVersion.Parse).LastOrDefault();
                SelectedFirmware = SelectedVersion == null ? null : FirmwaresDict[SelectedVersion].FirstOrDefault(e => e.IsChecked == true);
            }
        }

        public void ChangeSelectedFirmwareToUpdate(IFirmwareContent selectedFirmware, string version)
        {
            SelectedFirmware = selectedFirmware;
            SelectedVersion = version;
        }

        internal FirmwareContentUpdateLocal(string firmwareInfoFileName)
        {
            _firmwareInfoFileName = firmwareInfoFileName;
            LazyInitialize();
        }

        /// <summary>
        /// The Lazy fields are not data members, and the data contract serializer does not run the
        /// constructor, so they are rebuilt here.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            LazyInitialize();
        }

        private void LazyInitialize()
        {
            _firmwaresDict = new Lazy<Dictionary<string, List<IFirmwareContent>>>(() =>
            {
                try
                {
                    var ser = new DataContractJsonSerializer(typeof(List<IFirmwareContent>), new List<Type> { typeof(FirmwareContentFile), typeof(List<FirmwareContentFile>) });

                    var firmwaresDict = new Dictionary<string, List<IFirmwareContent>>();
                    // Reads each <category>\<Id.Version> folder under
                    // JalmenexFirmwareLocalConfigsPath, the layout DownloadJalmenexPackages
                    // writes; a null category makes Path.Combine throw.
                    foreach (var versionDir in Directory.EnumerateDirectories(Path.Combine(Default.JalmenexFirmwareLocalConfigsPath, FirmwareCategory)))
                    {
                        var version = Path.GetFileName(versionDir);

                        var index = version.IndexOf('.');
                        var packageVersion = version.Substring(index + 1);

                        // A name containing "_v" is cut to the part before its first underscore
                        // plus ".json": "info_v2.json" becomes "info.json". The field itself is
                        // rewritten, so later serialization stores the shortened name.
                        _firmwareInfoFileName = _firmwareInfoFileName.Contains("_v")
                            ? _firmwareInfoFileName.Split('_').FirstOrDefault() + ".json"
                            : _firmwareInfoFileName;

                        if (File.Exists(Path.Combine(versionDir, _firmwareInfoFileName)))
                        {
                            using (var fileStream = new FileStream(Path.Combine(versionDir, _firmwareInfoFileName), FileMode.Open, FileAccess.Read))
                            {
                                var firmwareObjects = (List<IFirmwareContent>)ser.ReadObject(fileStream);
                                // Add throws on a repeated version, and the catch then discards
                                // the whole dictionary, not just that folder.
                                firmwaresDict.Add(packageVersion, firmwareObjects);
                            }
                        }
                    }
                    return firmwaresDict;
                }
                catch (Exception e)
                {
                    // The error is logged and an empty dictionary is returned; Lazy caches it, so
                    // later reads do not retry.
                    JalmenexLogging.LogErrorException(typeof(FirmwareContentUpdateLocal), nameof(LazyInitialize), _firmwareInfoFileName, e);

                    return new Dictionary<string, List<IFirmwareContent>>();
                }
            });

            // Maps each version to a LocalPackage built from the first file containing ".nupkg" in
            // each subfolder of JalmenexDevicesConfigurationPath\<category>. Nothing here is
            // caught; Lazy in its default mode caches the exception, so every later read of
            // PackagesDict rethrows it, and a repeated version also throws from Add.
            _packagesDict =  new Lazy<Dictionary<string, IPackage>>(() =>
            {
                var localPackageDict = new Dictionary<string, IPackage>();
                foreach (var packagesRootDir in Directory.EnumerateDirectories(Path.Combine(Default.JalmenexDevicesConfigurationPath, FirmwareCategory)))
                {
                    var path = Directory.GetFiles(packagesRootDir)?.FirstOrDefault(file => file.Contains(".nupkg"));

                    if (!string.IsNullOrEmpty(path))
                    {
                        var package = new Configurer.CommonObjects.Firmware.LocalPackage(path);
                        localPackageDict.Add(package.Version.ToString(), package);
                    }
                }
                return localPackageDict;
            });
        }
    }
}
