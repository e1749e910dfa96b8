namespace Entities.Helper
{
    public static class PackHelper
    {
        /// <summary>
        /// Combines two shorts into an int
        /// </summary>
        /// <returns></returns>
        // Reference: https://stackoverflow.com/a/11980232/3808616
        public static int MakeInt(int value1, int value2)
        {
            // Note that if you need to account for signed values you will need to do some masking
            return (value2 << 16) | (value1 & 0xFFFF);
        }

        /// <summary>
        /// Returns the lower 16 bits from the int
        /// </summary>
        /// <returns></returns>
        // Reference: https://stackoverflow.com/a/23997830/3808616
        public static int GetLoWord(int value)
        {
            // The cast to short sign-extends, so 0xFFFF comes back as -1, not 65535.
            return (short)value;
        }

        /// <summary>
        /// Returns the upper 16 bits from the int
        /// </summary>
        /// <returns></returns>
        // Reference: https://stackoverflow.com/a/23997830/3808616
        public static int GetHiWord(int value)
        {
            // Bits above 16 are shifted down and sign-extended in the same way.
            return (short)(value >> 16);
        }


        /// <summary>
        /// bitIndex should be 0 to 7. Higher bits are lost by the cast to byte.
        /// </summary>
        public static void SetBitValue(ref byte value, byte bitIndex)
        {
            value = (byte)(value | (1 << bitIndex));
        }

        public static bool IsBitValueSet(byte value, byte bitIndex)
        {
            return (value & (1 << bitIndex)) != 0;
        }

    }
}
