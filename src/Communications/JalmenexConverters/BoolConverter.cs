/*
 * Wraps a ConverterBool so that a device boolean can be turned into bytes and back, using a
 * configurable pair of raw values for false and true and a fixed byte length. Only the value pair
 * and the length are serialized, so the inner converter is built lazily by whichever direction
 * runs first.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System.Runtime.Serialization;

    using OwenioNet.DataConverter.Converter;
    using OwenioNet.DataConverter.Types;

    [DataContract]
    public class BoolConverter : JalmenexIoConverterWrapper
    {
        [DataMember]
        private readonly BoolValue _boolVals;

        private ConverterBool _converter;
        public BoolConverter(int size, ushort falseVal, ushort trueVal)
        {
            this._boolVals = new BoolValue(falseVal, trueVal);
            this.JalmenexType = "Bool";
            this.DataLength = size;
        }

        public override byte[] Convert(object value)
        {
            // The converter field is not a data member, so it is null after deserialization and
            // must be rebuilt from the stored value pair and length.
            if (this._converter == null)
            {
                this._converter = new ConverterBool(this._boolVals, this.DataLength);
            }

            // System.Convert.ToBoolean accepts a bool or a convertible value such as a number,
            // where zero gives false.
            return this._converter.Convert(System.Convert.ToBoolean(value));
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterBool(this._boolVals, this.DataLength);
            }

            return this._converter.ConvertBack(bytes);
        }
    }
}
