using System;
using System.Text;

namespace FTP2Web
{
    /// <summary>
    /// Converts bytes to and from hexadecimal strings
    /// </summary>
    public static class HexEncoding
    {
        /// <summary>
        /// Converts bytes to an uppercase hexadecimal string
        /// </summary>
        public static string ToString(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts a hexadecimal string to bytes; characters that are not hex digits are skipped,
        /// as is an odd leftover digit
        /// </summary>
        /// <param name="hexString">The hexadecimal string</param>
        /// <param name="discarded">Receives the number of characters skipped</param>
        public static byte[] GetBytes(string hexString, out int discarded)
        {
            StringBuilder digits = new StringBuilder(hexString.Length);
            foreach (char c in hexString)
            {
                if (Uri.IsHexDigit(c))
                {
                    digits.Append(c);
                }
            }
            discarded = hexString.Length - digits.Length + digits.Length % 2;

            byte[] bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(digits.ToString(i * 2, 2), 16);
            }
            return bytes;
        }
    }
}
