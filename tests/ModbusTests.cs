using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Properties;
using CommunicationManager;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.Exceptions;
using Configurer.CommonObjects.ProjectClasses;
using Configurer.CommonObjects.Services;
using Jalmenex.CommonConfiguration.Communications;
using Jalmenex.CommonConfiguration.NodeAttributes;
using Jalmenex.CommonConfiguration.NodeOptions;
using Jalmenex.CommonConfiguration.Services;
using Jalmenex.CommonConfiguration.ValueValidators;
using StandInDevices;
using Xunit;
using static Configurer.CommonObjects.CommunicationClasses.DeviceOnlineStatus;
using static Configurer.CommonObjects.CommunicationClasses.ReadWriteStatus;
using Brand = Jalmenex.Configurer.Brand.Properties.Resources;
using FileParameter = Jalmenex.CommonConfiguration.TreeNodes.Parameter;
using Parameter = Configurer.CommonObjects.ConfigurationClasses.Parameter;
using Resources = Jalmenex.Configurer.Localization.Properties.Resources;

namespace Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// xUnit constructs the class anew for every test, so each test gets its own port name and
        /// a slave at address 7, which matches the "7" passed to Stand.Serial in Build.
        /// </summary>
        private readonly string _port = Stand.NewPort();
        private readonly StandInModbusSlave _slave = new StandInModbusSlave(7);
        /// <summary>
        /// Tests set FramesBeforeBreak on this attached port to choose after how many frames the
        /// line is lost, and set it to null to lift that again.
        /// </summary>
        private StandInPort _line;
        private Device _device;

        private IDeviceCommunication Com => _device.DeviceCommunication;
        private Dictionary<ushort, ushort> H => _slave.HoldingRegisters;

        /// <summary>
        /// The slave is attached before the device is built, so the device's port already has a
        /// responder; the device uses the "Modbus" configuration with the given parameters.
        /// </summary>
        private void Build(params FileParameter[] parameters)
        {
            _line = StandInPorts.Attach(_port, _slave);
            _device = Stand.Build(Stand.Config("Modbus", parameters), Stand.Serial("7", _port));
        }

        /// <summary>
        /// Builds a Float parameter on holding register register; value is the parameter's
        /// configured value, which the online check compares against, the save step writes and a
        /// reboot writes, depending on the option given.
        /// </summary>
        private static FileParameter F(int id, string name, double value, ushort register, params NodeOption[] options) =>
            Stand.Param(id, name, "Float", value, Stand.Holding(register), options);

        /// <summary>
        /// Single throws if no parameter, or more than one, has this name.
        /// </summary>
        private Parameter P(string name) => _device.AllDeviceParameters.Single(p => p.Name == name);

        /// <summary>
        /// Splits the IEEE-754 bits of value into two registers, high word at r: 12.5f has bits
        /// 0x41480000, giving H[r] = 0x4148 and H[r+1] = 0.
        /// </summary>
        private void SetFloat(ushort r, float value)
        {
            var bits = BitConverter.ToUInt32(BitConverter.GetBytes(value), 0);
            (H[r], H[(ushort)(r + 1)]) = ((ushort)(bits >> 16), (ushort)bits);
        }

        /// <summary>
        /// Inverse of SetFloat; the dictionary indexer throws KeyNotFoundException if either
        /// register was never set or was removed.
        /// </summary>
        private float GetFloat(ushort r) => BitConverter.ToSingle(BitConverter.GetBytes((uint)(H[r] << 16 | H[(ushort)(r + 1)])), 0);

        /// <summary>
        /// Status and message are compared as one tuple; the resource format is filled with
        /// Brand.AppTitleMessage and Brand.AppTitleMessageLowecase as its two arguments.
        /// </summary>
        private static void Expect(ReadWriteStatus status, string format, ReadWriteResult result) =>
            Assert.Equal((status, string.Format(format, Brand.AppTitleMessage, Brand.AppTitleMessageLowecase)), (result.Status, result.Message));

        [Fact]
        public async Task ChecksOnlineByOnlineAndConflictParametersElseOffline()
        {
            // Model is the online-check value 3.5 in registers 100-101 and Mode a one-register
            // enum used for the conflict check; the slave starts with Model matching and Mode at
            // 0.
            Build(F(1, "Model", 3.5, 100, new OnlineCheckOption()),
                Stand.Param(2, "Mode", "Enum", Stand.Enumeration("Off", "On"), Stand.Holding(102, 1), new ConflictCheckOption()));
            SetFloat(100, 3.5f);
            H[102] = 0;

            Assert.Equal(OnlineUnmanaged, await Com.CheckIsOnline());
            var hash = Com.IdentityHash;
            // Changing only the conflict parameter turns the result into OnlineConflict and
            // changes IdentityHash, so the hash depends on what Mode reads.
            H[102] = 1;
            Assert.Equal(OnlineConflict, await Com.CheckIsOnline());
            Assert.NotEqual(hash, Com.IdentityHash);
            // A mismatched online-check value, a slave answering at another address, and a port
            // with no slave attached each come back as Offline.
            SetFloat(100, 4f);
            Assert.Equal(Offline, await Com.CheckIsOnline());
            SetFloat(100, 3.5f);
            _slave.Address = 8;
            Assert.Equal(Offline, await Com.CheckIsOnline());
            var unattached = Stand.Build(Stand.Config("Modbus", F(1, "PV", 0, 10)), Stand.Serial("7", Stand.NewPort()));
            Assert.Equal(Offline, await unattached.DeviceCommunication.CheckIsOnline());
        }

        [Fact]
        public async Task AutoDetectsByAutoDiscoverParameters()
        {
            // Id is the auto-discover parameter expected to read 42; Version carries
            // VersionInfoOption.
            var id = F(1, "Id", 42, 110, new AutoDiscoverDeviceOption());
            Build(id, F(2, "Version", 0, 112, new VersionInfoOption()));
            SetFloat(110, 42f);

            Assert.Equal(OnlineUnmanaged, await Com.CheckIsAutoDetected());
            // Same Id but no version parameter: detection reports Offline even though Id matches,
            // so a version parameter is needed for it.
            var withoutVersion = Stand.Build(Stand.Config("Modbus", id), Stand.Serial("7", _port));
            Assert.Equal(Offline, await withoutVersion.DeviceCommunication.CheckIsAutoDetected());
            SetFloat(110, 41f);
            Assert.Equal(Offline, await Com.CheckIsAutoDetected());
            // Listing register 110 in SilentAddresses leaves its read unanswered, and detection
            // then reports Offline instead of throwing.
            _slave.SilentAddresses.Add(110);
            Assert.Equal(Offline, await Com.CheckIsAutoDetected());
        }

        [Fact]
        public async Task UpdatesAndReadsParametersOfEachTableAndOrder()
        {
            // Flow uses the input-register table and Relay the coil table, so one update covers
            // holding, input and coil reads together.
            var input = new ModbusCommunication { Id = 122, Registry = 122, Length = 2, IsLittleEndianWords = true,
                ModbusReadCommand = ModbusReadCommand.ReadInputRegisters };
            var coil = new ModbusCommunication { Id = 5, Registry = 5, ModbusReadCommand = ModbusReadCommand.ReadCoils };
            Build(F(1, "Temperature", 0, 120),
                Stand.Param(2, "Flow", "Float", 0, input), Stand.Param(3, "Relay", "Enum", Stand.Enumeration("Off", "On"), coil));
            SetFloat(120, 12.5f);
            _slave.InputRegisters[122] = 0x0000;
            _slave.InputRegisters[123] = 0x4148; // 12.5f, low word first
            _slave.Coils[5] = true;
            var temperature = P("Temperature");

            var result = await Com.UpdateParameters(_device.AllDeviceParameters);

            Assert.Equal(Success, result.Status);
            Assert.Equal(_device.AllDeviceParameters, result.UpdatedParameters);
            // Relay is compared through ToString, giving the "On" entry for a set coil.
            Assert.Equal(new object[] { 12.5f, 12.5f, "On" }, new[] { temperature.Value, P("Flow").Value, P("Relay").Value.ToString() });
            SetFloat(120, 13f);
            // ReadParametersValues returns fresh values keyed by parameter without storing them,
            // so Temperature still holds 12.5 from the update.
            Assert.Equal(13f, (await Com.ReadParametersValues(new[] { temperature }))[temperature]);
            Assert.Equal(12.5f, temperature.Value);
        }

        [Fact]
        public async Task UpdateReportsOutOfRangeTimeoutsErrorsAndLostLine()
        {
            // A's validator accepts 0 to 100, so the seeded 150 is out of range.
            var limited = F(2, "A", 0, 132);
            limited.Validator = new RangeValidator<float> { Min = 0, Max = 100 };
            Build(F(1, "Model", 1, 130, new OnlineCheckOption()),
                limited, F(3, "B", 0, 134), F(4, "C", 0, 136));
            foreach (var (register, value) in new[] { (130, 1f), (132, 150f), (134, 2f), (136, 3f) }) SetFloat((ushort)register, value);
            var (a, b, c) = (P("A"), P("B"), P("C"));

            // One out-of-range value alongside good reads gives Partial; A keeps its old value 0
            // while B takes 2.
            var result = await Com.UpdateParameters(new[] { a, b, c });
            Expect(Partial, Resources.ReadParamsOutOfRangeError, result);
            Assert.Equal(new[] { a }, result.OutOfRangeParameters);
            Assert.Equal(new object[] { 0f, 2f }, new[] { a.Value, b.Value });
            // With only A requested nothing succeeds, so the same out-of-range case now reports
            // Fail.
            result = await Com.UpdateParameters(new[] { a });
            Assert.Equal((Fail, 1), (result.Status, result.OutOfRangeParameters.Count));

            SetFloat(132, 50f);
            // B's register goes silent: B times out and lands in FailedParameters while A and C
            // still update, giving Partial with the timeout message.
            _slave.SilentAddresses.Add(134);
            result = await Com.UpdateParameters(new[] { a, b, c });
            Expect(Partial, Resources.ReadParamsTimeoutError, result);
            Assert.Equal(new[] { a, c }, result.UpdatedParameters);
            Assert.Equal(new[] { b }, result.FailedParameters);
            // A parameter that timed out is absent from the dictionary ReadParametersValues
            // returns.
            Assert.False((await Com.ReadParametersValues(new[] { a, b })).ContainsKey(b));

            _slave.SilentAddresses.Clear();
            // With register 136 gone from the slave, C's read is reported as Fail with the
            // unknown-error message, since C is the only request.
            H.Remove(136);
            result = await Com.UpdateParameters(new[] { c });
            Expect(Fail, Resources.ReadUnknownError, result);

            _line.FramesBeforeBreak = 2; // the online check and A
            // The break comes after A's frame, so B and C fail while A updates, giving Partial
            // with the disconnect message.
            result = await Com.UpdateParameters(new[] { a, b, c });
            Expect(Partial, Resources.ReadParamsDisconnectError, result);
            Assert.Equal(new[] { b, c }, result.FailedParameters);
        }

        /// <summary>
        /// Setpoint is a plain holding float; Limit is written with WriteSingleHolding and
        /// IsLittleEndian; Apply and Commit share register 142 as save parameters ordered 2 and 1;
        /// Mode is the conflict-check enum at 144. Every seeded register starts at zero.
        /// </summary>
        private void BuildWritable()
        {
            var single = new ModbusCommunication { Id = 146, Registry = 146, Length = 2, IsLittleEndian = true,
                ModbusReadCommand = ModbusReadCommand.ReadHoldingRegisters, ModbusWriteCommand = ModbusWriteCommand.WriteSingleHolding };
            Build(F(1, "Setpoint", 0, 140), Stand.Param(2, "Limit", "Float", 0, single),
                F(4, "Apply", 7, 142, new SaveConfigServiceOption { Order = 2 }),
                F(5, "Commit", 9, 142, new SaveConfigServiceOption { Order = 1 }),
                Stand.Param(6, "Mode", "Enum", Stand.Enumeration("Off", "On"), Stand.Holding(144, 1), new ConflictCheckOption()));
            foreach (ushort register in new ushort[] { 140, 142, 146 }) SetFloat(register, 0f);
            H[144] = 0;
        }

        [Fact]
        public async Task WritesParametersThenSaveParametersInOrder()
        {
            BuildWritable();
            var written = new[] { P("Setpoint"), P("Limit") };
            written[0].Value = 55f;
            written[1].Value = 12.5f;

            // A successful write clears IsChanged on each written parameter and then runs the save
            // parameters by Order.
            var result = await Com.WriteParameters(written);
            Assert.Equal(Success, result.Status);
            Assert.All(written, p => Assert.False(p.IsChanged));
            Assert.Equal(55f, GetFloat(140));
            // Limit's 12.5f (bits 0x41480000) arrives with the bytes of each word swapped by
            // IsLittleEndian: 0x4841, then 0x0000.
            Assert.Equal(new ushort[] { 0x4841, 0x0000 }, new[] { H[146], H[147] });
            // Both save parameters write register 142, so the surviving 7 shows that Apply's write
            // came after Commit's 9.
            Assert.Equal(7f, GetFloat(142)); // Commit (order 1), then Apply (order 2)
        }

        [Fact]
        public async Task WriteReportsFailedSaveTimeoutsLostLineConflictAndOffline()
        {
            BuildWritable();
            var (setpoint, limit) = (P("Setpoint"), P("Limit"));

            // Without register 143 the save step fails: Setpoint is written but both save
            // parameters fail, giving Error with the unknown-write message.
            H.Remove(143);
            var result = await Com.WriteParameters(new[] { setpoint });
            Expect(Error, Resources.WriteUnknownError, result);
            Assert.Equal(new[] { setpoint }, result.UpdatedParameters);
            Assert.Equal(new[] { P("Commit"), P("Apply") }, result.FailedParameters);

            SetFloat(142, 0f);
            // Limit's register 146 goes silent, so Setpoint is written, Limit times out, and the
            // save parameters are not run.
            _slave.SilentAddresses.Add(146);
            result = await Com.WriteParameters(new[] { setpoint, limit });
            Expect(Partial, Resources.WriteParamsTimeoutError, result);
            Assert.Equal(new[] { limit }, result.FailedParameters);
            Assert.Equal(0f, GetFloat(142)); // nothing saved after a partial write

            _slave.SilentAddresses.Clear();
            _line.FramesBeforeBreak = 2; // the online check and the conflict check
            // Breaking right after the two checks leaves no parameter write through, so both fail
            // and the status is Fail.
            result = await Com.WriteParameters(new[] { setpoint, limit });
            Expect(Fail, Resources.WriteParamsDisconnectError, result);
            Assert.Equal(new[] { setpoint, limit }, result.FailedParameters);

            _line.FramesBeforeBreak = null;
            // With the line restored, Mode at 1 makes the write throw DeviceConflictException, and
            // a slave at another address makes it throw DeviceOfflineException, instead of
            // returning a result.
            H[144] = 1;
            await Assert.ThrowsAsync<DeviceConflictException>(() => Com.WriteParameters(new[] { setpoint }));
            _slave.Address = 9;
            await Assert.ThrowsAsync<DeviceOfflineException>(() => Com.WriteParameters(new[] { setpoint }));
        }

        [Fact]
        public async Task BitAttributesShareTheirRegister()
        {
            // Alarm and Fault are bits 0 and 3 of register 600, seeded with 0x0008 so that only
            // Fault is set.
            var parameter = F(1, "Temperature", 0, 150);
            parameter.Attributes.Add(new BooleanAttribute { Name = "Alarm", ModbusRegister = 600, BitIndex = 0 });
            parameter.Attributes.Add(new BooleanAttribute { Name = "Fault", ModbusRegister = 600, BitIndex = 3 });
            Build(parameter);
            SetFloat(150, 0f);
            H[600] = 0x0008;
            var owner = new[] { P("Temperature") };
            var alarm = owner[0].Attributes.Single(a => a.Name == "Alarm");
            var fault = owner[0].Attributes.Single(a => a.Name == "Fault");

            Assert.Equal(Success, (await Com.UpdateAttributes(new[] { alarm, fault }, owner)).Status);
            Assert.Equal(new object[] { false, true }, new[] { alarm.Value, fault.Value });
            // Setting bit 0 in 0x0008 must give 0x0009, so the write keeps Fault's bit in the
            // shared register.
            alarm.Value = true;
            Assert.Equal(Success, (await Com.WriteAttributes(new[] { alarm }, owner)).Status);
            Assert.False(alarm.IsChanged);
            Assert.Equal(0x0009, H[600]);
            // The read decodes the current 0x0001, giving Alarm true and Fault false.
            H[600] = 0x0001;
            var values = await Com.ReadAttributesValues(new[] { alarm, fault }, owner);
            Assert.Equal(new object[] { true, false }, new[] { values[alarm], values[fault] });
        }

        [Fact]
        public async Task MovesToNewPortAndAddress()
        {
            // The device is first built on a port with no slave and address 5 and carries a
            // firmware service, so the moved copy must bring the new settings into its services as
            // well.
            var configuration = Stand.Config("Modbus", F(1, "PV", 0, 160));
            configuration.Services.Add(new FirmwarePr200Service { FirmwareInfoFileName = "trm.json" });
            _device = Stand.Build(configuration, Stand.Serial("5", Stand.NewPort()));
            SetFloat(160, 6.5f);
            StandInPorts.Attach(_port, _slave);
            var settings = Stand.Serial("7", _port);

            // The copy takes the existing communication with new settings; the Device built from
            // the same Root is not kept, and the update below reads through moved and fills
            // _device's parameters.
            var moved = new DeviceModbusSerialCommunication((DeviceModbusSerialCommunication)Com, settings);
            new Device(_device.Root, moved, "moved", new List<AdditionalStatus>(), null);
            Assert.Equal(Success, (await moved.UpdateParameters(_device.AllDeviceParameters)).Status);
            Assert.Equal(6.5f, P("PV").Value);
            // The firmware service's loader holds the very settings object handed to the copy.
            Assert.Same(settings, ((ICommunicationRequiredService)moved.GetServices()["IFirmwareUpdateService"]).Loader.CommunicationSettings);
        }

        [Fact]
        public async Task RebootWritesDefaultValueOfRebootParameter()
        {
            // Restart is defined with value 1, and the reboot writes that value, not the in-memory
            // 5 set below.
            Build(F(1, "Restart", 1, 170, new RebootOption()));
            SetFloat(170, 0f);
            P("Restart").Value = 5f;
            var reboot = Com.GetService<IRebootService>();

            await reboot.Reboot(Com);
            Assert.Equal(1f, GetFloat(170));
            _line.FramesBeforeBreak = 1; // the online check
            await Assert.ThrowsAsync<CommunicationException>(() => reboot.Reboot(Com));
        }

        [Fact]
        public async Task TimeoutsComeFromSettings()
        {
            Build(F(1, "PV", 0, 180));
            SetFloat(180, 0f);
            // Takes the pooled connection for this port at 115200 baud, no parity, 8 data bits and
            // one stop bit, so the test can inspect the timeouts set on it.
            var held = CommunicationPool.GetSerialPortConnection(_port, 115200, Parity.None, 8, StopBits.One, false).Transport;
            await Com.UpdateParameters(_device.AllDeviceParameters);
            // With the timeout setting left unset, the read timeout is 150.
            Assert.Equal(150, held.ReadTimeout);
            // The setting is read on the next call and applied to both read and write timeouts;
            // the finally block clears it again even if the write throws.
            Settings.Default.ModbusReadWriteTimeout = "400";
            try { await Com.WriteParameters(_device.AllDeviceParameters); }
            finally { Settings.Default.ModbusReadWriteTimeout = ""; }
            Assert.Equal(new[] { 400, 400 }, new[] { held.ReadTimeout, held.WriteTimeout });
        }
    }
}
