/*
 * Converts float values to bytes and back through one of two library converters, chosen by whether
 * the parameter carries a timestamp. The choice is a data member fixed at construction. Each call
 * checks _hasTimeStamp again, so an instance only ever creates and uses the matching converter
 * field.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System.Runtime.Serialization;
    using OwenioNet.DataConverter.Converter;

    [DataContract]
    public class FloatConverter : JalmenexIoConverterWrapper
    {
        /// <summary>
        /// When true, ConverterFloatTimestamp is used; when false, ConverterFloat is used.
        /// </summary>
        [DataMember]
        private readonly bool _hasTimeStamp;

        private ConverterFloatTimestamp _converterFt;
        private ConverterFloat _converterF;

        public FloatConverter(int size, bool timestamp)
        {
            this.DataLength = size;
            this._hasTimeStamp = timestamp;
            this.JalmenexType = "Float";
        }

        public override byte[] Convert(object value)
        {
            if (this._hasTimeStamp)
            {
                if (this._converterFt == null)
                {
                    this._converterFt = new ConverterFloatTimestamp(this.DataLength);
                }

                // value must be a boxed float, so a boxed double or int here fails the unboxing
                // cast.
                return this._converterFt.Convert((float)value);
            }

            if (this._converterF == null)
            {
                this._converterF = new ConverterFloat(this.DataLength);
            }

            return this._converterF.Convert((float)value);
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._hasTimeStamp)
            {
                if (this._converterFt == null)
                {
                    this._converterFt = new ConverterFloatTimestamp(this.DataLength);
                }

                // Only the Value of the timestamped result is returned, cast to float; the
                // timestamp is not passed on.
                return (float)this._converterFt.ConvertBack(bytes).Value;
            }

            if (this._converterF == null)
            {
                this._converterF = new ConverterFloat(this.DataLength);
            }

            // The result is returned as a boxed float, the same type that Convert expects.
            return (float)this._converterF.ConvertBack(bytes);
        }
    }
}
