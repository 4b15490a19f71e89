// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here.
using System.Runtime.Serialization;
using Configurer.CommonObjects.Interfaces;

namespace Configurer.CommonObjects.Options
{
    /// <summary>An id of a parameter beside its communication's, shared by the configurations of one device family.</summary>
    [DataContract]
    public class AdditionalIdOption : IOption
    {
        public string Name => "AdditionalIdOption";

        [DataMember]
        public string Id { get; private set; }

        public AdditionalIdOption(string id)
        {
            Id = id;
        }
    }
}
