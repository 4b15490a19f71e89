// Stand-in for the maker's HART master (Communication.HartLite), which is not available here: sends HART
// frames (short frame to a polling address, long frame to a unique address) over a CommunicationManager
// transport and checks the answers. Called members only.
using System;
using System.IO;
using System.Linq;
using CommunicationManager;

namespace Communication.HartLite
{
    public enum OpenResult
    {
        Ok,
        /// <summary>Another master holds the line.</summary>
        PortBusy
    }

    public class HartCommunicationLite
    {
        private const byte Preamble = 0xFF;
        private readonly SerialTransport _line;
        private bool _isOpen;

        public HartCommunicationLite(SerialTransport line)
        {
            _line = line;
        }

        public OpenResult Open()
        {
            if (_line.IsHeld)
            {
                return OpenResult.PortBusy;
            }

            _line.IsHeld = _isOpen = true;
            return OpenResult.Ok;
        }

        public void Close()
        {
            if (_isOpen)
            {
                _line.IsHeld = _isOpen = false;
            }
        }

        /// <summary>Sends a command to a 1-byte polling address or a 5-byte unique address; gives the answer's data.</summary>
        public byte[] Send(byte[] address, byte command, byte[] data)
        {
            var delimiter = address.Length == 1 ? (byte)0x02 : (byte)0x82;
            var frame = new[] { delimiter }.Concat(address).Concat(new[] { command, (byte)data.Length }).Concat(data).ToArray();
            var answer = _line.Exchange(Enumerable.Repeat(Preamble, 5).Concat(frame).Concat(new[] { Checksum(frame) }).ToArray())
                .SkipWhile(b => b == Preamble).ToArray();

            var headerLength = 1 + address.Length + 2;
            if (answer.Length < headerLength + 3 || answer[0] != (delimiter | 0x04) || Checksum(answer.Take(answer.Length - 1).ToArray()) != answer.Last()
                || !answer.Skip(1).Take(address.Length).SequenceEqual(address) || answer[1 + address.Length] != command)
            {
                throw new IOException("A damaged HART answer was received.");
            }

            var responseCode = answer[headerLength];
            if (responseCode != 0)
            {
                throw new InvalidDataException($"The HART device answered command {command} with response code {responseCode}.");
            }

            return answer.Skip(headerLength + 2).Take(answer[headerLength - 1] - 2).ToArray();
        }

        internal static byte Checksum(byte[] frame) => frame.Aggregate((byte)0, (sum, b) => (byte)(sum ^ b));
    }
}
