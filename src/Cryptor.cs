using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace FTP2Web
{
    /// <summary>
    /// Encrypts and decrypts strings with a symmetric cipher and a key built into the application
    /// </summary>
    public class Cryptor
    {
        #region Methods

        /// <summary>
        /// Encrypts a string
        /// </summary>
        /// <param name="data">The text to encrypt</param>
        /// <returns>Returns the encrypted bytes of the UTF-8 text</returns>
        public byte[] EncryptString(string data)
        {
            // Each call builds a fresh cipher with the same key and IV, which is what lets
            // DecryptString reverse EncryptString.
            using (RijndaelManaged cipher = CreateCipher())
            {
                return Transform(cipher.CreateEncryptor(), Encoding.UTF8.GetBytes(data));
            }
        }

        /// <summary>
        /// Decrypts bytes encrypted by EncryptString
        /// </summary>
        /// <param name="data">The encrypted bytes</param>
        /// <returns>Returns the original text</returns>
        public string DecryptString(byte[] data)
        {
            using (RijndaelManaged cipher = CreateCipher())
            {
                // Bytes not produced by EncryptString usually fail the padding check and throw
                // CryptographicException.
                return Encoding.UTF8.GetString(Transform(cipher.CreateDecryptor(), data));
            }
        }

        #endregion

        #region Helpers

        private static RijndaelManaged CreateCipher()
        {
            RijndaelManaged cipher = new RijndaelManaged();
            // The key is 24 bytes (192 bits), and the IV is 16 bytes to match the default 128-bit
            // block. Both must stay lengths that Rijndael accepts.
            cipher.Key = key;
            cipher.IV = iv;
            return cipher;
        }

        private static byte[] Transform(ICryptoTransform transform, byte[] data)
        {
            // The transform is disposed here, so every call must be given a new one.
            using (transform)
            using (MemoryStream ms = new MemoryStream())
            {
                // Disposing the CryptoStream writes the final padded block. ToArray must come
                // after it, or the last block is missing.
                using (CryptoStream cs = new CryptoStream(ms, transform, CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                }
                return ms.ToArray();
            }
        }

        #endregion

        #region Data Members

        private static readonly byte[] key = { 0xD1, 0x5F, 0x34, 0x1C, 0x41, 0x0F, 0x2F, 0xF9, 0xEB, 0x06, 0x2F, 0x14,
            0x21, 0xC8, 0x63, 0xDF, 0x75, 0x4C, 0x71, 0x52, 0x62, 0xF9, 0x87, 0x90 };
        private static readonly byte[] iv = { 0x22, 0x81, 0x2B, 0xB7, 0x27, 0xFC, 0x0C, 0x71,
            0xE6, 0xDD, 0x12, 0x43, 0x00, 0xAE, 0x40, 0x0C };

        #endregion
    }
}
