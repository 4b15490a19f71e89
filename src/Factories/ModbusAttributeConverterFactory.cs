/*
 * Selects the converter for a Modbus attribute that occupies part of a shared register.
 */
using System;
using Jalmenex.Common.ModbusConfigurations.Converters;
using Configurer.CommonObjects.ConfigurationClasses;

namespace CommonFileConfigurationCommunication.Factories
{
    internal static class ModbusAttributeConverterFactory
    {
        /// <summary>
        /// Only CheckBox is supported. bitIndex chooses the bit within the shared register and
        /// defaults to 0, and any other type throws ArgumentOutOfRangeException.
        /// </summary>
        internal static IModbusAttributeConverter GetConverter(ElementType type,
            AttributeSharedRegister attributeSharedRegister, byte bitIndex = 0)
        {
            switch (type)
            {
                case ElementType.CheckBox:
                    return new BooleanAttributeConverter(attributeSharedRegister, bitIndex);
                default:
                    throw new ArgumentOutOfRangeException("type", type, null);
            }
        }
    }
}
