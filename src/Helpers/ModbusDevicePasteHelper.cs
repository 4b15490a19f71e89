/*
 * Pastes clipboard values onto a device by looking up a clipboard item for each parameter's
 * communication id.
 */
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.Interfaces;
using Configurer.CommonObjects.ProjectClasses;

namespace CommonFileConfigurationCommunication.Helpers
{
    public class ModbusDevicePasteHelper : IDevicePasteHelper
    {
        private Clipboard Clipboard { get; }

        public ModbusDevicePasteHelper(Clipboard clipboard)
        {
            Clipboard = clipboard;
        }

        /// <summary>
        /// Вставка из буфера обмена
        /// </summary>
        /// <returns>Результат операции</returns>
        public bool PasteFromClipboard(Device device, bool wasPasted)
        {
            foreach (var parameter in device.AllDeviceParameters)
            {
                var item = Clipboard.GetClipboardItemById(parameter.CommunicationParameters.Id);
                // The value is copied only when an item exists for the id and the parameter
                // accepts it.
                if (item != null && parameter.IsPasteAvailable(item as Parameter))
                {
                    parameter.Value = item.GetValue();
                    wasPasted = true;
                }
            }
            // Returns true if the caller already passed true or if at least one parameter received
            // a value, so results can accumulate across helpers.
            return wasPasted;
        }
    }
}
