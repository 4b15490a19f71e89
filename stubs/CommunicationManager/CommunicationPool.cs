// Stand-in for the maker's serial port manager (CommunicationManager), which is not available here.
// The serial devices are stand-ins too: a test or the example attaches them to a port name with
// StandInPorts.Attach, and a connection to that port carries each request frame to them.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace CommunicationManager
{
    /// <summary>A device attached to a stand-in port: answers the frames addressed to it, ignores the others.</summary>
    public interface IStandInDevice
    {
        /// <summary>The answer frame, or null when the request is not for this device.</summary>
        byte[] Answer(byte[] request);
    }

    /// <summary>The stand-in serial ports of this machine and the devices on each.</summary>
    public static class StandInPorts
    {
        private static readonly Dictionary<string, StandInPort> Ports = new Dictionary<string, StandInPort>();

        public static StandInPort Attach(string portName, IStandInDevice device)
        {
            lock (Ports)
            {
                if (!Ports.TryGetValue(portName, out var port))
                {
                    Ports[portName] = port = new StandInPort();
                }

                port.Devices.Add(device);
                return port;
            }
        }

        public static void Detach(string portName)
        {
            lock (Ports)
            {
                Ports.Remove(portName);
            }
        }

        internal static StandInPort Find(string portName)
        {
            lock (Ports)
            {
                return Ports.TryGetValue(portName ?? string.Empty, out var port) ? port : null;
            }
        }
    }

    public class StandInPort
    {
        public List<IStandInDevice> Devices { get; } = new List<IStandInDevice>();

        /// <summary>When set, the line breaks after this many more frames: every later frame fails as a lost port does.</summary>
        public int? FramesBeforeBreak { get; set; }
    }

    /// <summary>An open serial line: carries a request frame to the devices and brings back the answer.</summary>
    public class SerialTransport
    {
        private readonly StandInPort _port;

        internal SerialTransport(StandInPort port)
        {
            _port = port;
        }

        public int ReadTimeout { get; set; } = SerialPort.InfiniteTimeout;

        public int WriteTimeout { get; set; } = SerialPort.InfiniteTimeout;

        /// <summary>True while a master holds the line for itself.</summary>
        public bool IsHeld { get; set; }

        public byte[] Exchange(byte[] request)
        {
            if (_port.FramesBeforeBreak.HasValue)
            {
                if (_port.FramesBeforeBreak.Value <= 0)
                {
                    throw new IOException("The serial port is no longer available.");
                }

                _port.FramesBeforeBreak--;
            }

            var answer = _port.Devices.Select(device => device.Answer(request)).FirstOrDefault(frame => frame != null);
            if (answer == null)
            {
                throw new TimeoutException($"No answer within {ReadTimeout} ms.");
            }

            return answer;
        }
    }

    public class SerialConnection
    {
        internal int Users { get; set; }

        public string PortName { get; }

        public SerialTransport Transport { get; }

        internal SerialConnection(string portName, SerialTransport transport)
        {
            PortName = portName;
            Transport = transport;
        }
    }

    /// <summary>One connection per port, shared by whoever uses the port at the time.</summary>
    public static class CommunicationPool
    {
        private static readonly Dictionary<string, SerialConnection> Connections = new Dictionary<string, SerialConnection>();

        public static SerialConnection GetSerialPortConnection(string portName, int baudRate, Parity parity, int dataBits,
            StopBits stopBits, bool isRtsControlled)
        {
            lock (Connections)
            {
                var port = StandInPorts.Find(portName) ?? throw new IOException($"The port '{portName}' does not exist.");
                if (!Connections.TryGetValue(portName, out var connection))
                {
                    Connections[portName] = connection = new SerialConnection(portName, new SerialTransport(port));
                }

                connection.Users++;
                return connection;
            }
        }

        public static void ReleaseConnection(SerialConnection connection)
        {
            lock (Connections)
            {
                if (--connection.Users <= 0)
                {
                    Connections.Remove(connection.PortName);
                }
            }
        }
    }
}
