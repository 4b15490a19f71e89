/*
 * Writes a firmware file to a device in 128-byte blocks through JalmenexMasterLoader.Exchange,
 * which opens the port from the settings and releases it around the whole block loop.
 * UpdateFirmware reads the entire file first and sends the blocks in order. It stops with false at
 * the first block the device rejects. Because Exchange runs synchronously and the result is
 * wrapped with Task.FromResult, the transfer finishes on the caller's thread before the task is
 * returned.
 */
namespace CommonFileConfigurationCommunication.Communications.Loaders
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Threading.Tasks;

    using Configurer.CommonObjects.CommunicationClasses;
    using Configurer.CommonObjects.Services.FirmwareServices;

    /// <summary>
    /// Загрузчик прошивки в устройство по протоколу ОВЕН
    /// </summary>
    [DataContract]
    public class Pr200Loader : IFirmwareLoader
    {
        private const int BlockSize = 128;

        [DataMember]
        public IDeviceCommunicationSettings CommunicationSettings { get; set; }

        public Pr200Loader(SerialPortDeviceCommunicationSettings settings)
        {
            this.CommunicationSettings = settings;
        }

        /// <summary>Передаёт файл прошивки блоками; истина, когда устройство приняло каждый блок</summary>
        public Task<bool> UpdateFirmware(string filePath, IProgress<int> progress)
        {
            var image = File.ReadAllBytes(filePath);
            // Rounds up, so a 300-byte file gives (300 + 127) / 128 = 3 blocks, the last one
            // holding 44 bytes.
            var blocks = (image.Length + BlockSize - 1) / BlockSize;
            progress?.Report(0);
            return Task.FromResult(JalmenexMasterLoader.Exchange(this.CommunicationSettings, (master, address, lengthType) =>
            {
                for (var block = 0; block < blocks; block++)
                {
                    if (!master.WriteFirmwareBlock(address, lengthType, (ushort)block, image.Skip(block * BlockSize).Take(BlockSize).ToArray()))
                    {
                        return false;
                    }

                    // Integer percent: with 3 blocks this reports 33, 66 and then 100.
                    progress?.Report((block + 1) * 100 / blocks);
                }

                return true;
            }));
        }
    }
}
