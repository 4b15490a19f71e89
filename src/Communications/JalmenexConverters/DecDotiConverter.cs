/*
 * Maps the configurer's signed FixPoint values to the unsigned fixed-point byte format handled by
 * ConverterDecDotU, stored as BCD or hex. DataLength is set to -1, and no length is passed to the
 * converter.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System;
    using System.Runtime.Serialization;

    using Configurer.CommonObjects.ValueTypes;

    using OwenioNet.DataConverter.Converter;
    using OwenioNet.DataConverter.Types;

    [DataContract]
    public class DecDotiConverter : JalmenexIoConverterWrapper
    {
        [DataMember]
        private FormatStorageType _format;

        private ConverterDecDotU _converter;

        public DecDotiConverter(bool isBcd)
        {
            this._format = isBcd ? FormatStorageType.Bcd : FormatStorageType.Hex;
            // The converter is built eagerly here, but the null checks in Convert and ConvertBack
            // still rebuild it after deserialization, because only the format is a data member.
            this._converter = new ConverterDecDotU(this._format);
            this.JalmenexType = "DEC_dot";
            this.DataLength = -1;
        }

        public override byte[] Convert(object value)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterDecDotU(this._format);
            }

            FixPoint fp = (FixPoint)value;
            // The mantissa is cast to ulong, and the absolute point position becomes the exponent.
            // For example, a FixPoint with Value 1234 and PointPosition -2 becomes mantissa 1234
            // with exponent 2.
            return this._converter.Convert(new UnsignedFixedPoint((ulong)fp.Value, (byte)Math.Abs(fp.PointPosition)));
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterDecDotU(this._format);
            }

            UnsignedFixedPoint point = this._converter.ConvertBack(bytes);
            // The exponent is negated on the way back, so exponent 2 returns as PointPosition -2.
            return new FixPoint((long)point.Mantissa, -point.Exponent);
        }
    }
}
