/*
 * Wraps AES ciphertext laid out as a 16-byte initialization vector followed by the encrypted text.
 * Create uses the fresh IV from Aes.Create, encrypts through a CryptoStream and prepends that IV;
 * Decrypt splits the buffer back into IV and ciphertext and reverses the process. Decrypted
 * plaintexts are kept in a process-wide dictionary keyed by the Base64 key and Base64 data, so
 * repeated decryption of the same value with the same key skips the cipher.
 */
namespace Calmezo.Connector.Security
{
    using System;
    using Newtonsoft.Json.Linq;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Security.Cryptography;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    public sealed class EncryptedString
    {
        public byte[] Data { get; }

        public EncryptedString(byte[] data)
        {
            this.Data = data;
        }

        public EncryptedString(string data) : this(Convert.FromBase64String(data)) { }

        public static EncryptedString Create(string value, EncryptionKey key)
        {
            using (var aesAlgorithm = Aes.Create())
            using (var encryptor = aesAlgorithm.CreateEncryptor(key.Value, aesAlgorithm.IV))
            using (var memoryStream = new MemoryStream())
            {
                // The writer and crypto stream must be disposed before the memory stream is read,
                // because disposing flushes the final padded block.
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                using (var streamWriter = new StreamWriter(cryptoStream))
                {
                    streamWriter.Write(value);
                }

                var encryptedBytesArray = memoryStream.ToArray();
                // Example: a 16-byte IV and 32 bytes of ciphertext give a 48-byte buffer, with the
                // IV at offset 0 and the ciphertext at offset 16.
                var encryptedStringBytesArray = new byte[aesAlgorithm.IV.Length + encryptedBytesArray.Length];

                aesAlgorithm.IV.CopyTo(encryptedStringBytesArray, 0);
                encryptedBytesArray.CopyTo(encryptedStringBytesArray, aesAlgorithm.IV.Length);

                return new EncryptedString(encryptedStringBytesArray);
            }
        }

        public string Decrypt(EncryptionKey encryptionKey)
        {   
            // GetOrAdd may run the decryption more than once when threads race on the same key,
            // but only one result is stored and returned.
            return CachedEncryptedStrings.GetOrAdd(new Tuple<string, string>(Convert.ToBase64String(encryptionKey.Value), this.ToBase64String()), p => this.InternalDecrypt(encryptionKey));
        }

        public string ToBase64String()
        {
            return Convert.ToBase64String(this.Data);
        }

        /// <summary>
        /// the first 16 bytes is the initialization vector
        /// </summary>
        private static readonly int VectorLengthInBytes = 16;
        private static readonly ConcurrentDictionary<Tuple<string, string>, string> CachedEncryptedStrings = new ConcurrentDictionary<Tuple<string, string>, string>();

        private static byte[] GetEncryptedData(EncryptedString source)
        {
            // Data must be at least 16 bytes long; shorter input makes the length negative, and
            // the allocation throws.
            var dataArray = new byte[source.Data.Length - VectorLengthInBytes];
            Array.Copy(source.Data, VectorLengthInBytes, dataArray, 0, source.Data.Length - VectorLengthInBytes);

            return dataArray;
        }

        private static byte[] GetInitializationVector(EncryptedString source)
        {
            var dataArray = new byte[VectorLengthInBytes];
            Array.Copy(source.Data, dataArray, VectorLengthInBytes);

            return dataArray;
        }   

        private string InternalDecrypt(EncryptionKey encryptionKey)
        {
            using (var aesAlgorithm = Aes.Create())
            using (var decryptor = aesAlgorithm.CreateDecryptor(encryptionKey.Value, GetInitializationVector(this)))
            using (var memoryStream = new MemoryStream(GetEncryptedData(this)))
            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
            using (var reader = new StreamReader(cryptoStream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
