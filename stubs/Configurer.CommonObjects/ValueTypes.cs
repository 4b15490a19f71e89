// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here:
// the value types of parameters, compared by value.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Configurer.CommonObjects.ValueTypes
{
    /// <summary>A fixed-point number: Value * 10^PointPosition.</summary>
    [DataContract]
    public class FixPoint : IComparable
    {
        [DataMember]
        public long Value { get; private set; }

        [DataMember]
        public int PointPosition { get; private set; }

        public FixPoint(long value, int pointPosition)
        {
            Value = value;
            PointPosition = pointPosition;
        }

        private decimal Number => PointPosition >= 0
            ? Value * (decimal)Math.Pow(10, PointPosition)
            : Value / (decimal)Math.Pow(10, -PointPosition);

        public int CompareTo(object obj) => Number.CompareTo(((FixPoint)obj).Number);

        public override bool Equals(object obj) => obj is FixPoint other && Number == other.Number;

        public override int GetHashCode() => Number.GetHashCode();

        public override string ToString() => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>One named value of an enumeration.</summary>
    [DataContract]
    public class Enum
    {
        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public int Value { get; private set; }

        public Enum(string name, int value)
        {
            Name = name;
            Value = value;
        }

        public override bool Equals(object obj) => obj is Enum other && Value == other.Value && Name == other.Name;

        public override int GetHashCode() => Value;

        public override string ToString() => Name;
    }

    /// <summary>The chosen value of an enumeration among its possible values.</summary>
    [DataContract]
    public class EnumValue
    {
        [DataMember]
        public List<Enum> ElementPossibleValues { get; private set; }

        [DataMember]
        public Enum SelectedValue { get; private set; }

        public EnumValue(IReadOnlyList<Enum> elementPossibleValues, Enum selectedValue)
        {
            ElementPossibleValues = elementPossibleValues.ToList();
            SelectedValue = selectedValue;
        }

        public override bool Equals(object obj) => obj is EnumValue other && Equals(SelectedValue, other.SelectedValue);

        public override int GetHashCode() => SelectedValue?.GetHashCode() ?? 0;

        public override string ToString() => SelectedValue?.ToString() ?? string.Empty;
    }
}
