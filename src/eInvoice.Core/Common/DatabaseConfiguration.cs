using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using eInvoice.Connector.GnuCash.DatabaseHelper;

namespace eInvoice.Core.Common
{
    /// <summary>
    /// Connection settings of a GnuCash book; serialized as an encrypted key ("EncryptedKey")
    /// </summary>
    public class DatabaseConfiguration
    {
        /// <summary>
        /// The user's own random key, made on first use in the user's settings folder and readable by the user alone
        /// </summary>
        private static readonly Lazy<byte[]> Key = new(() =>
        {
            var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "eInvoiceShuttle", "connection.key");
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // The key is written to a unique temporary file and then moved. No start ever
                // reads a half-written key.
                var temp = file + "." + Guid.NewGuid().ToString("N");
                var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                // On Unix the file is created readable and writable by the owner alone. On Windows
                // it keeps the folder's default permissions.
                if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (var stream = new FileStream(temp, options)) stream.Write(RandomNumberGenerator.GetBytes(32));
                // File.Move does not overwrite, so the key already in place stays and this one is
                // discarded.
                try { File.Move(temp, file); } catch (IOException) { File.Delete(temp); } // another start made it first
            }
            // Deleting or replacing this file makes every EncryptedKey made earlier undecryptable.
            return File.ReadAllBytes(file);
        });
        private const int NonceSize = 12, TagSize = 16;

        public DatabaseTypes DatabaseType { get; set; }
        public string? FileName { get; set; }
        public string? Host { get; set; }
        public int? Port { get; set; }
        public string? User { get; set; }
        public string? Password { get; set; }
        public string? DatabaseName { get; set; }

        /// <summary>
        /// The settings, encrypted (AES-GCM) with the user's key and Base64 encoded
        /// </summary>
        public string Serialize()
        {
            // The password is part of this JSON, so it exists in plain form only until it is
            // encrypted.
            var plain = JsonSerializer.SerializeToUtf8Bytes(this);
            // The layout is a 12-byte nonce, a 16-byte tag, then ciphertext as long as the JSON.
            // E.g. 100 bytes of JSON give 128 bytes, which is 172 Base64 characters.
            var data = new byte[NonceSize + TagSize + plain.Length];
            var nonce = data.AsSpan(0, NonceSize);
            // A fresh random nonce on each call, so the same settings give a different key every
            // time.
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(Key.Value, TagSize);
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
                // Input shorter than 28 bytes gives a negative size and throws here; the catch
                // below reports it as an invalid key.
                var plain = new byte[data.Length - NonceSize - TagSize];
                using var aes = new AesGcm(Key.Value, TagSize);
                // A different user's key or altered data fails the tag check and throws.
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
