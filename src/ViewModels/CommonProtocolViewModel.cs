/*
 * Builds the serial-connection settings panel as a set of combo boxes: auto or manual mode, baud
 * rate, data bits, parity, stop bits and address length. Each selection is restored from
 * Settings.Default at construction, and each later change is written back and saved at once.
 * Setting SelectedConfiguration rebuilds DeviceVersions from every entry in DeviceConfigs whose
 * name matches the selected one. Picking a version then stores the matching configuration in
 * SelectedConfigurationToAdd. DeviceConfigs must therefore be filled before a configuration is
 * selected. A change of address length is also passed on through AdressLengthChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using CommunicationsUiControls.ViewModels;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using CommonFileConfigurationCommunication.Properties;
using Jalmenex.Configurer.Localization.Properties;

namespace CommonFileConfigurationCommunication.ViewModels
{
    /// <summary>
    /// View model настроек подключения
    /// </summary>
    [POCOViewModel]
    public class CommonProtocolViewModel
    {
        /// <summary>
        /// Backing field read by LoadVersions and DeviceVersions_ValueChanged; both use its Name,
        /// so it must be non-null when a version is chosen.
        /// </summary>
        private DeviceConfigurationViewModel _selectedConfiguration;

        /// <summary>
        /// Backing field whose value is mirrored into Settings.Default by the property setter.
        /// </summary>
        private bool _isEnhancedModeExpanded;

        /// <summary>
        /// Настройки подключения
        /// </summary>
        public TitledComboBoxViewModel ConnectionSettings { get; private set; }

        /// <summary>
        /// Конфигурации устройств
        /// </summary>
        public ObservableCollection<DeviceConfigurationViewModel> DeviceConfigs { get; set; } 
        public ObservableCollection<DeviceConfigurationViewModel> DisplayedDeviceConfigs { get; set; }

        /// <summary>
        /// Конфигурация добавляемая в таблицу опроса
        /// </summary>
        public DeviceConfigurationViewModel SelectedConfigurationToAdd { get; set; }

        /// <summary>
        /// Отображаемые версии устройств
        /// </summary>
        public TitledComboBoxViewModel DeviceVersions { get; set; }

        /// <summary> Настройки скорости </summary>
        public TitledComboBoxViewModel SpeedSettings { get; }

        /// <summary> Настройки количества бит данных </summary>
        public TitledComboBoxViewModel DataBitsSettings { get; }

        /// <summary> Настойки контроля четности </summary>
        public TitledComboBoxViewModel ParitySettings { get; }

        /// <summary> Настройки количества стоп-битов </summary>
        public TitledComboBoxViewModel StopBitSettings { get; }

        /// <summary> Возможные значения длины адреса </summary>
        public TitledComboBoxViewModel AddressLengthSettings { get; }

        /// <summary>
        /// Видимость свойства версии устройства
        /// </summary>
        public bool IsDeviceVersionVisible { get; private set; }

        /// <summary>
        /// Активированные ручные настройки
        /// </summary>
        public bool IsManualSetMode { get; set; }

        /// <summary>
        /// Раскрыта ли группа расширенных настроек
        /// </summary>
        public bool IsEnhancedModeExpanded
        {
            get { return _isEnhancedModeExpanded; }
            set
            {
                _isEnhancedModeExpanded = value;
                // Saved on every assignment, including the one in the constructor, so the expanded
                // state survives a restart.
                Settings.Default.IsEnhancedModeExpanded = value;
                Settings.Default.Save();
                this.RaisePropertyChanged(vm => vm.IsEnhancedModeExpanded);
            }
        }

        /// <summary>
        /// Выбранная для работы конфигурация
        /// </summary>
        public virtual DeviceConfigurationViewModel SelectedConfiguration
        {
            get { return _selectedConfiguration; }
            set
            {
                _selectedConfiguration = value;
                // A null selection clears the field but leaves DeviceVersions as it was and raises
                // no change notification.
                if (_selectedConfiguration == null) return;

                // Versions are rebuilt before the notification, so listeners already see the new
                // DeviceVersions list.
                LoadVersions();

                this.RaisePropertyChanged(vm => vm.SelectedConfiguration);
            }
        }

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="isDeviceVersionVisible">Видимо ли свойство версии устройства</param>
        public CommonProtocolViewModel(bool isDeviceVersionVisible)
        {
            // Инициализация возможных значений настроек подключения
            IsDeviceVersionVisible = isDeviceVersionVisible;
            DeviceConfigs = new ObservableCollection<DeviceConfigurationViewModel>();
            DisplayedDeviceConfigs = new ObservableCollection<DeviceConfigurationViewModel>();

            // The values are bools, true for automatic and false for manual; the ValueChanged
            // handler below casts back to bool.
            var connectionSettingsValues = new List<ComboBoxValues>
            {
                new ComboBoxValues(Resources.ConfigurationProtocol_RS_AutoSettings, true),
                new ComboBoxValues(Resources.ManualSettings, false)
            };

            // Values are boxed ints, so the Equals lookup against Settings.Default.Speed matches
            // only when that setting holds the same int, e.g. 9600.
            var speedSettingsValues = new List<ComboBoxValues>
            {
                new ComboBoxValues(115200.ToString(), 115200),
                new ComboBoxValues(57600.ToString(), 57600),
                new ComboBoxValues(38400.ToString(), 38400),
                new ComboBoxValues(19200.ToString(), 19200),
                new ComboBoxValues(9600.ToString(), 9600),
                new ComboBoxValues(4800.ToString(), 4800),
                new ComboBoxValues(2400.ToString(), 2400),
                new ComboBoxValues(1200.ToString(), 1200)
            };

            var dataBitsSettingsValues = new List<ComboBoxValues>
            {
                new ComboBoxValues(8.ToString(), 8),
                new ComboBoxValues(7.ToString(), 7)
            };

            var paritySettingsValues = new List<ComboBoxValues>
            {
                new ComboBoxValues(Resources.NoParity, Parity.None),
                new ComboBoxValues(Resources.EvenParity, Parity.Even),
                new ComboBoxValues(Resources.OddParity, Parity.Odd),
                new ComboBoxValues(Resources.MarkerParity, Parity.Mark),
                new ComboBoxValues(Resources.SpaceParity, Parity.Space)
            };

            var stopBitsSettingsValues = new List<ComboBoxValues>
            {
                new ComboBoxValues(1.ToString(), StopBits.One),
                new ComboBoxValues(1.5.ToString(CultureInfo.CurrentCulture), StopBits.OnePointFive),
                new ComboBoxValues(2.ToString(), StopBits.Two)
            };

            var addressLengthSettings = new List<ComboBoxValues>
            {
                new ComboBoxValues(8.ToString(), 8),
                new ComboBoxValues(11.ToString(), 11)
            };

            // ViewModelSource.Create returns a DevExpress POCO proxy, which is what gives the
            // combo box view models their generated change notifications.
            ConnectionSettings = ViewModelSource.Create(() => new TitledComboBoxViewModel(Resources.ConnectionSettings, connectionSettingsValues));
            SpeedSettings = ViewModelSource.Create(() => new TitledComboBoxViewModel(Resources.Speed, speedSettingsValues));
            DataBitsSettings = ViewModelSource.Create(() => new TitledComboBoxViewModel(Resources.DataBits, dataBitsSettingsValues));
            ParitySettings = ViewModelSource.Create(() => new TitledComboBoxViewModel(Resources.Parity, paritySettingsValues));
            StopBitSettings = ViewModelSource.Create(() => new TitledComboBoxViewModel(Resources.StopBits, stopBitsSettingsValues));
            AddressLengthSettings = ViewModelSource.Create(() => new TitledComboBoxViewModel(Resources.AddressLength, addressLengthSettings));

            // Установка первоначальных значений
            var isAutoSetting = ConnectionSettings.PossibleValues.FirstOrDefault(val => val.Value.Equals(Settings.Default.IsAuto));
            // When the stored value is not among the options, FirstOrDefault yields null and the
            // combo box keeps its own default selection.
            ConnectionSettings.SelectedValue = isAutoSetting ?? ConnectionSettings.SelectedValue;

            //Работа с событиями
            ConnectionSettings.ValueChanged += (value, args) =>
            {
                // IsManualSetMode is a plain, non-virtual auto-property, so the POCO proxy does
                // not notify for it and the change is raised by hand on the next line.
                IsManualSetMode = !(bool)value;
                this.RaisePropertyChanged(vm => vm.IsManualSetMode);

                Settings.Default.IsAuto = (bool) value;
                Settings.Default.Save();
            };

            // Same pattern as for the connection mode: look up the saved value, keep the default
            // if there is no match, then persist every later change.
            var speedSetting = SpeedSettings.PossibleValues.FirstOrDefault(val => val.Value.Equals(Settings.Default.Speed));
            SpeedSettings.SelectedValue = speedSetting ?? SpeedSettings.SelectedValue;
            SpeedSettings.ValueChanged += (value, args) =>
            {
                Settings.Default.Speed = (int) value;
                Settings.Default.Save();
            };

            var dataBitsSetting = DataBitsSettings.PossibleValues.FirstOrDefault(val => val.Value.Equals(Settings.Default.DataBits));
            DataBitsSettings.SelectedValue = dataBitsSetting ?? DataBitsSettings.SelectedValue;
            DataBitsSettings.ValueChanged += (value, args) =>
            {
                Settings.Default.DataBits = (int) value;
                Settings.Default.Save();
            };

            var paritySetting = ParitySettings.PossibleValues.FirstOrDefault(val => val.Value.Equals(Settings.Default.Parity));
            ParitySettings.SelectedValue = paritySetting ?? ParitySettings.SelectedValue;
            ParitySettings.ValueChanged += (value, args) =>
            {
                Settings.Default.Parity = (Parity) value;
                Settings.Default.Save();
            };

            var stopBitSetting = StopBitSettings.PossibleValues.FirstOrDefault(val => val.Value.Equals(Settings.Default.StopBits));
            StopBitSettings.SelectedValue = stopBitSetting ?? StopBitSettings.SelectedValue;
            StopBitSettings.ValueChanged += (value, args) =>
            {
                Settings.Default.StopBits = (StopBits) value;
                Settings.Default.Save();
            };

            var addressLengthSetting =
                AddressLengthSettings.PossibleValues.FirstOrDefault(val => val.Value.Equals(Settings.Default.AddressLength));
            AddressLengthSettings.SelectedValue = addressLengthSetting ?? AddressLengthSettings.SelectedValue;
            AddressLengthSettings.ValueChanged += (value, args) =>
            {
                Settings.Default.AddressLength = (int) value;
                Settings.Default.Save();
                // Runs after saving, passing the new length as a boxed int in the sender position
                // with empty event args.
                AdressLengthChanged?.Invoke((int)value, EventArgs.Empty);
            };

            // Starts with no options; LoadVersions fills it whenever a non-null configuration is
            // selected.
            DeviceVersions = ViewModelSource.Create(() => new TitledComboBoxViewModel(Resources.VersionTxt, new List<ComboBoxValues>()));
            DeviceVersions.ValueChanged += DeviceVersions_ValueChanged;

            // The initial mode follows the restored auto or manual selection.
            IsManualSetMode = !(bool)isAutoSetting.Value;
            // Assigned through the property, so the setter also saves the value and raises the
            // notification.
            IsEnhancedModeExpanded = Settings.Default.IsEnhancedModeExpanded;
            this.RaisePropertyChanged(vm => vm.IsManualSetMode);
        }

        /// <summary>
        /// Подгрузка подходящих версий устройств производственных данных
        /// </summary>
        private void LoadVersions()
        {
            // Names containing ')' are cut to their first space-separated word, e.g. "ABC (v2)"
            // gives "ABC"; other names are used whole. GetDisplayedConfigurationName applies the
            // same rule.
            var selectedConfigurationName = _selectedConfiguration.Name.Contains(')') ? _selectedConfiguration.Name.Split(' ').FirstOrDefault() : _selectedConfiguration.Name;
            var deviceVersions = new List<string>();
            // Matching is by substring, so every configuration whose name contains the base name
            // contributes its version, in DeviceConfigs order.
            deviceVersions.AddRange(DeviceConfigs.Where(conf => conf.Name.Contains(selectedConfigurationName)).Select(conf => conf.Version));
            // Reversed so that the last matching entry in DeviceConfigs becomes the first option,
            // and that option is selected below.
            deviceVersions.Reverse();

            DeviceVersions.PossibleValues = deviceVersions.Select(version => new ComboBoxValues(version, version)).ToList();
            var selectedVersion = DeviceVersions.PossibleValues.FirstOrDefault();
            // When no versions match, the previous SelectedValue is kept.
            DeviceVersions.SelectedValue = selectedVersion ?? DeviceVersions.SelectedValue;
        }

        /// <summary>
        /// Обработчик события выбора версии устройства
        /// </summary>
        private void DeviceVersions_ValueChanged(object sender, EventArgs e)
        {
            // The combo box passes the selected value as sender, here the version string.
            var selectedConfigurationVersion = (string)sender;
            var selectedConfigurationName = GetDisplayedConfigurationName(_selectedConfiguration.Name);
            // Takes the first configuration whose name contains the display name and whose version
            // equals the chosen one.
            var selectedConfiguration = DeviceConfigs.FirstOrDefault(conf => conf.Name.Contains(selectedConfigurationName) && conf.Version == selectedConfigurationVersion);
            // With no match, SelectedConfigurationToAdd keeps its earlier value.
            if (selectedConfiguration != null)
            {
                SelectedConfigurationToAdd = selectedConfiguration;
            }
        }

        /// <summary>
        /// Выдает отображаемое название конфигурации
        /// </summary>
        /// <param name="configurationName">Полное название конфигурации</param>
        private static string GetDisplayedConfigurationName(string configurationName)
        {
            // E.g. "XYZ" is returned unchanged, while "XYZ (2)" gives "XYZ".
            if (!configurationName.Contains(')')) return configurationName;
            return configurationName.Split(' ').FirstOrDefault();
        }

        /// <summary>
        /// Сменилась ли длина адреса
        /// </summary>
        public event EventHandler AdressLengthChanged;
    }
}
