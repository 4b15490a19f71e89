/*
 * Extends the serial port settings with an address length type, which is serialized alongside the
 * inherited line parameters and address.
 */
using System.IO.Ports;
using System.Runtime.Serialization;

namespace CommonFileConfigurationCommunication.Communications
{
    using Jalmenex.CommonConfiguration.Communications;

    using OwenioNet.Types;

    [DataContract]
    public class JalmenexSerialPortDeviceCommunicationSettings : SerialPortDeviceCommunicationSettings
    {
        [DataMember]
        public AddressLengthType AddressLengthType { get; private set; }

        public JalmenexSerialPortDeviceCommunicationSettings(string address, int baudRate, Parity parity, int dataBits, StopBits stopBits, string serialPort, AddressLengthType lengthType)
            : base(address, baudRate, parity, dataBits, stopBits, serialPort)
        {
            // The private setter means this value can only change through construction or
            // deserialization.
            this.AddressLengthType = lengthType;
        }
    }
}
