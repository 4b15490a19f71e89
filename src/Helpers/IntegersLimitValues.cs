using System;

namespace CommonFileConfigurationCommunication.Helpers
{
    /// <summary>
    /// Класс содержит методы для получения граничных значений целочисленных типов данных в знаковом, либо беззнаковом варианте
    /// (аналогично MinValue, MaxValue)
    /// </summary>
    internal static class IntegersLimitValues
    {
        /// <summary>
        /// For 2 bytes this is 2^15 - 1 = 32767. Eight or more bytes use long.MaxValue, which
        /// double cannot hold exactly.
        /// </summary>
        public static long GetSignedMaxValue(int byteCount) => byteCount >= 8 ? long.MaxValue : (long)(Math.Pow(2, byteCount * 8 - 1) - 1);

        public static long GetSignedMinValue(int byteCount) => (long) -Math.Pow(2, byteCount * 8 - 1);

        /// <summary>
        /// For 2 bytes: 65535.
        /// </summary>
        public static ulong GetUnsignedMaxValue(int byteCount) => byteCount >= 8 ? ulong.MaxValue : (ulong)(Math.Pow(2, byteCount * 8) - 1);
    }
}
