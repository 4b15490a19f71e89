// Stand-in for a Jalmenex-protocol field device (the real devices are not here): answers OWEN-protocol frames on a
// stand-in port at its network address and address length, from its parameters by name and index as raw bytes, which
// a test or the example sets and reads (a name it does not know gets an error answer); it keeps the firmware it received.
using System.Collections.Generic;
using System.Linq;
using CommunicationManager;
using OwenioNet;
using OwenioNet.Types;

namespace StandInDevices
{
    public class StandInJalmenexDevice : IStandInDevice
    {
        /// <summary>The error code of a name the device does not know.</summary>
        public const byte UnknownName = 0xFD;

        public int Address { get; set; }
        public AddressLengthType AddressLength { get; set; }

        /// <summary>Raw value of each parameter, by name and index (null when the parameter has no index).</summary>
        public Dictionary<(string Name, ushort? Index), byte[]> Parameters { get; } = new Dictionary<(string Name, ushort? Index), byte[]>();

        /// <summary>The firmware image received: blocks must arrive in order, block 0 starting a new image.</summary>
        public List<byte> Firmware { get; } = new List<byte>();

        private int _nextBlock;

        public StandInJalmenexDevice(int address, AddressLengthType addressLength)
        {
            Address = address;
            AddressLength = addressLength;
        }

        public byte[] Answer(byte[] request)
        {
            if (request.Length < 10 || !OwenProtocolMaster.HasValidCrc(request) || ((request[0] << 8) | request[1]) != Address
                || ((request[2] & OwenProtocolMaster.Address11Bits) != 0) != (AddressLength == AddressLengthType.Bits11))
            {
                return null;
            }

            var flags = request[2];
            var hash = (ushort)((request[3] << 8) | request[4]);
            ushort? index = (flags & OwenProtocolMaster.Indexed) != 0 ? (ushort?)((request[5] << 8) | request[6]) : null;
            var data = request.Skip(8).Take(request[7]).ToArray();

            if ((flags & OwenProtocolMaster.FirmwareBlock) != 0)
            {
                if (index == 0)
                {
                    Firmware.Clear();
                    _nextBlock = 0;
                }

                if (index != _nextBlock)
                {
                    return Reply(request, OwenProtocolMaster.ErrorAnswer, new byte[] { UnknownName });
                }

                Firmware.AddRange(data);
                _nextBlock++;
                return Reply(request, 0, new byte[0]);
            }

            var key = Parameters.Keys.FirstOrDefault(k => OwenProtocolMaster.Hash(k.Name) == hash && k.Index == index);
            if (key.Name == null)
            {
                return Reply(request, OwenProtocolMaster.ErrorAnswer, new[] { UnknownName });
            }

            if ((flags & OwenProtocolMaster.ReadRequest) == 0)
            {
                Parameters[key] = data;
                return Reply(request, 0, new byte[0]);
            }

            return Reply(request, 0, Parameters[key]);
        }

        private static byte[] Reply(byte[] request, byte flags, byte[] data) =>
            OwenProtocolMaster.WithCrc(request.Take(2).Concat(new[] { (byte)(request[2] | OwenProtocolMaster.Answer | flags) })
                .Concat(request.Skip(3).Take(4)).Concat(new[] { (byte)data.Length }).Concat(data).ToArray());
    }
}
