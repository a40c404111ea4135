/*
 * Combines two 16-bit values into a 32-bit value and splits it back by placing their BitConverter
 * bytes side by side in machine byte order, so each method undoes the other.
 */
using System;

namespace ByteConversion
{
    /// <summary> Provides methods for combining and splitting integer values in native byte order. </summary>
    internal abstract class ByteConverter
    {
        #region Public Static Methods

        public static int CombineToInt32(short low, short high)
        {
            byte[] bLow = BitConverter.GetBytes(low);
            byte[] bHigh = BitConverter.GetBytes(high);
            // On a little-endian machine, low 1 and high 2 give 0x00020001, which is 131073.
            return BitConverter.ToInt32(new byte[] {bLow[0], bLow[1], bHigh[0], bHigh[1]}, 0);
        }

        public static void SplitToInt16s(int value, out short low, out short high)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            low = BitConverter.ToInt16(bytes, 0);
            high = BitConverter.ToInt16(bytes, 2);
        }

        #endregion
    }
}
