/*
 * Base for the converter wrappers: it holds the serialized type tag and data length that
 * subclasses set in their constructors, and it declares the two conversion directions.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System.Runtime.Serialization;
    using OwenioNet.DataConverter.Converter;

    [DataContract]
    public abstract class JalmenexIoConverterWrapper : IJalmenexValueConverter
    {
        [DataMember]
        public string JalmenexType { get; protected set; }

        [DataMember]
        public int DataLength { get; protected set; }

        public abstract byte[] Convert(object value);

        /// <summary>
        /// oldValue is the parameter's current value, which some converters, such as the enum
        /// wrapper, need in order to build the result.
        /// </summary>
        public abstract object ConvertBack(byte[] bytes, object oldValue);
    }
}
