/*
 * Converts DateTime values to and from the byte layout of ConverterClkFrmDateTime. The layout is
 * set by the data length, a clock template byte, BCD or hex storage, and a human-readable-date
 * flag. The constructor only records these settings as data members. The converter itself is
 * created lazily by whichever of Convert or ConvertBack runs first, so a deserialized instance
 * rebuilds it from the restored settings.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System;
    using System.Runtime.Serialization;

    using OwenioNet.DataConverter.Converter;
    using OwenioNet.DataConverter.Types;

    [DataContract]
    public class ClkFrmConverter : JalmenexIoConverterWrapper
    {
        [DataMember]
        private FormatStorageType _format;

        [DataMember]
        private byte _clockTemplate;

        [DataMember]
        private bool _isHumanReadableDate;

        private ConverterClkFrmDateTime _converter;

        public ClkFrmConverter(int size, bool isBcd, byte clockTemplate, bool isHumanReadableDate)
        {
            // BCD storage is chosen when isBcd is true; otherwise hex storage is used.
            this._format = isBcd ? FormatStorageType.Bcd : FormatStorageType.Hex;
            this._clockTemplate = clockTemplate;
            this._isHumanReadableDate = isHumanReadableDate;
            this.JalmenexType = "CLK_frm_DateTime";
            this.DataLength = size;
        }

        public override byte[] Convert(object value)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterClkFrmDateTime(this.DataLength, this._clockTemplate, this._format, this._isHumanReadableDate);
            }

            // The cast requires value to be a boxed DateTime, and any other type throws
            // InvalidCastException.
            return this._converter.Convert((DateTime)value);
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterClkFrmDateTime(this.DataLength, this._clockTemplate, this._format, this._isHumanReadableDate);
            }

            return this._converter.ConvertBack(bytes);
        }
    }
}
