/*
 * Writes the selected value of an EnumValue as a big-endian integer of DataLength bytes. It reads
 * such bytes back into an EnumValue by matching them against the possible values of the previous
 * value. No library converter is involved; the byte order is handled here.
 */
namespace CommonFileConfigurationCommunication.Communications.JalmenexConverters
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;

    using Configurer.CommonObjects.ValueTypes;

    [DataContract]
    public class EnumConverter : JalmenexIoConverterWrapper
    {
        public EnumConverter(int size)
        {
            this.JalmenexType = "Enum";
            this.DataLength = size;
        }

        public override byte[] Convert(object value)
        {
            // BitConverter gives machine order, so on a little-endian host taking the first
            // DataLength bytes keeps the low bytes and reversing makes them big-endian. For
            // example, 258 with length 2 gives 0x01 0x02.
            return BitConverter.GetBytes(((EnumValue)value).SelectedValue.Value).Take(this.DataLength).ToArray().Reverse().ToArray();
        }

        public override object ConvertBack(byte[] bytes, object oldValue)
        {
            try
            {
                EnumValue ev = (EnumValue)oldValue;
                // Reversing the big-endian input and assembling it least significant byte first
                // restores the integer. Convert.ToInt32 throws OverflowException for results above
                // int.MaxValue.
                int value = System.Convert.ToInt32(this.ConvertLittleEndian(bytes.Reverse().ToArray()));
                // First throws when no possible value matches. Any failure, including a null or
                // wrongly typed oldValue, is rethrown as ArgumentException.
                Configurer.CommonObjects.ValueTypes.Enum enu = ev.ElementPossibleValues.First(en => en.Value == value);
                return new EnumValue(ev.ElementPossibleValues, enu);
            }
            catch (Exception exception)
            {
                throw new ArgumentException(exception.Message,exception);
            }
        }

        /// <summary>
        /// Each byte is shifted eight bits further than the one before, so the first array element
        /// is the least significant.
        /// </summary>
        private ulong ConvertLittleEndian(byte[] array)
        {
            int pos = 0;
            ulong result = 0;
            foreach (byte by in array)
            {
                result |= (ulong)by << pos;
                pos += 8;
            }
            return result;
        }
    }
}
