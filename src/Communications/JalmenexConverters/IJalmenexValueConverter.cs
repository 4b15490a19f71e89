namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    /// <summary>
    /// Преобразование значения параметра в байты протокола и обратно
    /// </summary>
    public interface IJalmenexValueConverter
    {
        byte[] Convert(object value);

        /// <summary>
        /// oldValue gives context to converters that need it, such as the possible values of an
        /// enum.
        /// </summary>
        object ConvertBack(byte[] bytes, object oldValue);
    }
}
