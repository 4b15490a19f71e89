/*
 * Turns the node options read from a configuration file into the runtime IOption objects used by
 * this library. A table keyed by the exact option type holds a constructor for each supported
 * option. Only the save-config order and the external id carry data across; the other options are
 * plain markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Configurer.CommonObjects.Interfaces;
using Configurer.CommonObjects.Options;
using Jalmenex.CommonConfiguration.NodeOptions;

namespace CommonFileConfigurationCommunication.Factories
{
    internal static class OptionsFactory
    {
        /// <summary>
        /// Keys are concrete config option types. Each value takes the source option as object and
        /// builds its counterpart. Entries that read data cast the argument to their key type,
        /// which holds because CreateOptions looks up by GetType().
        /// </summary>
        private static Dictionary<Type, Func<object, IOption>> TypeMap = new Dictionary<Type, Func<object, IOption>>
        {
            {typeof (OnlineCheckOption), opt => new CommonFileConfigurationCommunication.Options.OnlineCheckOption()},
            {
                typeof (SaveConfigServiceOption),
                opt => new CommonFileConfigurationCommunication.Options.SaveConfigOption(((SaveConfigServiceOption) opt).Order)
            },
            {
                typeof (ConflictCheckOption),
                opt => new CommonFileConfigurationCommunication.Options.ConflictCheckOption()
            },
            {typeof (TimeServiceOption), opt => new CommonFileConfigurationCommunication.Options.TimeServiceOption()},
            {typeof (DeviceInfoOption), opt => new CommonFileConfigurationCommunication.Options.DeviceInfoOption()},
            {
                typeof (ExternalIdOption),
                opt => new AdditionalIdOption(((ExternalIdOption) opt).Id)
            },
            {
                typeof (AttributesOption),
                opt => new CommonFileConfigurationCommunication.Options.AttributesOption()
            },
            {
                typeof (VersionInfoOption), opt => new CommonFileConfigurationCommunication.Options.VersionInfoOption()
            },
            {typeof (RebootOption), opt => new CommonFileConfigurationCommunication.Options.RebootOption()},
            {
                typeof (AutoDiscoverDeviceOption),
                opt => new CommonFileConfigurationCommunication.Options.AutoDiscoverDeviceOption()
            }
        };

        /// <summary>
        /// Groups the options by exact runtime type, keeps only the first of each group and drops
        /// types with no entry in TypeMap without any error. For example, two
        /// SaveConfigServiceOption items with Order 1 and then 3 give a single SaveConfigOption
        /// with Order 1. An empty input gives an empty list. A null sequence or a null element
        /// throws.
        /// </summary>
        internal static List<IOption> CreateOptions(IEnumerable<NodeOption> configOptions)
        {
            var result = new List<IOption>();
            // GetType() matches the exact type, so a subclass of a mapped option type is not
            // recognized and is skipped.
            var grouppedOptions = configOptions.ToLookup(x => x.GetType());
            foreach (var grouppedOption in grouppedOptions)
            {
                // FirstOrDefault never yields null here, because every lookup group holds at least
                // one item.
                if (TypeMap.ContainsKey(grouppedOption.Key))
                    result.Add(TypeMap[grouppedOption.Key].Invoke(grouppedOption.FirstOrDefault()));
            }
            return result;
        }
    }
}
