using System;
using System.IO.Ports;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Communication.HartLite;
using CommonFileConfigurationCommunication.Communications;
using CommunicationManager;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.Exceptions;
using Configurer.CommonObjects.ProjectClasses;
using Configurer.CommonObjects.Services;
using Configurer.CommonObjects.ValueTypes;
using Jalmenex.CommonConfiguration.NodeOptions;
using Jalmenex.CommonConfiguration.ValueValidators;
using StandInDevices;
using Xunit;
using Parameter = Configurer.CommonObjects.ConfigurationClasses.Parameter;
using Resources = Jalmenex.Configurer.Localization.Properties.Resources;
using BrandResources = Jalmenex.Configurer.Brand.Properties.Resources;

namespace Tests
{
    public class HartTests
    {
        private static readonly byte[] DeviceId = { 0x01, 0x02, 0x03 };

        /// <summary>A HART device at polling address 2 with its primary variable (command 1) and unit code (command 2).</summary>
        private static StandInHartDevice Field(string port, byte pollingAddress = 2)
        {
            // The two bytes after the polling address come back as Command0Buffer.DeviceType.
            // Command 1 answers 7.5, which matches the PV default in Build, so the PV online check
            // passes until a test changes this reply.
            var field = new StandInHartDevice(pollingAddress, 0x11, 0x42, DeviceId);
            field.CommandData[1] = Float(7.5f);
            // Byte 2 is the byte Build maps to Unit; while it is 0 the conflict check stays quiet,
            // and setting it to 1 makes Unit read as "V" and CheckIsOnline report Conflict.
            field.CommandData[2] = new byte[] { 0, 0, 0 };
            StandInPorts.Attach(port, field);
            return field;
        }

        /// <summary>PV (Float, command 1, written with command 35 after one byte) and Unit (Enum, byte 2 of command 2).</summary>
        private static Device Build(string port, string address = "2", bool checks = false)
        {
            // Stand.Hart takes the read command and byte offset, then the write command and the
            // count of bytes sent ahead of the value; WritesValueWithItsWriteCommand shows command
            // 35 receiving one zero byte and then the float.
            var pv = Stand.Param(1, "PV", "Float", 7.5f, Stand.Hart(1, 0, 35, 1));
            var unit = Stand.Param(2, "Unit", "Enum", Stand.Enumeration("mA", "V"), Stand.Hart(2, 2));
            // With checks, PV becomes the online check and Unit the conflict check: a PV mismatch
            // gives Offline and a Unit mismatch gives Conflict in the tests below.
            if (checks)
            {
                pv.Options.Add(new OnlineCheckOption());
                unit.Options.Add(new ConflictCheckOption());
            }

            return Stand.Build(Stand.Config("Hart", pv, unit), Stand.Serial(address, port));
        }

        private static byte[] Float(float value) => BitConverter.GetBytes(value).Reverse().ToArray();

        /// <summary>
        /// Single throws when no parameter or more than one parameter has the name, so a typo fails
        /// at the lookup and not at a later assertion.
        /// </summary>
        private static Parameter Param(Device device, string name) => device.AllDeviceParameters.Single(p => p.Name == name);

        /// <summary>Another HART master holds the port while the action runs.</summary>
        private static async Task WhileLineHeld(string port, Func<Task> action)
        {
            // Opening the port through CommunicationPool with a HART master on it makes
            // CheckIsOnline report Offline, Reboot throw and SetZero return false for the device,
            // as the tests using this helper expect.
            var line = CommunicationPool.GetSerialPortConnection(port, 115200, Parity.None, 8, StopBits.One, true);
            var master = new HartCommunicationLite(line.Transport);
            // Asserting the open first makes sure the port really is occupied; otherwise the
            // Offline results inside the action would prove nothing.
            Assert.Equal(OpenResult.Ok, master.Open());
            try
            {
                await action();
            }
            finally
            {
                master.Close();
                CommunicationPool.ReleaseConnection(line);
            }
        }

        [Fact]
        public async Task ChecksOnlineAndLearnsIdentity()
        {
            var port = Stand.NewPort();
            Field(port);
            var communication = (DeviceHartCommunication)Build(port, checks: true).DeviceCommunication;

            // The identity asserted below is read after CheckIsOnline, the only call made on this
            // communication, so that call is what fills the command 0 buffer, the long address and
            // the identity hash.
            Assert.Equal(DeviceOnlineStatus.Online, await communication.CheckIsOnline());
            Assert.Equal(new byte[] { 0x11, 0x42 }, communication.SharedReadBuffer.Command0Buffer.DeviceType);
            Assert.Equal(DeviceId, communication.SharedReadBuffer.Command0Buffer.DeviceId);
            Assert.NotNull(communication.LongAddress);
            Assert.NotNull(communication.IdentityHash);
        }

        [Fact]
        public async Task UpdatesParametersFromDevice()
        {
            var port = Stand.NewPort();
            var field = Field(port);
            field.CommandData[1] = Float(12.25f);
            // Byte 2 set to 1 selects the second enumeration entry, "V".
            field.CommandData[2] = new byte[] { 0, 0, 1 };
            var device = Build(port);

            var result = await device.DeviceCommunication.UpdateParameters(device.AllDeviceParameters);

            Assert.Equal(ReadWriteStatus.Success, result.Status);
            Assert.Equal(12.25f, Param(device, "PV").Value);
            Assert.Equal("V", ((EnumValue)Param(device, "Unit").Value).SelectedValue.Name);
        }

        [Fact]
        public async Task ReadsValuesWithoutTakingThem()
        {
            var port = Stand.NewPort();
            var field = Field(port);
            field.CommandData[1] = Float(3f);
            // Command 2 gets no reply, so Unit is left out of the returned dictionary instead of
            // failing the whole call.
            field.SilentCommands.Add(2);
            var device = Build(port);

            var values = await device.DeviceCommunication.ReadParametersValues(device.AllDeviceParameters);

            Assert.Equal(3f, values[Param(device, "PV")]);
            Assert.False(values.ContainsKey(Param(device, "Unit")));
            // PV keeps its configured 7.5 although 3 was read, so ReadParametersValues only
            // returns values and does not store them into the parameters, unlike UpdateParameters.
            Assert.Equal(7.5f, Param(device, "PV").Value);
        }

        [Fact]
        public async Task WritesValueWithItsWriteCommand()
        {
            var port = Stand.NewPort();
            var field = Field(port);
            var device = Build(port);
            var pv = Param(device, "PV");
            // Assigning a value marks PV as changed; the successful write below must clear that
            // flag.
            pv.Value = 12.5f;

            var result = await device.DeviceCommunication.WriteParameters(new[] { pv });

            Assert.Equal(ReadWriteStatus.Success, result.Status);
            // The expected payload is one leading zero byte, as set by Stand.Hart(1, 0, 35, 1),
            // followed by 12.5f big-endian, giving 00 41 48 00 00.
            Assert.Equal(new byte[] { 0 }.Concat(Float(12.5f)).ToArray(), field.CommandData[35]);
            Assert.False(pv.IsChanged);
        }

        [Fact]
        public async Task CopyWithNewSettingsTalksToNewPortAndAddress()
        {
            var oldPort = Stand.NewPort();
            var newPort = Stand.NewPort();
            var oldField = Field(oldPort);
            var newField = Field(newPort, 3);
            newField.CommandData[1] = Float(1.5f);
            var device = Build(oldPort);

            // The copy takes the original communication plus new serial settings: polling address
            // 3 on newPort, where only newField answers.
            var copy = new DeviceHartCommunication((DeviceHartCommunication)device.DeviceCommunication, Stand.Serial("3", newPort));
            // A new Device wraps the same root configuration with the copy, giving a separate
            // parameter list for UpdateParameters to read into.
            var moved = new Device(device.Root, copy, "Sensors", new System.Collections.Generic.List<AdditionalStatus>(), null);

            Assert.Equal(DeviceOnlineStatus.Online, await copy.CheckIsOnline());
            await copy.UpdateParameters(moved.AllDeviceParameters);
            Assert.Equal(1.5f, Param(moved, "PV").Value);
            await copy.GetService<IRebootService>().Reboot(copy);
            Assert.True(await copy.GetService<IZeroAdjustmentService>().SetZero(copy));
            // The order is new resets, new zero adjustments, old resets, old zero adjustments. The
            // old field staying at 0 shows that both services follow the copy's settings.
            Assert.Equal(new[] { 1, 1, 0, 0 }, new[] { newField.Resets, newField.ZeroAdjustments, oldField.Resets, oldField.ZeroAdjustments });
        }

        [Fact]
        public async Task RebootsDeviceAtItsLongAddress()
        {
            var port = Stand.NewPort();
            var field = Field(port);
            var communication = Build(port).DeviceCommunication;
            // CheckIsOnline runs first so the communication has learned the long address that the
            // reboot is sent to.
            await communication.CheckIsOnline();

            await communication.GetService<IRebootService>().Reboot(communication);

            Assert.Equal(1, field.Resets);
        }

        [Fact]
        public async Task SetsZeroAtLongAddress()
        {
            var port = Stand.NewPort();
            var field = Field(port);
            var communication = Build(port).DeviceCommunication;
            await communication.CheckIsOnline();

            Assert.True(await communication.GetService<IZeroAdjustmentService>().SetZero(communication));
            Assert.Equal(1, field.ZeroAdjustments);
        }

        [Fact]
        public async Task CheckIsOnlineTellsOfflineAndConflict()
        {
            var port = Stand.NewPort();
            Assert.Equal(DeviceOnlineStatus.Offline, await Build(port, checks: true).DeviceCommunication.CheckIsOnline());

            var field = Field(port);
            Assert.Equal(DeviceOnlineStatus.Offline, await Build(port, "4", true).DeviceCommunication.CheckIsOnline());

            var communication = Build(port, checks: true).DeviceCommunication;
            Assert.Equal(DeviceOnlineStatus.Online, await communication.CheckIsOnline());
            await WhileLineHeld(port, async () => Assert.Equal(DeviceOnlineStatus.Offline, await communication.CheckIsOnline()));
            field.CommandData[2] = new byte[] { 0, 0, 1 };
            // Unit now reads "V" while PV still matches 7.5, so the result is Conflict.
            Assert.Equal(DeviceOnlineStatus.Conflict, await communication.CheckIsOnline());
            field.CommandData[1] = Float(8f);
            // PV reads 8 instead of 7.5 and Unit still mismatches, yet the result is Offline, so a
            // failed online check outranks a conflict.
            Assert.Equal(DeviceOnlineStatus.Offline, await communication.CheckIsOnline());
        }

        [Fact]
        public async Task ReadWriteRefuseConflictingOrOfflineDevice()
        {
            var port = Stand.NewPort();
            var field = Field(port);
            // Unit mismatches from the start, so WriteParameters and UpdateParameters throw
            // DeviceConflictException instead of returning a result.
            field.CommandData[2] = new byte[] { 0, 0, 1 };
            var device = Build(port, checks: true);
            var communication = device.DeviceCommunication;

            await Assert.ThrowsAsync<DeviceConflictException>(() => communication.WriteParameters(device.AllDeviceParameters));
            await Assert.ThrowsAsync<DeviceConflictException>(() => communication.UpdateParameters(device.AllDeviceParameters));
            field.CommandData[1] = Float(8f);
            await Assert.ThrowsAsync<DeviceOfflineException>(() => communication.ReadParametersValues(device.AllDeviceParameters));
            await Assert.ThrowsAsync<DeviceOfflineException>(() => communication.WriteParameters(device.AllDeviceParameters));
            Assert.False(field.CommandData.ContainsKey(35));
        }

        [Fact]
        public async Task UpdateSortsOutOfRangeAndTimeouts()
        {
            var port = Stand.NewPort();
            var field = Field(port);
            // 500 lies outside Limit's range of 0 to 100. Command 4 is silenced below and command
            // 5 has no reply data, so one update meets three kinds of outcome.
            field.CommandData[3] = Float(500f);
            var limited = Stand.Param(3, "Limit", "Float", 0f, Stand.Hart(3, 0));
            limited.Validator = new RangeValidator<float> { Min = 0, Max = 100 };
            var device = Stand.Build(Stand.Config("Hart", Stand.Param(1, "PV", "Float", 0f, Stand.Hart(1, 0)),
                Stand.Param(4, "Silent", "Float", 0f, Stand.Hart(4, 0)), limited, Stand.Param(5, "Unknown", "Float", 0f, Stand.Hart(5, 0))),
                Stand.Serial("2", port));
            field.SilentCommands.Add(4);
            var communication = device.DeviceCommunication;

            var result = await communication.UpdateParameters(device.AllDeviceParameters);
            Assert.Equal(ReadWriteStatus.Partial, result.Status);
            Assert.Equal(new[] { "PV" }, result.UpdatedParameters.Select(p => p.Name));
            Assert.Equal(new[] { "Limit" }, result.OutOfRangeParameters.Select(p => p.Name));
            // Failed parameters keep configuration order; a silenced command and a command without
            // reply data both land here.
            Assert.Equal(new[] { "Silent", "Unknown" }, result.FailedParameters.Select(p => p.Name));
            // Limit keeps its configured 0, so an out-of-range reading is reported but not stored.
            Assert.Equal(0f, Param(device, "Limit").Value);

            result = await communication.UpdateParameters(new[] { Param(device, "Limit") });
            // When the only requested parameter is out of range, nothing is updated and the status
            // is Error rather than Partial.
            Assert.Equal(ReadWriteStatus.Error, result.Status);
            Assert.Equal(new[] { "Limit" }, result.OutOfRangeParameters.Select(p => p.Name));
        }

        [Fact]
        public async Task LostLineFailsTheRest()
        {
            var port = Stand.NewPort();
            var field = new StandInHartDevice(2, 0x11, 0x42, DeviceId);
            var line = StandInPorts.Attach(port, field);
            // Each command replies with its own number as a float, so A, B and C would read 1, 3
            // and 4.
            foreach (byte command in new byte[] { 1, 3, 4 })
            {
                field.CommandData[command] = Float(command);
            }

            var device = Stand.Build(Stand.Config("Hart", Stand.Param(1, "A", "Float", 0f, Stand.Hart(1, 0, 1, 0)),
                Stand.Param(2, "B", "Float", 0f, Stand.Hart(3, 0, 3, 0)), Stand.Param(3, "C", "Float", 0f, Stand.Hart(4, 0, 4, 0))),
                Stand.Serial("2", port));

            line.FramesBeforeBreak = 3; // command 0 and A's read check the device, A is read, then the line is gone
            var read = await device.DeviceCommunication.UpdateParameters(device.AllDeviceParameters);
            Assert.Equal(ReadWriteStatus.Partial, read.Status);
            Assert.Equal(new[] { "A" }, read.UpdatedParameters.Select(p => p.Name));
            // Once the line breaks, every remaining parameter is listed as failed in configuration
            // order, and the message is the disconnect text formatted with the application title.
            Assert.Equal(new[] { "B", "C" }, read.FailedParameters.Select(p => p.Name));
            Assert.Equal(string.Format(Resources.ReadParamsDisconnectError, BrandResources.AppTitleMessage), read.Message);

            line.FramesBeforeBreak = 4; // the check, then command 0 and A's write; B's command 0 meets the lost line
            var written = await device.DeviceCommunication.WriteParameters(device.AllDeviceParameters);
            Assert.Equal(ReadWriteStatus.Partial, written.Status);
            Assert.Equal(new[] { "A" }, written.UpdatedParameters.Select(p => p.Name));
            Assert.Equal(new[] { "B", "C" }, written.FailedParameters.Select(p => p.Name));
            Assert.Equal(string.Format(Resources.WriteParamsDisconnectError, BrandResources.AppTitleMessage), written.Message);
        }

        [Fact]
        public async Task RebootAndZeroFailWhenDeviceCannotBeReached()
        {
            var port = Stand.NewPort();
            var field = Field(port);
            var communication = Build(port).DeviceCommunication;
            var reboot = communication.GetService<IRebootService>();
            var zero = communication.GetService<IZeroAdjustmentService>();
            await communication.CheckIsOnline();

            // With commands 42 and 43 unanswered, Reboot signals failure by throwing
            // CommunicationException, while SetZero signals it by returning false.
            field.SilentCommands.UnionWith(new byte[] { 42, 43 });
            await Assert.ThrowsAsync<CommunicationException>(() => reboot.Reboot(communication));
            Assert.False(await zero.SetZero(communication));

            field.SilentCommands.Clear();
            // Another master holding the port gives the same two outcomes.
            await WhileLineHeld(port, async () =>
            {
                await Assert.ThrowsAsync<CommunicationException>(() => reboot.Reboot(communication));
                Assert.False(await zero.SetZero(communication));
            });
            Assert.Equal(new[] { 0, 0 }, new[] { field.Resets, field.ZeroAdjustments });
        }
    }
}
