/*
 * Converts fixed-size byte buffers to strings by cutting at the first zero byte and decoding the
 * rest as UTF-8 or ASCII. Null or empty arrays give an empty string.
 */
using System.Collections.Generic;
using System.Text;

namespace Entities.Helper
{
    public static class StructHelper
    {
        public static string ToUTF8(this byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length == 0)
                return string.Empty;
            return Encoding.UTF8.GetString(byteArray.RemoveBreakingCharacter());
        }

        public static string ToASCII(this byte[] byteArray)
        {
            if (byteArray == null || byteArray.Length == 0)
                return string.Empty;
            return Encoding.ASCII.GetString(byteArray.RemoveBreakingCharacter());
        }

        private static byte[] RemoveBreakingCharacter(this byte[] byteArray)
        {
            if (byteArray == null)
                return null;

            var result = new List<byte>();
            foreach (var element in byteArray)
            {
                // Everything from the first zero byte on is dropped. A 16-byte buffer holding a
                // 5-byte name followed by zeros decodes to just those 5 characters.
                if (element == 0)
                {
                    break;
                }
                result.Add(element);
            }
            return result.ToArray();
        }
    }
}
