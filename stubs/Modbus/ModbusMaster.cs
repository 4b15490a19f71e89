// Stand-in for NModbus4's Modbus.Device (not served by the package registry here): a Modbus RTU master
// that sends real RTU frames (with CRC) over a CommunicationManager transport. Called members only.
using System;
using System.IO;
using System.Linq;
using CommunicationManager;

namespace Modbus.Device
{
    public class ModbusTransport
    {
        private readonly SerialTransport _line;

        internal ModbusTransport(SerialTransport line)
        {
            _line = line;
        }

        public int ReadTimeout
        {
            get { return _line.ReadTimeout; }
            set { _line.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return _line.WriteTimeout; }
            set { _line.WriteTimeout = value; }
        }

        internal byte[] Exchange(byte[] frame) => _line.Exchange(frame);
    }

    /// <summary>A Modbus exception answer of the slave.</summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte code) : base($"The slave answered with exception code {code}.")
        {
        }
    }

    public abstract class ModbusMaster
    {
        public ModbusTransport Transport { get; }

        protected ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort count) =>
            ToBits(Request(slaveAddress, 1, Word(startAddress).Concat(Word(count)).ToArray()), count);

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort count) =>
            ToBits(Request(slaveAddress, 2, Word(startAddress).Concat(Word(count)).ToArray()), count);

        /// <summary>
        /// Unlike NModbus4, which throws ArgumentException for a count of zero or above 125
        /// registers (2000 for coils and inputs), this stub sends any count.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort count) =>
            ToWords(Request(slaveAddress, 3, Word(startAddress).Concat(Word(count)).ToArray()), count);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort count) =>
            ToWords(Request(slaveAddress, 4, Word(startAddress).Concat(Word(count)).ToArray()), count);

        public void WriteSingleCoil(byte slaveAddress, ushort address, bool value) =>
            Request(slaveAddress, 5, Word(address).Concat(Word(value ? (ushort)0xFF00 : (ushort)0)).ToArray());

        public void WriteSingleRegister(byte slaveAddress, ushort address, ushort value) =>
            Request(slaveAddress, 6, Word(address).Concat(Word(value)).ToArray());

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            var packed = new byte[(data.Length + 7) / 8];
            for (var i = 0; i < data.Length; i++)
            {
                if (data[i]) packed[i / 8] |= (byte)(1 << (i % 8));
            }

            Request(slaveAddress, 15, Word(startAddress).Concat(Word((ushort)data.Length))
                .Concat(new[] { (byte)packed.Length }).Concat(packed).ToArray());
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data) =>
            Request(slaveAddress, 16, Word(startAddress).Concat(Word((ushort)data.Length))
                .Concat(new[] { (byte)(data.Length * 2) }).Concat(data.SelectMany(Word)).ToArray());

        /// <summary>Sends one request and gives the data of the answer (after slave, function and, for reads, byte count).</summary>
        private byte[] Request(byte slaveAddress, byte function, byte[] data)
        {
            // Sends the request once. NModbus4's transport retries a failed request, three times
            // by default.
            var answer = Transport.Exchange(Crc.Append(new[] { slaveAddress, function }.Concat(data).ToArray()));
            if (answer.Length < 4 || !Crc.IsValid(answer) || answer[0] != slaveAddress)
            {
                throw new IOException("A damaged Modbus answer was received.");
            }

            if (answer[1] == (function | 0x80))
            {
                throw new SlaveException(answer[2]);
            }

            return function <= 4 ? answer.Skip(3).Take(answer[2]).ToArray() : answer.Skip(2).Take(answer.Length - 4).ToArray();
        }

        internal static byte[] Word(ushort value) => new[] { (byte)(value >> 8), (byte)value };

        private static ushort[] ToWords(byte[] data, int count) =>
            Enumerable.Range(0, count).Select(i => (ushort)((data[2 * i] << 8) | data[2 * i + 1])).ToArray();

        private static bool[] ToBits(byte[] data, int count) =>
            Enumerable.Range(0, count).Select(i => (data[i / 8] & (1 << (i % 8))) != 0).ToArray();
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusSerialMaster CreateRtu(SerialTransport line) => new ModbusSerialMaster(new ModbusTransport(line));
    }

    /// <summary>The CRC-16 of Modbus RTU frames, low byte first.</summary>
    internal static class Crc
    {
        internal static ushort Compute(byte[] frame, int length)
        {
            ushort crc = 0xFFFF;
            for (var i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return crc;
        }

        internal static byte[] Append(byte[] frame)
        {
            var crc = Compute(frame, frame.Length);
            return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        internal static bool IsValid(byte[] frame) =>
            Compute(frame, frame.Length - 2) == (frame[frame.Length - 2] | (frame[frame.Length - 1] << 8));
    }
}
