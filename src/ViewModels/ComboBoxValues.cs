/*
 * Pairs a display title with any value for combo box items; ToString returns the title for
 * display.
 */
namespace CommonFileConfigurationCommunication.ViewModels
{
    public class ComboBoxValues
    {
        public ComboBoxValues(string title, object value)
        {
            Title = title;
            Value = value;
        }

        public string Title { get; }

        public object Value { get; }

        public override string ToString() => Title;
    }
}
