using System;
using System.Collections.Generic;
using System.Linq;
using CommonFileConfigurationCommunication.ViewModels;

namespace CommunicationsUiControls.ViewModels
{
    /// <summary>
    /// Выпадающий список с заголовком
    /// </summary>
    public class TitledComboBoxViewModel
    {
        private ComboBoxValues _selectedValue;

        public string Title { get; }

        /// <summary>
        /// Возможные значения
        /// </summary>
        public List<ComboBoxValues> PossibleValues { get; set; }

        /// <summary>
        /// Выбранное значение; при выборе сообщает его значение в ValueChanged
        /// </summary>
        public ComboBoxValues SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                _selectedValue = value;
                if (value != null)
                {
                    ValueChanged?.Invoke(value.Value, EventArgs.Empty);
                }
            }
        }

        public TitledComboBoxViewModel(string title, List<ComboBoxValues> values)
        {
            Title = title;
            PossibleValues = values;
            _selectedValue = values.FirstOrDefault();
        }

        /// <summary>
        /// Выбрано значение
        /// </summary>
        public event EventHandler ValueChanged;
    }
}
