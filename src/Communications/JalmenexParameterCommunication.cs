/*
 * Describes how one configuration parameter is reached on a device: its hash name, channel,
 * optional index, and the converter between the parameter value and raw bytes. WriteData converts
 * the value and hands the bytes to a JalmenexMasterLoader. ReadData fetches bytes through the
 * loader and converts them back, using the parameter's current value. Equality and hash codes
 * depend only on Id. An identity hash taken from the source node feeds the MD5 identity string.
 */
namespace CommonFileConfigurationCommunication.Communications
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;
    using System.Threading.Tasks;

    using Configurer.CommonObjects.CommunicationClasses;
    using Configurer.CommonObjects.ConfigurationClasses;

    using CommonFileConfigurationCommunication.Communications.Loaders;
    using CommonFileConfigurationCommunication.Communications.JalmenexConverters;

    using Jalmenex.CommonConfiguration.Communications;
    using Jalmenex.CommonConfiguration.Extensions;


    [DataContract]
    public class JalmenexParameterCommunication : IParametersCommunication
    {
        [DataMember]
        public string Hash { get; set; }

        [DataMember]
        public ushort? Index { get; set; }

        [DataMember]
        public int ChannelIndex { get; set; }

        [DataMember]
        public JalmenexIoConverterWrapper Converter { get; set; }

        /// <summary>
        /// This identity hash is taken from the source NodeCommunication at construction and is
        /// serialized, so the MD5 identity survives a serialization round trip.
        /// </summary>
        [DataMember]
        private int _hashIdentity { get; set; }

        public JalmenexParameterCommunication(JalmenexCommunication initData, JalmenexIoConverterWrapper convertor)
        {
            this.Hash = initData.HashName;
            this.Id = initData.Id;
            this.ChannelIndex = initData.ChannelIndex;
            // The cast to NodeCommunication throws if initData is not one.
            this._hashIdentity = ((NodeCommunication)initData).GetIdentityHashCode();
            // Index stays null for a parameter that is not indexed, and it is then passed to the
            // loader as null.
            this.Index = null;
            if (initData.IsIndexed)
            {
                this.Index = (ushort)initData.Index;
            }

            this.Converter = convertor;
        }

        #region IEquatable
        [DataMember]
        public object Id { get; private set; }

        [IgnoreDataMember]
        public List<Type> KnownTypes => new List<Type>
        {
            typeof(JalmenexParameterCommunication)
        };

        /// <summary>
        /// Hashes the stored identity hash together with the given value, so the same parameter
        /// with different values gives different MD5 strings.
        /// </summary>
        public string GetIdentityHashCodeMd5(object value)
        {
            return new List<object>
            {
                this._hashIdentity,
                value
            }.CalculateObjectCollectionHashMd5();
        }
        #endregion IEquatable

        public async Task WriteData(JalmenexMasterLoader loader, Parameter parameter)
        {
            // Conversion runs first, so a conversion exception is thrown before the loader is
            // called.
            byte[] converted = this.Converter.Convert(parameter.Value);
            await loader.WriteData(converted, this.Hash, this.ChannelIndex, this.Index);
        }
        public async Task<object> ReadData(JalmenexMasterLoader loader, Parameter parameter)
        {
            byte[] readBack = await loader.ReadData(this.Hash, this.ChannelIndex, this.Index);
            // The current value is passed as oldValue because some converters build the result
            // from it.
            return this.Converter.ConvertBack(readBack, parameter.Value);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is JalmenexParameterCommunication other)) return false;
            return this.Equals(other);
        }

        protected bool Equals(JalmenexParameterCommunication other)
        {
            // Two instances are equal when their Id values are equal by object.Equals, which also
            // treats two null Ids as equal.
            return Equals(this.Id, other.Id);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // A null Id hashes to 0, which agrees with Equals treating null Ids as equal.
                return this.Id != null ? this.Id.GetHashCode() : 0;
            }
        }
    }

}
