/*
 * Converts integer parameter values to bytes and back through a lazily built ConverterI of the
 * configured length. Values travel as boxed long on the configurer side and are narrowed to int
 * for the converter.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System.Runtime.Serialization;
    using OwenioNet.DataConverter.Converter;
    using OwenioNet.DataConverter.Types;

    [DataContract]
    public class IntConverter : JalmenexIoConverterWrapper
    {
        private ConverterI _converter;

        public IntConverter(int size)
        {
            this.JalmenexType = "I";
            this.DataLength = size;
        }

        public override byte[] Convert(object value)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterI(this.DataLength);
            }

            // value must be a boxed long, and ToInt32 throws OverflowException outside the int
            // range, for example for 3000000000.
            return this._converter.Convert(System.Convert.ToInt32((long)value));
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterI(this.DataLength);
            }

            // The result is widened back to long so the read value has the same boxed type that
            // Convert expects.
            return (long)this._converter.ConvertBack(bytes);
        }
    }
}
