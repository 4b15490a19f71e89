/*
 * Picks the converter for a parameter that uses Jalmenex communication, based on both the
 * requested ElementType and the data-type object held by the parameter's JalmenexCommunication.
 * Some element types accept several data-type classes, tried in a fixed order. Others accept
 * exactly one class and throw ArgumentOutOfRangeException with "Type mismatch" when the data type
 * does not match. Size, BCD, timestamp, clock-template and true/false settings are copied from the
 * data type into the converter. ParameterFactory calls this when a parameter's communication is
 * Jalmenex.
 */
using System;
using CommonFileConfigurationCommunication.Communications.JalmenexConverters;
using Configurer.CommonObjects.ConfigurationClasses;
using Jalmenex.CommonConfiguration.Communications.JalmenexDataType;
using Jalmenex.CommonConfiguration.TreeNodes;

namespace CommonFileConfigurationCommunication.Factories
{
    static class JalmenexConverterFactory
    {
        internal static JalmenexIoConverterWrapper GetConverter(ElementType type, Jalmenex.CommonConfiguration.TreeNodes.Parameter parameter)
        {
            // The direct cast throws InvalidCastException unless the parameter's communication is
            // a JalmenexCommunication.
            var jalmenexType = ((Jalmenex.CommonConfiguration.Communications.JalmenexCommunication) parameter.Communication).JalmenexDataType;
            switch (type)
            {
                // A Float element accepts either a Float or a StoredDot data type, and Float is
                // tried first.
                case ElementType.Float:
                    var f = jalmenexType as Float;
                    if (f != null)
                    {
                        // The match is a case-sensitive substring test, so any DesiredView
                        // containing "FloatWithErrorCode" selects the error-code variant. A null
                        // DesiredView falls through to the plain FloatConverter.
                        if (parameter.DesiredView != null && parameter.DesiredView.Contains("FloatWithErrorCode"))
                            return new FloatWithErrorCodeConverter(f.Size, Jalmenex.Common.CommonResources.Structs.ErrorCodeStringCollection.Strings, f.HasTimeStamp);
                        return new FloatConverter(f.Size, f.HasTimeStamp);
                    }
                    var s = jalmenexType as StoredDot;
                    if (s != null)
                    {
                        return new StoredDotConverter(s.IsBcd);
                    }
                    throw new ArgumentOutOfRangeException("type", jalmenexType, "Type mismatch");
                case ElementType.DecDot:
                    var dec = jalmenexType as DecDot;
                    if (dec != null)
                    {
                        return new DecDotiConverter(dec.IsBcd);
                    }
                    var sdec = jalmenexType as DecDotSgnd;
                    if (sdec != null)
                    {
                        return new SDecDotiConverter(sdec.IsBcd);
                    }
                    throw new ArgumentOutOfRangeException("type", jalmenexType, "Type mismatch");
                // Bool is the only case that never throws. A Bool data type keeps its own false
                // and true values, an Enum data type gets an EnumConverter, and any other data
                // type falls back to UbConverter with its size.
                case ElementType.Bool:
                    var b = jalmenexType as Bool;
                    if (b != null)
                    {
                        return new BoolConverter(b.Size, b.FalseValue, b.TrueValue);
                    }
                    if (jalmenexType is Jalmenex.CommonConfiguration.Communications.JalmenexDataType.Enum)
                    {
                        return new EnumConverter(jalmenexType.Size);
                    }
                    return new UbConverter(jalmenexType.Size);
                // Int and Enum elements do not check the data-type class and only use its Size.
                case ElementType.Int:
                    return new IntConverter(jalmenexType.Size);
                case ElementType.Enum:
                    return new EnumConverter(jalmenexType.Size);
                // ClockDate and ClockDateTime both require a ClkFrmDateTime data type.
                case ElementType.ClockDate:
                case ElementType.ClockDateTime:
                    var clkFrmDt = jalmenexType as ClkFrmDateTime;
                    if (clkFrmDt != null)
                    {
                        return new ClkFrmConverter(clkFrmDt.Size, clkFrmDt.IsBcd, clkFrmDt.ClockTemplate, clkFrmDt.DayMonthStartFromOne);
                    }
                    throw new ArgumentOutOfRangeException("type", jalmenexType, "Type mismatch");
                case ElementType.Time:
                    var clkFrmT = jalmenexType as ClkFrmTime;
                    if (clkFrmT != null)
                    {
                        return new TimeConverter(clkFrmT.Size, clkFrmT.IsBcd, clkFrmT.ClockTemplate);
                    }
                    throw new ArgumentOutOfRangeException("type", jalmenexType, "Type mismatch");
                case ElementType.JalmenexString:
                    return new StringConverter(jalmenexType.Size);
                // Element types without a case here, such as IpAddress, throw even when a data
                // type is present.
                default:
                    throw new ArgumentOutOfRangeException("type", jalmenexType, "Type mismatch");
            }
        }
    }
}
