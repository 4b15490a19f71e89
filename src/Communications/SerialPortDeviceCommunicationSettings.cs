/*
 * Holds the serial line parameters and device address as read-only serialized data. It can produce
 * a System.IO.Ports.SerialPort configured from those values.
 */
namespace CommonFileConfigurationCommunication.Communications
{
    using System.IO.Ports;
    using System.Runtime.Serialization;
    using Configurer.CommonObjects.CommunicationClasses;

    [DataContract]
    public class SerialPortDeviceCommunicationSettings : IDeviceCommunicationSettings
    {
        [DataMember]
        public int BaudRate { get; private set; }

        [DataMember]
        public Parity Parity { get; private set; }

        [DataMember]
        public int DataBits { get; private set; }

        [DataMember]
        public StopBits StopBits { get; private set; }

        [DataMember]
        public string SerialPort { get; private set; }

        /// <summary>
        /// Address is kept as a string and is not used when building the port handle.
        /// </summary>
        [DataMember]
        public string Address { get; private set; }

        /// <summary>
        /// Each access creates a new, unopened SerialPort, so callers must keep the instance they
        /// get and open, close and dispose it themselves.
        /// </summary>
        public SerialPort SerialPortHandle => new SerialPort(this.SerialPort, this.BaudRate, this.Parity, this.DataBits, this.StopBits);

        public SerialPortDeviceCommunicationSettings(string address, int baudRate, Parity parity, int dataBits, StopBits stopBits, string serialPort)
        {
            this.BaudRate = baudRate;
            this.Parity = parity;
            this.DataBits = dataBits;
            this.StopBits = stopBits;
            this.SerialPort = serialPort;
            this.Address = address;
        }
    }
}
