// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here.
using System;

namespace Configurer.CommonObjects.Exceptions
{
    public class DeviceOfflineException : Exception
    {
        public DeviceOfflineException(string address) : base($"The device at {address} does not answer.")
        {
        }
    }

    public class DeviceConflictException : Exception
    {
        public DeviceConflictException(string address, Guid deviceId, bool isAutoDetected)
            : base($"Another device answers at {address}.")
        {
        }
    }
}
