/*
 * Works out which local firmware file to flash and hands its path to the injected IFirmwareLoader.
 * When a firmware category is set, it looks under the configured firmware root and that category
 * for version subdirectories, taking the one matching the selected version or else the highest
 * semantic version. It then appends the selected firmware's relative path; without a category,
 * that path is used as is. Any failure is logged with the info file name and firmware title, then
 * rethrown. The loader and content object are serialized members, and IsReference keeps shared
 * references intact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CommonFileConfigurationCommunication.Communications.Loaders;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ProjectClasses;
using Configurer.CommonObjects.Services;
using Configurer.CommonObjects.Services.FirmwareServices;
using Jalmenex.Common.Tools.Logging;
using Jalmenex.Configurer.Localization.Properties;
using Settings = Jalmenex.Configuration;

namespace CommonFileConfigurationCommunication.Services.Firmware
{
    [DataContract(IsReference = true)]
    public class FirmwareLocalUpdateService : IFirmwareUpdateService, IDeviceService, ICommunicationRequiredService
    {
        #region Поля

        [DataMember]
        private IFirmwareLoader _loader;
        [DataMember]
        private FirmwareContentUpdateLocal _firmwareContentUpdateLocal;

        #endregion

        #region Свойства

        public string Name => "FirmwareLocalUpdateService";

        /// <summary>
        /// Built on each read from the currently selected firmware's title.
        /// </summary>
        public string UpdateInfoMessage => string.Format(Resources.FirmwareAlgorithmUpload, _firmwareContentUpdateLocal.SelectedFirmware.Title);

        /// <summary>
        /// Settable so callers can replace the default success text shown after flashing.
        /// </summary>
        public string UpdateFinalMessage { get; set; } = Resources.FirmwareSuccessUploadReplaceDevice;

        /// <summary>
        /// A new empty list on each read, so this service offers no extra commands.
        /// </summary>
        public IEnumerable<AdditionalUpdateServiceCommand> AdditionalCommands => new List<AdditionalUpdateServiceCommand>(0);

        /// <summary>
        /// Returns null because only the content-based update path is provided; see
        /// ContentFirmwareUpdate.
        /// </summary>
        public IFirmwareFileUpdate FileFirmwareUpdate => null;

        public IFirmwareContentUpdate ContentFirmwareUpdate => _firmwareContentUpdateLocal;

        public bool IsUpdateProgressReportable => true;

        #endregion 

        #region Конструкторы

        /// <summary>
        /// The content object is created from the firmware info file name; it supplies the
        /// category, selected version and selected firmware that UpdateFirmware reads.
        /// </summary>
        public FirmwareLocalUpdateService(string firmwareInfoFileName, IFirmwareLoader loader)
        {
            _firmwareContentUpdateLocal = new FirmwareContentUpdateLocal(firmwareInfoFileName);
            _loader = loader;
        }

        #endregion

        #region Реализация Интерфейса IFirmwareUpdateService 

        /// <summary>
        /// Проверить, есть ли в папке категории папка с выбранной версией прошивки
        /// </summary>
        private bool IsSelectVersion()
        {
            // A subdirectory matches when the text after the first dot in its name equals the
            // selected version, ignoring case. A missing category folder makes GetDirectories
            // throw.
            return Directory.GetDirectories(Path.Combine(Settings.Default.JalmenexFirmwareFilesPath, _firmwareContentUpdateLocal.FirmwareCategory))
                .Any(dir => string.Equals(GetVersion(Path.GetFileName(dir)), _firmwareContentUpdateLocal.SelectedVersion, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>Обновить прошивку</summary>
        /// <param name="progress">Прогресс загрузки</param>
        public async Task<bool> UpdateFirmware(IProgress<int> progress = null)
        {
            try
            {
                var filePath = "";

                //файл лежит в папке в перечислением по категориям
                if (!string.IsNullOrEmpty(_firmwareContentUpdateLocal.FirmwareCategory))
                {
                    string selectedDirectory;

                    // файл лежит в одной из папок по версиям, считаем что функцию получения версии запустил пользователь
                    if (_firmwareContentUpdateLocal.SelectedVersion != null && IsSelectVersion())
                    {
                        // IsSelectVersion has already confirmed a match exists, so the same
                        // predicate finds a directory here.
                        selectedDirectory = Directory.GetDirectories(Path.Combine(Settings.Default.JalmenexFirmwareFilesPath, _firmwareContentUpdateLocal.FirmwareCategory))
                            .FirstOrDefault(dir => string.Equals(GetVersion(Path.GetFileName(dir)), _firmwareContentUpdateLocal.SelectedVersion, StringComparison.InvariantCultureIgnoreCase));
                    }
                    // грузим самую последнюю доступную версию, по номеру версии в названии
                    else
                    {
                        // Ordering is by parsed semantic version, not by string. For example,
                        // "fw.1.10.0" ranks above "fw.1.9.0". A name whose suffix does not parse
                        // throws, and an empty category folder makes Last throw
                        // InvalidOperationException.
                        selectedDirectory = Directory.GetDirectories(Path.Combine(Settings.Default.JalmenexFirmwareFilesPath, _firmwareContentUpdateLocal.FirmwareCategory))
                            .OrderBy(dir => NuGet.SemanticVersion.Parse(GetVersion(Path.GetFileName(dir))))
                            .Last();
                    }

                    // The cast requires the selected firmware to be a FirmwareContentFile; its
                    // FilePath is treated as relative to the chosen version folder.
                    filePath = Path.Combine(selectedDirectory, ((FirmwareContentFile)_firmwareContentUpdateLocal.SelectedFirmware).FilePath);
                }
                // файл лежит в корневой папке
                else
                {
                    filePath = ((FirmwareContentFile)_firmwareContentUpdateLocal.SelectedFirmware).FilePath;
                }

                // Progress reporting is delegated to the loader, and its result is the method's
                // result.
                return await _loader.UpdateFirmware(filePath, progress);
            }
            catch (Exception ex)
            {
                // The log records the info file name and firmware title so a failed flash can be
                // traced to its source.
                JalmenexLogging.LogErrorException(
                    typeof(FirmwareLocalUpdateService),
                    nameof(UpdateFirmware),
                    $"Config:{_firmwareContentUpdateLocal?.FirmwareInfoFileName}, SelectedFirmware:{_firmwareContentUpdateLocal?.SelectedFirmware.Title}",
                    ex,
                    "");

                // A bare throw rethrows the original exception with its stack trace, so callers
                // still see the failure.
                throw;
            }
        }

        /// <summary>
        /// Returns everything after the first dot, so "Firmware.2.1.0" gives "2.1.0". With no dot,
        /// IndexOf returns -1 and Substring(0) returns the whole name.
        /// </summary>
        internal static string GetVersion(string directoryName)
        {
            var index = directoryName.IndexOf('.');
            return directoryName.Substring(index + 1);
        }

        #endregion

        #region Реализация Интерфейса IDeviceService

        /// <summary>Загрузчик, необходим для обновления прошивки</summary>
        public ILoader Loader => _loader;

        #endregion
    }
}
