// The configurator's part, in one short program: stand-in devices on stand-in ports, each device built from a
// small configuration, checked online, read, and one parameter written.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Factories;
using CommunicationManager;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Jalmenex.CommonConfiguration;
using Jalmenex.CommonConfiguration.Communications;
using Jalmenex.CommonConfiguration.Communications.JalmenexDataType;
using Jalmenex.CommonConfiguration.TreeNodes;
using OwenioNet.Types;
using StandInDevices;

/// <summary>
/// Sets up three devices on COM1 to COM3 and runs the same build, check, read and write sequence
/// against each one. It then prints what the devices hold after the writes and returns exit code 0
/// only when all three runs succeed.
/// </summary>
internal static class Program
{
    private static async Task<int> Main()
    {
        var slave = new StandInModbusSlave(1);
        // Registers 0 and 1 form Temperature (Registry 0, Length 2 below), and registers 2 and 3
        // form Setpoint, which the write later changes.
        slave.HoldingRegisters[0] = 0x41C8; // 25.0
        slave.HoldingRegisters[1] = 0;
        slave.HoldingRegisters[2] = 0x4120; // 10.0
        slave.HoldingRegisters[3] = 0;
        // The port name must match the SerialPort given in the settings that Run receives for this
        // device, COM1 here.
        StandInPorts.Attach("COM1", slave);

        var transmitter = new StandInHartDevice(0, 0x26, 0x81, new byte[] { 0, 0, 42 });
        // Keyed by HART command number; 1 and 35 match the HartReadCommand values configured
        // below.
        transmitter.CommandData[1] = new byte[] { 32, 0x42, 0xC8, 0, 0 }; // unit code, 100.0
        transmitter.CommandData[35] = new byte[] { 0x42, 0xC8, 0, 0 };
        StandInPorts.Attach("COM2", transmitter);

        var controller = new StandInJalmenexDevice(16, AddressLengthType.Bits8);
        // Each key pairs a HashName from the configuration below with a null index.
        controller.Parameters[("in.t", null)] = new byte[] { 0x41, 0xB4, 0, 0 }; // 22.5
        controller.Parameters[("sp", null)] = new byte[] { 0x42, 0x48, 0, 0 }; // 50.0
        StandInPorts.Attach("COM3", controller);

        // Setpoint is passed last in each configuration because Run writes the last parameter; the
        // float after the settings is the value Run writes to it.
        var ok = await Run(Configuration("Modbus",
                Parameter("Temperature", new ModbusCommunication { Id = 1, Registry = 0, Length = 2, ModbusReadCommand = ModbusReadCommand.ReadHoldingRegisters }),
                Parameter("Setpoint", new ModbusCommunication { Id = 2, Registry = 2, Length = 2, ModbusReadCommand = ModbusReadCommand.ReadHoldingRegisters, ModbusWriteCommand = ModbusWriteCommand.WriteMultipleHolding })),
            new SerialPortDeviceCommunicationSettings("1", 115200, Parity.None, 8, StopBits.One, "COM1"), 12.5f);
        // &= on bool does not short-circuit, so the later devices are still run after an earlier
        // failure.
        ok &= await Run(Configuration("Hart",
                Parameter("Primary variable", new HartCommunication { Id = 1, HartReadCommand = 1, HartReadParameter = 1 }),
                Parameter("Upper range", new HartCommunication { Id = 2, HartReadCommand = 35, HartReadParameter = 0, HartWriteCommand = 35, HartWriteParameter = 0 })),
            new SerialPortDeviceCommunicationSettings("0", 1200, Parity.Odd, 8, StopBits.One, "COM2"), 150f);
        ok &= await Run(Configuration("Jalmenex",
                Parameter("Temperature", new JalmenexCommunication { Id = 1, HashName = "in.t", JalmenexDataType = new Float { Size = 4 } }),
                Parameter("Setpoint", new JalmenexCommunication { Id = 2, HashName = "sp", JalmenexDataType = new Float { Size = 4 } })),
            new JalmenexSerialPortDeviceCommunicationSettings("16", 9600, Parity.None, 8, StopBits.One, "COM3", AddressLengthType.Bits8), 55f);

        // Reads back from the device side to show what each write stored.
        Console.WriteLine($"Modbus setpoint register: 0x{slave.HoldingRegisters[2]:X4}; HART command 35 data: {BitConverter.ToString(transmitter.CommandData[35])}; "
                          + $"Jalmenex setpoint bytes: {BitConverter.ToString(controller.Parameters[("sp", null)])}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Returns true only when building gave no remarks, the device answered Online or
    /// OnlineUnmanaged, and both the read and the single write returned Success.
    /// </summary>
    private static async Task<bool> Run(DeviceConfiguration configuration, IDeviceCommunicationSettings settings, float newSetpoint)
    {
        var statuses = new List<AdditionalStatus>();
        // The factory fills statuses with remarks while building; the count is printed and must be
        // zero for Run to succeed.
        var device = DeviceFactory.CreateDevice(configuration, settings, statuses, "Sensors");
        var communication = device.DeviceCommunication;
        Console.WriteLine($"{configuration.Protocol.Name} device at {communication.Address}: {statuses.Count} remarks while building");

        var online = await communication.CheckIsOnline();
        Console.WriteLine($"  online: {online}");

        var read = await communication.UpdateParameters(device.AllDeviceParameters);
        Console.WriteLine($"  read: {read.Status} {read.Message}");
        foreach (var parameter in device.AllDeviceParameters)
        {
            Console.WriteLine($"    {parameter.Name} = {parameter.Value}");
        }

        // This relies on AllDeviceParameters keeping the configuration order, so adding a
        // parameter after Setpoint would change what is written.
        var setpoint = device.AllDeviceParameters.Last();
        setpoint.Value = newSetpoint;
        var written = await communication.WriteParameters(new[] { setpoint });
        Console.WriteLine($"  write {setpoint.Name} = {newSetpoint}: {written.Status} {written.Message}");

        return statuses.Count == 0 && (online == DeviceOnlineStatus.Online || online == DeviceOnlineStatus.OnlineUnmanaged)
               && read.Status == ReadWriteStatus.Success && written.Status == ReadWriteStatus.Success;
    }

    /// <summary>
    /// TreeId is written onto the passed nodes themselves, numbered from 1 in argument order:
    /// Temperature gets 1 and Setpoint gets 2.
    /// </summary>
    private static DeviceConfiguration Configuration(string protocol, params Node[] parameters)
    {
        for (var i = 0; i < parameters.Length; i++)
        {
            parameters[i].TreeId = i + 1;
        }

        return new DeviceConfiguration { Name = protocol + " device", Version = "1.0", Protocol = new Protocol { Name = protocol }, Nodes = parameters.ToList() };
    }

    /// <summary>
    /// Every parameter is a Float defaulting to 0; the Id inside the communication object is set
    /// separately from TreeId.
    /// </summary>
    private static Parameter Parameter(string name, NodeCommunication communication) =>
        new Parameter { Name = name, ValueType = "Float", DefaultValue = 0f, Communication = communication };
}
