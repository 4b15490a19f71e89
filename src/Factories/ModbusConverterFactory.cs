/*
 * Maps a configuration element type to the converter that reads and writes its Modbus register
 * value. Most converters get the element's dataLength.
 */
using System;
using Jalmenex.Common.ModbusConfigurations.Converters;
using Configurer.CommonObjects.ConfigurationClasses;

namespace CommonFileConfigurationCommunication.Factories
{
    internal static class ModbusConverterFactory
    {
        /// <summary>
        /// Callers must handle a null result, because Command elements get no converter.
        /// </summary>
        internal static IModbusValueConverter GetConverter(ElementType type, int dataLength)
        {
            switch (type)
            {
                case ElementType.Float:
                    return new FloatModbusConveter(dataLength);
                case ElementType.FixedPoint:
                    return new FixPointConverter(dataLength);
                case ElementType.Unsigned:
                    return new UnsignedModbusConverter(dataLength);
                case ElementType.Signed:
                    return new SignedModbusConverter(dataLength);
                case ElementType.Enum:
                    return new EnumConverter(dataLength);
                case ElementType.DateTime:
                    return new DateTimeConveter(dataLength);
                case ElementType.Date:
                    return new DateConveter(dataLength);
                case ElementType.Time:
                    return new TimeConverter(dataLength);
                case ElementType.String:
                    return new StringConverter(dataLength);
                case ElementType.Command:
                    // Command elements carry no value to convert, so null is returned instead of
                    // throwing.
                    return null;
                case ElementType.IpAddress:
                    // IP addresses take no length argument.
                    return new IpAddressConverter();
                default:
                    // Any type not listed, such as CheckBox, which is handled by
                    // ModbusAttributeConverterFactory, ends up here.
                    throw new ArgumentOutOfRangeException("type", type, null);
            }
        }
    }
}
