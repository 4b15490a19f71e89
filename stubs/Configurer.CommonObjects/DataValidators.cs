// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here:
// the validators a parameter checks the values read from the device with.
using System;
using System.Runtime.Serialization;
using Configurer.CommonObjects.Interfaces;
using Configurer.CommonObjects.ValueTypes;

namespace Configurer.CommonObjects.DataValidators
{
    [DataContract]
    public abstract class BaseNumericValidator : IValidator
    {
        public abstract object MinValue { get; }
        public abstract object MaxValue { get; }
        public abstract bool IsValid(object value);
    }

    [DataContract]
    public class NumericValidator<T> : BaseNumericValidator where T : IComparable
    {
        [DataMember]
        private T _min;

        [DataMember]
        private T _max;

        public NumericValidator(T min, T max)
        {
            _min = min;
            _max = max;
        }

        public override object MinValue => _min;
        public override object MaxValue => _max;

        public override bool IsValid(object value)
        {
            T number;
            if (value is T typed)
            {
                number = typed;
            }
            else
            {
                try
                {
                    number = (T)Convert.ChangeType(value, typeof(T));
                }
                catch (Exception e) when (e is InvalidCastException || e is OverflowException || e is FormatException || e is ArgumentNullException)
                {
                    return false;
                }
            }

            return number.CompareTo(_min) >= 0 && number.CompareTo(_max) <= 0;
        }
    }

    [DataContract]
    public class BaseStringValidator : IValidator
    {
        [DataMember]
        private int _maxLength;

        public BaseStringValidator(int maxLength)
        {
            _maxLength = maxLength;
        }

        public bool IsValid(object value) => value is string text && text.Length <= _maxLength;
    }

    [DataContract]
    public class EnumValidator : IValidator
    {
        [DataMember]
        private ValueTypes.Enum _min;

        [DataMember]
        private ValueTypes.Enum _max;

        public EnumValidator(ValueTypes.Enum min, ValueTypes.Enum max)
        {
            _min = min;
            _max = max;
        }

        public bool IsValid(object value) =>
            value is EnumValue enumValue && enumValue.SelectedValue.Value >= _min.Value && enumValue.SelectedValue.Value <= _max.Value;
    }

    /// <summary>A value linked to another parameter's: any value of its own is taken.</summary>
    [DataContract]
    public class LinkedValueValidator : IValidator
    {
        public bool IsValid(object value) => true;
    }
}
