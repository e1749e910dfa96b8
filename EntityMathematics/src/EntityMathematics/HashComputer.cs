using System;
using System.IO;
using System.Security.Cryptography;

namespace EntityMathematics
{
    /// <summary>
    /// Computes MD5 checksums as lowercase hex strings.
    /// </summary>
    public static class HashComputer
    {
        public static string ComputeMD5String(byte[] data) => Convert.ToHexStringLower(MD5.HashData(data));

        /// <summary>
        /// Checksum of the file at <paramref name="filePath"/>.
        /// </summary>
        public static string ComputeMD5String(string filePath)
        {
            using FileStream stream = File.OpenRead(filePath);
            return Convert.ToHexStringLower(MD5.HashData(stream));
        }
    }
}
