/*
 * Converts Dst values to and from bytes of the configured length through a ConverterDst. Only
 * DataLength is recorded, and the converter is created on the first Convert or ConvertBack call.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System.Runtime.Serialization;
    using OwenioNet.DataConverter.Converter;
    using OwenioNet.DataConverter.Types;

    [DataContract]
    public class DSTConverter : JalmenexIoConverterWrapper
    {
        private ConverterDst _converter;

        public DSTConverter(int size)
        {
            this.DataLength = size;
        }

        public override byte[] Convert(object value)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterDst(this.DataLength);
            }

            // value must be a boxed Dst, and any other type throws on the cast.
            return this._converter.Convert((Dst)value);
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterDst(this.DataLength);
            }

            return this._converter.ConvertBack(bytes);
        }
    }
}
