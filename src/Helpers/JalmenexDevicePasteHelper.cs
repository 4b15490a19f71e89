/*
 * Pastes clipboard values onto a device's parameters. A parameter that carries an
 * AdditionalIdOption is matched through the clipboard's additional-id lookup; every other
 * parameter is matched by its communication id. A value is assigned only when the item exists and
 * the parameter accepts it.
 */
using System.Linq;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.Interfaces;
using Configurer.CommonObjects.Options;
using Configurer.CommonObjects.ProjectClasses;

namespace CommonFileConfigurationCommunication.Helpers
{
    public class JalmenexDevicePasteHelper : IDevicePasteHelper
    {
        private Clipboard Clipboard { get; }

        public JalmenexDevicePasteHelper(Clipboard clipboard)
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
                // The exact-type check means an option whose type derives from AdditionalIdOption
                // does not count and falls to the communication-id branch.
                if (parameter.Options.Any(option => option.GetType() == typeof(AdditionalIdOption)))
                {
                    // Uses the Id of the first AdditionalIdOption found; that option is known to
                    // exist from the check above.
                    var item = Clipboard.GetClipboardItemByAdditionalId(((parameter.Options.FirstOrDefault(option => option.GetType() == typeof(AdditionalIdOption))) as AdditionalIdOption)?.Id);
                    if (item != null && parameter.IsPasteAvailable(item as Parameter))
                    {
                        parameter.Value = item.GetValue();
                        wasPasted = true;
                    }
                }
                else
                {
                    // Parameters without an additional id are matched by their communication id.
                    var item = Clipboard.GetClipboardItemById(parameter.CommunicationParameters.Id);
                    if (item != null && parameter.IsPasteAvailable(item as Parameter))
                    {
                        parameter.Value = item.GetValue();
                        wasPasted = true;
                    }
                }

            }
            // True if the incoming flag was true or any parameter in either branch received a
            // value.
            return wasPasted;
        }
    }
}
