/*
 * Packs two 16-bit values into one 32-bit integer and splits one back, using BitConverter's
 * machine byte order both ways so the two methods round-trip.
 */
using System;

namespace ByteConversion
{
    internal abstract class ByteConverter
    {
        public static int CombineShorts(short low, short high)
        {
            byte[] lowBytes = BitConverter.GetBytes(low);
            byte[] highBytes = BitConverter.GetBytes(high);
            // On a little-endian machine, low = 1 and high = 2 give 0x00020001, which is 131073.
            return BitConverter.ToInt32(new byte[] { lowBytes[0], lowBytes[1], highBytes[0], highBytes[1] }, 0);
        }

        public static void SplitInt(int value, out short low, out short high)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            low = BitConverter.ToInt16(bytes, 0);
            high = BitConverter.ToInt16(bytes, 2);
        }
    }
}
