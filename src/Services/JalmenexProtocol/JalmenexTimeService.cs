/*
 * Reads and writes a device clock stored as one Jalmenex parameter, identified by hash, channel
 * index and an optional index. The constructor accepts only a ClkFrmConverter. GetTimeInfo reads
 * raw data through the loader and converts it back to a DateTime. SetTime converts a DateTime to
 * raw data and writes it to the same parameter. The time zone cannot be synchronized, and the
 * returned info always carries this machine's local zone.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CommonFileConfigurationCommunication.Communications;
using CommonFileConfigurationCommunication.Communications.Loaders;
using CommonFileConfigurationCommunication.Communications.JalmenexConverters;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.Services;

namespace CommonFileConfigurationCommunication.Services.JalmenexProtocol
{
    [DataContract(IsReference = true)]
    public class JalmenexTimeService : ITimeService, ICommunicationRequiredService
    {
        [DataMember]
        private readonly JalmenexMasterLoader _loader;
        [DataMember]
        private readonly string _parameterHash;
        [DataMember]
        private readonly int _channelIndex;
        [DataMember]
        private readonly ushort? _parameterIndex;
        [DataMember]
        private readonly IJalmenexValueConverter _parameterConverter;

        public ILoader Loader => _loader;

        public JalmenexTimeService(JalmenexMasterLoader loader, string parameterHash, int channelIndex, ushort? parameterIndex,
            IJalmenexValueConverter parameterConverter)
        {
            _loader = loader;
            _parameterHash = parameterHash;
            _channelIndex = channelIndex;
            _parameterIndex = parameterIndex;

            // Any other converter type, or null, throws here; the exception aborts construction,
            // so no object with the earlier fields set is returned.
            if (!(parameterConverter is ClkFrmConverter))
            {
                throw new ArgumentException("The wrong converter was obtained to create a class JalmenexTimeService");
            }

            _parameterConverter = parameterConverter;
        }

        public string Name => "JalmenexTimeService";

        /// <summary>
        /// Fixed false; SetTime uses only the DateTime of the info it receives and ignores its time
        /// zone.
        /// </summary>
        public bool CanSyncTimeZone => false;

        public async Task<DeviceTimeInfo> GetTimeInfo()
        {
            var data = await _loader.ReadData(_parameterHash, _channelIndex, _parameterIndex);
            // The converted object must be a DateTime, or the cast throws; read and cast errors
            // reach the caller unchanged.
            return new DeviceTimeInfo((DateTime)_parameterConverter.ConvertBack(data, null), TimeZoneInfo.Local);
        }

        public async Task SetTime(DeviceTimeInfo deviceTimeInfo)
        {
            var data = _parameterConverter.Convert(deviceTimeInfo.DateTime);

            // Write errors from the loader reach the caller without being caught.
            await _loader.WriteData(data, _parameterHash, _channelIndex, _parameterIndex);
        }
    }
}
