using System.Linq;
using CommonFileConfigurationCommunication.Helpers;
using Configurer.CommonObjects.ProjectClasses;
using Jalmenex.CommonConfiguration.Communications.JalmenexDataType;
using Jalmenex.CommonConfiguration.NodeOptions;
using Jalmenex.CommonConfiguration.TreeNodes;
using Jalmenex.CommonConfiguration.ValueValidators;
using Xunit;

namespace Tests
{
    public class ViewModelAndPasteTests
    {
        private static Device Copied(Device device, object value)
        {
            foreach (var parameter in device.AllDeviceParameters)
                parameter.Value = value;
            return device;
        }

        private static object[] Values(Device device) => device.AllDeviceParameters.Select(p => p.Value).ToArray();

        [Fact]
        public void PastesCopiedParametersIntoDeviceOfEachProtocol()
        {
            var modbus = Stand.Config("Modbus", Stand.Param(1, "PV", "Float", 0, Stand.Holding(10)), Stand.Param(2, "SP", "Float", 0, Stand.Holding(12)));
            var source = Copied(Stand.Build(modbus, Stand.Serial("1", Stand.NewPort())), 42f);
            var target = Stand.Build(modbus, Stand.Serial("2", Stand.NewPort()));
            Assert.True(new ModbusDevicePasteHelper(new Clipboard(source.AllDeviceParameters)).PasteFromClipboard(target, false));
            Assert.Equal(new object[] { 42f, 42f }, Values(target));
            Assert.All(target.AllDeviceParameters, p => Assert.True(p.IsChanged));

            var hart = Stand.Config("Hart", Stand.Param(1, "PV", "Float", 0, Stand.Hart(1, 1, 35, 1)));
            source = Copied(Stand.Build(hart, Stand.Serial("1", Stand.NewPort())), 7.5f);
            target = Stand.Build(hart, Stand.Serial("2", Stand.NewPort()));
            Assert.True(new HartDevicePasteHelper(new Clipboard(source.AllDeviceParameters)).PasteFromClipboard(target, false));
            Assert.Equal(new object[] { 7.5f }, Values(target));

            // Another model of device: the parameter with an additional id is found by it, the other one by its communication.
            source = Copied(Stand.Build(Stand.Config("Jalmenex",
                Stand.Param(1, "SP", "Float", 0, Stand.Owen("sp.old", new Float { Size = 4 }), new ExternalIdOption { Id = "SP" }),
                Stand.Param(2, "Hyst", "Float", 0, Stand.Owen("hys", new Float { Size = 4 }))), Stand.Jalmenex("16", Stand.NewPort())), 3f);
            target = Stand.Build(Stand.Config("Jalmenex",
                Stand.Param(1, "SP", "Float", 0, Stand.Owen("sp", new Float { Size = 4 }), new ExternalIdOption { Id = "SP" }),
                Stand.Param(2, "Hyst", "Float", 0, Stand.Owen("hys", new Float { Size = 4 }))), Stand.Jalmenex("16", Stand.NewPort()));
            Assert.True(new JalmenexDevicePasteHelper(new Clipboard(source.AllDeviceParameters)).PasteFromClipboard(target, false));
            Assert.Equal(new object[] { 3f, 3f }, Values(target));
        }

        [Fact]
        public void PastesNothingThatIsMissingOrRefused()
        {
            var source = Copied(Stand.Build(Stand.Config("Modbus", Stand.Param(1, "PV", "Float", 0, Stand.Holding(10)),
                Stand.Param(2, "SP", "Float", 0, Stand.Holding(12)), Stand.Param(3, "Mode", "Float", 0, Stand.Holding(14)),
                Stand.Param(4, "Gain", "Float", 0, Stand.Holding(16))), Stand.Serial("1", Stand.NewPort())), 500f);
            var readOnly = Stand.Param(1, "PV", "Float", 0, Stand.Holding(10));
            readOnly.IsReadOnly = true;
            var limited = Stand.Param(2, "SP", "Float", 0, Stand.Holding(12));
            limited.Validator = new RangeValidator<float> { Min = 0, Max = 100 };
            var target = Stand.Build(Stand.Config("Modbus", readOnly, limited, Stand.Param(3, "Mode", "Bool", 0, Stand.Holding(14, 1)),
                Stand.Param(4, "Gain", "Float", 0, Stand.Holding(18))), Stand.Serial("2", Stand.NewPort()));
            var helper = new ModbusDevicePasteHelper(new Clipboard(source.AllDeviceParameters));

            // Read-only, rejected by the validator, of another type, not on the clipboard.
            Assert.False(helper.PasteFromClipboard(target, false));
            Assert.True(helper.PasteFromClipboard(target, true));
            Assert.All(target.AllDeviceParameters, p => Assert.False(p.IsChanged));

            // A parameter with an additional id is looked up by it alone, even when its communication is on the clipboard.
            var owen = Stand.Owen("sp", new Float { Size = 4 });
            var jalmenexSource = Copied(Stand.Build(Stand.Config("Jalmenex", Stand.Param(1, "SP", "Float", 0, owen, new ExternalIdOption { Id = "A" })),
                Stand.Jalmenex("16", Stand.NewPort())), 3f);
            var jalmenexTarget = Stand.Build(Stand.Config("Jalmenex", Stand.Param(1, "SP", "Float", 0, owen, new ExternalIdOption { Id = "B" })),
                Stand.Jalmenex("16", Stand.NewPort()));
            Assert.False(new JalmenexDevicePasteHelper(new Clipboard(jalmenexSource.AllDeviceParameters)).PasteFromClipboard(jalmenexTarget, false));
            Assert.Equal(new object[] { 0f }, Values(jalmenexTarget));
        }
    }
}
