// Stand-in for the configurator's object model (Configurer.CommonObjects), which is not available here:
// the parameter tree the library builds, written from its callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Configurer.CommonObjects.CommunicationClasses;
using Configurer.CommonObjects.Interfaces;

namespace Configurer.CommonObjects.ConfigurationClasses
{
    public enum AccessRights
    {
        None,
        Read,
        ReadOnly,
        ReadWrite,
        WriteOnly,
        Constant,
        Hidden
    }

    public enum ElementType
    {
        Bool,
        CheckBox,
        Int,
        Uint,
        Signed,
        Unsigned,
        Float,
        FixPoint,
        FixedPoint,
        DecDot,
        Enum,
        String,
        JalmenexString,
        Password,
        IpAddress,
        DateTime,
        Date,
        Time,
        TimeSpan,
        ClockDate,
        ClockDateTime,
        Command
    }

    public enum ElementDesiredView
    {
        Standard
    }

    public enum ParameterUpdateResult
    {
        Updated,
        OutOfRange
    }

    /// <summary>What parameters and attributes share: a named value that is read from and written to the device.</summary>
    [DataContract(IsReference = true)]
    public abstract class ConfigurationElement
    {
        [DataMember]
        private object _value;

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public AccessRights AccessRights { get; private set; }

        [DataMember]
        public ElementType ElementType { get; private set; }

        [DataMember]
        public bool IsChanged { get; set; }

        public object Value
        {
            get { return _value; }
            set
            {
                _value = value;
                IsChanged = true;
            }
        }

        protected ConfigurationElement(string name, object value, AccessRights accessRights, ElementType type)
        {
            Name = name;
            _value = value;
            AccessRights = accessRights;
            ElementType = type;
        }

        public object GetValue() => Value;

        /// <summary>Takes a value read from the device.</summary>
        public virtual ParameterUpdateResult UpdateValueFromDevice(object value)
        {
            _value = value;
            IsChanged = false;
            return ParameterUpdateResult.Updated;
        }
    }

    [DataContract(IsReference = true)]
    public class Parameter : ConfigurationElement
    {
        [DataMember]
        public ParameterCatalogue Parent { get; private set; }

        [DataMember]
        public List<Attribute> Attributes { get; private set; }

        [DataMember]
        public List<IOption> Options { get; private set; }

        [DataMember]
        public IParametersCommunication CommunicationParameters { get; private set; }

        [DataMember]
        public IValidator Validator { get; private set; }

        public string FullName => Parent == null || string.IsNullOrEmpty(Parent.FullName) ? Name : Parent.FullName + "/" + Name;

        public Parameter(string name, string description, int[] indexes, AccessRights accessRights, ElementType type,
            IEnumerable<Attribute> attributes, IEnumerable<IOption> options, IParametersCommunication communication,
            object value, ParameterCatalogue parent, IValidator validator, ElementDesiredView desiredView,
            string suffix, bool isOperative, string uniqueId)
            : base(name, value, accessRights, type)
        {
            Attributes = attributes.ToList();
            Options = options.ToList();
            CommunicationParameters = communication;
            Parent = parent;
            Validator = validator;
        }

        /// <summary>A value the validator rejects is not taken.</summary>
        public override ParameterUpdateResult UpdateValueFromDevice(object value)
        {
            if (Validator != null && !Validator.IsValid(value))
            {
                return ParameterUpdateResult.OutOfRange;
            }

            return base.UpdateValueFromDevice(value);
        }

        /// <summary>A copied parameter may be pasted into a writable one of the same type when its value is valid here.</summary>
        public bool IsPasteAvailable(Parameter copied)
        {
            return copied != null && AccessRights == AccessRights.ReadWrite && copied.ElementType == ElementType
                   && (Validator == null || Validator.IsValid(copied.Value));
        }
    }

    [DataContract(IsReference = true)]
    public class Attribute : ConfigurationElement
    {
        [DataMember]
        public IAttributesCommunication CommunicationParameters { get; private set; }

        [DataMember]
        public Parameter ParentParameter { get; set; }

        public Attribute(string name, object value, AccessRights accessRights, ElementType type,
            IAttributesCommunication communication = null)
            : base(name, value, accessRights, type)
        {
            CommunicationParameters = communication;
        }
    }

    [DataContract(IsReference = true)]
    public class ParameterCatalogue
    {
        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public ParameterCatalogue Parent { get; private set; }

        [DataMember]
        public List<ParameterCatalogue> SubCatalogues { get; private set; }

        [DataMember]
        public List<Parameter> Parameters { get; private set; }

        [DataMember]
        public AccessRights AccessRights { get; private set; }

        public string FullName => Parent == null || string.IsNullOrEmpty(Parent.FullName) ? Name : Parent.FullName + "/" + Name;

        public ParameterCatalogue(string name, string description, int[] indexes, List<ParameterCatalogue> subCatalogues,
            List<Parameter> parameters, ParameterCatalogue parent, List<IOption> options, AccessRights accessRights, int id)
        {
            Name = name;
            SubCatalogues = subCatalogues;
            Parameters = parameters;
            Parent = parent;
            AccessRights = accessRights;
        }

        /// <summary>The parameters of this catalogue and of every catalogue under it.</summary>
        public IEnumerable<Parameter> AllParameters => Parameters.Concat(SubCatalogues.SelectMany(c => c.AllParameters));
    }
}
