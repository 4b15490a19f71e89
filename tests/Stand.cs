/*
 * Builds device configurations and turns them into devices through DeviceFactory.CreateDevice,
 * each device bound to serial settings on a port name that no other call in the run has used. The
 * assembly attribute makes every test in the assembly run one after another.
 */
using System.IO.Ports;
using System.Linq;
using System.Threading;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Factories;
using CommunicationManager;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.ProjectClasses;
using Jalmenex.CommonConfiguration;
using Jalmenex.CommonConfiguration.Communications;
using Jalmenex.CommonConfiguration.Communications.JalmenexDataType;
using Jalmenex.CommonConfiguration.DataTypes;
using Jalmenex.CommonConfiguration.NodeOptions;
using Jalmenex.CommonConfiguration.TreeNodes;
using OwenioNet.Types;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Builds configurations and devices as the configurator does, on stand-in ports of their own.</summary>
    internal static class Stand
    {
        /// <summary>
        /// Shared by every caller; Interlocked.Increment gives each call its own number even when
        /// calls overlap, so the first call yields "STAND1" and the next "STAND2".
        /// </summary>
        private static int _lastPort;

        public static string NewPort() => "STAND" + Interlocked.Increment(ref _lastPort);

        /// <summary>
        /// Line settings are fixed at 115200 baud, no parity, 8 data bits and one stop bit; only
        /// the address and the port vary.
        /// </summary>
        public static SerialPortDeviceCommunicationSettings Serial(string address, string port) =>
            new SerialPortDeviceCommunicationSettings(address, 115200, Parity.None, 8, StopBits.One, port);

        /// <summary>
        /// Same fixed line settings, plus an address length that defaults to 8 bits.
        /// </summary>
        public static JalmenexSerialPortDeviceCommunicationSettings Jalmenex(string address, string port, AddressLengthType length = AddressLengthType.Bits8) =>
            new JalmenexSerialPortDeviceCommunicationSettings(address, 115200, Parity.None, 8, StopBits.One, port, length);

        /// <summary>
        /// Every configuration gets the same name "TRM-1 (1.0)" and version "1.0"; only the
        /// protocol name and the nodes differ.
        /// </summary>
        public static DeviceConfiguration Config(string protocol, params Node[] nodes) =>
            new DeviceConfiguration { Name = "TRM-1 (1.0)", Version = "1.0", Protocol = new Protocol { Name = protocol }, Nodes = nodes.ToList() };

        public static Parameter Param(int id, string name, string valueType, object defaultValue, NodeCommunication communication,
            params NodeOption[] options) =>
            new Parameter { TreeId = id, Name = name, ValueType = valueType, DefaultValue = defaultValue, Communication = communication, Options = options.ToList() };

        /// <summary>
        /// Id is the register itself, so two parameters built on the same register share an id;
        /// Length defaults to 2.
        /// </summary>
        public static ModbusCommunication Holding(ushort register, ushort length = 2) =>
            new ModbusCommunication { Id = register, Registry = register, Length = length,
                ModbusReadCommand = ModbusReadCommand.ReadHoldingRegisters, ModbusWriteCommand = ModbusWriteCommand.WriteMultipleHolding };

        /// <summary>
        /// Id packs the read command and offset, so Hart(1, 1, 35, 1) gets 1 * 256 + 1 = 257; the
        /// write command and offset stay null when omitted.
        /// </summary>
        public static HartCommunication Hart(byte readCommand, byte readOffset, byte? writeCommand = null, byte? writeOffset = null) =>
            new HartCommunication { Id = readCommand * 256 + readOffset, HartReadCommand = readCommand, HartReadParameter = readOffset,
                HartWriteCommand = writeCommand, HartWriteParameter = writeOffset };

        /// <summary>
        /// Id is the hash of name, channel and index joined as text; a null index adds nothing, so
        /// "hys" on channel 0 hashes "hys0". IsIndexed is set only when an index is given,
        /// otherwise Index is 0.
        /// </summary>
        public static JalmenexCommunication Owen(string name, DataType type, int channel = 0, int? index = null) =>
            new JalmenexCommunication { Id = (name + channel + index).GetHashCode(), HashName = name, ChannelIndex = channel,
                IsIndexed = index.HasValue, Index = index ?? 0, JalmenexDataType = type };

        /// <summary>
        /// Ids are the positions of the names, so Enumeration("Off", "On") gives Off = 0 and On =
        /// 1.
        /// </summary>
        public static Enumeration Enumeration(params string[] names) =>
            new Enumeration { Values = names.Select((name, id) => new EnumerationValue { Id = id, Name = name }).ToList() };

        /// <summary>
        /// Each device gets a new empty list of additional statuses and the fixed text "Sensors".
        /// </summary>
        public static Device Build(DeviceConfiguration configuration, Configurer.CommonObjects.CommunicationClasses.IDeviceCommunicationSettings settings) =>
            DeviceFactory.CreateDevice(configuration, settings, new System.Collections.Generic.List<AdditionalStatus>(), "Sensors");
    }
}
