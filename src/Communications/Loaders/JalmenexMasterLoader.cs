namespace CommonFileConfigurationCommunication.Communications.Loaders
{
    using System;
    using System.Runtime.Serialization;
    using System.Threading.Tasks;

    using CommunicationManager;

    using Configurer.CommonObjects.CommunicationClasses;

    using OwenioNet;
    using OwenioNet.Types;

    /// <summary>
    /// Обмен с устройством по протоколу ОВЕН через порт из настроек связи
    /// </summary>
    [DataContract]
    public class JalmenexMasterLoader : ILoader
    {
        [DataMember]
        public IDeviceCommunicationSettings CommunicationSettings { get; set; }

        /// <summary>Чтение параметра с устройства по адресу настроек плюс индекс канала</summary>
        public Task<byte[]> ReadData(string hash, int channelIndex, ushort? index)
        {
            return Task.FromResult(Exchange(this.CommunicationSettings,
                (master, address, lengthType) => master.GetParameter(address + channelIndex, lengthType, hash, index)));
        }

        /// <summary>Запись параметра в устройство по адресу настроек плюс индекс канала</summary>
        public Task WriteData(byte[] data, string hash, int channelIndex, ushort? index)
        {
            Exchange(this.CommunicationSettings, (master, address, lengthType) =>
            {
                master.SetParameter(address + channelIndex, lengthType, hash, index, data);
                return data;
            });
            return Task.CompletedTask;
        }

        /// <summary>Открывает порт из настроек, выполняет запрос мастером протокола ОВЕН и освобождает порт</summary>
        internal static T Exchange<T>(IDeviceCommunicationSettings communicationSettings, Func<OwenProtocolMaster, int, AddressLengthType, T> request)
        {
            var settings = (SerialPortDeviceCommunicationSettings)communicationSettings;
            var lengthType = (settings as JalmenexSerialPortDeviceCommunicationSettings)?.AddressLengthType ?? AddressLengthType.Bits8;
            var connection = CommunicationPool.GetSerialPortConnection(settings.SerialPort, settings.BaudRate, settings.Parity,
                settings.DataBits, settings.StopBits, false);
            try
            {
                return request(new OwenProtocolMaster(connection.Transport), int.Parse(settings.Address), lengthType);
            }
            finally
            {
                CommunicationPool.ReleaseConnection(connection);
            }
        }
    }
}
