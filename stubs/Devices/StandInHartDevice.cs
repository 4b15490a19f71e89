// Stand-in for a HART field device (the real devices are not here): answers HART frames on a stand-in port at
// its polling address (command 0) and its unique address, from its data per command, which a test or the
// example sets and reads; it counts the resets (command 42) and zero adjustments (command 43) it was told to do.
using System.Collections.Generic;
using System.Linq;
using Communication.HartLite;
using CommunicationManager;

namespace StandInDevices
{
    public class StandInHartDevice : IStandInDevice
    {
        private const byte CommandNotImplemented = 64;

        public byte PollingAddress { get; set; }
        public byte ManufacturerId { get; }
        public byte DeviceType { get; }
        public byte[] DeviceId { get; }

        /// <summary>The data each command answers with; a command with data stores its data here.</summary>
        public Dictionary<byte, byte[]> CommandData { get; } = new Dictionary<byte, byte[]>();

        /// <summary>Commands the device never answers (the master times out).</summary>
        public HashSet<byte> SilentCommands { get; } = new HashSet<byte>();

        public int Resets { get; private set; }
        public int ZeroAdjustments { get; private set; }

        public StandInHartDevice(byte pollingAddress, byte manufacturerId, byte deviceType, byte[] deviceId)
        {
            PollingAddress = pollingAddress;
            ManufacturerId = manufacturerId;
            DeviceType = deviceType;
            DeviceId = deviceId;
        }

        public byte[] Answer(byte[] request)
        {
            var frame = request.SkipWhile(b => b == 0xFF).ToArray();
            if (frame.Length < 5 || HartCommunicationLite.Checksum(frame.Take(frame.Length - 1).ToArray()) != frame.Last())
            {
                return null;
            }

            var isLong = frame[0] == 0x82;
            var address = frame.Skip(1).Take(isLong ? 5 : 1).ToArray();
            var myAddress = isLong
                ? new[] { (byte)(0x80 | (ManufacturerId & 0x3F)), DeviceType }.Concat(DeviceId).ToArray()
                : new[] { (byte)(0x80 | PollingAddress) };
            var command = frame[1 + address.Length];
            // A frame from the secondary master, with address bit 7 clear, gets no answer in this
            // stub. A HART field device answers both the primary and the secondary master.
            if (!address.SequenceEqual(myAddress) || (!isLong && command != 0) || SilentCommands.Contains(command))
            {
                return null;
            }

            var data = frame.Skip(3 + address.Length).Take(frame[2 + address.Length]).ToArray();
            byte responseCode = 0;
            byte[] answer;
            switch (command)
            {
                case 0:
                    answer = new byte[] { 254, ManufacturerId, DeviceType, 5, 5, 1, 1, 1, 0 }.Concat(DeviceId).ToArray();
                    break;
                case 42:
                    Resets++;
                    answer = new byte[0];
                    break;
                case 43:
                    ZeroAdjustments++;
                    answer = new byte[0];
                    break;
                default:
                    if (data.Length > 0)
                    {
                        CommandData[command] = data;
                    }

                    if (!CommandData.TryGetValue(command, out answer))
                    {
                        responseCode = CommandNotImplemented;
                        answer = new byte[0];
                    }

                    break;
            }

            var reply = new[] { (byte)(frame[0] | 0x04) }.Concat(address).Concat(new[] { command, (byte)(answer.Length + 2), responseCode, (byte)0 })
                .Concat(answer).ToArray();
            return Enumerable.Repeat((byte)0xFF, 5).Concat(reply).Concat(new[] { HartCommunicationLite.Checksum(reply) }).ToArray();
        }
    }
}
