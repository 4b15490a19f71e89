/*
 * Holds a configuration's name and version, both set once in the constructor, for display in a
 * selection list.
 */
namespace CommunicationsUiControls.ViewModels
{
    /// <summary>
    /// Конфигурация устройства в списке выбора
    /// </summary>
    public class DeviceConfigurationViewModel
    {
        public string Name { get; }

        public string Version { get; }

        public DeviceConfigurationViewModel(string name, string version)
        {
            Name = name;
            Version = version;
        }
    }
}
