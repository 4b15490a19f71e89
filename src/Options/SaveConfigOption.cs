using System.Runtime.Serialization;
using Configurer.CommonObjects.Interfaces;

namespace CommonFileConfigurationCommunication.Options
{
    /// <summary>
    /// Order is the only DataMember. Deserialization sets it without running the constructor, so a
    /// check there would not apply.
    /// </summary>
    [DataContract]
    public class SaveConfigOption : IOption
    {
        /// <summary>
        /// Название опции
        /// </summary>
        public string Name => "SaveConfigOption";

        /// <summary>
        /// Порядковый номер опции
        /// </summary>
        [DataMember]
        public int Order { get; private set; }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="order">Порядковый номер опции</param>
        public SaveConfigOption(int order)
        {
            Order = order;
        }
    }
}
