using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using eInvoice.Connector.GnuCash.DatabaseHelper;

namespace eInvoice.Core.Common
{
    /// <summary>
    /// Connection settings of a GnuCash book; serialized as an encrypted key ("EncryptedKey")
    /// </summary>
    public class DatabaseConfiguration
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("eInvoiceShuttle.DatabaseConfiguration"));
        private const int NonceSize = 12, TagSize = 16;

        public DatabaseTypes DatabaseType { get; set; }
        public string? FileName { get; set; }
        public string? Host { get; set; }
        public int? Port { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }
        public string? DatabaseName { get; set; }

        /// <summary>
        /// The settings, encrypted (AES-GCM) and Base64 encoded
        /// </summary>
        public string Serialize()
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(this);
            var data = new byte[NonceSize + TagSize + plain.Length];
            var nonce = data.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(Key, TagSize);
            aes.Encrypt(nonce, plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Reverses <see cref="Serialize"/>
        /// </summary>
        /// <exception cref="InvalidDataException">The key is not a valid encrypted key</exception>
        public static DatabaseConfiguration Deserialize(string encryptedKey)
        {
            try
            {
                var data = Convert.FromBase64String(encryptedKey.Trim());
                var plain = new byte[data.Length - NonceSize - TagSize];
                using var aes = new AesGcm(Key, TagSize);
                aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
                return JsonSerializer.Deserialize<DatabaseConfiguration>(plain) ?? throw new InvalidDataException("empty");
            }
            catch (Exception ex)
            {
                throw new InvalidDataException($"The encrypted connection key is invalid: {ex.Message}", ex);
            }
        }
    }
}
