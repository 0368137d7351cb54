using System;
using System.Security.Cryptography;
using System.Text;

namespace UtilitiesLibrary.Data
{
    /// <summary>
    /// Hashes of texts and the text forms of byte arrays.
    /// </summary>
    public static class Cryptography
    {
        private static byte[] Hash(HashAlgorithm algorithm, string text)
        {
            using (algorithm)
                return algorithm.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        public static byte[] ToSHA1(string text)
        {
            return Hash(SHA1.Create(), text);
        }

        public static byte[] ToSHA256(string text)
        {
            return Hash(SHA256.Create(), text);
        }

        public static byte[] ToSHA384(string text)
        {
            return Hash(SHA384.Create(), text);
        }

        public static byte[] ToSHA512(string text)
        {
            return Hash(SHA512.Create(), text);
        }

        public static byte[] ToMD5(string text)
        {
            return Hash(MD5.Create(), text);
        }

        public static byte[] ToCRC8(string text)
        {
            return Hash(CRC8.Create(), text);
        }

        public static byte[] ToCRC16(string text)
        {
            return Hash(CRC16.Create(), text);
        }

        /// <summary>
        /// CRC-32 of the text, most significant byte first.
        /// </summary>
        public static byte[] ToCRC32(string text)
        {
            uint crc = System.IO.Hashing.Crc32.HashToUInt32(Encoding.UTF8.GetBytes(text));
            return new byte[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc };
        }

        /// <summary>
        /// Upper-case hex, two digits a byte.
        /// </summary>
        public static string ToHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", string.Empty);
        }

        public static string ToBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// URL-safe Base64: '-' for '+', '_' for '/' and no '=' padding.
        /// </summary>
        public static string ToBase64Web(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Swaps each pair of neighbouring characters from start on; an odd last character stays.
        /// </summary>
        public static string FlipCharacters(string text, int start)
        {
            char[] chars = text.ToCharArray();

            for (int i = start; i + 1 < chars.Length; i += 2)
            {
                char c = chars[i];
                chars[i] = chars[i + 1];
                chars[i + 1] = c;
            }

            return new string(chars);
        }
    }
}
