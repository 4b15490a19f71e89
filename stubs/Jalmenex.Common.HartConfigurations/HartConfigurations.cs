// Stand-in for the maker's HART configuration library (Jalmenex.Common.HartConfigurations), which is not
// available here: device addresses, the buffer of the device's identity (command 0), how a parameter is read
// and written with its HART commands, the device reset and zero commands, and the value converters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Communication.HartLite;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ValueTypes;
using Jalmenex.Common.HartConfigurations.Auxiliary;
using Jalmenex.Common.HartConfigurations.Converters;
using Jalmenex.CommonConfiguration.Extensions;

namespace Jalmenex.Common.HartConfigurations
{
    /// <summary>The polling address of a device (0..63), used with command 0.</summary>
    [DataContract]
    public class ShortAddress
    {
        [DataMember]
        public byte PollingAddress { get; private set; }

        public ShortAddress(byte pollingAddress)
        {
            PollingAddress = pollingAddress;
        }

        internal byte[] FrameAddress => new[] { (byte)(0x80 | (PollingAddress & 0x3F)) };
    }

    /// <summary>The unique address of a device: manufacturer, device type and device id.</summary>
    [DataContract]
    public class LongAddress
    {
        [DataMember]
        private byte[] _address;

        public LongAddress(byte manufacturerId, byte deviceType, byte[] deviceId)
        {
            _address = new[] { (byte)(0x80 | (manufacturerId & 0x3F)), deviceType }.Concat(deviceId.Take(3)).ToArray();
        }

        internal byte[] FrameAddress => _address;
    }
}

namespace Jalmenex.Common.HartConfigurations.Auxiliary
{
    /// <summary>The identity of a device as its command 0 gave it.</summary>
    public class Command0Buffer
    {
        /// <summary>Manufacturer id and device type.</summary>
        public byte[] DeviceType { get; }
        public byte[] DeviceId { get; }

        public Command0Buffer(byte[] answer)
        {
            DeviceType = answer.Skip(1).Take(2).ToArray();
            DeviceId = answer.Skip(9).Take(3).ToArray();
        }
    }

    /// <summary>What the reads of one exchange with the device share.</summary>
    public class SharedReadBuffer
    {
        public Command0Buffer Command0Buffer { get; set; }

        public void Reset()
        {
            Command0Buffer = null;
        }
    }
}

namespace Jalmenex.Common.HartConfigurations.Communications
{
    [DataContract]
    public class HartParameterCommunication : IParametersCommunication
    {
        [DataMember]
        private string _name;

        [DataMember]
        private byte? _readCommand;

        [DataMember]
        private byte? _readParameter;

        [DataMember]
        private byte? _writeCommand;

        [DataMember]
        private byte? _writeParameter;

        [DataMember]
        private int _identityHash;

        [DataMember]
        private IHartValueConverter _converter;

        [DataMember]
        public object Id { get; private set; }

        public HartParameterCommunication(string name, byte? readCommand, byte? readParameter, byte? writeCommand,
            byte? writeParameter, int id, int identityHash, IHartValueConverter converter)
        {
            _name = name;
            _readCommand = readCommand;
            _readParameter = readParameter;
            _writeCommand = writeCommand;
            _writeParameter = writeParameter;
            Id = id;
            _identityHash = identityHash;
            _converter = converter;
        }

        public List<Type> KnownTypes => new List<Type> { GetType(), _converter.GetType() };

        public Task<object> ReadData(HartCommunicationLite master, ShortAddress shortAddress, LongAddress longAddress,
            SharedReadBuffer buffer, object oldValue)
        {
            var command = _readCommand ?? throw new NotSupportedException($"{_name} has no read command.");
            var answer = master.Send(Identify(master, shortAddress, longAddress, buffer), command, new byte[0]);
            return Task.FromResult(_converter.ConvertBack(answer.Skip(_readParameter ?? 0).ToArray(), oldValue));
        }

        public Task WriteData(HartCommunicationLite master, ShortAddress shortAddress, LongAddress longAddress,
            SharedReadBuffer buffer, object value)
        {
            var command = _writeCommand ?? throw new NotSupportedException($"{_name} has no write command.");
            var data = new byte[_writeParameter ?? 0].Concat(_converter.Convert(value)).ToArray();
            master.Send(Identify(master, shortAddress, longAddress, buffer), command, data);
            return Task.CompletedTask;
        }

        public string GetIdentityHashCodeMd5(object value) => new List<object> { _identityHash, value }.CalculateObjectCollectionHashMd5();

        /// <summary>Learns the device's identity with command 0 on the polling address once per exchange.</summary>
        private static byte[] Identify(HartCommunicationLite master, ShortAddress shortAddress, LongAddress longAddress, SharedReadBuffer buffer)
        {
            if (buffer.Command0Buffer == null)
            {
                buffer.Command0Buffer = new Command0Buffer(master.Send(shortAddress.FrameAddress, 0, new byte[0]));
            }

            // the unique address of the device that answered command 0 in this exchange
            return new LongAddress(buffer.Command0Buffer.DeviceType[0], buffer.Command0Buffer.DeviceType[1],
                buffer.Command0Buffer.DeviceId).FrameAddress;
        }

        public override string ToString() => $"{_name}: read {_readCommand}, write {_writeCommand}";
    }

    /// <summary>A command without data to the device's unique address.</summary>
    public abstract class HartCommandCommunication
    {
        private readonly byte _command;

        protected HartCommandCommunication(byte command)
        {
            _command = command;
        }

        public Task WriteData(HartCommunicationLite master, ShortAddress shortAddress, SharedReadBuffer buffer, LongAddress longAddress)
        {
            master.Send(longAddress.FrameAddress, _command, new byte[0]);
            return Task.CompletedTask;
        }
    }

    /// <summary>Command 42: device reset.</summary>
    public class HartCommand42Communication : HartCommandCommunication
    {
        public HartCommand42Communication() : base(42)
        {
        }
    }

    /// <summary>Command 43: set the primary variable's zero.</summary>
    public class HartCommand43Communication : HartCommandCommunication
    {
        public HartCommand43Communication() : base(43)
        {
        }
    }
}

namespace Jalmenex.Common.HartConfigurations.Converters
{
    public interface IHartValueConverter
    {
        byte[] Convert(object value);
        object ConvertBack(byte[] bytes, object oldValue);
    }

    /// <summary>HART values are big-endian.</summary>
    [DataContract]
    public abstract class HartValueConverter : IHartValueConverter
    {
        [DataMember]
        protected int DataLength { get; private set; }

        protected HartValueConverter(int dataLength)
        {
            DataLength = dataLength;
        }

        public abstract byte[] Convert(object value);
        public abstract object ConvertBack(byte[] bytes, object oldValue);

        protected byte[] FromUnsigned(ulong value) =>
            Enumerable.Range(0, DataLength).Select(i => (byte)(value >> (8 * (DataLength - 1 - i)))).ToArray();

        protected ulong ToUnsigned(byte[] bytes) => bytes.Take(DataLength).Aggregate(0UL, (value, b) => (value << 8) | b);
    }

    [DataContract]
    public class FloatHartConverter : HartValueConverter
    {
        public FloatHartConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => BitConverter.GetBytes(System.Convert.ToSingle(value)).Reverse().ToArray();

        public override object ConvertBack(byte[] bytes, object oldValue) => BitConverter.ToSingle(bytes.Take(4).Reverse().ToArray(), 0);
    }

    [DataContract]
    public class UnsignedHartConverter : HartValueConverter
    {
        public UnsignedHartConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => FromUnsigned(System.Convert.ToUInt64(value));

        public override object ConvertBack(byte[] bytes, object oldValue) => ToUnsigned(bytes);
    }

    [DataContract]
    public class SignedHartConverter : HartValueConverter
    {
        public SignedHartConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => FromUnsigned((ulong)System.Convert.ToInt64(value));

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            var shift = 64 - 8 * DataLength;
            return (long)(ToUnsigned(bytes) << shift) >> shift;
        }
    }

    /// <summary>A one-byte code among the parameter's possible values.</summary>
    [DataContract]
    public class EnumHartConverter : HartValueConverter
    {
        public EnumHartConverter() : base(1)
        {
        }

        public override byte[] Convert(object value) => new[] { (byte)((EnumValue)value).SelectedValue.Value };

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            var possible = ((EnumValue)oldValue).ElementPossibleValues;
            return new EnumValue(possible, possible.FirstOrDefault(e => e.Value == bytes[0])
                                           ?? new Configurer.CommonObjects.ValueTypes.Enum(bytes[0].ToString(), bytes[0]));
        }
    }

    /// <summary>Latin-1 text, padded with spaces.</summary>
    [DataContract]
    public class StringHartConverter : HartValueConverter
    {
        public StringHartConverter(int dataLength) : base(dataLength)
        {
        }

        public override byte[] Convert(object value) => Encoding.GetEncoding(28591).GetBytes(((string)value).PadRight(DataLength)).Take(DataLength).ToArray();

        public override object ConvertBack(byte[] bytes, object oldValue) => Encoding.GetEncoding(28591).GetString(bytes.Take(DataLength).ToArray()).TrimEnd();
    }
}
