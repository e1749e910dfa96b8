using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Entities.Abstractions.Helper.IO
{
    /// <summary>
    /// Encrypts data kept on this machine (AES, key derived from the machine and user names). The
    /// random IV is written in front of the cipher text.
    /// </summary>
    public static class CryptoHelper
    {
        private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes($"{nameof(CryptoHelper)}|{Environment.MachineName}|{Environment.UserName}"));

        public static byte[] Encrypt(byte[] data)
        {
            using Aes aes = Aes.Create();
            aes.Key = Key;
            aes.GenerateIV();
            using MemoryStream output = new MemoryStream();
            output.Write(aes.IV, 0, aes.IV.Length);
            output.Write(aes.EncryptCbc(data, aes.IV));
            return output.ToArray();
        }

        /// <summary>
        /// Throws a <see cref="CryptographicException"/> when the data was not encrypted with
        /// <see cref="Encrypt"/> on this machine.
        /// </summary>
        public static byte[] Decrypt(byte[] data)
        {
            using Aes aes = Aes.Create();
            aes.Key = Key;
            int ivLength = aes.BlockSize / 8;
            if (data.Length < ivLength)
                throw new CryptographicException("Data too short to hold an IV.");
            return aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
        }
    }
}
