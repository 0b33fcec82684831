/*
 * Round-trips a non-ASCII string through Cryptor's encryption, upper-case hex text and back,
 * expecting the original text.
 */
using Xunit;

namespace FTP2Web.Tests
{
    public class CryptorTests
    {
        [Fact]
        public void EncryptedHexDecryptsToTheText()
        {
            Cryptor cryptor = new Cryptor();
            string hex = HexEncoding.ToString(cryptor.EncryptString("Pässwort 42"));
            int discarded;

            Assert.Matches("^[0-9A-F]+$", hex);
            Assert.Equal("Pässwort 42", cryptor.DecryptString(HexEncoding.GetBytes(hex, out discarded)));
            // Parsing this all-hex text discards no character.
            Assert.Equal(0, discarded);
        }
    }
}
