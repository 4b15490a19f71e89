/*
 * Turns a Jalmenex configuration tree parameter into a Configurer Parameter. CreateParameter first
 * derives access rights, the element type and the desired view. The element type drives everything
 * after it: the communication object, the default-value conversion and the validator. The
 * communication object is chosen by the runtime class of the configured communication (Modbus,
 * Jalmenex, otherwise Hart) and may be null when no read or write command is set. The validator is
 * built before attributes because AttributeFactory receives it. After the Parameter exists,
 * attributes that carry communication parameters are linked back to it.
 */
using System;
using System.Linq;
using System.Net;
using Jalmenex.Common.HartConfigurations.Communications;
using Jalmenex.Common.HartConfigurations.Converters;
using Jalmenex.Common.ModbusConfigurations.Communications;
using Jalmenex.Common.ModbusConfigurations.Converters;
using Configurer.CommonObjects;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.Interfaces;
using Configurer.CommonObjects.ValueTypes;
using Jalmenex.CommonConfiguration;
using Jalmenex.CommonConfiguration.Communications;
using Jalmenex.CommonConfiguration.DataTypes;
using Jalmenex.CommonConfiguration.NodeAttributes;
using Jalmenex.CommonConfiguration.TreeNodes;
using Attribute = Configurer.CommonObjects.ConfigurationClasses.Attribute;

namespace CommonFileConfigurationCommunication.Factories
{
    static class ParameterFactory
    {
        internal static Configurer.CommonObjects.ConfigurationClasses.Parameter CreateParameter(Jalmenex.CommonConfiguration.TreeNodes.Parameter configParameter,
            ParameterCatalogue parent)
        {
            // A hidden parameter stays Hidden even if it is also read-only.
            var accessRights = GetAccessRights(configParameter.IsReadOnly, configParameter.IsVisible);
            var type = GetType(configParameter.ValueType, configParameter.DesiredView);
            var desiredView = GetDesiredView(configParameter.DesiredView);

            IParametersCommunication parametersCommunication;
            // Modbus is tested first, then Jalmenex. Any other communication is cast to
            // HartCommunication, which throws InvalidCastException for an unrelated class.
            var modbusCommunication = configParameter.Communication as ModbusCommunication;
            if (modbusCommunication != null)
                parametersCommunication = CreateCommunication(modbusCommunication, configParameter.Name, type);
            else if (configParameter.Communication is JalmenexCommunication)
            {
                // The Jalmenex overload takes the whole parameter because its converter choice
                // also reads DesiredView.
                parametersCommunication = CreateCommunication(configParameter, type);
            }
            else
                parametersCommunication = CreateCommunication((HartCommunication)configParameter.Communication,
                    configParameter.Name, type);
            // The default value is converted to the runtime form matching the element type, and it
            // also seeds the Enum validator below.
            var value = ConvertDefaultValue(configParameter.DefaultValue, type);
            Configurer.CommonObjects.Interfaces.IValidator validator;
            // A configured validator always wins. Without one, Enum elements always get a
            // validator seeded with their EnumValue. Other types get a type-based one only when
            // ReadWrite, so ReadOnly and Hidden parameters end up with a null validator.
            if (configParameter.Validator == null)
            {
                if (type == ElementType.Enum)
                {
                    // GetDataLength yields null for every non-Modbus communication, including a
                    // null one.
                    validator = ValidatorFactory.CreateValidator(type, GetDataLength(parametersCommunication),
                        value as Configurer.CommonObjects.ValueTypes.EnumValue);
                }
                else
                {
                    validator = accessRights == AccessRights.ReadWrite
                        ? ValidatorFactory.CreateValidator(type, GetDataLength(parametersCommunication), null)
                        : null;
                }
            }
            else
            {
                validator = ValidatorFactory.CreateValidator(configParameter.Validator);
            }

            var options = OptionsFactory.CreateOptions(configParameter.Options);
            var configParameterAttributes = configParameter.Attributes;
            var attributes = AttributeFactory.CreateAttributes(type, value,
                configParameter.Suffix, validator, configParameterAttributes);
            // new char[1] holds a single '\0', so TrimEnd strips trailing NUL characters:
            // "Pressure\0\0" becomes "Pressure".
            var parameter = new Configurer.CommonObjects.ConfigurationClasses.Parameter(
                configParameter.Name.TrimEnd(new char[1]),
                "",
                new int[0],
                accessRights,
                type, attributes, options,
                parametersCommunication, value, parent, validator,
                desiredView, configParameter.Suffix,
                configParameter.IsOperative,
                configParameter.UniqueId);

            // The back-link can only be set here, because the attributes are created before the
            // Parameter they belong to.
            foreach (var attribute in parameter.Attributes)
            {
                if (attribute.CommunicationParameters != null)
                    attribute.ParentParameter = parameter;
            }
            return parameter;
        }

        /// <summary>
        /// Doubles the Modbus DataLength, for example 3 gives 6, the same factor applied to Length
        /// when the Modbus converter is created.
        /// </summary>
        private static int? GetDataLength(IParametersCommunication communication)
        {
            var modbusCommunication = communication as ModbusParameterCommunication;
            if (modbusCommunication != null)
                return modbusCommunication.DataLength*2;
            return null;
        }

        /// <summary>
        /// Parsing ignores case. A null or unrecognised name falls back to Standard, while numeric
        /// strings are accepted by Enum.TryParse.
        /// </summary>
        private static ElementDesiredView GetDesiredView(string desiredView)
        {
            ElementDesiredView result;
            if (!System.Enum.TryParse(desiredView, true, out result))
                return ElementDesiredView.Standard;
            return result;
        }

        /// <summary>
        /// The result is Hidden when not visible, otherwise ReadOnly or ReadWrite depending on
        /// isReadOnly.
        /// </summary>
        private static AccessRights GetAccessRights(bool isReadOnly, bool isVisible)
        {
            if (!isVisible)
                return AccessRights.Hidden;
            return isReadOnly ? AccessRights.ReadOnly : AccessRights.ReadWrite;
        }

        /// <summary>
        /// A desired view of "ip" in any letter case overrides valueType and yields IpAddress. A
        /// null desiredView skips this check. An unparsable valueType throws ArgumentException, and
        /// a parsed value without a mapping throws ArgumentOutOfRangeException.
        /// </summary>
        private static ElementType GetType(string valueType, string desiredView)
        {
            if (desiredView?.ToLower() == "ip")
                return ElementType.IpAddress;

            ConfigValueType type;
            if (!System.Enum.TryParse(valueType, true, out type))
                throw new ArgumentException(valueType);
            switch (type)
            {
                case ConfigValueType.Uint:
                    return ElementType.Int;
                case ConfigValueType.Bool:
                    return ElementType.Bool;
                case ConfigValueType.Float:
                    return ElementType.Float;
                case ConfigValueType.String:
                    return ElementType.JalmenexString;
                case ConfigValueType.CFrmDT:
                    return ElementType.ClockDateTime;
                case ConfigValueType.CFrmD:
                    return ElementType.ClockDate;
                case ConfigValueType.CFrmT:
                    return ElementType.Time;
                case ConfigValueType.FixPoint:
                    return ElementType.DecDot;
                case ConfigValueType.Enum:
                    return ElementType.Enum;
                default:
                    throw new ArgumentOutOfRangeException(valueType);
            }
        }

        /// <summary>
        /// Boolean defaults become UInt64 (true gives 1) and integers become Int64. DecDot expects
        /// a configuration FixPoint and copies its value and point position.
        /// </summary>
        private static object ConvertDefaultValue(object configurationValue, ElementType type)
        {
            switch (type)
            {
                case ElementType.Float:
                    return Convert.ToSingle(configurationValue);
                case ElementType.DecDot:
                    var fp = (Jalmenex.CommonConfiguration.DataTypes.FixPoint) configurationValue;
                    return new Configurer.CommonObjects.ValueTypes.FixPoint(fp.Value, fp.PointPosition);
                case ElementType.Bool:
                    return Convert.ToUInt64(configurationValue);
                case ElementType.Int:
                    return Convert.ToInt64(configurationValue);
                case ElementType.Enum:
                    var enumeration = (Enumeration) configurationValue;
                    // Grouping by Id detects duplicates: Ids 0, 1, 1 form 2 groups against 3
                    // values and throw. An empty enumeration passes this check, but First below
                    // then throws InvalidOperationException.
                    if (enumeration.Values.GroupBy(value => value.Id).Count() != enumeration.Values.Count)
                        throw new ArgumentOutOfRangeException("type", type, null);
                    var values =
                        enumeration.Values.Select(en => new Configurer.CommonObjects.ValueTypes.Enum(en.Name, en.Id))
                            .ToList();
                    // The first listed entry becomes the selected default.
                    return new Configurer.CommonObjects.ValueTypes.EnumValue(values.ToList(), values.First());
                case ElementType.IpAddress:
                    // The unboxing cast requires a boxed uint. The bytes come out in machine
                    // order, so on a little-endian machine 0x0100007F gives 7F 00 00 01, which is
                    // 127.0.0.1.
                    return new IPAddress(BitConverter.GetBytes((uint)configurationValue));
                case ElementType.ClockDate:
                case ElementType.ClockDateTime:
                // Clock, time and password defaults are passed through unchanged.
                case ElementType.Time:
                case ElementType.Password:
                    return configurationValue;
                case ElementType.JalmenexString:
                    // Null, empty or whitespace-only strings all become string.Empty.
                    if (!string.IsNullOrWhiteSpace((string) configurationValue))
                        return configurationValue;
                    return string.Empty;
                default:
                    throw new ArgumentOutOfRangeException("type", type, null);
            }
        }

        /// <summary>
        /// Returns null when neither a read nor a write command is configured. The converter gets
        /// Length*2, the same doubling GetDataLength applies.
        /// </summary>
        private static IParametersCommunication CreateCommunication(ModbusCommunication communication, string paramName,
            ElementType type)
        {
            if (communication.ModbusReadCommand == null && communication.ModbusWriteCommand == null)
                return null;
            var converter = ModbusConverterFactory.GetConverter(type, communication.Length*2);
            // The read command decides the communication class only when no write command exists.
            // A read command without a case here drops through and returns null.
            if (communication.ModbusWriteCommand == null && communication.ModbusReadCommand != null)
            {
                switch (communication.ModbusReadCommand.Value)
                {
                    case ModbusReadCommand.ReadCoils:
                        return new ModbusCoilsCommunication(paramName,
                            communication.Id,
                            communication.Registry,
                            communication.Length, communication.GetIdentityHashCode(),
                            converter, false, false, true);
                    case ModbusReadCommand.ReadDiscreteInputs:
                        return new ModbusDiscreteInputsCommunication(paramName,
                            communication.Id,
                            communication.Registry,
                            communication.Length,
                            communication.GetIdentityHashCode(), converter, false, true);
                    case ModbusReadCommand.ReadHoldingRegisters:
                        return new ModbusHoldingRegistryCommunication(paramName,
                            communication.Id,
                            communication.Registry,
                            communication.Length,
                            communication.GetIdentityHashCode(),
                            converter, false,
                            communication.IsLittleEndian, communication.IsLittleEndianWords);
                    case ModbusReadCommand.ReadInputRegisters:
                        return new ModbusInputRegistersCommunication(paramName,
                            communication.Id,
                            communication.Registry,
                            communication.Length,
                            communication.GetIdentityHashCode(),
                            converter,
                            communication.IsLittleEndian, communication.IsLittleEndianWords);

                }
            }
            // Whenever a write command exists, it alone selects the class and the read command is
            // ignored.
            if (communication.ModbusWriteCommand != null)
            {
                switch (communication.ModbusWriteCommand.Value)
                {
                    case ModbusWriteCommand.WriteSingleCoil:
                        return new ModbusCoilsCommunication(paramName,
                            communication.Id,
                            communication.Registry,
                            communication.Length, communication.GetIdentityHashCode(),
                            converter, false, false, true);
                    case ModbusWriteCommand.WriteSingleHolding:
                        return new ModbusHoldingRegistryCommunication(paramName,
                            communication.Id,
                            communication.Registry,
                            communication.Length,
                            communication.GetIdentityHashCode(),
                            converter, false,
                            communication.IsLittleEndian, communication.IsLittleEndianWords);
                    // The multiple-coil and multiple-holding variants differ from their single
                    // counterparts only by passing true instead of false for the first flag after
                    // the converter.
                    case ModbusWriteCommand.WriteMultipleCoils:
                        return new ModbusCoilsCommunication(paramName,
                            communication.Id,
                            communication.Registry,
                            communication.Length, communication.GetIdentityHashCode(),
                            converter, true, false, true);
                    case ModbusWriteCommand.WriteMultipleHolding:
                        return new ModbusHoldingRegistryCommunication(paramName,
                            communication.Id,
                            communication.Registry,
                            communication.Length,
                            communication.GetIdentityHashCode(), converter, true, communication.IsLittleEndian,
                            communication.IsLittleEndianWords);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null when neither a Hart read nor write command is set. Otherwise the read and
        /// write commands and parameters are passed on together, with a converter always built for
        /// size 4.
        /// </summary>
        private static IParametersCommunication CreateCommunication(HartCommunication communication, string paramName,
            ElementType type)
        {
            if (communication.HartReadCommand == null && communication.HartWriteCommand == null)
                return null;
            var hartValueConverter = HartConverterFactory.GetConverter(type, 4);
            return new HartParameterCommunication(paramName,
                communication.HartReadCommand, communication.HartReadParameter,
                communication.HartWriteCommand, communication.HartWriteParameter, communication.Id,
                communication.GetIdentityHashCode(), hartValueConverter);
        }

        /// <summary>
        /// The converter comes from JalmenexConverterFactory, which throws
        /// ArgumentOutOfRangeException when the element type and the Jalmenex data type disagree.
        /// </summary>
        private static IParametersCommunication CreateCommunication(Jalmenex.CommonConfiguration.TreeNodes.Parameter parameter, ElementType type)
        {
            var jalmenexConverter = JalmenexConverterFactory.GetConverter(type, parameter);

            return new Communications.JalmenexParameterCommunication((JalmenexCommunication) parameter.Communication, jalmenexConverter);
        }
    }
}
