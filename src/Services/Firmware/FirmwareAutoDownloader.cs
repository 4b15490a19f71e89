/*
 * Installs firmware packages from the shared package repository into per-family folders on disk
 * and reports one outcome per package. Each of the three Download methods walks the given list in
 * order. It builds a target folder from a configured root plus the package Title, and for two of
 * the methods also the Id. It then asks a NuGet PackageManager, bound to the one repository
 * fetched in the constructor, to install that exact Id and Version. DownloadJalmenexPackages then
 * unpacks the installed zip into device-config, firmware and local-config folders and removes the
 * zip. A failure on one package is recorded and the loop moves on to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Linq;

using Configurer.CommonObjects.Firmware;

using NuGet;

using Jalmenex.Configuration;

namespace CommonFileConfigurationCommunication.Services.Firmware
{
    public class FirmwareAutoDownloader
    {
        /// <summary>
        /// Replaced by each Download call with that call's list and then iterated, so it always
        /// holds the list of the latest call.
        /// </summary>
        private IReadOnlyList<IPackage> PackagesToInstall { get; set; }

        /// <summary>
        /// Obtained once in the constructor from FirmwarePackageRepositoryFactory and shared by
        /// every PackageManager this instance creates.
        /// </summary>
        private IPackageRepository PackageRepository { get; }

        public FirmwareAutoDownloader()
        {
            PackageRepository = FirmwarePackageRepositoryFactory.GetInstance();
        }

        /// <summary>
        /// Installs each package under ModbusDevicesConfigurationPath\Title\Id and returns one (Id,
        /// result) pair per package, in list order. An empty list yields an empty result, while a
        /// null list throws at the foreach, outside any try.
        /// </summary>
        public IEnumerable<KeyValuePair<string, DownloadResult>> DownloadModbusPackages(IReadOnlyList<IPackage> packagesToInstall)
        {
            PackagesToInstall = packagesToInstall;

            var packageDownloadResult = new List<KeyValuePair<string, DownloadResult>>();
            foreach (var package in PackagesToInstall)
            {
                try
                {
                    // Example: Title "Meters" and Id "M1" give
                    // <ModbusDevicesConfigurationPath>\Meters\M1, so every Id gets its own folder.
                    var path = Path.Combine(Default.ModbusDevicesConfigurationPath, package.Title, package.Id);

                    // A new manager is created per package because its install root differs per
                    // package; the repository behind it is the shared one.
                    var packageManager = new PackageManager(PackageRepository, path);
                    packageManager.InstallPackage(package.Id, package.Version);

                    packageDownloadResult.Add(new KeyValuePair<string, DownloadResult>(package.Id, DownloadResult.Success));
                }
                catch (WebException)
                {
                    // WebException is caught before the general handler so that network failures
                    // are reported as NoInternet rather than Error; the order of the two catch
                    // clauses matters.
                    packageDownloadResult.Add(new KeyValuePair<string, DownloadResult>(package.Id, DownloadResult.NoInternet));
                }
                catch (Exception)
                {
                    // Any other failure, including file system errors, marks only this package as
                    // Error, and the loop continues.
                    packageDownloadResult.Add(new KeyValuePair<string, DownloadResult>(package.Id, DownloadResult.Error));
                }
            }
            return packageDownloadResult;
        } 
        /// <summary>
        /// Same flow as DownloadModbusPackages but rooted at HartDevicesConfigurationPath, with
        /// identical results and error mapping.
        /// </summary>
        public IEnumerable<KeyValuePair<string, DownloadResult>> DownloadHartPackages(IReadOnlyList<IPackage> packagesToInstall)
        {
            PackagesToInstall = packagesToInstall;

            var packageDownloadResult = new List<KeyValuePair<string, DownloadResult>>();
            foreach (var package in PackagesToInstall)
            {
                try
                {
                    var path = Path.Combine(Default.HartDevicesConfigurationPath, package.Title, package.Id);

                    var packageManager = new PackageManager(PackageRepository, path);
                    packageManager.InstallPackage(package.Id, package.Version);

                    packageDownloadResult.Add(new KeyValuePair<string, DownloadResult>(package.Id, DownloadResult.Success));
                }
                catch (WebException)
                {
                    packageDownloadResult.Add(new KeyValuePair<string, DownloadResult>(package.Id, DownloadResult.NoInternet));
                }
                catch (Exception)
                {
                    packageDownloadResult.Add(new KeyValuePair<string, DownloadResult>(package.Id, DownloadResult.Error));
                }
            }
            return packageDownloadResult;
        }

        /// <summary>
        /// Installs each package under JalmenexDevicesConfigurationPath\Title, with no Id level,
        /// then unpacks the zip inside the installed package into three places and deletes it.
        /// Every step sits in the try, so a missing folder or file becomes an Error result for that
        /// package only.
        /// </summary>
        public IEnumerable<KeyValuePair<string, DownloadResult>> DownloadJalmenexPackages(IReadOnlyList<IPackage> packagesToInstall)
        {
            PackagesToInstall = packagesToInstall;

            var packageDownloadResult = new List<KeyValuePair<string, DownloadResult>>();
            foreach (var package in PackagesToInstall)
            {
                try
                {
                    var path = Path.Combine(Default.JalmenexDevicesConfigurationPath, package.Title);
                    var packageManager = new PackageManager(PackageRepository, path);
                    packageManager.InstallPackage(package.Id, package.Version);

                    // InstallPackage places content in a subfolder of path; the subfolder whose
                    // name ends with the version text, e.g. "1.2.0", is taken as the device config
                    // folder. If none matches, the value is null and the GetFiles call below
                    // throws, giving Error.
                    var deviceConfigDirectory = Directory.GetDirectories(path).FirstOrDefault(directory => directory.EndsWith(package.Version.ToString()));

                    // Executables go to JalmenexFirmwareFilesPath\Title\Id.Version, e.g.
                    // ...\Meters\M1.1.2.0. GetPackageToUpdate later searches these category and
                    // version folders.
                    var firmwarePath = Path.Combine(Default.JalmenexFirmwareFilesPath, package.Title, $"{package.Id}.{package.Version}");

                    if (!Directory.Exists(firmwarePath))
                    {
                        Directory.CreateDirectory(firmwarePath);
                    }

                    // JSON firmware descriptions go to a parallel Id.Version folder under
                    // JalmenexFirmwareLocalConfigsPath, which FirmwareContentUpdateLocal reads
                    // back by splitting the folder name at its first dot.
                    var firmwareLocalConfigPath = Path.Combine($@"{Default.JalmenexFirmwareLocalConfigsPath}", package.Title, $"{package.Id}.{package.Version}");

                    if (!Directory.Exists(firmwareLocalConfigPath))
                    {
                        Directory.CreateDirectory(firmwareLocalConfigPath);
                    }

                    // The first file whose name ends in "zip" is taken as the content archive.
                    var deviceConfigPackFile = Directory.GetFiles(deviceConfigDirectory).FirstOrDefault(file => file.EndsWith("zip"));

                    using (var zip = ZipFile.Open(deviceConfigPackFile, ZipArchiveMode.Read, Encoding.GetEncoding(866)))
                    {
                        foreach (var entry in zip.Entries)
                        {
                            // Entries are routed by extension, ignoring case: .owencfg goes to the
                            // device config folder, .exe to the firmware folder and .json to the
                            // local config folder; other entries are skipped.
                            if (entry.FullName.EndsWith(".owencfg", StringComparison.OrdinalIgnoreCase))
                            {
                                // Only the last path segment is kept, so entries in nested zip
                                // folders land flat in the target. Overwrite set to true lets a
                                // later entry with the same name, or a reinstall, replace an
                                // existing file.
                                var entryName = entry.FullName.Split('/').Last();
                                entry.ExtractToFile(Path.Combine(deviceConfigDirectory, entryName), true);
                            }
                            if (entry.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                            {
                                var entryName = entry.FullName.Split('/').Last();
                                entry.ExtractToFile(Path.Combine(firmwarePath, entryName), true);
                            }
                            if(entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                            {
                                var entryName = entry.FullName.Split('/').Last();
                                entry.ExtractToFile(Path.Combine(firmwareLocalConfigPath, entryName), true);
                            }
                        }
                    }

                    // Removes the archive after extraction; this match on ".zip" is
                    // case-sensitive, unlike the lookup above.
                    foreach (var file in Directory.GetFiles(deviceConfigDirectory).Where(file => file.EndsWith(".zip")))
                    {
                        var fileInfo = new FileInfo(file);
                        fileInfo.Delete();
                    }

                    // Success is recorded only after both extraction and cleanup finish.
                    packageDownloadResult.Add(new KeyValuePair<string, DownloadResult>(package.Id, DownloadResult.Success));
                }
                catch (WebException)
                {
                    packageDownloadResult.Add(new KeyValuePair<string, DownloadResult>(package.Id, DownloadResult.NoInternet));
                }
                catch (Exception)
                {
                    packageDownloadResult.Add(new KeyValuePair<string, DownloadResult>(package.Id, DownloadResult.Error));
                }
            }
            return packageDownloadResult;
        } 
    }
}
