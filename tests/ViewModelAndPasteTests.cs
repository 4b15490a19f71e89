/*
 * Tests pasting copied parameter values from one device into another for the Modbus, Hart and
 * Jalmenex paste helpers, the connection settings of CommonProtocolViewModel, the choice of
 * configuration versions, and the address range of FindViewModel. For pasting, Copied sets every
 * parameter of a source device to one value, a Clipboard is filled with those parameters, and the
 * helper pastes into a target built from its own configuration on its own port. The settings test
 * changes Settings.Default, which is saved to disk, and puts the stored values back in finally.
 */
using System.IO.Ports;
using System.Linq;
using CommonFileConfigurationCommunication.Helpers;
using CommonFileConfigurationCommunication.Properties;
using CommonFileConfigurationCommunication.ViewModels;
using CommunicationsUiControls.ViewModels;
using Configurer.CommonObjects.ProjectClasses;
using DevExpress.Mvvm;
using Jalmenex.CommonConfiguration.Communications.JalmenexDataType;
using Jalmenex.CommonConfiguration.NodeOptions;
using Jalmenex.CommonConfiguration.TreeNodes;
using Jalmenex.CommonConfiguration.ValueValidators;
using Xunit;
using Resources = Jalmenex.Configurer.Localization.Properties.Resources;

namespace Tests
{
    public class ViewModelAndPasteTests
    {
        /// <summary>
        /// Sets every parameter to the same value and returns the same device, so it can wrap a
        /// Build call.
        /// </summary>
        private static Device Copied(Device device, object value)
        {
            foreach (var parameter in device.AllDeviceParameters)
                parameter.Value = value;
            return device;
        }

        /// <summary>
        /// Values come in the order of AllDeviceParameters, and the asserts compare them by
        /// position.
        /// </summary>
        private static object[] Values(Device device) => device.AllDeviceParameters.Select(p => p.Value).ToArray();

        [Fact]
        public void PastesCopiedParametersIntoDeviceOfEachProtocol()
        {
            // Source and target share one configuration and differ only in address and port, so
            // both parameters match and each receives 42f and is marked changed.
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
            // The target's SP has hash name "sp" where the source has "sp.old", so its
            // communication differs and it is matched through the "SP" external id; Hyst keeps
            // "hys" and matches by communication.
            target = Stand.Build(Stand.Config("Jalmenex",
                Stand.Param(1, "SP", "Float", 0, Stand.Owen("sp", new Float { Size = 4 }), new ExternalIdOption { Id = "SP" }),
                Stand.Param(2, "Hyst", "Float", 0, Stand.Owen("hys", new Float { Size = 4 }))), Stand.Jalmenex("16", Stand.NewPort()));
            Assert.True(new JalmenexDevicePasteHelper(new Clipboard(source.AllDeviceParameters)).PasteFromClipboard(target, false));
            Assert.Equal(new object[] { 3f, 3f }, Values(target));
        }

        [Fact]
        public void PastesNothingThatIsMissingOrRefused()
        {
            // Source has four Float parameters on registers 10, 12, 14 and 16, all set to 500f.
            var source = Copied(Stand.Build(Stand.Config("Modbus", Stand.Param(1, "PV", "Float", 0, Stand.Holding(10)),
                Stand.Param(2, "SP", "Float", 0, Stand.Holding(12)), Stand.Param(3, "Mode", "Float", 0, Stand.Holding(14)),
                Stand.Param(4, "Gain", "Float", 0, Stand.Holding(16))), Stand.Serial("1", Stand.NewPort())), 500f);
            // Each target parameter fails in its own way: PV is read-only, SP allows only 0 to 100
            // so 500 is refused, Mode is Bool with length 1, and Gain sits on register 18, which
            // the clipboard lacks.
            var readOnly = Stand.Param(1, "PV", "Float", 0, Stand.Holding(10));
            readOnly.IsReadOnly = true;
            var limited = Stand.Param(2, "SP", "Float", 0, Stand.Holding(12));
            limited.Validator = new RangeValidator<float> { Min = 0, Max = 100 };
            var target = Stand.Build(Stand.Config("Modbus", readOnly, limited, Stand.Param(3, "Mode", "Bool", 0, Stand.Holding(14, 1)),
                Stand.Param(4, "Gain", "Float", 0, Stand.Holding(18))), Stand.Serial("2", Stand.NewPort()));
            var helper = new ModbusDevicePasteHelper(new Clipboard(source.AllDeviceParameters));

            // Read-only, rejected by the validator, of another type, not on the clipboard.
            Assert.False(helper.PasteFromClipboard(target, false));
            // With true the same paste reports success, yet no parameter is changed; here the
            // second argument alters only the result.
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

        [Fact]
        public void ConnectionSettingsStartAtStoredChoicesAndSaveEveryChange()
        {
            var settings = Settings.Default;
            // Snapshot of every setting by name, so finally can restore them even when an assert
            // fails.
            var stored = settings.Properties.Cast<System.Configuration.SettingsProperty>().ToDictionary(p => p.Name, p => settings[p.Name]);
            try
            {
                settings.IsAuto = false;
                settings.Speed = 9600;
                settings.DataBits = 7;
                settings.Parity = Parity.Even;
                settings.StopBits = StopBits.Two;
                settings.AddressLength = 11;
                settings.IsEnhancedModeExpanded = true;
                // Saved before the view model is built, so it starts from these values.
                settings.Save();

                var viewModel = ViewModelSource.Create(() => new CommonProtocolViewModel(true));

                // IsAuto false shows as the connection choice false and makes IsManualSetMode
                // true; the other lists mirror speed, data bits, parity, stop bits and address
                // length in that order.
                Assert.Equal(new object[] { false, 9600, 7, Parity.Even, StopBits.Two, 11 },
                    new[] { viewModel.ConnectionSettings, viewModel.SpeedSettings, viewModel.DataBitsSettings, viewModel.ParitySettings,
                        viewModel.StopBitSettings, viewModel.AddressLengthSettings }.Select(list => list.SelectedValue.Value));
                Assert.True(viewModel.IsManualSetMode);
                Assert.True(viewModel.IsEnhancedModeExpanded);

                var lengths = new System.Collections.Generic.List<object>();
                // Only the address-length choice should raise this event, so exactly one entry, 8,
                // is expected.
                viewModel.AdressLengthChanged += (length, args) => lengths.Add(length);
                Select(viewModel.ConnectionSettings, true);
                Select(viewModel.SpeedSettings, 19200);
                Select(viewModel.DataBitsSettings, 8);
                Select(viewModel.ParitySettings, Parity.Odd);
                Select(viewModel.StopBitSettings, StopBits.OnePointFive);
                Select(viewModel.AddressLengthSettings, 8);
                viewModel.IsEnhancedModeExpanded = false;
                // Reload reads the saved file back, so the asserts see only what the view model
                // saved.
                settings.Reload();

                Assert.False(viewModel.IsManualSetMode);
                Assert.Equal(new object[] { 8 }, lengths);
                Assert.Equal(new object[] { true, 19200, 8, Parity.Odd, StopBits.OnePointFive, 8, false },
                    new object[] { settings.IsAuto, settings.Speed, settings.DataBits, settings.Parity, settings.StopBits, settings.AddressLength,
                        settings.IsEnhancedModeExpanded });
            }
            finally
            {
                // Writes back every snapshotted value and saves, leaving the stored settings as
                // they were before the test.
                foreach (var value in stored)
                    settings[value.Key] = value.Value;
                settings.Save();
            }
        }

        /// <summary>Chooses as the view does; the settings are then read back from their file, so a choice not saved at once is lost.</summary>
        private static void Select(TitledComboBoxViewModel list, object value)
        {
            list.SelectedValue = list.PossibleValues.Single(choice => choice.Value.Equals(value));
            Settings.Default.Reload();
        }

        [Fact]
        public void ChoosingConfigurationListsItsVersionsNewestFirst()
        {
            var viewModel = ViewModelSource.Create(() => new CommonProtocolViewModel(true));
            var configurations = new[] { new DeviceConfigurationViewModel("TRM-1 (1.0)", "1.0"), new DeviceConfigurationViewModel("PR200 (1.0)", "1.0"),
                new DeviceConfigurationViewModel("TRM-1 (1.1)", "1.1") };
            foreach (var configuration in configurations)
                viewModel.DeviceConfigs.Add(configuration);

            // Choosing TRM-1 (1.0) lists only the TRM-1 versions, newest first, and moves the
            // configuration to add to the newest one, configurations[2], rather than the one
            // chosen; picking "1.0" then switches it back.
            viewModel.SelectedConfiguration = configurations[0];

            Assert.Equal(new object[] { "1.1", "1.0" }, viewModel.DeviceVersions.PossibleValues.Select(v => v.Value));
            Assert.Same(configurations[2], viewModel.SelectedConfigurationToAdd);
            Select(viewModel.DeviceVersions, "1.0");
            Assert.Same(configurations[0], viewModel.SelectedConfigurationToAdd);
        }

        [Fact]
        public void AddressRangeFollowsAddressLength()
        {
            // Ranges are checked as fixed pairs: 8 bits give 0 to 254, 11 bits give 0 to 2039, 6
            // bits give 0 to 63, and the second constructor argument set to true narrows 8 bits to
            // 1 to 247.
            var viewModel = ViewModelSource.Create(() => new FindViewModel(8));
            Assert.Equal((0, 254), (viewModel.MinAddress, viewModel.MaxAddress));
            viewModel.DeviceAddress = "254";
            Assert.Equal("254", viewModel.DeviceAddress);
            Assert.True(string.IsNullOrEmpty(viewModel.Error));

            viewModel.SetAddressLength(11);
            Assert.Equal((0, 2039), (viewModel.MinAddress, viewModel.MaxAddress));
            viewModel.SetAddressLength(6);
            Assert.Equal((0, 63), (viewModel.MinAddress, viewModel.MaxAddress));
            var cropped = ViewModelSource.Create(() => new FindViewModel(8, true));
            Assert.Equal((1, 247), (cropped.MinAddress, cropped.MaxAddress));
        }

        [Fact]
        public void RefusesEmptyOrOutOfRangeAddress()
        {
            var viewModel = ViewModelSource.Create(() => new FindViewModel(8, true));
            var error = string.Format(Resources.WrongAddress, 1, 247);
            foreach (var address in new[] { "", "0", "248", "x1" })
            {
                // Starts each case from the valid "16", so the clearing and the error come from
                // the bad address alone.
                viewModel.DeviceAddress = "16";
                viewModel.DeviceAddress = address;
                // Empty, 0 below the minimum, 248 above the maximum and the non-number "x1" all
                // give the WrongAddress text with 1 and 247, through both Error and the indexer,
                // and leave the address empty.
                Assert.Equal(error, viewModel.Error);
                Assert.Equal(error, viewModel[nameof(FindViewModel.DeviceAddress)]);
                Assert.Equal(string.Empty, viewModel.DeviceAddress);
            }

            // The upper bound itself is kept and clears the error.
            viewModel.DeviceAddress = "247";
            Assert.Equal("247", viewModel.DeviceAddress);
            Assert.True(string.IsNullOrEmpty(viewModel.Error));
        }
    }
}
