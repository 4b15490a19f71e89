/*
 * Checks how DeviceFactory turns a file configuration into a device object. Each test builds
 * configurations through the Stand helpers and checks what comes out: the catalogue tree, each
 * parameter's element type, value, validator, attributes and options, and the communication class
 * with its services. The protocol name given to Stand.Config ("Modbus", "Hart", "Jalmenex" or
 * "Profibus") decides which communication class the tests expect. A build with no connection
 * object is expected to give an offline communication. A parameter or protocol that cannot be
 * built is expected to show up in the status list rather than as an exception.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Factories;
using CommonFileConfigurationCommunication.Services;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.Exceptions;
using Configurer.CommonObjects.Options;
using Configurer.CommonObjects.Services;
using Configurer.CommonObjects.ValueTypes;
using Jalmenex.CommonConfiguration.Communications.JalmenexDataType;
using Jalmenex.CommonConfiguration.NodeAttributes;
using Jalmenex.CommonConfiguration.NodeOptions;
using Jalmenex.CommonConfiguration.Services;
using Jalmenex.CommonConfiguration.TreeNodes;
using Jalmenex.CommonConfiguration.ValueValidators;
using Xunit;
using Parameter = Configurer.CommonObjects.ConfigurationClasses.Parameter;
using Resources = Jalmenex.Configurer.Localization.Properties.Resources;

namespace Tests
{
    public class DeviceFactoryTests
    {
        [Fact]
        public void BuildsModbusDeviceWithTreeAttributesOptionsAndServices()
        {
            // Temperature carries the online-check option and an external id, so it should later
            // appear in OnlineCheckService and gain an AdditionalIdOption with the same Id.
            var temperature = Stand.Param(2, "Temperature", "Float", 20.5, Stand.Holding(10), new OnlineCheckOption(), new ExternalIdOption { Id = "T" });
            // TreeParentId 1 matches the catalogue's TreeId 1 below, so Temperature is the only
            // parameter expected under "Inputs". Mode and Apply have no parent and are looked up
            // through AllDeviceParameters instead.
            temperature.TreeParentId = 1;
            temperature.Suffix = "°C";
            temperature.Validator = new RangeValidator<float> { Min = -50, Max = 150 };
            // A bit attribute (register 40, bit 3). The test expects it to come out with value
            // false, named "Alarm", and linked back to its built parameter.
            temperature.Attributes.Add(new BooleanAttribute { Name = "Alarm", ModbusRegister = 40, BitIndex = 3 });
            // The default value is the enumeration itself. The test expects its first item, "Off",
            // to be the selected one.
            var mode = Stand.Param(3, "Mode", "Enum", Stand.Enumeration("Off", "On"), Stand.Holding(12, 1),
                new ConflictCheckOption(), new SaveConfigServiceOption { Order = 2 });
            // Apply has save order 1 and Mode has order 2. The expected save list "Apply", "Mode"
            // therefore follows Order, not the order of declaration.
            var apply = Stand.Param(4, "Apply", "Float", 1, Stand.Holding(14), new SaveConfigServiceOption { Order = 1 }, new RebootOption());
            var configuration = Stand.Config("Modbus", new Catalog { TreeId = 1, Name = "Inputs" }, temperature, mode, apply);

            var device = Stand.Build(configuration, Stand.Serial("5", Stand.NewPort()));

            // Assert.Single fails on zero or more than one, so this also proves no other catalogue
            // or parameter landed here.
            var catalogue = Assert.Single(device.Root.SubCatalogues);
            Assert.Equal("Inputs", catalogue.Name);
            var parameter = Assert.Single(catalogue.Parameters);
            Assert.Equal(ElementType.Float, parameter.ElementType);
            Assert.Equal(AccessRights.ReadWrite, parameter.AccessRights);
            // The configured 20.5 is a double. The built Float parameter is expected to hold the
            // float 20.5f.
            Assert.Equal(20.5f, parameter.Value);
            // 151 is above Max 150, so the validator copied from the RangeValidator must reject
            // it.
            Assert.False(parameter.Validator.IsValid(151f));
            // The factory is expected to turn the validator's bounds, the value and the suffix
            // into named attributes (−50, 150, 20.5, "°C"), besides the configured Alarm bit
            // (false).
            Assert.Equal(new object[] { -50f, 150f, 20.5f, "°C", false },
                new[] { Resources.MinValue, Resources.MaxValue, Resources.DefaultValue, Resources.FileConfiguration_Suffix, "Alarm" }
                    .Select(name => parameter.Attributes.Single(a => a.Name == name).Value));
            Assert.Same(parameter, parameter.Attributes.Single(a => a.Name == "Alarm").ParentParameter);
            Assert.Equal("T", parameter.Options.OfType<AdditionalIdOption>().Single().Id);
            var enumParameter = device.AllDeviceParameters.Single(p => p.Name == "Mode");
            Assert.Equal("Off", ((EnumValue)enumParameter.Value).SelectedValue.Name);
            // "x" with value 7 is not among Off/On, so the enum validator must reject a value
            // built from it.
            Assert.False(enumParameter.Validator.IsValid(new EnumValue(((EnumValue)enumParameter.Value).ElementPossibleValues, new Configurer.CommonObjects.ValueTypes.Enum("x", 7))));

            var communication = Assert.IsType<DeviceModbusSerialCommunication>(device.DeviceCommunication);
            Assert.Same(device, communication.CurrentDevice);
            // The address text is expected to begin with the device address 5, followed by a
            // parenthesised part starting "STAND".
            Assert.StartsWith("5 (STAND", communication.Address);
            Assert.NotNull(communication.OnlineImage);
            Assert.Equal(Resources.ModbusRtu, communication.GetService<IProtocolInfoService>().Name);
            Assert.NotNull(communication.GetService<IReadWriteService>());
            Assert.NotNull(communication.GetService<IRebootService>());
            // Each service should list only the parameters that carry its option: Temperature for
            // online check, Mode for conflict check.
            Assert.Equal(new[] { "Temperature" }, communication.GetService<OnlineCheckService>().OnlineCheckParameters.Select(p => p.Name));
            Assert.Equal(new[] { "Mode" }, communication.GetService<ConflictCheckService>().ConflictCheckParameters.Select(p => p.Name));
            Assert.Equal(new[] { "Apply", "Mode" }, communication.GetService<SaveConfigService>().SaveConfigParameters.Select(p => p.Name));
        }

        [Fact]
        public void BuildsHartDeviceWithItsServices()
        {
            // No option is set on PV, so the zero-adjustment, reboot and read/write services
            // checked below must come from the Hart protocol itself.
            var device = Stand.Build(Stand.Config("Hart", Stand.Param(1, "PV", "Float", 0, Stand.Hart(1, 1))), Stand.Serial("2", Stand.NewPort()));

            Assert.IsType<DeviceHartCommunication>(device.DeviceCommunication);
            Assert.Equal("PV", device.AllDeviceParameters.Single().Name);
            Assert.NotNull(device.DeviceCommunication.GetService<IZeroAdjustmentService>());
            Assert.NotNull(device.DeviceCommunication.GetService<IRebootService>());
            Assert.NotNull(device.DeviceCommunication.GetService<IReadWriteService>());
        }

        [Fact]
        public void BuildsJalmenexDeviceWithClockInfoAndFirmwareServices()
        {
            // The clock parameter carries a TimeServiceOption and the name parameter a
            // DeviceInfoOption. These are expected to produce ITimeService and IInfoService.
            var configuration = Stand.Config("Jalmenex",
                Stand.Param(1, "Clock", "CFrmDT", new System.DateTime(2026, 1, 1), Stand.Owen("clk", new ClkFrmDateTime { Size = 6, ClockTemplate = 0x3F }), new TimeServiceOption()),
                Stand.Param(2, "Name", "String", "TRM", Stand.Owen("dev", new DataType { Size = 8 }, index: 1), new DeviceInfoOption()));
            // Adding FirmwarePr200Service is what should bring the two firmware services into the
            // dictionary.
            configuration.Services.Add(new FirmwarePr200Service { FirmwareInfoFileName = "trm.json" });

            var device = Stand.Build(configuration, Stand.Jalmenex("16", Stand.NewPort()));

            Assert.IsType<DeviceJalmenexCommunication>(device.DeviceCommunication);
            var services = device.DeviceCommunication.GetServices();
            // Services are keyed by interface name. Each name is also passed as the assertion
            // message, so a failure tells which service is missing.
            Assert.All(new[] { "ITimeService", "IInfoService", "IFirmwareAutoUpdateService", "IFirmwareUpdateService", "IReadWriteService" },
                name => Assert.True(services.ContainsKey(name), name));
            // Under the Jalmenex protocol, "String" is expected to map to JalmenexString rather
            // than a plain string type.
            Assert.Equal(ElementType.JalmenexString, device.AllDeviceParameters.Single(p => p.Name == "Name").ElementType);
        }

        [Fact]
        public async Task OpensDeviceWithoutConnectionAsOffline()
        {
            // This overload gets the protocol name and the category as strings and no connection,
            // so the device can only be offline.
            var device = DeviceFactory.CreateDevice(Stand.Config("Modbus", Stand.Param(1, "PV", "Float", 0, Stand.Holding(0))), "Modbus", "Sensors");

            var communication = Assert.IsType<DeviceOfflineCommunication>(device.DeviceCommunication);
            Assert.Equal("Modbus", communication.ProtocolName);
            Assert.Equal("1.0", communication.Version);
            // An offline communication reports Offline and refuses to update parameters with
            // DeviceOfflineException. It still offers read/write.
            Assert.Equal(DeviceOnlineStatus.Offline, await communication.CheckIsOnline());
            await Assert.ThrowsAsync<DeviceOfflineException>(() => communication.UpdateParameters(device.AllDeviceParameters));
            Assert.NotNull(communication.GetService<IReadWriteService>());
        }

        [Fact]
        public void ReportsWhatCannotBeBuilt()
        {
            var statuses = new List<AdditionalStatus>();
            // "Uint" at a holding register is expected not to build. PV must still be built, and
            // Counter reported in one Error status.
            var badParameter = Stand.Param(2, "Counter", "Uint", 0, Stand.Holding(20));
            var device = DeviceFactory.CreateDevice(Stand.Config("Modbus", Stand.Param(1, "PV", "Float", 0, Stand.Holding(0)), badParameter),
                Stand.Serial("1", Stand.NewPort()), statuses, "Sensors");

            Assert.Equal(new[] { "PV" }, device.AllDeviceParameters.Select(p => p.Name));
            var status = Assert.Single(statuses);
            Assert.Equal(ErrorLevel.Error, status.Level);
            Assert.Contains("Counter", status.Message);

            // Cleared so that the Single below counts only the statuses of the second build.
            statuses.Clear();
            // An unknown protocol name is expected to leave both Root and communication null and
            // to give one Critial status.
            var unknown = DeviceFactory.CreateDevice(Stand.Config("Profibus", Stand.Param(1, "PV", "Float", 0, Stand.Holding(0))),
                Stand.Serial("1", Stand.NewPort()), statuses, "Sensors");
            Assert.Null(unknown.Root);
            Assert.Null(unknown.DeviceCommunication);
            Assert.Equal(ErrorLevel.Critial, Assert.Single(statuses).Level);
        }
    }
}
