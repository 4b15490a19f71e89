/*
 * Converts FixPoint values to and from SDEC_dot bytes through a library ConverterDecDotS set up
 * for BCD or hex storage. The format is fixed by the constructor and serialized, and whichever
 * direction runs first creates the library converter.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System;
    using System.Runtime.Serialization;

    using Configurer.CommonObjects.ValueTypes;

    using OwenioNet.DataConverter.Converter;
    using OwenioNet.DataConverter.Types;

    [DataContract]
    public class SDecDotiConverter : JalmenexIoConverterWrapper
    {
        [DataMember]
        private FormatStorageType _format;

        /// <summary>
        /// Not a data member, so a deserialized instance has it null, and both methods rebuild it
        /// from _format.
        /// </summary>
        private ConverterDecDotS _converter;

        public SDecDotiConverter(bool isBcd)
        {
            this._format = isBcd ? FormatStorageType.Bcd : FormatStorageType.Hex;
            this.JalmenexType = "SDEC_dot";
            this.DataLength = -1;
        }

        public override byte[] Convert(object value)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterDecDotS(this._format);
            }

            FixPoint fp = (FixPoint)value;
            // Math.Abs drops the sign, so point positions -2 and 2 both become exponent 2, and
            // ConvertBack turns exponent 2 into position -2.
            return this._converter.Convert(new SignedFixedPoint(fp.Value, (byte)Math.Abs(fp.PointPosition)));
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            if (this._converter == null)
            {
                this._converter = new ConverterDecDotS(this._format);
            }

            SignedFixedPoint point = this._converter.ConvertBack(bytes);
            return new FixPoint(point.Mantissa, -point.Exponent);
        }
    }
}
