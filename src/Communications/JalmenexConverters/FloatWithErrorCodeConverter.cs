/*
 * Converts float values like the plain float wrapper, but on read it first checks whether the
 * device returned a one-byte error code instead of a number. An error code becomes a string, taken
 * from the supplied code-to-text map or formatted from a resource template. ConvertBack can
 * therefore return either a float or a string, and callers must handle both. Writing has no error
 * path and always goes through the float converters.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Jalmenex.Common.CommonResources.Properties;

    using OwenioNet.DataConverter.Converter;

    [DataContract]
    public class FloatWithErrorCodeConverter : JalmenexIoConverterWrapper
    {
        /// <summary>
        /// This is an optional map from error code to display text, and it may be null because the
        /// lookup allows for that.
        /// </summary>
        [DataMember]
        private readonly IDictionary<int, string> _strings;

        [DataMember]
        private readonly bool _hasTimeStamp;

        private ConverterFloatTimestamp _converterFt;
        private ConverterFloat _converterF;

        public FloatWithErrorCodeConverter(int size, IDictionary<int, string> strings, bool timestamp)
        {
            this.JalmenexType = "Float";
            this._strings = strings;
            this._hasTimeStamp = timestamp;
            this.DataLength = size;
        }

        /// <summary>
        /// A reply counts as an error only when it is exactly one byte with all four high bits set,
        /// so codes range from 0xF0 to 0xFF (240 to 255). For example, 0xF3 gives code 243, while
        /// any multi-byte reply is treated as a float. The method is virtual, so derived classes
        /// can replace the test.
        /// </summary>
        protected virtual bool IsErrorCode(byte[] rawValue, out int code)
        {
            if (rawValue.Length == 1 && (rawValue[0] & 0xF0) == 0xF0)
            {
                code = rawValue[0];
                return true;
            }

            // -1 means no code, and it is only set when false is returned.
            code = -1;
            return false;
        }

        public override byte[] Convert(object value)
        {
            if (this._hasTimeStamp)
            {
                if (this._converterFt == null)
                {
                    this._converterFt = new ConverterFloatTimestamp(this.DataLength);
                }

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
            if (this.IsErrorCode(bytes, out int code))
            {
                // The null-conditional check gives false both for a missing map and for a missing
                // key, and either case falls back to the generic message.
                if (this._strings?.ContainsKey(code) == true)
                {
                    return this._strings[code];
                }

                // The resource format string receives the numeric code, for example 243.
                return string.Format(ErrorCodeResources.Err, code);
            }

            // Replies that are not errors follow the same timestamped or plain float path as
            // Convert.
            if (this._hasTimeStamp)
            {
                if (this._converterFt == null)
                {
                    this._converterFt = new ConverterFloatTimestamp(this.DataLength);
                }

                return (float)this._converterFt.ConvertBack(bytes).Value;
            }

            if (this._converterF == null)
            {
                this._converterF = new ConverterFloat(this.DataLength);
            }

            return (float)this._converterF.ConvertBack(bytes);
        }
    }
}
