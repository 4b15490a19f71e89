using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Factories;
using CommonFileConfigurationCommunication.Services.Firmware;
using CommunicationManager;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.DataValidators;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.ProjectClasses;
using Configurer.CommonObjects.Services;
using Configurer.CommonObjects.Services.FirmwareServices;
using Jalmenex.CommonConfiguration.Services;
using Jalmenex.Configuration;
using Jalmenex.CommonConfiguration.Communications.JalmenexDataType;
using OwenioNet.Types;
using StandInDevices;
using Xunit;

namespace Tests
{
    /// <summary>The configurator saves its project with DataContractSerializer and opens it again.</summary>
    public class SerializationTests
    {
        /// <summary>
        /// Known types are every concrete, non-generic [DataContract] type in the two assemblies,
        /// plus each parameter's own communication known types. Closed generic types such as
        /// NumericValidator&lt;float&gt; are added by hand, since the ContainsGenericParameters
        /// filter and GetTypes do not yield them.
        /// </summary>
        private static Device SaveAndOpen(Device device)
        {
            var knownTypes = new[] { typeof(DeviceFactory).Assembly, typeof(Device).Assembly }
                .SelectMany(assembly => assembly.GetTypes())
                .Where(type => !type.IsAbstract && !type.ContainsGenericParameters && type.IsDefined(typeof(DataContractAttribute), false))
                .Concat(device.AllDeviceParameters.SelectMany(p => p.CommunicationParameters.KnownTypes))
                .Concat(new[] { typeof(NumericValidator<float>), typeof(NumericValidator<long>), typeof(Dictionary<int, string>) })
                .Distinct();
            // The arguments are maxItemsInObjectGraph int.MaxValue, ignoreExtensionDataObject
            // false, preserveObjectReferences true and no surrogate; preserved references keep a
            // shared object, like the device the communication points back to, as one instance.
            var serializer = new DataContractSerializer(typeof(Device), knownTypes, int.MaxValue, false, true, null);
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, device);
                // Rewinds so ReadObject starts from the first written byte.
                stream.Position = 0;
                return (Device)serializer.ReadObject(stream);
            }
        }

        [Fact]
        public async Task ModbusDeviceReadsTheSlaveAgainAfterReopening()
        {
            var port = Stand.NewPort();
            var slave = new StandInModbusSlave(7);
            slave.HoldingRegisters[10] = 0x4148; // 12.5f
            slave.HoldingRegisters[11] = 0;
            StandInPorts.Attach(port, slave);
            // The reopened device must still reach the slave at address 7 on the same port.
            var device = SaveAndOpen(Stand.Build(Stand.Config("Modbus", Stand.Param(1, "PV", "Float", 0, Stand.Holding(10))), Stand.Serial("7", port)));

            var communication = Assert.IsType<DeviceModbusSerialCommunication>(device.DeviceCommunication);
            // CurrentDevice being the reopened device itself, not a copy, relies on
            // preserveObjectReferences in SaveAndOpen.
            Assert.Same(device, communication.CurrentDevice);
            Assert.Equal(7, communication.ModbusAddress);
            Assert.NotNull(communication.GetService<Configurer.CommonObjects.Services.IReadWriteService>());
            Assert.Equal(ReadWriteStatus.Success, (await communication.UpdateParameters(device.AllDeviceParameters)).Status);
            Assert.Equal(12.5f, device.AllDeviceParameters.Single().Value);
        }

        [Fact]
        public async Task HartDeviceGetsAFreshReadBufferAndReadsAgain()
        {
            var port = Stand.NewPort();
            var field = new StandInHartDevice(3, 0x26, 0x81, new byte[] { 1, 2, 3 });
            field.CommandData[1] = new byte[] { 0x20, 0x41, 0x48, 0, 0 }; // unit code, 12.5f
            StandInPorts.Attach(port, field);
            var device = SaveAndOpen(Stand.Build(Stand.Config("Hart", Stand.Param(1, "PV", "Float", 0, Stand.Hart(1, 1))), Stand.Serial("3", port)));

            var communication = Assert.IsType<DeviceHartCommunication>(device.DeviceCommunication);
            // The read buffer is non-null after reopening, so deserialization sets one up again.
            Assert.NotNull(communication.SharedReadBuffer);
            Assert.Equal(ReadWriteStatus.Success, (await communication.UpdateParameters(device.AllDeviceParameters)).Status);
            Assert.Equal(12.5f, device.AllDeviceParameters.Single().Value);
        }

        [Fact]
        public async Task JalmenexDeviceGetsItsUpdateServiceBackAndReadsAgain()
        {
            var port = Stand.NewPort();
            var field = new StandInJalmenexDevice(16, AddressLengthType.Bits8);
            // Parameters are keyed by name with a null second key; in.t holds 12.5f as big-endian
            // bytes and r.s the byte 1 that the Bool type maps to true.
            field.Parameters[("in.t", null)] = new byte[] { 0x41, 0x48, 0, 0 };
            StandInPorts.Attach(port, field);
            field.Parameters[("r.s", null)] = new byte[] { 1 };
            var configuration = Stand.Config("Jalmenex", Stand.Param(1, "PV", "Float", 0, Stand.Owen("in.t", new Float { Size = 4 })),
                Stand.Param(2, "Run", "Bool", 0, Stand.Owen("r.s", new Bool { Size = 1, FalseValue = 0, TrueValue = 1 })));
            configuration.Services.Add(new FirmwarePr200Service { FirmwareInfoFileName = "trm.json" });
            // A temp folder with Sensors/TRM.1.2.0/trm.json gives the firmware service local
            // firmware info holding one FirmwareContentFile for TRM.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var versionFolder = Directory.CreateDirectory(Path.Combine(folder, "Sensors", "TRM.1.2.0")).FullName;
            using (var file = File.Create(Path.Combine(versionFolder, "trm.json")))
            {
                new DataContractJsonSerializer(typeof(List<IFirmwareContent>), new[] { typeof(FirmwareContentFile) })
                    .WriteObject(file, new List<IFirmwareContent> { new FirmwareContentFile("TRM", "trm.exe", true) });
            }

            // The global path setting points at the temp folder and is restored in finally, which
            // also deletes the folder.
            var configsPath = Default.JalmenexFirmwareLocalConfigsPath;
            Default.JalmenexFirmwareLocalConfigsPath = folder;
            try
            {
                var built = Stand.Build(configuration, Stand.Jalmenex("16", port));
                // The auto-update service is removed before saving, so the IsType check below only
                // passes if reopening adds it back.
                built.DeviceCommunication.GetServices().Remove(nameof(IFirmwareAutoUpdateService));

                var device = SaveAndOpen(built);

                Assert.IsType<FirmwareAutoUpdateService>(device.DeviceCommunication.GetServices()[nameof(IFirmwareAutoUpdateService)]);
                Assert.Equal(ReadWriteStatus.Success, (await device.DeviceCommunication.UpdateParameters(device.AllDeviceParameters)).Status);
                Assert.Equal(new object[] { 12.5f, true }, device.AllDeviceParameters.Select(p => p.Value));
                var firmwares = device.DeviceCommunication.GetService<IFirmwareUpdateService>().ContentFirmwareUpdate;
                // Selecting by TRM, 1.2 and Sensors resolves to the TRM entry written to trm.json
                // above.
                firmwares.SelectFirmwareToUpdate(new DeviceInfoData("TRM", "1.2", "Sensors"));
                Assert.Equal("TRM", firmwares.SelectedFirmware.Title);
            }
            finally
            {
                Default.JalmenexFirmwareLocalConfigsPath = configsPath;
                Directory.Delete(folder, true);
            }
        }
    }
}
