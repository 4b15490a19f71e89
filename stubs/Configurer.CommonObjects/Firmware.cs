// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here:
// the firmware package feed and local packages, over NuGet.Core.
using System;
using System.IO;
using NuGet;

namespace Configurer.CommonObjects.Firmware
{
    public enum DownloadResult
    {
        Success,
        NoInternet,
        Error
    }

    public static class FirmwarePackageRepositoryFactory
    {
        /// <summary>The feed of firmware packages: a folder on this machine, or a feed's address.</summary>
        public static string FeedSource { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jalmenex", "FirmwareFeed");

        public static IPackageRepository GetInstance() => PackageRepositoryFactory.Default.CreateRepository(FeedSource);
    }

    /// <summary>A package file on this machine, with the firmware file that goes with it.</summary>
    public class LocalPackage : ZipPackage
    {
        public string PackagePath { get; set; }

        public LocalPackage(string filePath) : base(filePath)
        {
        }
    }

    public static class VersionChecker
    {
        /// <summary>Parts a version leaves out count as 0: 1.0 is the same version as 1.0.0.</summary>
        public static bool IsCurrentVersionEqualOrHigher(Version newVersion, Version currentVersion) => Full(currentVersion) >= Full(newVersion);

        private static Version Full(Version version) =>
            new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));

        /// <summary>A version with at least major, minor and build, as package versions are written.</summary>
        public static Version Normalize(string version)
        {
            var parsed = Version.Parse(version);
            return parsed.Build >= 0 ? parsed : new Version(parsed.Major, parsed.Minor, 0);
        }
    }
}
