/*
 * Turns validator objects from the Jalmenex configuration library into the configurer's IValidator
 * types. It also builds default validators for an element type from an optional length and a
 * default value. Two static tables map a key to a creation method: one uses the runtime type of a
 * source validator, the other an ElementType. Both internal entry points look the key up and
 * return null when it is absent. Range validators copy their bounds. The length-based builders
 * take bounds from IntegersLimitValues, or fall back to the widest range of the target type when
 * no length is given.
 */
using System;
using System.Collections.Generic;
using CommonFileConfigurationCommunication.Helpers;
using Configurer.CommonObjects.ConfigurationClasses;
using Configurer.CommonObjects.DataValidators;
using Configurer.CommonObjects.Interfaces;
using Configurer.CommonObjects.ValueTypes;
using ValueTypes = Configurer.CommonObjects.ValueTypes;
using ElementaryValidator = Jalmenex.CommonConfiguration.ValueValidators.ValueValidator;
using IntegerRangeValidator = Jalmenex.CommonConfiguration.ValueValidators.RangeValidator<int>;
using FloatRangeValidator = Jalmenex.CommonConfiguration.ValueValidators.RangeValidator<float>;
using DecimalRangeValidator = Jalmenex.CommonConfiguration.ValueValidators.RangeValidator<decimal>;
using UintRangeValidator = Jalmenex.CommonConfiguration.ValueValidators.RangeValidator<uint>;
using FixPointRangeValidator = Jalmenex.CommonConfiguration.ValueValidators.RangeValidator<Jalmenex.CommonConfiguration.DataTypes.FixPoint>;
using DateTimeRangeValidator = Jalmenex.CommonConfiguration.ValueValidators.RangeValidator<System.DateTime>;
using TimeSpanRangeValidator = Jalmenex.CommonConfiguration.ValueValidators.RangeValidator<System.TimeSpan>;
using EnumLinkedValueValidator = Jalmenex.CommonConfiguration.ValueValidators.LinkedValueValidator<Configurer.CommonObjects.ValueTypes.EnumValue>;
using StringLengthValidator = Jalmenex.CommonConfiguration.ValueValidators.StringLengthValidator;


namespace CommonFileConfigurationCommunication.Factories
{
    static internal class ValidatorFactory
    {
        /// <summary>
        /// Keyed by the exact runtime type from GetType(), so a subclass of a listed validator type
        /// finds no entry and gets null. The method groups bind to the single-parameter overloads.
        /// </summary>
        static private readonly IReadOnlyDictionary<Type, Func<ElementaryValidator, IValidator>> Converter 
            = new Dictionary<Type, Func<ElementaryValidator, IValidator>>
        {
            { typeof(IntegerRangeValidator), CreateIntValidator},
            { typeof(FloatRangeValidator), CreateFloatValidator},
            { typeof(DecimalRangeValidator), CreateDecimalValidator},
            { typeof(UintRangeValidator), CreateUintValidator  },
            { typeof(FixPointRangeValidator), CreateFixPointValidator },
            { typeof(DateTimeRangeValidator), CreateDateTimeValidator },
            { typeof(TimeSpanRangeValidator), CreateTimeSpanValidator },
            { typeof(EnumLinkedValueValidator), CreateLinkedValidator },
            { typeof(StringLengthValidator), CreateStringLengthValidator }
        };

        /// <summary>
        /// The method groups bind to the (int?, object) overloads. Element types without an entry
        /// make the ElementType overload of CreateValidator return null.
        /// </summary>
        static private readonly IReadOnlyDictionary<ElementType, Func<int?, object, IValidator>> DefaultValidatorConverter
            = new Dictionary<ElementType, Func<int?, object, IValidator>>
        {
            { ElementType.Int, CreateIntValidator},
            { ElementType.Float, CreateFloatValidator},
            { ElementType.Uint, CreateUintValidator  },
            { ElementType.FixPoint, CreateFixPointValidator },
            { ElementType.Enum, CreateEnumValidator },
            { ElementType.TimeSpan, CreateTimeSpanValidator },
            { ElementType.String, CreateStringLengthValidator }
        };

        /// <summary>
        /// Returns null for a null validator and for any type missing from Converter, so callers
        /// must handle a null result.
        /// </summary>
        internal static IValidator CreateValidator(ElementaryValidator validator)
        {
            if (validator == null)
            {
                return null;
            }

            // Decimal range validators are checked before the table lookup, so they become float
            // validators, not decimal ones.
            if (validator is DecimalRangeValidator)
            {
                return CreateFloatFromObsoleteValidator(validator);
            }
            if (Converter.ContainsKey(validator.GetType()))
            {
                return Converter[validator.GetType()](validator);
            }

            return null;
        }

        /// <summary>
        /// The length goes to every builder, but only some use it. The default value is read only
        /// by the Enum builder.
        /// </summary>
        internal static IValidator CreateValidator(ElementType elementType, int? length, object defaultValue=null)
        {
            if (DefaultValidatorConverter.ContainsKey(elementType))
            {
                return DefaultValidatorConverter[elementType](length, defaultValue);
            }

            return null;
        }

        #region Create Validators From Length

        static private IValidator CreateFixPointValidator(int? length, object defaultValue = null)
        {
            // With a length, only the integer part is bounded, using signed limits and point
            // position 0. Without one, the full long range is used.
            return length.HasValue
                ? new NumericValidator<FixPoint>(new FixPoint(IntegersLimitValues.GetSignedMinValue(length.Value), 0), new FixPoint(IntegersLimitValues.GetSignedMaxValue(length.Value), 0))
                : new NumericValidator<FixPoint>(new FixPoint(long.MinValue, 0), new FixPoint(long.MaxValue, 0));
        }


        static private IValidator CreateStringLengthValidator(int? length, object defaultValue = null)
        {
            // When no length is given, the maximum string length is 100 characters.
            return length.HasValue 
                ? new BaseStringValidator(length.Value)
                : new BaseStringValidator(100);
        }

        static private IValidator CreateTimeSpanValidator(int? length, object defaultValue = null)
        {
            // With a length, the range runs from zero up to the unsigned maximum for that length,
            // read as seconds, so negative spans are rejected. Without a length, the full TimeSpan
            // range is allowed, negatives included.
            return length.HasValue
               ? new NumericValidator<TimeSpan>(TimeSpan.Zero, TimeSpan.FromSeconds(IntegersLimitValues.GetUnsignedMaxValue(length.Value)))
               : new NumericValidator<TimeSpan>(TimeSpan.MinValue, TimeSpan.MaxValue);
        }

        static private IValidator CreateUintValidator(int? length, object defaultValue = null)
        {
            // Unsigned values always start at 0. The upper bound comes from the length, or is
            // ulong.MaxValue.
            return length.HasValue
                ? new NumericValidator<ulong>(0, IntegersLimitValues.GetUnsignedMaxValue(length.Value))
                : new NumericValidator<ulong>(0, ulong.MaxValue);
        }

        static private IValidator CreateDecimalValidator(int? length, object defaultValue = null)
        {
            // The length is ignored; the full decimal range is always used.
            return new NumericValidator<decimal>(decimal.MinValue, decimal.MaxValue);
        }

        static private IValidator CreateFloatValidator(int? length, object defaultValue = null)
        {
            // The length is ignored; the full float range is always used.
            return new NumericValidator<float>(float.MinValue, float.MaxValue);
        }

        static private IValidator CreateIntValidator(int? length, object defaultValue = null)
        {
            // Signed integers are validated as long, with bounds taken from the length or the full
            // long range.
            return length.HasValue
                ? new NumericValidator<long>(IntegersLimitValues.GetSignedMinValue(length.Value), IntegersLimitValues.GetSignedMaxValue(length.Value))
                : new NumericValidator<long>(long.MinValue, long.MaxValue);
        }

        static private IValidator CreateEnumValidator(int? length, object defaultValue)
        {
            // Anything that is not an EnumValue, including null, yields no validator.
            EnumValue enumValue = defaultValue as EnumValue;
            if (enumValue == null)
            {
                return null;
            }
            // The bounds are the entries with the smallest and largest Value. For example,
            // possible values 3, 1, 7 give a min of 1 and a max of 7.
            return new EnumValidator(GetMinValue(enumValue?.ElementPossibleValues), GetMaxValue(enumValue?.ElementPossibleValues)) ;
        }

        /// <summary>
        /// A linear scan seeded with index 0, so the list must hold at least one element. The
        /// comparison is strict, so among equal values the first one found is kept.
        /// </summary>
        static private ValueTypes.Enum GetMinValue(IReadOnlyList<ValueTypes.Enum> elementPossibleValues)
        {
            ValueTypes.Enum enumValue = elementPossibleValues[0];
            for (int i = 1; i < elementPossibleValues.Count; i++)
            {
                if (enumValue.Value > elementPossibleValues[i].Value)
                {
                    enumValue = elementPossibleValues[i];
                }
            }

            return enumValue;
        }

        /// <summary>
        /// Mirrors GetMinValue with the comparison reversed. It also needs a non-empty list and
        /// keeps the first of equal maxima.
        /// </summary>
        static private ValueTypes.Enum GetMaxValue(IReadOnlyList<ValueTypes.Enum> elementPossibleValues)
        {
            ValueTypes.Enum enumValue = elementPossibleValues[0];
            for (int i = 1; i < elementPossibleValues.Count; i++)
            {
                if (enumValue.Value < elementPossibleValues[i].Value)
                {
                    enumValue = elementPossibleValues[i];
                }
            }

            return enumValue;
        }

        #endregion

        #region Create Validators

        static private IValidator CreateFixPointValidator(ElementaryValidator valueValidator)
        {
            // The cast fails if the type is wrong, but Converter only routes matching types here.
            // Value and PointPosition are copied into new FixPoint instances.
            FixPointRangeValidator fixPointRangeValidator = (FixPointRangeValidator) valueValidator;
            return new NumericValidator<FixPoint>(
                new FixPoint(fixPointRangeValidator.Min.Value, fixPointRangeValidator.Min.PointPosition),
                new FixPoint(fixPointRangeValidator.Max.Value, fixPointRangeValidator.Max.PointPosition));
        }


        static private IValidator CreateStringLengthValidator(ElementaryValidator valueValidator)
        {
            // The source MaxLength is used directly as the string limit.
            return new BaseStringValidator(((StringLengthValidator)valueValidator).MaxLength);
        }

        static private IValidator CreateLinkedValidator(ElementaryValidator valueValidator)
        {
            // The source validator's settings are not read; the result is a LinkedValueValidator
            // built without arguments.
            return new LinkedValueValidator();
        }

        static private IValidator CreateTimeSpanValidator(ElementaryValidator valueValidator)
        {
            TimeSpanRangeValidator timeSpanValidator = (TimeSpanRangeValidator)valueValidator;
            return new NumericValidator<TimeSpan>(timeSpanValidator.Min, timeSpanValidator.Max);
        }

        static private IValidator CreateDateTimeValidator(ElementaryValidator valueValidator)
        {
            DateTimeRangeValidator dateTimeValidator = (DateTimeRangeValidator) valueValidator;
            // DateTime bounds are copied unchanged into a generic NumericValidator.
            return new NumericValidator<DateTime>(dateTimeValidator.Min, dateTimeValidator.Max);
        }

        static private IValidator CreateUintValidator(ElementaryValidator valueValidator)
        {
            UintRangeValidator intvalidator = (UintRangeValidator)valueValidator;
            // The uint bounds widen to ulong, matching the type used by the length-based Uint
            // builder.
            return new NumericValidator<ulong>(intvalidator.Min, intvalidator.Max);
        }

        static private IValidator CreateFloatFromObsoleteValidator(ElementaryValidator valueValidator)
        {
            DecimalRangeValidator floatvalidator = (DecimalRangeValidator) valueValidator;
            // The extreme decimal values map to the float extremes, not to a cast; other values
            // are cast. For example, Min = decimal.MinValue becomes float.MinValue, while Min =
            // 2.5m becomes 2.5f.
            float min = floatvalidator.Min == decimal.MinValue ? float.MinValue : (float)floatvalidator.Min ;
            float max = floatvalidator.Max == decimal.MaxValue ? float.MaxValue : (float)floatvalidator.Max;
            return new NumericValidator<float>(min, max);
        }

        static private IValidator CreateFloatValidator(ElementaryValidator valueValidator)
        {
            FloatRangeValidator floatvalidator = (FloatRangeValidator)valueValidator;
            // The bounds are already float, so Convert.ToSingle returns them unchanged.
            return new NumericValidator<float>(Convert.ToSingle(floatvalidator.Min), Convert.ToSingle(floatvalidator.Max));
        }

        static private IValidator CreateDecimalValidator(ElementaryValidator valueValidator)
        {
            DecimalRangeValidator floatvalidator = (DecimalRangeValidator)valueValidator;
            // The bounds are already decimal, so Convert.ToDecimal returns them unchanged.
            return new NumericValidator<decimal>(Convert.ToDecimal(floatvalidator.Min), Convert.ToDecimal(floatvalidator.Max));
        }


        static private IValidator CreateIntValidator(ElementaryValidator valueValidator)
        {
            IntegerRangeValidator intvalidator = (IntegerRangeValidator)valueValidator;
            // The int bounds widen to long, matching the length-based Int builder, which also
            // validates as long.
            return new NumericValidator<long>(intvalidator.Min, intvalidator.Max);
        }


        #endregion
    }
}
