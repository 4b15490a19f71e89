// Stand-in for the maker's Modbus configuration library (Jalmenex.Common.ModbusConfigurations), which is not
// available here: the value converters between a parameter's value and its bytes as read from the registers
// (big-endian, DataLength bytes), and the converter of a bit attribute kept in a shared register.
using System;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using Configurer.CommonObjects.ValueTypes;
using Enum = Configurer.CommonObjects.ValueTypes.Enum;

namespace Jalmenex.Common.ModbusConfigurations.Converters
{
    public interface IModbusValueConverter
    {
        byte[] Convert(object value);
        object ConvertBack(byte[] bytes, object oldValue);
    }

    [DataContract]
    public abstract class ModbusValueConverter : IModbusValueConverter
    {
        [DataMember]
        public int DataLength { get; private set; }

        protected ModbusValueConverter(int dataLength)
        {
            DataLength = dataLength;
        }

        public abstract byte[] Convert(object value);
        public abstract object ConvertBack(byte[] bytes, object oldValue);

        protected byte[] FromUnsigned(ulong value) =>
            Enumerable.Range(0, DataLength).Select(i => (byte)(value >> (8 * (DataLength - 1 - i)))).ToArray();

        protected static ulong ToUnsigned(byte[] bytes) => bytes.Aggregate(0UL, (value, b) => (value << 8) | b);
    }

    [DataContract]
    public class FloatModbusConveter : ModbusValueConverter
    {
        public FloatModbusConveter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => BitConverter.GetBytes(System.Convert.ToSingle(value)).Reverse().ToArray();

        public override object ConvertBack(byte[] bytes, object oldValue) => BitConverter.ToSingle(bytes.Take(4).Reverse().ToArray(), 0);
    }

    [DataContract]
    public class UnsignedModbusConverter : ModbusValueConverter
    {
        public UnsignedModbusConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => FromUnsigned(System.Convert.ToUInt64(value));

        public override object ConvertBack(byte[] bytes, object oldValue) => ToUnsigned(bytes);
    }

    [DataContract]
    public class SignedModbusConverter : ModbusValueConverter
    {
        public SignedModbusConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => FromUnsigned((ulong)System.Convert.ToInt64(value));

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            var shift = 64 - 8 * bytes.Length;
            return (long)(ToUnsigned(bytes) << shift) >> shift;
        }
    }

    /// <summary>A whole number with the point position of the parameter's value.</summary>
    [DataContract]
    public class FixPointConverter : ModbusValueConverter
    {
        public FixPointConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => FromUnsigned((ulong)((FixPoint)value).Value);

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            var shift = 64 - 8 * bytes.Length;
            return new FixPoint((long)(ToUnsigned(bytes) << shift) >> shift, ((FixPoint)oldValue).PointPosition);
        }
    }

    /// <summary>The code of the chosen value, among the parameter's possible values.</summary>
    [DataContract]
    public class EnumConverter : ModbusValueConverter
    {
        public EnumConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => FromUnsigned((ulong)((EnumValue)value).SelectedValue.Value);

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            var possible = ((EnumValue)oldValue).ElementPossibleValues;
            var code = (int)ToUnsigned(bytes);
            return new EnumValue(possible, possible.FirstOrDefault(e => e.Value == code) ?? new Enum(code.ToString(), code));
        }
    }

    /// <summary>Seconds since 1970-01-01 (UTC).</summary>
    [DataContract]
    public class DateTimeConveter : ModbusValueConverter
    {
        public DateTimeConveter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => FromUnsigned((ulong)((DateTime)value - Epoch).TotalSeconds);

        public override object ConvertBack(byte[] bytes, object oldValue) => Epoch.AddSeconds(ToUnsigned(bytes));

        internal static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>Days since 1970-01-01.</summary>
    [DataContract]
    public class DateConveter : ModbusValueConverter
    {
        public DateConveter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => FromUnsigned((ulong)((DateTime)value - DateTimeConveter.Epoch).TotalDays);

        public override object ConvertBack(byte[] bytes, object oldValue) => DateTimeConveter.Epoch.AddDays(ToUnsigned(bytes));
    }

    /// <summary>A time of day or duration in seconds.</summary>
    [DataContract]
    public class TimeConverter : ModbusValueConverter
    {
        public TimeConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => FromUnsigned((ulong)((TimeSpan)value).TotalSeconds);

        public override object ConvertBack(byte[] bytes, object oldValue) => TimeSpan.FromSeconds(ToUnsigned(bytes));
    }

    /// <summary>ASCII text, padded with zero bytes.</summary>
    [DataContract]
    public class StringConverter : ModbusValueConverter
    {
        public StringConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value)
        {
            var bytes = new byte[DataLength];
            var text = Encoding.ASCII.GetBytes((string)value);
            Array.Copy(text, bytes, Math.Min(text.Length, DataLength));
            return bytes;
        }

        public override object ConvertBack(byte[] bytes, object oldValue) => Encoding.ASCII.GetString(bytes).TrimEnd('\0');
    }

    [DataContract]
    public class IpAddressConverter : ModbusValueConverter
    {
        public IpAddressConverter() : base(4)
        {
        }

        public override byte[] Convert(object value) => ((IPAddress)value).GetAddressBytes();

        public override object ConvertBack(byte[] bytes, object oldValue) => new IPAddress(bytes.Take(4).ToArray());
    }

    /// <summary>The value of one holding register that several bit attributes share.</summary>
    [DataContract(IsReference = true)]
    public class AttributeSharedRegister
    {
        [DataMember]
        public ushort? Value { get; set; }
    }

    public interface IModbusAttributeConverter
    {
        AttributeSharedRegister Register { get; }

        /// <summary>The attribute's value from the shared register.</summary>
        object ConvertBack();

        /// <summary>The shared register with the attribute's value put in.</summary>
        ushort Convert(object value);
    }

    [DataContract]
    public class BooleanAttributeConverter : IModbusAttributeConverter
    {
        [DataMember]
        private byte _bitIndex;

        [DataMember]
        public AttributeSharedRegister Register { get; private set; }

        public BooleanAttributeConverter(AttributeSharedRegister register, byte bitIndex)
        {
            Register = register;
            _bitIndex = bitIndex;
        }

        public object ConvertBack() => ((Register.Value ?? 0) & (1 << _bitIndex)) != 0;

        public ushort Convert(object value)
        {
            var mask = (ushort)(1 << _bitIndex);
            var register = Register.Value ?? 0;
            return (bool)value ? (ushort)(register | mask) : (ushort)(register & ~mask);
        }
    }
}
