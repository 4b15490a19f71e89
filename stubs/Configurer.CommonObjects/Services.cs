// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here:
// the device services the configurator offers the user, written from the library's implementations of them.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.Services.FirmwareServices;
using NuGet;

namespace Configurer.CommonObjects.Services
{
    public interface IReadWriteService : IDeviceService
    {
    }

    public interface IProtocolInfoService : IDeviceService
    {
    }

    public interface IRebootService : IDeviceService
    {
        Task Reboot(IDeviceCommunication deviceCommunication);
    }

    public interface IZeroAdjustmentService : IDeviceService
    {
        Task<bool> SetZero(IDeviceCommunication deviceCommunication);
    }

    public interface ITimeService : IDeviceService
    {
        bool CanSyncTimeZone { get; }
        Task<DeviceTimeInfo> GetTimeInfo();
        Task SetTime(DeviceTimeInfo deviceTimeInfo);
    }

    public class DeviceTimeInfo
    {
        public DateTime DateTime { get; }

        public DeviceTimeInfo(DateTime dateTime, TimeZoneInfo timeZone)
        {
            DateTime = dateTime;
        }
    }

    public interface IInfoService : IDeviceService
    {
        Task<DeviceInfo> GetDeviceInfo();
    }

    /// <summary>Name, value and remark of each line of the device's information.</summary>
    public class DeviceInfo
    {
        public IReadOnlyList<Tuple<string, string, string>> MainInfo { get; }

        public DeviceInfo(IReadOnlyList<Tuple<string, string, string>> mainInfo,
            IReadOnlyList<Tuple<string, string, string>> additionalInfo, string remark)
        {
            MainInfo = mainInfo;
        }
    }

    public interface IFirmwareUpdateService : IDeviceService
    {
        string UpdateInfoMessage { get; }
        IFirmwareContentUpdate ContentFirmwareUpdate { get; }
        Task<bool> UpdateFirmware(IProgress<int> progress = null);
    }
}

namespace Configurer.CommonObjects.Services.FirmwareServices
{
    public interface IFirmwareContent
    {
        string Title { get; }
        bool IsChecked { get; }
    }

    public interface IFirmwareContentUpdate
    {
        Dictionary<string, List<IFirmwareContent>> FirmwaresDict { get; }
        Dictionary<string, IPackage> PackagesDict { get; }
        IFirmwareContent SelectedFirmware { get; }
        void SelectFirmwareToUpdate(DeviceInfoData deviceInfoData);
        void ChangeSelectedFirmwareToUpdate(IFirmwareContent selectedFirmware, string version);
    }

    public interface IFirmwareFileUpdate
    {
    }

    public class AdditionalUpdateServiceCommand
    {
    }

    public interface IFirmwareLoader : ILoader
    {
        Task<bool> UpdateFirmware(string filePath, IProgress<int> progress);
    }
}
