// Stand-in for the configuration file model's helpers (Jalmenex.CommonConfiguration.Extensions): MD5 hashes of values.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Jalmenex.CommonConfiguration.Extensions
{
    public static class HashExtension
    {
        /// <summary>MD5 of the values, in order.</summary>
        public static string CalculateObjectCollectionHashMd5(this IEnumerable<object> values)
        {
            return ToHex(Md5(string.Join("\u001f", values.Select(value => value?.ToString() ?? string.Empty))));
        }

        /// <summary>The MD5 hashes of the strings, xored: the same for the same strings in any order.</summary>
        public static string CalculateCollectionHashMd5Xor(this IEnumerable<string> values)
        {
            var result = new byte[16];
            foreach (var value in values)
            {
                var hash = Md5(value ?? string.Empty);
                for (var i = 0; i < result.Length; i++)
                {
                    result[i] ^= hash[i];
                }
            }

            return ToHex(result);
        }

        private static byte[] Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        private static string ToHex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", string.Empty);
    }
}
