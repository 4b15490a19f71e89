using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Communications.JalmenexConverters;
using CommunicationManager;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.DeviceInfoClasses;
using Configurer.CommonObjects.Exceptions;
using Configurer.CommonObjects.ProjectClasses;
using Configurer.CommonObjects.Services;
using Configurer.CommonObjects.ValueTypes;
using Jalmenex.Common.CommonResources.Properties;
using Jalmenex.Common.CommonResources.Structs;
using Jalmenex.CommonConfiguration.NodeOptions;
using Jalmenex.CommonConfiguration.ValueValidators;
using OwenioNet.DataConverter.Types;
using OwenioNet.Types;
using StandInDevices;
using Xunit;
using Brand = Jalmenex.Configurer.Brand.Properties.Resources;
using ConfigParameter = Jalmenex.CommonConfiguration.TreeNodes.Parameter;
using EnumItem = Configurer.CommonObjects.ValueTypes.Enum;
using Parameter = Configurer.CommonObjects.ConfigurationClasses.Parameter;
using Owen = Jalmenex.CommonConfiguration.Communications.JalmenexDataType;
using Resources = Jalmenex.Configurer.Localization.Properties.Resources;

namespace Tests
{
    public class JalmenexTests
    {
        /// <summary>
        /// The four-byte float type used by most parameters here; F produces the matching bytes.
        /// </summary>
        private static readonly Owen.Float F4 = new Owen.Float { Size = 4 };
        /// <summary>
        /// Reply bytes for the clock parameter; through the Clock settings they read as ClockTime,
        /// which both the time service test and the copy test expect.
        /// </summary>
        private static readonly byte[] ClockBytes = { 0x26, 0x09, 0x15, 0x14, 0x03, 0x26 };
        private static readonly DateTime ClockTime = new DateTime(2026, 3, 14, 15, 9, 26);

        private static byte[] B(params byte[] bytes) => bytes;

        /// <summary>
        /// Big-endian float bytes on little-endian hosts; 12.5f gives 41 48 00 00, the same bytes
        /// FloatConverter(4, false) is expected to produce below.
        /// </summary>
        private static byte[] F(float value) => BitConverter.GetBytes(value).Reverse().ToArray();

        private static StandInJalmenexDevice Owen(params (string Name, float Value)[] floats)
        {
            var owen = new StandInJalmenexDevice(16, AddressLengthType.Bits8);
            Array.ForEach(floats, f => owen.Parameters[(f.Name, null)] = F(f.Value));
            return owen;
        }

        private static Device Build(string port, StandInJalmenexDevice owen, params ConfigParameter[] parameters)
        {
            StandInPorts.Attach(port, owen);
            return Stand.Build(Stand.Config("Jalmenex", parameters), Stand.Jalmenex(owen.Address.ToString(), port, owen.AddressLength));
        }

        private static Device Build(StandInJalmenexDevice owen, params ConfigParameter[] parameters) => Build(Stand.NewPort(), owen, parameters);

        private static ConfigParameter Float(int id, string name, float value, params NodeOption[] options) =>
            Stand.Param(id, name, "Float", value, Stand.Owen(name, F4), options);

        private static ConfigParameter Sp(int id) => Stand.Param(id, "SP", "Float", 0f, Stand.Owen("SP", F4, index: 3));

        private static ConfigParameter Far(int id) => Stand.Param(id, "Far", "Float", 0f, Stand.Owen("PV", F4, channel: 5));

        /// <summary>
        /// DeviceInfoOption puts this parameter into the info service's MainInfo list.
        /// </summary>
        private static ConfigParameter Text(int id, int size) =>
            Stand.Param(id, "Name", "String", "", Stand.Owen("dev", new Owen.DataType { Size = size }), new DeviceInfoOption());

        /// <summary>
        /// The time service locates its clock through the TimeServiceOption on this parameter,
        /// which is read and written at index 2.
        /// </summary>
        private static ConfigParameter Clock() =>
            Stand.Param(1, "Clock", "CFrmDT", new DateTime(2020, 1, 1),
                Stand.Owen("clk", new Owen.ClkFrmDateTime { Size = 6, IsBcd = true, ClockTemplate = 0x3F, DayMonthStartFromOne = true }, index: 2),
                new TimeServiceOption());

        private static Parameter P(Device device, string name) => device.AllDeviceParameters.Single(p => p.Name == name);

        private static Parameter[] Ps(Device device, params string[] names) => names.Select(name => P(device, name)).ToArray();

        /// <summary>
        /// Fills the brand title into both placeholders, the way the communication formats its
        /// failure messages.
        /// </summary>
        private static string Message(string format) => string.Format(format, Brand.AppTitleMessage, Brand.AppTitleMessageLowecase);

        [Fact]
        public async Task ChecksOnlineByOnlineCheckAndConflictParameters()
        {
            var owen = Owen(("Modl", 7f), ("Ver", 1.5f));
            owen.Address = 300;
            owen.AddressLength = AddressLengthType.Bits11;
            var device = Build(owen, Float(1, "Modl", 7f, new OnlineCheckOption()), Float(2, "Ver", 1.5f, new ConflictCheckOption()));
            var communication = (DeviceJalmenexCommunication)device.DeviceCommunication;

            Assert.Equal(DeviceOnlineStatus.Online, await communication.CheckIsOnline());
            Assert.False(string.IsNullOrEmpty(communication.IdentityHash));
        }

        [Fact]
        public async Task AutoDetectsByAutoDiscoverAndVersionParameters()
        {
            var device = Build(Owen(("Modl", 7f), ("Ver", 1.5f)),
                Float(1, "Modl", 7f, new AutoDiscoverDeviceOption()), Float(2, "Ver", 1.5f, new VersionInfoOption()));

            Assert.Equal(DeviceOnlineStatus.Online, await device.DeviceCommunication.CheckIsAutoDetected());
        }

        [Fact]
        public async Task OnlineCheckAndAutoDetectionTellConflictFromOffline()
        {
            var owen = Owen(("Modl", 7f), ("Ver", 2f));
            var checks = Build(owen, Float(1, "Modl", 7f, new OnlineCheckOption(), new AutoDiscoverDeviceOption()),
                Float(2, "Ver", 1.5f, new ConflictCheckOption(), new VersionInfoOption())).DeviceCommunication;
            var plain = Build(owen, Float(1, "Modl", 0f)).DeviceCommunication;

            // Ver reads 2 while 1.5 is configured, so both the online check and auto-detection
            // report Conflict.
            Assert.Equal(DeviceOnlineStatus.Conflict, await checks.CheckIsOnline());
            Assert.Equal(DeviceOnlineStatus.Conflict, await checks.CheckIsAutoDetected());
            Assert.Equal(DeviceOnlineStatus.Online, await plain.CheckIsOnline());
            Assert.Equal(DeviceOnlineStatus.Offline, await Build(owen, Float(1, "Name", 0f)).DeviceCommunication.CheckIsOnline());

            owen.Parameters[("Modl", null)] = F(8f);
            // Modl now reads 8, so both checks report Offline, even though Ver still mismatches.
            Assert.Equal(DeviceOnlineStatus.Offline, await checks.CheckIsOnline());
            Assert.Equal(DeviceOnlineStatus.Offline, await checks.CheckIsAutoDetected());

            owen.AddressLength = AddressLengthType.Bits11;
            Assert.Equal(DeviceOnlineStatus.Offline, await plain.CheckIsOnline());
        }

        [Fact]
        public async Task UpdatesParametersFromChannelsAndIndexes()
        {
            var port = Stand.NewPort();
            var owen = Owen(("PV", 12.5f));
            var channel = new StandInJalmenexDevice(17, AddressLengthType.Bits8);
            StandInPorts.Attach(port, channel);
            owen.Parameters[("SP", 3)] = F(40f);
            channel.Parameters[("CNT", null)] = B(0xFF, 0xFE);
            var device = Build(port, owen, Float(1, "PV", 0f), Sp(2),
                Stand.Param(3, "Count", "Uint", 0, Stand.Owen("CNT", new Owen.DataType { Size = 2 }, channel: 1)));

            var result = await device.DeviceCommunication.UpdateParameters(device.AllDeviceParameters);

            Assert.Equal(ReadWriteStatus.Success, result.Status);
            // Values come back in configuration order; the two bytes FF FE become -2L, the same
            // result IntConverter(2) gives in ConvertersConvertBothWays.
            Assert.Equal(new object[] { 12.5f, 40f, -2L }, device.AllDeviceParameters.Select(p => p.Value));
        }

        [Fact]
        public async Task UpdateKeepsValuesTheValidatorRejects()
        {
            var sp = Float(2, "SP", 5f);
            sp.Validator = new RangeValidator<float> { Min = 0, Max = 100 };
            var device = Build(Owen(("PV", 12.5f), ("SP", 500f)), Float(1, "PV", 0f), sp);

            var partial = await device.DeviceCommunication.UpdateParameters(device.AllDeviceParameters);
            var all = await device.DeviceCommunication.UpdateParameters(Ps(device, "SP"));

            // With one of two parameters rejected the status is ParitalOutOfRange with the plain
            // out-of-range message; with every requested parameter rejected it is AllOutOfRange.
            Assert.Equal(ReadWriteStatus.ParitalOutOfRange, partial.Status);
            Assert.Equal(Resources.ReadParamsOutOfRangeError, partial.Message);
            Assert.Equal("SP", Assert.Single(partial.OutOfRangeParameters).Name);
            Assert.Equal(ReadWriteStatus.AllOutOfRange, all.Status);
        }

        [Fact]
        public async Task UpdateReportsFailuresWithTheirMessages()
        {
            var port = Stand.NewPort();
            var owen = Owen(("Modl", 7f), ("PV", 12.5f));
            var device = Build(port, owen, Float(1, "Modl", 7f, new OnlineCheckOption()), Float(2, "PV", 0f), Float(3, "Bad", 0f), Far(4));
            var communication = device.DeviceCommunication;

            var unknown = await communication.UpdateParameters(Ps(device, "PV", "Bad"));
            var timeout = await communication.UpdateParameters(Ps(device, "PV", "Far"));
            var failure = await communication.UpdateParameters(Ps(device, "Bad"));
            // Reattaching returns the line, and a limit of two frames still lets PV through before
            // the line breaks.
            StandInPorts.Attach(port, owen).FramesBeforeBreak = 2;
            var broken = await communication.UpdateParameters(Ps(device, "PV", "Bad", "Far"));

            Assert.Equal(ReadWriteStatus.PartialRead, unknown.Status);
            Assert.Equal(Message(Resources.ReadUnknownError), unknown.Message);
            Assert.Equal(ReadWriteStatus.PartialRead, timeout.Status);
            Assert.Equal(Message(Resources.ReadParamsTimeoutError), timeout.Message);
            // When no parameter is read at all, the status is Failure rather than PartialRead.
            Assert.Equal(ReadWriteStatus.Failure, failure.Status);
            Assert.Equal(ReadWriteStatus.PartialRead, broken.Status);
            Assert.Equal(Message(Resources.ReadParamsDisconnectError), broken.Message);
            Assert.Equal(new[] { "Bad", "Far" }, broken.FailedParameters.Select(p => p.Name));
            // The line stays broken, so the online check fails and the next update throws
            // DeviceOfflineException instead of returning a result.
            await Assert.ThrowsAsync<DeviceOfflineException>(() => communication.UpdateParameters(Ps(device, "PV")));
        }

        [Fact]
        public async Task ReadsValuesOfTheParametersThatAnswer()
        {
            var device = Build(Owen(("PV", 12.5f)), Float(1, "PV", 0f), Float(2, "Bad", 0f));

            var pair = Assert.Single(await device.DeviceCommunication.ReadParametersValues(device.AllDeviceParameters));

            // Bad is left out of the dictionary rather than failing the whole read.
            Assert.Equal(("PV", (object)12.5f), (pair.Key.Name, pair.Value));
        }

        [Fact]
        public async Task WritesFloatAndBoolParametersIntoTheDevice()
        {
            var owen = Owen(("r.St", 0f));
            owen.Parameters[("SP", 3)] = F(0f);
            var device = Build(owen, Sp(1),
                Stand.Param(2, "Run", "Bool", 0, Stand.Owen("r.St", new Owen.Bool { Size = 1, FalseValue = 0, TrueValue = 0x55 })));
            P(device, "SP").Value = 40f;
            // Bool parameters are set with 1UL; the converter writes the TrueValue 0x55 for it.
            P(device, "Run").Value = 1UL;

            var result = await device.DeviceCommunication.WriteParameters(device.AllDeviceParameters);

            Assert.Equal(ReadWriteStatus.Success, result.Status);
            Assert.Equal(F(40f), owen.Parameters[("SP", 3)]);
            Assert.Equal(B(0x55), owen.Parameters[("r.St", null)]);
            Assert.All(device.AllDeviceParameters, p => Assert.False(p.IsChanged));
        }

        [Fact]
        public async Task WriteReportsFailuresAndRefusesConflictOrOffline()
        {
            var port = Stand.NewPort();
            var owen = Owen(("Ver", 1.5f), ("PV", 0f));
            var device = Build(port, owen, Float(1, "Ver", 1.5f, new ConflictCheckOption()), Float(2, "PV", 3f), Float(3, "Bad", 0f), Far(4));
            var communication = device.DeviceCommunication;

            // PV is written even though Bad fails in the same call, which gives PartialWrite.
            var partial = await communication.WriteParameters(Ps(device, "PV", "Bad"));
            var failure = await communication.WriteParameters(Ps(device, "Bad", "Far"));
            owen.Parameters[("Ver", null)] = F(2f);
            // Ver now differs from the configured 1.5, so the conflict check makes the write
            // throw.
            await Assert.ThrowsAsync<DeviceConflictException>(() => communication.WriteParameters(Ps(device, "PV")));
            owen.Parameters[("Ver", null)] = F(1.5f);
            StandInPorts.Attach(port, owen).FramesBeforeBreak = 2;
            // With two frames allowed, this write ends in Failure with the disconnect message,
            // whereas the broken read in the previous test still reached PartialRead.
            var broken = await communication.WriteParameters(Ps(device, "PV", "Far"));

            Assert.Equal(ReadWriteStatus.PartialWrite, partial.Status);
            Assert.Equal(Message(Resources.WriteUnknownError), partial.Message);
            Assert.Equal(F(3f), owen.Parameters[("PV", null)]);
            Assert.Equal(ReadWriteStatus.Failure, failure.Status);
            Assert.Equal(new[] { "Bad", "Far" }, failure.FailedParameters.Select(p => p.Name));
            Assert.Equal(ReadWriteStatus.Failure, broken.Status);
            Assert.Equal(Message(Resources.WriteParamsDisconnectError), broken.Message);
            await Assert.ThrowsAsync<DeviceOfflineException>(() => communication.WriteParameters(Ps(device, "PV")));
        }

        [Fact]
        public async Task TimeServiceReadsAndSetsTheClock()
        {
            var owen = Owen();
            owen.Parameters[("clk", 2)] = ClockBytes;
            var time = Build(owen, Clock()).DeviceCommunication.GetService<ITimeService>();

            // The time service reads the Clock parameter and converts ClockBytes into ClockTime
            // through its clock settings.
            Assert.Equal(ClockTime, (await time.GetTimeInfo()).DateTime);
            // SetTime encodes the new time through the same settings and stores it under ("clk",
            // 2).
            await time.SetTime(new DeviceTimeInfo(new DateTime(2027, 12, 31, 23, 58, 1), TimeZoneInfo.Local));
            Assert.Equal(B(0x01, 0x58, 0x23, 0x31, 0x12, 0x27), owen.Parameters[("clk", 2)]);
        }

        [Fact]
        public void TimeServiceOnAParameterThatIsNoClockIsRefused()
        {
            var device = Stand.Build(Stand.Config("Jalmenex", Float(1, "PV", 0f, new TimeServiceOption())), Stand.Jalmenex("16", Stand.NewPort()));

            Assert.Contains("JalmenexTimeService", Assert.Single(device.AdditionalStatuses, s => s.Level == ErrorLevel.Critial).Message);

        }

        [Fact]
        public async Task InfoServiceGivesNamesAndValuesReadFromTheDevice()
        {
            var owen = Owen(("Ver", 1.5f));
            // Six bytes ending in zeros come back as the three-character name "TRM".
            owen.Parameters[("dev", null)] = B(0x54, 0x52, 0x4D, 0, 0, 0);
            var device = Build(owen, Text(1, 6), Float(2, "Ver", 0f, new DeviceInfoOption()));

            var info = await device.DeviceCommunication.GetService<IInfoService>().GetDeviceInfo();

            // Entries follow configuration order, and float values appear as their ToString text.
            Assert.Equal(new[] { ("Name", "TRM"), ("Ver", 1.5f.ToString()) }, info.MainInfo.Select(t => (t.Item1, t.Item2)));
        }

        [Fact]
        public async Task CopyWithNewSettingsTalksThroughThemWithItsServices()
        {
            var device = Build(Owen(), Clock(), Text(2, 4));
            var port = Stand.NewPort();
            var moved = new StandInJalmenexDevice(600, AddressLengthType.Bits11);
            moved.Parameters[("clk", 2)] = ClockBytes;
            moved.Parameters[("dev", null)] = B(0x54, 0x52, 0x4D, 0);
            StandInPorts.Attach(port, moved);

            // The new settings come first here, unlike the HART copy constructor; CurrentDevice is
            // set to the original Device before the copy is used.
            var copy = new DeviceJalmenexCommunication(Stand.Jalmenex("600", port, AddressLengthType.Bits11),
                (DeviceJalmenexCommunication)device.DeviceCommunication) { CurrentDevice = device };

            Assert.Equal(DeviceOnlineStatus.Online, await copy.CheckIsOnline());
            Assert.Equal(ClockTime, (await copy.GetService<ITimeService>().GetTimeInfo()).DateTime);
            Assert.Equal("TRM", (await copy.GetService<IInfoService>().GetDeviceInfo()).MainInfo.Single().Item2);
        }

        /// <summary>
        /// Checks both directions. ConvertBack also receives the original value, and back is the
        /// expected result when the value read differs in type from the value written.
        /// </summary>
        private static void RoundTrip(IJalmenexValueConverter converter, object value, byte[] bytes, object back = null)
        {
            Assert.Equal(bytes, converter.Convert(value));
            Assert.Equal(back ?? value, converter.ConvertBack(bytes, value));
        }

        [Fact]
        public void ConvertersConvertBothWays()
        {
            var values = new List<EnumItem> { new EnumItem("A", 1), new EnumItem("B", 0x0102) };
            var strings = ErrorCodeStringCollection.Strings;
            // A set bool is written from 1UL as TrueValue 0x0155 over two bytes, 01 55, and is
            // read back as true.
            RoundTrip(new BoolConverter(2, 0, 0x0155), 1UL, B(0x01, 0x55), true);
            RoundTrip(new FloatConverter(4, false), 12.5f, B(0x41, 0x48, 0, 0));
            // The six-byte variant puts two zero bytes after the big-endian float.
            RoundTrip(new FloatConverter(6, true), 12.5f, B(0x41, 0x48, 0, 0, 0, 0));
            RoundTrip(new FloatWithErrorCodeConverter(4, strings, false), 12.5f, B(0x41, 0x48, 0, 0));
            // A single byte is read as an error code and looked up in the string table; an unknown
            // code such as 0xF7 falls back to the Err text formatted with that code.
            Assert.Equal(strings[0xF2], new FloatWithErrorCodeConverter(4, strings, false).ConvertBack(B(0xF2), 0f));
            Assert.Equal(string.Format(ErrorCodeResources.Err, 0xF7), new FloatWithErrorCodeConverter(6, new Dictionary<int, string>(), true).ConvertBack(B(0xF7), 0f));
            RoundTrip(new IntConverter(2), -2L, B(0xFF, 0xFE));
            // The enum is stored as its selected item's value, so 0x0102 becomes 01 02.
            RoundTrip(new EnumConverter(2), new EnumValue(values, values[1]), B(0x01, 0x02));
            RoundTrip(new DecDotiConverter(true), new FixPoint(1234, -2), B(0x02, 0x12, 0x34));
            RoundTrip(new SDecDotiConverter(false), new FixPoint(-300, -1), B(0x81, 0x01, 0x2C));
            RoundTrip(new StoredDotConverter(true), -12.5f, B(0x84, 0x12, 0x50, 0x00));
            // 513 is 2 × 256 + 1, so the big-endian bytes are 02 01.
            RoundTrip(new UbConverter(2), 513UL, B(0x02, 0x01));
            RoundTrip(new ClkFrmConverter(6, false, 0x3F, false), ClockTime, B(26, 9, 15, 13, 2, 26));
            // Time fields come out as seconds, minutes, hours: 30, 45, 13.
            RoundTrip(new TimeConverter(3, false, 0x07), new TimeSpan(13, 45, 30), B(30, 45, 13));
            // Three characters take three bytes, and the rest of the six bytes are zeros.
            RoundTrip(new StringConverter(6), "ТРМ", B(0xD2, 0xD0, 0xCC, 0, 0, 0));
            // Each DST field takes one byte, in the order the values are given.
            RoundTrip(new DSTConverter(4), new Dst(3, 29, 10, 25), B(3, 29, 10, 25));
        }
    }
}
