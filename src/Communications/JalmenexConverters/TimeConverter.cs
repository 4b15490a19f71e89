/*
 * Converts TimeSpan values to and from CLK_frm_Time bytes through a library ConverterClkFrmTime.
 * The byte size, clock template byte and BCD or hex format are fixed at construction. The format
 * and template are serialized, and the converter is created from all three on first use.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System;
    using System.Runtime.Serialization;

    using OwenioNet.DataConverter.Converter;
    using OwenioNet.DataConverter.Types;

    [DataContract]
    public class TimeConverter : JalmenexIoConverterWrapper
    {
        [DataMember]
        private FormatStorageType _format;

        [DataMember]
        private byte _clockTemplate;

        /// <summary>
        /// Not serialized, so both methods rebuild it whenever it is null.
        /// </summary>
        private ConverterClkFrmTime _converter;

        public TimeConverter(int size, bool isBcd, byte clockTemplate)
        {
            this._format = isBcd ? FormatStorageType.Bcd : FormatStorageType.Hex;
            this._clockTemplate = clockTemplate;
            this.JalmenexType = "CLK_frm_Time";
            this.DataLength = size;
        }

        public override byte[] Convert(object value)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterClkFrmTime(this.DataLength, this._clockTemplate, this._format);
            }

            // Only a boxed TimeSpan unboxes here: a DateTime throws InvalidCastException and null
            // throws NullReferenceException.
            return this._converter.Convert((TimeSpan)value);
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterClkFrmTime(this.DataLength, this._clockTemplate, this._format);
            }

            return this._converter.ConvertBack(bytes);
        }
    }
}
