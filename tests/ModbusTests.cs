using System;
using System.Linq;
using System.Threading.Tasks;
using CommunicationManager;
using Configurer.CommonObjects.CommunicationClasses;
using StandInDevices;
using Xunit;

namespace Tests
{
    public class ModbusTests
    {
        [Fact]
        public async Task ReadsFloatFromSlave()
        {
            var port = Stand.NewPort();
            var slave = new StandInModbusSlave(5);
            slave.HoldingRegisters[10] = 0x4148; // 12.5f
            slave.HoldingRegisters[11] = 0x0000;
            StandInPorts.Attach(port, slave);
            var device = Stand.Build(Stand.Config("Modbus", Stand.Param(1, "Temperature", "Float", 0f, Stand.Holding(10))), Stand.Serial("5", port));

            Assert.Equal(DeviceOnlineStatus.OnlineUnmanaged, await device.DeviceCommunication.CheckIsOnline());
            var result = await device.DeviceCommunication.UpdateParameters(device.AllDeviceParameters);
            Assert.Equal(ReadWriteStatus.Success, result.Status);
            Assert.Equal(12.5f, device.AllDeviceParameters.Single().Value);
        }
    }
}
