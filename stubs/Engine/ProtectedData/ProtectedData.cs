// Stand-in for Windows' current-user data protection (System.Security.Cryptography.ProtectedData):
// AES-GCM with a random key kept in the user's profile (rti-protecteddata.key in the user's
// config folder, made on first use, readable by the user only); not the real DPAPI.
using System;
using System.IO;

namespace System.Security.Cryptography
{
    /// <summary>
    /// Lacks LocalMachine, the other value of the real enum.
    /// </summary>
    public enum DataProtectionScope
    {
        CurrentUser = 0
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;
        private static readonly object KeyLock = new object();

        /// <summary>
        /// scope is ignored, and the blob this returns (nonce, tag, ciphertext) is not one Windows'
        /// DPAPI can read, nor can this class read DPAPI's; the real class throws
        /// PlatformNotSupportedException outside Windows, where this stub still works.
        /// </summary>
        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);
            byte[] result = new byte[NonceSize + TagSize + userData.Length];
            Span<byte> nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using (AesGcm aes = new AesGcm(UserKey(), TagSize))
            {
                aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            }
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data was not protected for this user.");
            byte[] result = new byte[encryptedData.Length - NonceSize - TagSize];
            using (AesGcm aes = new AesGcm(UserKey(), TagSize))
            {
                // A wrong key, entropy or altered data fails the tag check (a CryptographicException).
                aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), result, optionalEntropy);
            }
            return result;
        }

        private static byte[] UserKey()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "rti-protecteddata.key");
            lock (KeyLock)
            {
                if (File.Exists(path))
                {
                    byte[] key = File.ReadAllBytes(path);
                    if (key.Length != 32)
                        throw new CryptographicException("The user's protection key is invalid: " + path);
                    return key;
                }
                byte[] created = RandomNumberGenerator.GetBytes(32);
                FileStreamOptions options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
                if (!OperatingSystem.IsWindows())
                    options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
                using (FileStream stream = new FileStream(path, options))
                {
                    stream.Write(created, 0, created.Length);
                }
                return created;
            }
        }
    }
}
