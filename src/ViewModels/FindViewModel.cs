/*
 * Validates a typed network address against a range chosen by address length. The DeviceAddress
 * setter stores only numbers within MinAddress..MaxAddress. Any other input records a message that
 * is exposed through Error and through the IDataErrorInfo indexer for binding validation. The
 * constructor sets the range, and SetAddressLength can be called again to change it.
 */
using System.ComponentModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using Jalmenex.Configurer.Localization.Properties;

namespace CommonFileConfigurationCommunication.ViewModels
{
    /// <summary>
    /// View model вставки сетевого адреса
    /// </summary>
    [POCOViewModel]
    public class FindViewModel : IDataErrorInfo
    {
        /// <summary>
        /// Upper limits per address length. For an 8-bit length, the cropped range is 1..247 and
        /// the full range is 0..254.
        /// </summary>
        private const int MaxAddress11 = 2039;
        private const int MaxAddress8 = 254;
        private const int MaxAddress8Cropped = 247;
        private const int MaxAddress6 = 63;
        private const int MinAddress8Cropped = 1;

        /// <summary>
        /// Сетевой адрес
        /// </summary>
        private string _deviceAddress = "16";
        /// <summary>
        /// An empty or null value means the last input was valid; the indexer returns this field
        /// for every column.
        /// </summary>
        private string _lastError;
        public string DeviceAddress
        {
            // While an error is pending, the getter returns an empty string instead of the last
            // valid address.
            get { return string.IsNullOrEmpty(_lastError) ? _deviceAddress : string.Empty; }
            set
            {
                // Empty input sets the range message, e.g. with limits 0 and 254, and raises a
                // notification so the view re-reads the address.
                if (string.IsNullOrEmpty(value))
                {
                    _lastError = string.Format(Resources.WrongAddress, MinAddress, MaxAddress);
                    this.RaisePropertyChanged(vm => vm.DeviceAddress);
                    return;
                }
                // A non-numeric or out-of-range value records the error and leaves _deviceAddress
                // unchanged.
                if (!ValidateAddressRange(value))
                {
                    _lastError = string.Format(Resources.WrongAddress, MinAddress, MaxAddress);
                    return;
                }
                _deviceAddress = value;
                _lastError = string.Empty;
                this.RaisePropertyChanged(vm => vm.DeviceAddress);
            }
        }

        /// <summary>
        /// Максимальный адрес
        /// </summary>
        public int MaxAddress { get; set; }

        /// <summary>
        /// Минимальный адрес
        /// </summary>
        public int MinAddress { get; set; }

        /// <summary>
        /// Ошибка при вводе значения сетевого адреса
        /// </summary>
        public string Error
        {
            get { return _lastError; }
            set
            {
                _lastError = value;
                this.RaisePropertyChanged(vm => vm.Error);
            }
        }

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="addressLength">Длина адреса</param>
        /// <param name="isAddressCropped">Слеует ли обробатывать обрезанные адреса устройств</param>
        public FindViewModel(int addressLength, bool isAddressCropped = false)
        {
            SetAddressLength(addressLength, isAddressCropped);
        }

        /// <summary>
        /// Определение диапазона сетевых адресов
        /// </summary>
        /// <param name="addressLength">Длина адреса</param>
        /// <param name="isAddressCropped">Слеует ли обробатывать обрезанные адреса устройств</param>
        public void SetAddressLength(int addressLength, bool isAddressCropped = false)
        {
            // The minimum resets to 0 for every case except a cropped 8-bit address.
            MinAddress = 0;
            // Lengths other than 6, 8 or 11 leave MaxAddress at its previous value, which is 0 on
            // the first call.
            switch (addressLength)
            {
                case 6:
                    MaxAddress = MaxAddress6;
                    break;
                case 11:
                    MaxAddress = MaxAddress11;
                    break;
                case 8:
                    if (isAddressCropped)
                    {
                        MinAddress = MinAddress8Cropped;
                        MaxAddress = MaxAddress8Cropped;
                    }
                    else
                    {
                        MaxAddress = MaxAddress8;
                    }
                    break;
            }
            // Notifies all properties, so the bound limits and the address are re-read.
            this.RaisePropertiesChanged();
        }

        /// <summary>
        /// Валидация сетевого адреса
        /// </summary>
        private bool ValidateAddressRange(string value)
        {
            int address;
            // E.g. "2040" with an 11-bit length parses but fails the maximum of 2039, and "1a"
            // fails to parse.
            if (!int.TryParse(value, out address)) return false;
            if (address < MinAddress) return false;
            if (address > MaxAddress) return false;
            return true;
        }

        #region IDataErrorInfo Members
        /// <summary>
        /// Получение данных об ошибке
        /// </summary>
        public string this[string columnName] => _lastError;
        #endregion
    }
}
