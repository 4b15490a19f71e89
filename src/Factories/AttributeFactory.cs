/*
 * Builds the list of descriptive attributes for a configuration element: range limits from a
 * numeric validator, a default value and a suffix, all read-only. One overload can also append
 * checkbox attributes read from Modbus holding-register bits. Each extra NodeAttribute passes
 * through GetName, GetElementType and CreateCommunication, and only BooleanAttribute is supported;
 * any other subtype throws ArgumentOutOfRangeException. Bits at the same register address share
 * one AttributeSharedRegister instance, kept in a static dictionary that is filled on demand and
 * never cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonFileConfigurationCommunication.Communications;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.DataValidators;
using Configurer.CommonObjects.Interfaces;
using Jalmenex.Common.ModbusConfigurations.Communications;
using Jalmenex.Common.ModbusConfigurations.Converters;
using Jalmenex.CommonConfiguration.NodeAttributes;
using Jalmenex.Configurer.Localization.Properties;
using Attribute = Configurer.CommonObjects.ConfigurationClasses.Attribute;

namespace CommonFileConfigurationCommunication.Factories
{
    internal static class AttributeFactory
    {
        internal static IEnumerable<Attribute> CreateAttributes(ElementType type, object defaultValue, string suffix, IValidator validator)
        {
            var attributes = new List<Attribute>();
            // Min and max entries appear only when the validator is a BaseNumericValidator; a null
            // or non-numeric validator adds no range entries. The resulting order is Min, Max,
            // Default, Suffix.
            var numVal = validator as BaseNumericValidator;
            if (numVal != null)
            {
                attributes.Add(new Attribute(Resources.MinValue, numVal.MinValue, AccessRights.Read, type));
                attributes.Add(new Attribute(Resources.MaxValue, numVal.MaxValue, AccessRights.Read, type));
            }
            if (defaultValue != null)
            {
                attributes.Add(new Attribute(Resources.DefaultValue, defaultValue, AccessRights.Read, type));
            }
            // A null, empty or whitespace-only suffix is skipped. The suffix is always typed as
            // String, whatever the element type.
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                attributes.Add(new Attribute(Resources.FileConfiguration_Suffix, suffix, AccessRights.Read, ElementType.String));
            }
            return attributes;
        }

        /// <summary>
        /// Produces the same first entries as the overload above, in the same order, then appends
        /// one attribute per item of extraAtts; a null list adds nothing.
        /// </summary>
        internal static IEnumerable<Attribute> CreateAttributes(ElementType type, object defaultValue, string suffix,
            IValidator validator, IReadOnlyList<NodeAttribute> extraAtts)
        {
            var attributes = new List<Attribute>();
            var numVal = validator as BaseNumericValidator;
            if (numVal != null)
            {
                attributes.Add(new Attribute(Resources.MinValue, numVal.MinValue, AccessRights.Read, type));
                attributes.Add(new Attribute(Resources.MaxValue, numVal.MaxValue, AccessRights.Read, type));
            }
            if (defaultValue != null)
            {
                attributes.Add(new Attribute(Resources.DefaultValue, defaultValue, AccessRights.Read, type));
            }
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                attributes.Add(new Attribute(Resources.FileConfiguration_Suffix, suffix, AccessRights.Read, ElementType.String));
            }

            if (extraAtts != null)
            {
                // AddRange enumerates the Select at once, so unsupported attribute types throw
                // from this call, and GetRegister entries are created here rather than later.
                attributes.AddRange(extraAtts.Select(att =>
                {
                    var name = GetName(att);
                    var desType = GetElementType(att);
                    var communication = CreateCommunication(att);
                    // Each extra attribute starts with value false and AccessRights.None; its
                    // value comes through the Modbus communication built for it.
                    return new Attribute(name, false, AccessRights.None, desType, communication);
                }));
            }

            return attributes;
        }

        private static string GetName(NodeAttribute nodeAttribute)
        {
            if (nodeAttribute is BooleanAttribute boolAtt)
            {
                return boolAtt.Name;
            }

            throw new ArgumentOutOfRangeException(nameof(nodeAttribute), nodeAttribute.GetType(), null);
        }

        private static ElementType GetElementType(NodeAttribute nodeAttribute)
        {
            if (nodeAttribute is BooleanAttribute)
            {
                return ElementType.CheckBox;
            }

            throw new ArgumentOutOfRangeException(nameof(nodeAttribute), nodeAttribute.GetType(), null);
        }
        private static IAttributesCommunication CreateCommunication(NodeAttribute nodeAttribute)
        {
            if (nodeAttribute is BooleanAttribute boolAtt)
            {
                // The converter receives the shared register object for the attribute's address
                // together with its bit index, so it handles one bit of that register.
                var converter = ModbusAttributeConverterFactory.GetConverter(ElementType.CheckBox, GetRegister(boolAtt.ModbusRegister), boolAtt.BitIndex);
                // The register number is the attribute's ModbusRegister and the count argument is
                // 1. The remaining flags are passed as named: no cloned processing, cached value.
                return new ModbusAttributeHoldingRegisterCommunication(boolAtt.Name, null, boolAtt.ModbusRegister, 1, converter, true, shouldCloneProcessing: false, isCachedValue: true);
            }

            throw new ArgumentOutOfRangeException(nameof(nodeAttribute), nodeAttribute.GetType(), null);
        }

        /// <summary>
        /// Maps a Modbus register address to the register object shared by every boolean attribute
        /// at that address.
        /// </summary>
        private static readonly Dictionary<ushort, AttributeSharedRegister> _attributesRegisters = new Dictionary<ushort, AttributeSharedRegister>();

        /// <summary>
        /// Returns the same instance for repeated addresses. For example, flags at address 10 with
        /// bits 0 and 3 both receive the object created on the first call for 10.
        /// </summary>
        private static AttributeSharedRegister GetRegister(ushort address)
        {
            if (!_attributesRegisters.ContainsKey(address))
            {
                _attributesRegisters.Add(address, new AttributeSharedRegister());
            }

            return _attributesRegisters[address];
        }
    }
}
