/*
 * Turns a text key into AES key bytes by UTF-8 encoding it, accepting only 16, 24 or 32 bytes, the
 * AES-128, -192 and -256 sizes.
 */
namespace Calmezo.Connector.Security
{
    using System.Linq;
    using System.Text;

    public sealed class EncryptionKey
    {
        public byte[] Value { get; }

        private EncryptionKey(byte[] value)
        {
            this.Value = value;
        }

        public static EncryptionKey Create(string keyInput)
        {
            var validEncryptionKeyLengths = new[] {16, 24, 32};
            var stringBytesArray = Encoding.UTF8.GetBytes(keyInput);
            var isEncodedKeyValid = validEncryptionKeyLengths.Contains(stringBytesArray.Length);

            // Any other byte length yields null rather than an exception, so callers must check
            // the result.
            return isEncodedKeyValid ? new EncryptionKey(stringBytesArray) : null;
        }
    }
}
