/*
 * Converts unsigned integers to and from U bytes of the given size through a library ConverterU
 * built on first use from DataLength.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System.Runtime.Serialization;
    using OwenioNet.DataConverter.Converter;

    [DataContract]
    public class UbConverter : JalmenexIoConverterWrapper
    {
        private ConverterU _converter;

        public UbConverter(int size)
        {
            this.JalmenexType = "U";
            this.DataLength = size;
        }

        public override byte[] Convert(object value)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterU(this.DataLength);
            }

            // The name is fully qualified because this class's own Convert hides System.Convert.
            // ToUInt64 takes any convertible value: null gives 0, 2.5 rounds to 2, and -1 throws
            // OverflowException.
            return this._converter.Convert(System.Convert.ToUInt64(value));
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterU(this.DataLength);
            }

            return this._converter.ConvertBack(bytes);
        }
    }
}
