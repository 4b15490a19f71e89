/*
 * Converts float values to and from STORED_DOT bytes through a library ConverterStoredDot, in the
 * BCD or hex storage chosen at construction. The format is serialized, and the converter is built
 * on first use.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System.Runtime.Serialization;

    using OwenioNet.DataConverter.Converter;
    using OwenioNet.DataConverter.Types;

    [DataContract]
    public class StoredDotConverter : JalmenexIoConverterWrapper
    {
        [DataMember]
        private FormatStorageType _format;

        /// <summary>
        /// Left out of serialization and rebuilt from _format whenever it is null.
        /// </summary>
        private ConverterStoredDot _converter;

        public StoredDotConverter(bool isBcd)
        {
            this._format = isBcd ? FormatStorageType.Bcd : FormatStorageType.Hex;
            this.JalmenexType = "STORED_DOT";
            this.DataLength = -1;
        }

        public override byte[] Convert(object value)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterStoredDot(this._format);
            }

            // The cast only unboxes a float: a boxed double such as 1.5 throws
            // InvalidCastException, and null throws NullReferenceException.
            return this._converter.Convert((float)value);
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterStoredDot(this._format);
            }

            return this._converter.ConvertBack(bytes);
        }
    }
}
