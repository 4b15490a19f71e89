/*
 * Maps a configuration element type to the converter that turns HART values to and from their
 * stored form. Types not listed in the switch throw instead of returning a default.
 */
using System;
using Jalmenex.Common.HartConfigurations;
using Configurer.CommonObjects.ConfigurationClasses;
using Jalmenex.Common.HartConfigurations.Converters;

namespace CommonFileConfigurationCommunication.Factories
{
    internal static class HartConverterFactory
    {
        /// <summary>
        /// dataLength goes to every converter except EnumHartConverter, which takes no length.
        /// </summary>
        internal static IHartValueConverter GetConverter(ElementType type, int dataLength)
        {
            switch (type)
            {
                case ElementType.Float:
                    return new FloatHartConverter(dataLength);
                case ElementType.Unsigned:
                    return new UnsignedHartConverter(dataLength);
                case ElementType.Signed:
                    return new SignedHartConverter(dataLength);
                case ElementType.Enum:
                    return new EnumHartConverter();
                case ElementType.String:
                    return new StringHartConverter(dataLength);
                default:
                    // This includes types that ModbusConverterFactory supports, such as
                    // FixedPoint, DateTime or IpAddress.
                    throw new ArgumentOutOfRangeException("type", type, null);
            }
        }
    }
}
