/*
 * Tests the firmware update and package download services of a Jalmenex "TRM" device. All file
 * layouts live in a temporary folder. Folders points the static Default paths and
 * FirmwarePackageRepositoryFactory.FeedSource there and restores them on Dispose. Each test
 * therefore wraps its body in a using block, because every test shares and changes that static
 * state. A StandInJalmenexDevice attached to the device's port receives the written firmware, so a
 * test compares its Firmware bytes with the file on disk. The tests cover choosing a version,
 * progress reports, failing updates, finding newer packages in the feed and locally, and unpacking
 * downloads into the configuration and firmware folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using CommonFileConfigurationCommunication.Services.Firmware;
using CommunicationManager;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.Firmware;
using Configurer.CommonObjects.ProjectClasses;
using Configurer.CommonObjects.Services;
using Configurer.CommonObjects.Services.FirmwareServices;
using Jalmenex.CommonConfiguration.Communications.JalmenexDataType;
using Jalmenex.CommonConfiguration.Services;
using Jalmenex.Configuration;
using NuGet;
using OwenioNet.Types;
using StandInDevices;
using Xunit;
using LocalPackage = Configurer.CommonObjects.Firmware.LocalPackage;

namespace Tests
{
    public class FirmwareTests
    {
        [Fact]
        public async Task UpdatesFirmwareFromLocalFoldersThroughPr200Loader()
        {
            using (var folders = new Folders())
            {
                // Each version gets a checked "main" firmware and an unchecked "boot" one. Only a
                // checked entry is expected to be picked automatically.
                folders.Install("1.0.0", Fw("main 1.0", true), Fw("boot 1.0", false));
                folders.Install("1.1.0", Fw("main 1.1", true), Fw("boot 1.1", false));
                var port = Stand.NewPort();
                var standIn = new StandInJalmenexDevice(16, AddressLengthType.Bits8);
                StandInPorts.Attach(port, standIn);
                var device = Trm(port);
                var service = Service<IFirmwareUpdateService>(device, "IFirmwareUpdateService");
                var content = service.ContentFirmwareUpdate;

                // Keeps the 1.0.0 list file open for reading during selection, so selection must
                // manage to read it while another reader holds it.
                using (File.OpenRead(Path.Combine(Default.JalmenexFirmwareLocalConfigsPath, "TRM", "TRM.1.0.0", "trm.json")))
                {
                    // The device reports version "1.0". Selection is expected to take the checked
                    // firmware of the matching 1.0.0 folder.
                    content.SelectFirmwareToUpdate(await Service<IFirmwareAutoUpdateService>(device, "IFirmwareAutoUpdateService").GetDeviceInfo(device));
                }

                Assert.Equal(new[] { "1.0.0", "1.1.0" }, content.FirmwaresDict.Keys.OrderBy(key => key));
                Assert.Equal(new[] { "boot 1.1", "main 1.1" }, content.FirmwaresDict["1.1.0"].Select(firmware => firmware.Title).OrderBy(title => title));
                Assert.Equal(new[] { "1.0.0", "1.1.0" }, content.PackagesDict.Keys.OrderBy(key => key));
                Assert.Equal("main 1.0", content.SelectedFirmware.Title);
                Assert.Contains("main 1.0", service.UpdateInfoMessage);
                var progress = new Steps();
                // The expected reports are percentages: 0 at the start, then 33 and 66 (100·1/3
                // and 100·2/3 rounded down), then 100.
                Assert.True(await service.UpdateFirmware(progress));
                Assert.Equal(File.ReadAllBytes(folders.FirmwareFile("1.0.0", "main 1.0")), standIn.Firmware);
                Assert.Equal(new[] { 0, 33, 66, 100 }, progress);

                // A manual choice may name an unchecked firmware from another version, here boot
                // 1.1.
                content.ChangeSelectedFirmwareToUpdate(content.FirmwaresDict["1.1.0"].Single(firmware => firmware.Title == "boot 1.1"), "1.1.0");
                Assert.True(await service.UpdateFirmware());
                Assert.Equal(File.ReadAllBytes(folders.FirmwareFile("1.1.0", "boot 1.1")), standIn.Firmware);
                StandInPorts.Detach(port);
            }
        }

        [Fact]
        public async Task LocalUpdateTakesHighestVersionElseFailsWithoutFoldersOrDevice()
        {
            using (var folders = new Folders())
            {
                var port = Stand.NewPort();
                // No device folders exist yet. Selection leaves nothing selected, and reading
                // PackagesDict throws DirectoryNotFoundException.
                var bare = Service<IFirmwareUpdateService>(Trm(port), "IFirmwareUpdateService").ContentFirmwareUpdate;
                bare.SelectFirmwareToUpdate(new DeviceInfoData("TRM", "1.0", "TRM"));
                Assert.Null(bare.SelectedFirmware);
                Assert.Throws<DirectoryNotFoundException>(() => bare.PackagesDict);

                // Compared as strings, "11.9.0" would sort below "2.0.0". The later expectation of
                // 11.9.0 thus proves versions are compared as numbers.
                foreach (var version in new[] { "1.9.0", "2.0.0", "11.9.0" })
                {
                    folders.Install(version, Fw("main", true));
                }

                var service = Service<IFirmwareUpdateService>(Trm(port), "IFirmwareUpdateService");
                service.ContentFirmwareUpdate.SelectFirmwareToUpdate(new DeviceInfoData("TRM", "1.0", "TRM"));
                // Nothing is attached to the port yet, so the update is expected to fail with
                // IOException rather than return false.
                await Assert.ThrowsAsync<IOException>(() => service.UpdateFirmware());

                var standIn = new StandInJalmenexDevice(16, AddressLengthType.Bits8);
                StandInPorts.Attach(port, standIn);
                // No folder matches the device's 1.0, so the highest version, 11.9.0, is the one
                // expected on the device.
                Assert.True(await service.UpdateFirmware());
                Assert.Equal(File.ReadAllBytes(folders.FirmwareFile("11.9.0", "main")), standIn.Firmware);

                // The device now reports 1.9, but the firmware folder of 1.9.0 is deleted. The
                // expected image is again the 11.9.0 one.
                service.ContentFirmwareUpdate.SelectFirmwareToUpdate(new DeviceInfoData("TRM", "1.9", "TRM"));
                Directory.Delete(Path.GetDirectoryName(folders.FirmwareFile("1.9.0", "main")), true);
                // Emptied so that the comparison below sees only the bytes of this second update.
                standIn.Firmware.Clear();
                Assert.True(await service.UpdateFirmware());
                Assert.Equal(File.ReadAllBytes(folders.FirmwareFile("11.9.0", "main")), standIn.Firmware);
                StandInPorts.Detach(port);
            }
        }

        [Fact]
        public async Task FindsNewerPackageInFeedAndInLocalFolders()
        {
            using (var folders = new Folders())
            {
                // The feed holds TRM 1.1.0 and an unrelated MB 2.0.0. Locally, 1.0.0, 1.9.0 and
                // 1.10.0 are installed next.
                folders.Pack(FirmwarePackageRepositoryFactory.FeedSource, "TRM", "1.1.0", "TRM");
                folders.Pack(FirmwarePackageRepositoryFactory.FeedSource, "MB", "2.0.0", "Sensors");
                folders.Install("1.0.0", Fw("main 1.0", true));
                folders.Install("1.9.0", Fw("main 1.9", true));
                folders.Install("1.10.0", Fw("main 1.10", true));
                var device = Trm(Stand.NewPort());
                var check = Service<IFirmwareAutoUpdateService>(device, "IFirmwareAutoUpdateService");

                var info = await check.GetDeviceInfo(device);
                Assert.Equal(new[] { "TRM", "1.0", "TRM" }, new[] { info.Name, info.Version, info.Category });
                // Asking with the lower-case id "trm" must still find TRM 1.1.0.
                var download = await check.GetPackageToDownload("trm", info.Version);
                Assert.Equal("TRM 1.1.0", $"{download.Id} {download.Version}");
                // 1.10.0 is expected over 1.9.0, which again needs a numeric comparison. Its
                // PackagePath is expected to be the main firmware file, not the .nupkg.
                var update = Assert.IsType<LocalPackage>(await check.GetPackageToUpdate(device));
                Assert.Equal("1.10.0", update.Version.ToString());
                Assert.Equal(folders.FirmwareFile("1.10.0", "main 1.10"), update.PackagePath);
            }
        }

        [Fact]
        public async Task FindsNoPackageWhenNotNewerOrMissingOrFeedIsBroken()
        {
            using (var folders = new Folders())
            {
                var device = Trm(Stand.NewPort());
                var check = Service<IFirmwareAutoUpdateService>(device, "IFirmwareAutoUpdateService");
                // Each step adds a little more, and each must still give null: no folders, empty
                // TRM folders, then only 1.0.0, which equals the device's 1.0.
                Assert.Null(await check.GetPackageToUpdate(device));
                Directory.CreateDirectory(Path.Combine(Default.JalmenexFirmwareFilesPath, "TRM"));
                Directory.CreateDirectory(Path.Combine(Default.JalmenexDevicesConfigurationPath, "TRM"));
                Assert.Null(await check.GetPackageToUpdate(device));
                folders.Install("1.0.0", Fw("main 1.0", true));
                Assert.Null(await check.GetPackageToUpdate(device));
                folders.Install("1.1.0", Fw("main 1.1", true));
                // A configuration with no parameters has no name to look up. Even with the newer
                // 1.1.0 installed, the check must give null.
                var nameless = Stand.Build(Stand.Config("Jalmenex"), Stand.Jalmenex("16", Stand.NewPort()));
                Assert.Null(await check.GetPackageToUpdate(nameless));

                // The feed now holds only TRM 1.0.0. The three queries cover the same version, an
                // older feed version, and an unknown id.
                folders.Pack(FirmwarePackageRepositoryFactory.FeedSource, "TRM", "1.0.0", "TRM");
                Assert.Null(await check.GetPackageToDownload("TRM", "1.0"));
                Assert.Null(await check.GetPackageToDownload("TRM", "1.2"));
                Assert.Null(await check.GetPackageToDownload("MB", "0.1"));
                // Dispose restores the saved feed, so this change lasts only for this test. The
                // broken feed must give null, not an exception.
                FirmwarePackageRepositoryFactory.FeedSource = Unreachable;
                Assert.Null(await check.GetPackageToDownload("TRM", "0.1"));
            }
        }

        [Fact]
        public void DownloadsPackagesIntoConfigurationAndFirmwareFolders()
        {
            using (var folders = new Folders())
            {
                var feed = FirmwarePackageRepositoryFactory.FeedSource;
                folders.Pack(feed, "MB", "1.0.0", "Sensors");
                folders.Pack(feed, "HT", "2.0.0", "Sensors");
                var zip = Path.Combine(folders.Root, "trm.zip");
                // Entry names are written in code page 866 so that the Cyrillic names must come
                // through the download unchanged.
                using (var archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create, false, Encoding.GetEncoding(866)))
                {
                    // Four kinds of file: the .owencfg is expected in the configuration folder,
                    // the .exe in the firmware folder and trm.json in the local configs folder.
                    // readme.txt is expected in none of the checked places.
                    foreach (var name in new[] { "ТРМ/ТРМ-1.owencfg", "ТРМ/Прошивка.exe", "ТРМ/trm.json", "ТРМ/readme.txt" })
                    {
                        using (var stream = archive.CreateEntry(name).Open())
                        {
                            stream.Write(Image(name), 0, Image(name).Length);
                        }
                    }
                }

                // The TRM package's only file is this archive.
                folders.Pack(feed, "TRM", "1.1.0", "TRM", zip);
                var repository = FirmwarePackageRepositoryFactory.GetInstance();
                var downloader = new FirmwareAutoDownloader();

                // Each downloader returns one id/result pair per package given.
                Assert.Equal(new[] { Result("MB", DownloadResult.Success) }, downloader.DownloadModbusPackages(new[] { repository.FindPackage("MB") }));
                Assert.Equal(new[] { Result("HT", DownloadResult.Success) }, downloader.DownloadHartPackages(new[] { repository.FindPackage("HT") }));
                Assert.Equal(new[] { Result("TRM", DownloadResult.Success) }, downloader.DownloadJalmenexPackages(new[] { repository.FindPackage("TRM") }));
                // The "Sensors" folder matches the title and description that Pack wrote into the
                // package. The layout is then id, then id.version.
                Assert.True(File.Exists(Path.Combine(Default.ModbusDevicesConfigurationPath, "Sensors", "MB", "MB.1.0.0", "MB.1.0.0.nupkg")));
                Assert.True(File.Exists(Path.Combine(Default.HartDevicesConfigurationPath, "Sensors", "HT", "HT.2.0.0", "HT.2.0.0.nupkg")));
                var configuration = Path.Combine(Default.JalmenexDevicesConfigurationPath, "TRM", "TRM.1.1.0");
                // Only the package and the .owencfg may be in the configuration folder. Sorting
                // makes the comparison independent of file order.
                Assert.Equal(new[] { "TRM.1.1.0.nupkg", "ТРМ-1.owencfg" }, Directory.GetFiles(configuration).Select(Path.GetFileName).OrderBy(name => name));
                Assert.Equal(Image("ТРМ/ТРМ-1.owencfg"), File.ReadAllBytes(Path.Combine(configuration, "ТРМ-1.owencfg")));
                Assert.Equal(Image("ТРМ/Прошивка.exe"), File.ReadAllBytes(Path.Combine(Default.JalmenexFirmwareFilesPath, "TRM", "TRM.1.1.0", "Прошивка.exe")));
                Assert.Equal(Image("ТРМ/trm.json"), File.ReadAllBytes(Path.Combine(Default.JalmenexFirmwareLocalConfigsPath, "TRM", "TRM.1.1.0", "trm.json")));
            }
        }

        [Fact]
        public void DownloadAnswersErrorOrNoInternetForEachPackage()
        {
            using (var folders = new Folders())
            {
                folders.Pack(FirmwarePackageRepositoryFactory.FeedSource, "TRM", "1.1.0", "TRM");
                // MB is packed outside the feed folder and used through its file path.
                var elsewhere = new LocalPackage(folders.Pack(Path.Combine(folders.Root, "elsewhere"), "MB", "1.0.0", "Sensors"));
                var downloader = new FirmwareAutoDownloader();

                // Both are expected to fail: MB is handed to the Jalmenex downloader, and the
                // feed's TRM holds only a text file, no archive.
                Assert.Equal(new[] { Result("MB", DownloadResult.Error), Result("TRM", DownloadResult.Error) },
                    downloader.DownloadJalmenexPackages(new[] { elsewhere, FirmwarePackageRepositoryFactory.GetInstance().FindPackage("TRM") }));
                FirmwarePackageRepositoryFactory.FeedSource = Unreachable;
                // With the feed unreachable, each package is expected to be answered NoInternet
                // rather than Error.
                Assert.Equal(new[] { Result("MB", DownloadResult.NoInternet) }, new FirmwareAutoDownloader().DownloadHartPackages(new IPackage[] { elsewhere }));
            }
        }

        /// <summary>
        /// A loopback address on port 1. The tests expect every lookup against it to fail.
        /// </summary>
        private const string Unreachable = "http://127.0.0.1:1/nuget";

        /// <summary>
        /// A TRM device at address 16 whose string parameter "Name" holds "TRM".
        /// FirmwarePr200Service gives it the firmware services.
        /// </summary>
        private static Device Trm(string port)
        {
            var configuration = Stand.Config("Jalmenex", Stand.Param(1, "Name", "String", "TRM", Stand.Owen("dev", new DataType { Size = 8 }, index: 1)));
            configuration.Services.Add(new FirmwarePr200Service { FirmwareInfoFileName = "trm_v2.json" });
            return Stand.Build(configuration, Stand.Jalmenex("16", port));
        }

        /// <summary>
        /// Indexes the services dictionary by interface name. A missing name throws
        /// KeyNotFoundException, and a wrong T throws InvalidCastException.
        /// </summary>
        private static T Service<T>(Device device, string name) => (T)device.DeviceCommunication.GetServices()[name];

        /// <summary>
        /// Same naming rule as Folders.FirmwareFile: "main 1.0" becomes "main_1.0.bin", so list
        /// entries and files on disk agree.
        /// </summary>
        private static FirmwareContentFile Fw(string title, bool isChecked) => new FirmwareContentFile(title, title.Replace(' ', '_') + ".bin", isChecked);

        private static byte[] Image(string seed) => Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat(seed, 300 / seed.Length + 1))).Take(300).ToArray();

        /// <summary>
        /// Builds the pair in the shape that the downloaders' results are compared against.
        /// </summary>
        private static KeyValuePair<string, DownloadResult> Result(string id, DownloadResult result) => new KeyValuePair<string, DownloadResult>(id, result);

        /// <summary>
        /// Report appends at once on the calling thread, unlike Progress&lt;T&gt;, so the list
        /// keeps every value in call order.
        /// </summary>
        private sealed class Steps : List<int>, IProgress<int>
        {
            public void Report(int value) => Add(value);
        }

        /// <summary>The device folders and the package feed of one test, in a temporary folder; the settings come back on Dispose.</summary>
        private sealed class Folders : IDisposable
        {
            /// <summary>
            /// Captured before the constructor changes anything. Dispose restores by index, so the
            /// order here must match it.
            /// </summary>
            private readonly string[] _saved = { Default.ModbusDevicesConfigurationPath, Default.HartDevicesConfigurationPath,
                Default.JalmenexDevicesConfigurationPath, Default.JalmenexFirmwareFilesPath, Default.JalmenexFirmwareLocalConfigsPath, FirmwarePackageRepositoryFactory.FeedSource };

            /// <summary>
            /// A new GUID per instance, so no two tests share a folder.
            /// </summary>
            public string Root { get; } = Path.Combine(Path.GetTempPath(), "fw." + Guid.NewGuid().ToString("N"));

            /// <summary>
            /// Only the feed folder is created here. The other folders appear when Pack or Install
            /// first write into them.
            /// </summary>
            public Folders()
            {
                Default.ModbusDevicesConfigurationPath = Path.Combine(Root, "modbus");
                Default.HartDevicesConfigurationPath = Path.Combine(Root, "hart");
                Default.JalmenexDevicesConfigurationPath = Path.Combine(Root, "devices");
                Default.JalmenexFirmwareFilesPath = Path.Combine(Root, "firmware");
                Default.JalmenexFirmwareLocalConfigsPath = Path.Combine(Root, "configs");
                FirmwarePackageRepositoryFactory.FeedSource = Directory.CreateDirectory(Path.Combine(Root, "feed")).FullName;
            }

            /// <summary>Writes the package id.version.nupkg into the folder, with the given files (a text file when none).</summary>
            public string Pack(string folder, string id, string version, string title, params string[] files)
            {
                // NuGet needs an author and a description to save a package, so both are set. The
                // title is what the download tests use as the category folder.
                var builder = new PackageBuilder { Id = id, Version = new SemanticVersion(version), Title = title, Description = title };
                builder.Authors.Add("Jalmenex");
                // With no files given, writes a text file holding the id, so the package still has
                // content.
                if (!files.Any())
                {
                    files = new[] { Path.Combine(Root, id + ".txt") };
                    File.WriteAllText(files[0], id);
                }

                foreach (var file in files)
                {
                    // Each file goes to the package root under its own name.
                    builder.Files.Add(new PhysicalPackageFile { SourcePath = file, TargetPath = Path.GetFileName(file) });
                }

                // The folder is created if missing. The path is returned so a test can open the
                // package itself.
                var path = Path.Combine(Directory.CreateDirectory(folder).FullName, $"{id}.{version}.nupkg");
                using (var stream = File.Create(path))
                {
                    builder.Save(stream);
                }

                return path;
            }

            /// <summary>Lays out one version of TRM as a download leaves it: package, list of firmwares, firmware files.</summary>
            public void Install(string version, params FirmwareContentFile[] firmwares)
            {
                // Mirrors a finished download: the package sits under devices/TRM/TRM.<version>.
                Pack(Path.Combine(Default.JalmenexDevicesConfigurationPath, "TRM", "TRM." + version), "TRM", version, "TRM");
                var configs = Directory.CreateDirectory(Path.Combine(Default.JalmenexFirmwareLocalConfigsPath, "TRM", "TRM." + version)).FullName;
                using (var stream = File.Create(Path.Combine(configs, "trm.json")))
                {
                    // The list is typed by interface, so FirmwareContentFile must be named as a
                    // known type for the serializer to write it.
                    new DataContractJsonSerializer(typeof(List<IFirmwareContent>), new[] { typeof(FirmwareContentFile) })
                        .WriteObject(stream, firmwares.Cast<IFirmwareContent>().ToList());
                }

                // Each image is seeded with title plus version, so every file differs and a test
                // can tell which one reached the device.
                foreach (var firmware in firmwares)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FirmwareFile(version, firmware.Title)));
                    File.WriteAllBytes(FirmwareFile(version, firmware.Title), Image(firmware.Title + version));
                }
            }

            public string FirmwareFile(string version, string title) =>
                Path.Combine(Default.JalmenexFirmwareFilesPath, "TRM", "TRM." + version, title.Replace(' ', '_') + ".bin");

            /// <summary>
            /// Restores the settings in the order saved, then deletes the whole temporary tree,
            /// including anything downloads put there. The using blocks run this even when an
            /// assertion fails.
            /// </summary>
            public void Dispose()
            {
                Default.ModbusDevicesConfigurationPath = _saved[0];
                Default.HartDevicesConfigurationPath = _saved[1];
                Default.JalmenexDevicesConfigurationPath = _saved[2];
                Default.JalmenexFirmwareFilesPath = _saved[3];
                Default.JalmenexFirmwareLocalConfigsPath = _saved[4];
                FirmwarePackageRepositoryFactory.FeedSource = _saved[5];
                Directory.Delete(Root, true);
            }
        }
    }
}
