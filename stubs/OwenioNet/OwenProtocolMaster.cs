// Stand-in for OwenioNet's OWEN-protocol master, which is not available here: reads and writes a device's
// parameters by name (sent as a 16-bit hash of the name) and optional index at an 8- or 11-bit network address,
// and sends firmware blocks, in frames with a CRC over a CommunicationManager transport. Called members only.
using System;
using System.IO;
using System.Linq;
using System.Text;
using CommunicationManager;
using OwenioNet.Types;

namespace OwenioNet
{
    /// <summary>
    /// Frame: address (2 bytes), flags, name hash (2), index (2), data length, data, CRC-16 (low byte first).
    /// </summary>
    public class OwenProtocolMaster
    {
        internal const byte Address11Bits = 0x01, ReadRequest = 0x02, Indexed = 0x04, FirmwareBlock = 0x08, ErrorAnswer = 0x40, Answer = 0x80;

        private readonly SerialTransport _line;

        public OwenProtocolMaster(SerialTransport line)
        {
            _line = line;
        }

        public byte[] GetParameter(int address, AddressLengthType lengthType, string name, ushort? index) =>
            Request(address, lengthType, ReadRequest, Hash(name), index, new byte[0]);

        public void SetParameter(int address, AddressLengthType lengthType, string name, ushort? index, byte[] data) =>
            Request(address, lengthType, 0, Hash(name), index, data);

        /// <summary>Sends one block of a firmware image; true when the device accepted it.</summary>
        public bool WriteFirmwareBlock(int address, AddressLengthType lengthType, ushort blockIndex, byte[] block)
        {
            try
            {
                Request(address, lengthType, FirmwareBlock, 0, blockIndex, block);
                return true;
            }
            catch (InvalidDataException)
            {
                return false;
            }
        }

        private byte[] Request(int address, AddressLengthType lengthType, byte flags, ushort hash, ushort? index, byte[] data)
        {
            var maxAddress = lengthType == AddressLengthType.Bits8 ? 0xFF : 0x7FF;
            if (address < 0 || address > maxAddress)
            {
                throw new ArgumentOutOfRangeException(nameof(address), address, $"An address of {lengthType} is 0..{maxAddress}.");
            }

            flags |= (byte)((lengthType == AddressLengthType.Bits11 ? Address11Bits : 0) | (index.HasValue ? Indexed : 0));
            var header = new[] { (byte)(address >> 8), (byte)address, flags, (byte)(hash >> 8), (byte)hash, (byte)((index ?? 0) >> 8), (byte)(index ?? 0) };
            var answer = _line.Exchange(WithCrc(header.Concat(new[] { (byte)data.Length }).Concat(data).ToArray()));
            if (answer.Length < 10 || !HasValidCrc(answer) || !answer.Take(2).SequenceEqual(header.Take(2)) || (answer[2] & Answer) == 0)
            {
                throw new IOException("A damaged OWEN-protocol answer was received.");
            }

            var answerData = answer.Skip(8).Take(answer[7]).ToArray();
            if ((answer[2] & ErrorAnswer) != 0)
            {
                throw new InvalidDataException($"The device answered with error code 0x{answerData.FirstOrDefault():X2}.");
            }

            return answerData;
        }

        /// <summary>The 16-bit hash the protocol sends instead of a parameter's name.</summary>
        public static ushort Hash(string name) => Crc16(Encoding.ASCII.GetBytes(name.ToUpperInvariant()), 0);

        internal static byte[] WithCrc(byte[] frame)
        {
            var crc = Crc16(frame, 0);
            return frame.Concat(new[] { (byte)crc, (byte)(crc >> 8) }).ToArray();
        }

        internal static bool HasValidCrc(byte[] frame) =>
            Crc16(frame, 2) == (frame[frame.Length - 2] | (frame[frame.Length - 1] << 8));

        private static ushort Crc16(byte[] bytes, int skipAtEnd)
        {
            ushort crc = 0xFFFF;
            foreach (var b in bytes.Take(bytes.Length - skipAtEnd))
            {
                crc ^= b;
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return crc;
        }
    }
}
