// Stand-in for the maker's Modbus configuration library (Jalmenex.Common.ModbusConfigurations), which is not
// available here: how a parameter or attribute is read and written through the Modbus master — holding and
// input registers (with the configured byte and word order), coils and discrete inputs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Configurer.CommonObjects.CommunicationClasses;
using Jalmenex.Common.ModbusConfigurations.Converters;
using Jalmenex.CommonConfiguration.Extensions;
using Modbus.Device;

namespace Jalmenex.Common.ModbusConfigurations.Communications
{
    [DataContract]
    public abstract class ModbusParameterCommunication : IParametersCommunication
    {
        [DataMember]
        private int _identityHash;

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public object Id { get; private set; }

        [DataMember]
        public ushort Registry { get; private set; }

        /// <summary>Registers (or coils) the value takes.</summary>
        [DataMember]
        public ushort DataLength { get; private set; }

        [DataMember]
        protected IModbusValueConverter Converter { get; private set; }

        protected ModbusParameterCommunication(string name, object id, ushort registry, ushort length, int identityHash,
            IModbusValueConverter converter)
        {
            Name = name;
            Id = id;
            Registry = registry;
            DataLength = length;
            _identityHash = identityHash;
            Converter = converter;
        }

        public List<Type> KnownTypes => new List<Type> { GetType(), Converter.GetType() };

        public abstract Task<object> ReadData(ModbusMaster master, byte slaveAddress, object oldValue);

        public abstract Task WriteData(ModbusMaster master, byte slaveAddress, object value);

        public string GetIdentityHashCodeMd5(object value) => new List<object> { _identityHash, value }.CalculateObjectCollectionHashMd5();

        public override string ToString() => $"{Name}: {GetType().Name} {Registry} x{DataLength}";
    }

    /// <summary>Registers, in the configured order of bytes in a word and of words in the value.</summary>
    [DataContract]
    public abstract class ModbusRegistersCommunication : ModbusParameterCommunication
    {
        [DataMember]
        private bool _isLittleEndian;

        [DataMember]
        private bool _isLittleEndianWords;

        protected ModbusRegistersCommunication(string name, object id, ushort registry, ushort length, int identityHash,
            IModbusValueConverter converter, bool isLittleEndian, bool isLittleEndianWords)
            : base(name, id, registry, length, identityHash, converter)
        {
            _isLittleEndian = isLittleEndian;
            _isLittleEndianWords = isLittleEndianWords;
        }

        protected object FromRegisters(ushort[] registers, object oldValue)
        {
            var words = _isLittleEndianWords ? registers.Reverse() : registers;
            var bytes = words.SelectMany(w => _isLittleEndian ? new[] { (byte)w, (byte)(w >> 8) } : new[] { (byte)(w >> 8), (byte)w });
            return Converter.ConvertBack(bytes.ToArray(), oldValue);
        }

        protected ushort[] ToRegisters(object value)
        {
            var bytes = Converter.Convert(value).Concat(new byte[DataLength * 2]).Take(DataLength * 2).ToArray();
            var words = Enumerable.Range(0, DataLength).Select(i => _isLittleEndian
                ? (ushort)(bytes[2 * i] | (bytes[2 * i + 1] << 8))
                : (ushort)((bytes[2 * i] << 8) | bytes[2 * i + 1]));
            return (_isLittleEndianWords ? words.Reverse() : words).ToArray();
        }
    }

    [DataContract]
    public class ModbusHoldingRegistryCommunication : ModbusRegistersCommunication
    {
        [DataMember]
        private bool _isMultipleWrite;

        public ModbusHoldingRegistryCommunication(string name, object id, ushort registry, ushort length, int identityHash,
            IModbusValueConverter converter, bool isMultipleWrite, bool isLittleEndian, bool isLittleEndianWords)
            : base(name, id, registry, length, identityHash, converter, isLittleEndian, isLittleEndianWords)
        {
            _isMultipleWrite = isMultipleWrite;
        }

        public override Task<object> ReadData(ModbusMaster master, byte slaveAddress, object oldValue) =>
            Task.FromResult(FromRegisters(master.ReadHoldingRegisters(slaveAddress, Registry, DataLength), oldValue));

        public override Task WriteData(ModbusMaster master, byte slaveAddress, object value)
        {
            var registers = ToRegisters(value);
            if (_isMultipleWrite)
            {
                master.WriteMultipleRegisters(slaveAddress, Registry, registers);
            }
            else
            {
                for (var i = 0; i < registers.Length; i++)
                {
                    master.WriteSingleRegister(slaveAddress, (ushort)(Registry + i), registers[i]);
                }
            }

            return Task.CompletedTask;
        }
    }

    [DataContract]
    public class ModbusInputRegistersCommunication : ModbusRegistersCommunication
    {
        public ModbusInputRegistersCommunication(string name, object id, ushort registry, ushort length, int identityHash,
            IModbusValueConverter converter, bool isLittleEndian, bool isLittleEndianWords)
            : base(name, id, registry, length, identityHash, converter, isLittleEndian, isLittleEndianWords)
        {
        }

        public override Task<object> ReadData(ModbusMaster master, byte slaveAddress, object oldValue) =>
            Task.FromResult(FromRegisters(master.ReadInputRegisters(slaveAddress, Registry, DataLength), oldValue));

        public override Task WriteData(ModbusMaster master, byte slaveAddress, object value) =>
            throw new NotSupportedException("Input registers are read-only.");
    }

    /// <summary>Bits (coils or discrete inputs) that make one value, the first bit lowest unless configured otherwise.</summary>
    [DataContract]
    public abstract class ModbusBitsCommunication : ModbusParameterCommunication
    {
        [DataMember]
        private bool _isInverted;

        [DataMember]
        private bool _isLowBitFirst;

        protected ModbusBitsCommunication(string name, object id, ushort registry, ushort length, int identityHash,
            IModbusValueConverter converter, bool isInverted, bool isLowBitFirst)
            : base(name, id, registry, length, identityHash, converter)
        {
            _isInverted = isInverted;
            _isLowBitFirst = isLowBitFirst;
        }

        protected object FromBits(bool[] bits, object oldValue)
        {
            var ordered = _isLowBitFirst ? bits : bits.Reverse().ToArray();
            var number = Enumerable.Range(0, ordered.Length).Aggregate(0UL, (n, i) => ordered[i] != _isInverted ? n | (1UL << i) : n);
            var bytes = Enumerable.Range(0, DataLength * 2).Select(i => (byte)(number >> (8 * (DataLength * 2 - 1 - i)))).ToArray();
            return Converter.ConvertBack(bytes, oldValue);
        }

        protected bool[] ToBits(object value)
        {
            var number = Converter.Convert(value).Aggregate(0UL, (n, b) => (n << 8) | b);
            var bits = Enumerable.Range(0, DataLength).Select(i => ((number >> i) & 1) != 0 != _isInverted).ToArray();
            return _isLowBitFirst ? bits : bits.Reverse().ToArray();
        }
    }

    [DataContract]
    public class ModbusCoilsCommunication : ModbusBitsCommunication
    {
        [DataMember]
        private bool _isMultipleWrite;

        public ModbusCoilsCommunication(string name, object id, ushort registry, ushort length, int identityHash,
            IModbusValueConverter converter, bool isMultipleWrite, bool isInverted, bool isLowBitFirst)
            : base(name, id, registry, length, identityHash, converter, isInverted, isLowBitFirst)
        {
            _isMultipleWrite = isMultipleWrite;
        }

        public override Task<object> ReadData(ModbusMaster master, byte slaveAddress, object oldValue) =>
            Task.FromResult(FromBits(master.ReadCoils(slaveAddress, Registry, DataLength), oldValue));

        public override Task WriteData(ModbusMaster master, byte slaveAddress, object value)
        {
            var bits = ToBits(value);
            if (_isMultipleWrite)
            {
                master.WriteMultipleCoils(slaveAddress, Registry, bits);
            }
            else
            {
                for (var i = 0; i < bits.Length; i++)
                {
                    master.WriteSingleCoil(slaveAddress, (ushort)(Registry + i), bits[i]);
                }
            }

            return Task.CompletedTask;
        }
    }

    [DataContract]
    public class ModbusDiscreteInputsCommunication : ModbusBitsCommunication
    {
        public ModbusDiscreteInputsCommunication(string name, object id, ushort registry, ushort length, int identityHash,
            IModbusValueConverter converter, bool isInverted, bool isLowBitFirst)
            : base(name, id, registry, length, identityHash, converter, isInverted, isLowBitFirst)
        {
        }

        public override Task<object> ReadData(ModbusMaster master, byte slaveAddress, object oldValue) =>
            Task.FromResult(FromBits(master.ReadInputs(slaveAddress, Registry, DataLength), oldValue));

        public override Task WriteData(ModbusMaster master, byte slaveAddress, object value) =>
            throw new NotSupportedException("Discrete inputs are read-only.");
    }

    [DataContract]
    public abstract class ModbusAttributeCommunication : IAttributesCommunication
    {
        public abstract Task<object> ReadData(ModbusMaster master, byte slaveAddress, object oldValue);

        public abstract Task WriteData(ModbusMaster master, byte slaveAddress, object value);
    }

    /// <summary>An attribute kept in a holding register that it shares with others: a write keeps their bits.</summary>
    [DataContract]
    public class ModbusAttributeHoldingRegisterCommunication : ModbusAttributeCommunication
    {
        [DataMember]
        private string _name;

        [DataMember]
        private ushort _register;

        [DataMember]
        private IModbusAttributeConverter _converter;

        [DataMember]
        private bool _isMultipleWrite;

        [DataMember]
        private bool _isCachedValue;

        public ModbusAttributeHoldingRegisterCommunication(string name, object id, ushort register, ushort length,
            IModbusAttributeConverter converter, bool isMultipleWrite, bool shouldCloneProcessing, bool isCachedValue)
        {
            _name = name;
            _register = register;
            _converter = converter;
            _isMultipleWrite = isMultipleWrite;
            _isCachedValue = isCachedValue;
        }

        public override Task<object> ReadData(ModbusMaster master, byte slaveAddress, object oldValue)
        {
            _converter.Register.Value = master.ReadHoldingRegisters(slaveAddress, _register, 1)[0];
            return Task.FromResult(_converter.ConvertBack());
        }

        public override Task WriteData(ModbusMaster master, byte slaveAddress, object value)
        {
            if (!_isCachedValue || _converter.Register.Value == null)
            {
                _converter.Register.Value = master.ReadHoldingRegisters(slaveAddress, _register, 1)[0];
            }

            var register = _converter.Convert(value);
            if (_isMultipleWrite)
            {
                master.WriteMultipleRegisters(slaveAddress, _register, new[] { register });
            }
            else
            {
                master.WriteSingleRegister(slaveAddress, _register, register);
            }

            _converter.Register.Value = register;
            return Task.CompletedTask;
        }

        public override string ToString() => $"{_name}: holding register {_register}";
    }
}
