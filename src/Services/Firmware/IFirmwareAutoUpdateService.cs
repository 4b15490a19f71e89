/*
 * Declares asynchronous firmware lookups that return NuGet packages, found either by device name
 * and version or for a Device, and a lookup of a Device's DeviceInfoData.
 */
using System.Threading.Tasks;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.ProjectClasses;
using NuGet;

namespace CommonFileConfigurationCommunication.Services.Firmware
{
    /// <summary>
    /// Поиск новых версий прошивки устройства
    /// </summary>
    public interface IFirmwareAutoUpdateService
    {
        Task<IPackage> GetPackageToDownload(string deviceName, string version);

        Task<IPackage> GetPackageToUpdate(Device device);

        Task<DeviceInfoData> GetDeviceInfo(Device device);
    }
}
