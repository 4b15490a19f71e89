// Stand-in for the configuration file model (Jalmenex.CommonConfiguration), which is not available here:
// how a parameter is reached on the device, per protocol.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Jalmenex.CommonConfiguration.Communications
{
    public abstract class NodeCommunication
    {
        public int Id { get; set; }

        /// <summary>What identifies the place of the value on the device.</summary>
        protected abstract string IdentityKey { get; }

        public int GetIdentityHashCode()
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToInt32(md5.ComputeHash(Encoding.UTF8.GetBytes(GetType().Name + ":" + IdentityKey)), 0);
            }
        }
    }

    public enum ModbusReadCommand
    {
        ReadCoils,
        ReadDiscreteInputs,
        ReadHoldingRegisters,
        ReadInputRegisters
    }

    public enum ModbusWriteCommand
    {
        WriteSingleCoil,
        WriteSingleHolding,
        WriteMultipleCoils,
        WriteMultipleHolding
    }

    public class ModbusCommunication : NodeCommunication
    {
        public ModbusReadCommand? ModbusReadCommand { get; set; }
        public ModbusWriteCommand? ModbusWriteCommand { get; set; }
        public ushort Registry { get; set; }
        public ushort Length { get; set; } = 1;
        public bool IsLittleEndian { get; set; }
        public bool IsLittleEndianWords { get; set; }

        protected override string IdentityKey => $"{Registry}:{Length}:{ModbusReadCommand}:{ModbusWriteCommand}";
    }

    public class HartCommunication : NodeCommunication
    {
        public byte? HartReadCommand { get; set; }
        /// <summary>Where the value starts in the read command's answer.</summary>
        public byte? HartReadParameter { get; set; }
        public byte? HartWriteCommand { get; set; }
        /// <summary>Where the value starts in the write command's data.</summary>
        public byte? HartWriteParameter { get; set; }

        protected override string IdentityKey => $"{HartReadCommand}:{HartReadParameter}:{HartWriteCommand}:{HartWriteParameter}";
    }

    public class JalmenexCommunication : NodeCommunication
    {
        public string HashName { get; set; }
        public int ChannelIndex { get; set; }
        public bool IsIndexed { get; set; }
        public int Index { get; set; }
        public JalmenexDataType.DataType JalmenexDataType { get; set; }

        protected override string IdentityKey => $"{HashName}:{ChannelIndex}:{IsIndexed}:{Index}";
    }
}

namespace Jalmenex.CommonConfiguration.Communications.JalmenexDataType
{
    /// <summary>A Jalmenex-protocol data format of the given size in bytes.</summary>
    public class DataType
    {
        public int Size { get; set; }
    }

    public class Float : DataType
    {
        public bool HasTimeStamp { get; set; }
    }

    public class StoredDot : DataType
    {
        public bool IsBcd { get; set; }
    }

    public class DecDot : DataType
    {
        public bool IsBcd { get; set; }
    }

    public class DecDotSgnd : DataType
    {
        public bool IsBcd { get; set; }
    }

    public class Bool : DataType
    {
        public ushort FalseValue { get; set; }
        public ushort TrueValue { get; set; }
    }

    public class Enum : DataType
    {
    }

    public class ClkFrmDateTime : DataType
    {
        public bool IsBcd { get; set; }
        public byte ClockTemplate { get; set; }
        public bool DayMonthStartFromOne { get; set; }
    }

    public class ClkFrmTime : DataType
    {
        public bool IsBcd { get; set; }
        public byte ClockTemplate { get; set; }
    }
}
