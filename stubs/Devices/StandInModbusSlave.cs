// Stand-in for a Modbus RTU field device (the real devices are not here): a slave on a stand-in port that
// answers RTU frames at its address from its registers and coils, which a test or the example sets and reads.
using System.Collections.Generic;
using System.Linq;
using CommunicationManager;
using Modbus.Device;

namespace StandInDevices
{
    public class StandInModbusSlave : IStandInDevice
    {
        public byte Address { get; set; }
        public Dictionary<ushort, ushort> HoldingRegisters { get; } = new Dictionary<ushort, ushort>();
        public Dictionary<ushort, ushort> InputRegisters { get; } = new Dictionary<ushort, ushort>();
        public Dictionary<ushort, bool> Coils { get; } = new Dictionary<ushort, bool>();
        public Dictionary<ushort, bool> DiscreteInputs { get; } = new Dictionary<ushort, bool>();

        /// <summary>Addresses the slave never answers for (the master times out).</summary>
        public HashSet<ushort> SilentAddresses { get; } = new HashSet<ushort>();

        public StandInModbusSlave(byte address)
        {
            Address = address;
        }

        public byte[] Answer(byte[] request)
        {
            // Unlike the Modbus standard, under which a slave carries out writes sent to broadcast
            // address 0 without replying, this stub ignores them unless its own Address is 0.
            if (request.Length < 8 || !Crc.IsValid(request) || request[0] != Address)
            {
                return null;
            }

            var function = request[1];
            var start = (ushort)((request[2] << 8) | request[3]);
            var count = function == 5 || function == 6 ? (ushort)1 : (ushort)((request[4] << 8) | request[5]);
            var addresses = Enumerable.Range(start, count).Select(a => (ushort)a).ToList();
            if (addresses.Any(SilentAddresses.Contains))
            {
                return null;
            }

            byte[] data;
            switch (function)
            {
                case 1:
                    data = ReadBits(Coils, addresses);
                    break;
                case 2:
                    data = ReadBits(DiscreteInputs, addresses);
                    break;
                case 3:
                    data = ReadWords(HoldingRegisters, addresses);
                    break;
                case 4:
                    data = ReadWords(InputRegisters, addresses);
                    break;
                case 5:
                    // Treats any value whose high byte is 0xFF as on and any other value as off.
                    // The Modbus standard accepts only 0xFF00 and 0x0000 and answers any other
                    // value with exception code 3.
                    data = Write(Coils, addresses, i => request[4] == 0xFF, request);
                    break;
                case 6:
                    data = Write(HoldingRegisters, addresses, i => (ushort)((request[4] << 8) | request[5]), request);
                    break;
                case 15:
                    data = Write(Coils, addresses, i => (request[7 + i / 8] & (1 << (i % 8))) != 0, request);
                    break;
                case 16:
                    data = Write(HoldingRegisters, addresses, i => (ushort)((request[7 + 2 * i] << 8) | request[8 + 2 * i]), request);
                    break;
                default:
                    return Exception(function, 1);
            }

            return data == null ? Exception(function, 2) : Crc.Append(new[] { Address, function }.Concat(data).ToArray());
        }

        private static byte[] ReadBits(Dictionary<ushort, bool> table, List<ushort> addresses)
        {
            if (!addresses.All(table.ContainsKey)) return null;
            var packed = new byte[(addresses.Count + 7) / 8];
            for (var i = 0; i < addresses.Count; i++)
            {
                if (table[addresses[i]]) packed[i / 8] |= (byte)(1 << (i % 8));
            }

            return new[] { (byte)packed.Length }.Concat(packed).ToArray();
        }

        private static byte[] ReadWords(Dictionary<ushort, ushort> table, List<ushort> addresses)
        {
            if (!addresses.All(table.ContainsKey)) return null;
            return new[] { (byte)(addresses.Count * 2) }.Concat(addresses.SelectMany(a => new[] { (byte)(table[a] >> 8), (byte)table[a] })).ToArray();
        }

        /// <summary>Writes the addresses the slave has; the answer echoes the request's address and value or count.</summary>
        private static byte[] Write<T>(Dictionary<ushort, T> table, List<ushort> addresses, System.Func<int, T> valueAt, byte[] request)
        {
            if (!addresses.All(table.ContainsKey)) return null;
            for (var i = 0; i < addresses.Count; i++)
            {
                table[addresses[i]] = valueAt(i);
            }

            return request.Skip(2).Take(4).ToArray();
        }

        private byte[] Exception(byte function, byte code) => Crc.Append(new[] { Address, (byte)(function | 0x80), code });
    }
}
