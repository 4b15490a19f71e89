// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here.
using Configurer.CommonObjects.ProjectClasses;

namespace Configurer.CommonObjects.Interfaces
{
    public interface IOption
    {
        string Name { get; }
    }

    public interface IValidator
    {
        bool IsValid(object value);
    }

    public interface IDevicePasteHelper
    {
        bool PasteFromClipboard(Device device, bool wasPasted);
    }
}
