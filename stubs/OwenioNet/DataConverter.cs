// Stand-in for OwenioNet (the OWEN protocol library), which is not available here: the protocol's data formats
// with their byte conversions (most significant byte first), written from the library's converter wrappers.
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using OwenioNet.DataConverter.Types;

namespace OwenioNet.Types
{
    public enum AddressLengthType
    {
        Bits8,
        Bits11
    }
}

namespace OwenioNet.DataConverter.Types
{
    /// <summary>How the digits of a number are stored: packed decimal or binary.</summary>
    public enum FormatStorageType
    {
        Bcd,
        Hex
    }

    /// <summary>The raw values that mean false and true.</summary>
    [DataContract]
    public class BoolValue
    {
        [DataMember]
        public ushort FalseValue { get; private set; }

        [DataMember]
        public ushort TrueValue { get; private set; }

        public BoolValue(ushort falseValue, ushort trueValue)
        {
            FalseValue = falseValue;
            TrueValue = trueValue;
        }
    }

    /// <summary>Mantissa * 10^-Exponent.</summary>
    public class UnsignedFixedPoint
    {
        public ulong Mantissa { get; }
        public byte Exponent { get; }

        public UnsignedFixedPoint(ulong mantissa, byte exponent)
        {
            Mantissa = mantissa;
            Exponent = exponent;
        }
    }

    /// <summary>Mantissa * 10^-Exponent, with a sign.</summary>
    public class SignedFixedPoint
    {
        public long Mantissa { get; }
        public byte Exponent { get; }

        public SignedFixedPoint(long mantissa, byte exponent)
        {
            Mantissa = mantissa;
            Exponent = exponent;
        }
    }

    /// <summary>A measured value (its timestamp is not read).</summary>
    public class FloatTimestamp
    {
        public float Value { get; }

        public FloatTimestamp(float value)
        {
            Value = value;
        }
    }

    /// <summary>The daylight saving period: from its start day to its end day.</summary>
    public class Dst
    {
        public byte StartMonth { get; }
        public byte StartDay { get; }
        public byte EndMonth { get; }
        public byte EndDay { get; }

        public Dst(byte startMonth, byte startDay, byte endMonth, byte endDay)
        {
            StartMonth = startMonth;
            StartDay = startDay;
            EndMonth = endMonth;
            EndDay = endDay;
        }

        public override bool Equals(object obj) => obj is Dst other && StartMonth == other.StartMonth && StartDay == other.StartDay
                                                   && EndMonth == other.EndMonth && EndDay == other.EndDay;

        public override int GetHashCode() => (StartMonth << 24) | (StartDay << 16) | (EndMonth << 8) | EndDay;
    }
}

namespace OwenioNet.DataConverter.Converter
{
    internal static class Bytes
    {
        internal static byte[] FromUnsigned(ulong value, int size) =>
            Enumerable.Range(0, size).Select(i => (byte)(value >> (8 * (size - 1 - i)))).ToArray();

        internal static ulong ToUnsigned(byte[] bytes) => bytes.Aggregate(0UL, (value, b) => (value << 8) | b);

        internal static byte ToDigits(int value, FormatStorageType format) =>
            format == FormatStorageType.Bcd ? (byte)(((value / 10) << 4) | (value % 10)) : (byte)value;

        internal static int FromDigits(byte value, FormatStorageType format) =>
            format == FormatStorageType.Bcd ? (value >> 4) * 10 + (value & 0x0F) : value;

        /// <summary>A whole number in packed decimal or binary, in as many bytes as it needs (at least one).</summary>
        internal static byte[] Mantissa(ulong value, FormatStorageType format)
        {
            var bytes = format == FormatStorageType.Bcd
                ? value.ToString().PadLeft((value.ToString().Length + 1) / 2 * 2, '0').Select(c => c - '0')
                    .Select((digit, i) => new { digit, i }).GroupBy(x => x.i / 2).Select(g => (byte)((g.First().digit << 4) | g.Last().digit))
                : FromUnsigned(value, 8).SkipWhile(b => b == 0);
            var result = bytes.ToArray();
            return result.Length == 0 ? new byte[1] : result;
        }

        internal static ulong Mantissa(byte[] bytes, FormatStorageType format) =>
            format == FormatStorageType.Bcd ? bytes.Aggregate(0UL, (value, b) => value * 100 + (ulong)FromDigits(b, format)) : ToUnsigned(bytes);
    }

    /// <summary>IEEE 754 single, or its first three bytes (size 3).</summary>
    public class ConverterFloat
    {
        private readonly int _size;

        public ConverterFloat(int size)
        {
            _size = size;
        }

        public byte[] Convert(float value) => BitConverter.GetBytes(value).Reverse().Take(_size).ToArray();

        public float ConvertBack(byte[] bytes) => BitConverter.ToSingle(bytes.Take(4).Concat(new byte[4]).Take(4).Reverse().ToArray(), 0);
    }

    /// <summary>A float followed by its two-byte timestamp.</summary>
    public class ConverterFloatTimestamp
    {
        private readonly ConverterFloat _float;

        public ConverterFloatTimestamp(int size)
        {
            _float = new ConverterFloat(size - 2);
        }

        public byte[] Convert(float value) => _float.Convert(value).Concat(new byte[2]).ToArray();

        public FloatTimestamp ConvertBack(byte[] bytes) => new FloatTimestamp(_float.ConvertBack(bytes.Take(bytes.Length - 2).ToArray()));
    }

    public class ConverterI
    {
        private readonly int _size;

        public ConverterI(int size)
        {
            _size = size;
        }

        public byte[] Convert(int value) => Bytes.FromUnsigned((ulong)value, _size);

        public int ConvertBack(byte[] bytes)
        {
            var shift = 64 - 8 * bytes.Length;
            return (int)((long)(Bytes.ToUnsigned(bytes) << shift) >> shift);
        }
    }

    public class ConverterU
    {
        private readonly int _size;

        public ConverterU(int size)
        {
            _size = size;
        }

        public byte[] Convert(ulong value) => Bytes.FromUnsigned(value, _size);

        public ulong ConvertBack(byte[] bytes) => Bytes.ToUnsigned(bytes);
    }

    public class ConverterBool
    {
        private readonly BoolValue _values;
        private readonly int _size;

        public ConverterBool(BoolValue values, int size)
        {
            _values = values;
            _size = size;
        }

        public byte[] Convert(bool value) => Bytes.FromUnsigned(value ? _values.TrueValue : _values.FalseValue, _size);

        public bool ConvertBack(byte[] bytes)
        {
            var raw = Bytes.ToUnsigned(bytes);
            if (raw == _values.TrueValue) return true;
            if (raw == _values.FalseValue) return false;
            throw new ArgumentOutOfRangeException(nameof(bytes), raw, "Neither the false nor the true value.");
        }
    }

    /// <summary>The exponent byte, then the mantissa.</summary>
    public class ConverterDecDotU
    {
        private readonly FormatStorageType _format;

        public ConverterDecDotU(FormatStorageType format)
        {
            _format = format;
        }

        public byte[] Convert(UnsignedFixedPoint value) => new[] { value.Exponent }.Concat(Bytes.Mantissa(value.Mantissa, _format)).ToArray();

        public UnsignedFixedPoint ConvertBack(byte[] bytes) => new UnsignedFixedPoint(Bytes.Mantissa(bytes.Skip(1).ToArray(), _format), bytes[0]);
    }

    /// <summary>The exponent byte with the sign in its high bit, then the mantissa.</summary>
    public class ConverterDecDotS
    {
        private readonly FormatStorageType _format;

        public ConverterDecDotS(FormatStorageType format)
        {
            _format = format;
        }

        public byte[] Convert(SignedFixedPoint value) =>
            new[] { (byte)(value.Exponent | (value.Mantissa < 0 ? 0x80 : 0)) }
                .Concat(Bytes.Mantissa((ulong)Math.Abs(value.Mantissa), _format)).ToArray();

        public SignedFixedPoint ConvertBack(byte[] bytes)
        {
            var mantissa = (long)Bytes.Mantissa(bytes.Skip(1).ToArray(), _format);
            return new SignedFixedPoint((bytes[0] & 0x80) != 0 ? -mantissa : mantissa, (byte)(bytes[0] & 0x7F));
        }
    }

    /// <summary>A real number as a sign and point position byte and a three-byte mantissa, with as many decimals as fit.</summary>
    public class ConverterStoredDot
    {
        private const int MantissaSize = 3;
        private readonly FormatStorageType _format;

        public ConverterStoredDot(FormatStorageType format)
        {
            _format = format;
        }

        public byte[] Convert(float value)
        {
            var limit = _format == FormatStorageType.Bcd ? 999999m : 0xFFFFFF;
            var magnitude = Math.Abs((decimal)value);
            byte exponent = 0;
            while (exponent < 7 && Math.Round(magnitude * Pow10(exponent + 1)) <= limit)
            {
                exponent++;
            }

            var mantissa = (ulong)Math.Round(magnitude * Pow10(exponent));
            var digits = Bytes.Mantissa(mantissa, _format);
            return new[] { (byte)(exponent | (value < 0 ? 0x80 : 0)) }.Concat(new byte[MantissaSize - digits.Length]).Concat(digits).ToArray();
        }

        public float ConvertBack(byte[] bytes)
        {
            var magnitude = Bytes.Mantissa(bytes.Skip(1).ToArray(), _format) / Pow10(bytes[0] & 0x0F);
            return (float)((bytes[0] & 0x80) != 0 ? -magnitude : magnitude);
        }

        private static decimal Pow10(int exponent) => (decimal)Math.Pow(10, exponent);
    }

    /// <summary>
    /// Clock fields, each one byte in packed decimal or binary: the template's bits 0..5 say which of seconds, minutes,
    /// hours, day, month and year (from 2000) are stored, in that order. Day and month count from 1 when human-readable, else from 0.
    /// </summary>
    public class ConverterClkFrmDateTime
    {
        private readonly int _size;
        private readonly byte _template;
        private readonly FormatStorageType _format;
        private readonly int _dayMonthBase;

        public ConverterClkFrmDateTime(int size, byte clockTemplate, FormatStorageType format, bool isHumanReadableDate)
        {
            _size = size;
            _template = clockTemplate;
            _format = format;
            _dayMonthBase = isHumanReadableDate ? 0 : 1;
        }

        public byte[] Convert(DateTime value)
        {
            var fields = new[] { value.Second, value.Minute, value.Hour, value.Day - _dayMonthBase, value.Month - _dayMonthBase, value.Year - 2000 };
            return Enumerable.Range(0, 6).Where(i => (_template & (1 << i)) != 0).Select(i => Bytes.ToDigits(fields[i], _format))
                .Concat(new byte[_size]).Take(_size).ToArray();
        }

        public DateTime ConvertBack(byte[] bytes)
        {
            var fields = new[] { 0, 0, 0, 1 - _dayMonthBase, 1 - _dayMonthBase, 0 };
            var stored = Enumerable.Range(0, 6).Where(i => (_template & (1 << i)) != 0).ToList();
            for (var n = 0; n < stored.Count; n++)
            {
                fields[stored[n]] = Bytes.FromDigits(bytes[n], _format);
            }

            return new DateTime(2000 + fields[5], fields[4] + _dayMonthBase, fields[3] + _dayMonthBase, fields[2], fields[1], fields[0]);
        }
    }

    /// <summary>A time of day: the seconds, minutes and hours that the template's bits 0..2 name, each one byte.</summary>
    public class ConverterClkFrmTime
    {
        private readonly int _size;
        private readonly byte _template;
        private readonly FormatStorageType _format;

        public ConverterClkFrmTime(int size, byte clockTemplate, FormatStorageType format)
        {
            _size = size;
            _template = clockTemplate;
            _format = format;
        }

        public byte[] Convert(TimeSpan value)
        {
            var fields = new[] { value.Seconds, value.Minutes, value.Hours };
            return Enumerable.Range(0, 3).Where(i => (_template & (1 << i)) != 0).Select(i => Bytes.ToDigits(fields[i], _format))
                .Concat(new byte[_size]).Take(_size).ToArray();
        }

        public TimeSpan ConvertBack(byte[] bytes)
        {
            var fields = new int[3];
            var stored = Enumerable.Range(0, 3).Where(i => (_template & (1 << i)) != 0).ToList();
            for (var n = 0; n < stored.Count; n++)
            {
                fields[stored[n]] = Bytes.FromDigits(bytes[n], _format);
            }

            return new TimeSpan(fields[2], fields[1], fields[0]);
        }
    }

    /// <summary>Text in code page 1251, padded with zero bytes to the size.</summary>
    public class ConverterString
    {
        private static readonly Encoding Encoding = Encoding.GetEncoding(1251);
        private readonly int _size;

        public ConverterString(int size)
        {
            _size = size;
        }

        public byte[] Convert(string value) => Encoding.GetBytes(value).Concat(new byte[_size]).Take(_size).ToArray();

        public string ConvertBack(byte[] bytes) => Encoding.GetString(bytes).TrimEnd('\0');
    }

    /// <summary>Start month, start day, end month, end day: one byte each.</summary>
    public class ConverterDst
    {
        private readonly int _size;

        public ConverterDst(int size)
        {
            _size = size;
        }

        public byte[] Convert(Dst value) =>
            new[] { value.StartMonth, value.StartDay, value.EndMonth, value.EndDay }.Concat(new byte[_size]).Take(_size).ToArray();

        public Dst ConvertBack(byte[] bytes) => new Dst(bytes[0], bytes[1], bytes[2], bytes[3]);
    }
}
