/*
 * Converts strings to and from STRING bytes of a fixed size through a library ConverterString,
 * which is built on first use from DataLength.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System.Runtime.Serialization;
    using OwenioNet.DataConverter.Converter;

    [DataContract]
    public class StringConverter : JalmenexIoConverterWrapper
    {
        private ConverterString _converter;

        public StringConverter(int size)
        {
            this.JalmenexType = "STRING";
            this.DataLength = size;
        }

        public override byte[] Convert(object value)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterString(this.DataLength);
            }

            // A value that is not a string throws InvalidCastException, while null passes the cast
            // and is handed to the converter.
            return this._converter.Convert((string)value);
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterString(this.DataLength);
            }

            return this._converter.ConvertBack(bytes);
        }
    }
}
