using System;
using System.Security.Cryptography;
using System.Text;

namespace StudioRuntimes.Utilities
{
    /// <summary>
    /// Encrypts the locally stored login and team files with AES-GCM under a key derived from the
    /// machine and user names, so a copied file cannot be read elsewhere. Layout: nonce, tag,
    /// ciphertext. Decrypt throws on data that was not written by Encrypt (callers then read the
    /// file as plain data).
    /// </summary>
    public static class CryptoHelper
    {
        private const int NONCE_SIZE = 12;
        private const int TAG_SIZE = 16;

        private static readonly byte[] s_key = SHA256.HashData(Encoding.UTF8.GetBytes($"StudioRuntimes|{Environment.MachineName}|{Environment.UserName}"));

        public static byte[] Encrypt(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            byte[] result = new byte[NONCE_SIZE + TAG_SIZE + data.Length];
            Span<byte> nonce = result.AsSpan(0, NONCE_SIZE);
            RandomNumberGenerator.Fill(nonce);

            using var aes = new AesGcm(s_key, TAG_SIZE);
            aes.Encrypt(nonce, data, result.AsSpan(NONCE_SIZE + TAG_SIZE), result.AsSpan(NONCE_SIZE, TAG_SIZE));
            return result;
        }

        public static byte[] Decrypt(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (data.Length < NONCE_SIZE + TAG_SIZE) throw new CryptographicException("Data is too short to be encrypted data.");

            byte[] result = new byte[data.Length - NONCE_SIZE - TAG_SIZE];
            using var aes = new AesGcm(s_key, TAG_SIZE);
            aes.Decrypt(data.AsSpan(0, NONCE_SIZE), data.AsSpan(NONCE_SIZE + TAG_SIZE), data.AsSpan(NONCE_SIZE, TAG_SIZE), result);
            return result;
        }
    }
}
