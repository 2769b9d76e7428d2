/*
 * Bit-twiddling helpers that the native memory pool uses to round a request up to a power of two
 * and to turn that power into a bucket index.
 */
using System.Runtime.CompilerServices;

namespace Quabelix.Util.Mem
{
    public class Math : IMath
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetNextPowerOfTwo(int value)
        {
            // Decrementing first keeps exact powers unchanged. The shifts then copy the top set
            // bit into every lower bit, and the final ++ carries up: 5→4→7→8, and 8→7→7→8. Zero
            // gives 0, and inputs above 2^30 wrap to a negative value in an unchecked context.
            value--;
            value |= value >> 1;
            value |= value >> 2;
            value |= value >> 4;
            value |= value >> 8;
            value |= value >> 16;
            value++;
            return value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int Log2(int value)
        {
            // This threshold search counts significant bits rather than taking the floor log.
            // Examples: 1→1; 8→4, because 0x08 > 0x07 shifts by 4 and leaves 0; 0 and negatives→0.
            // For 2^k the result is k+1, so 2^30 maps to 31.
            var n = 0;

            if (value > 0x7FFF)
            {
                value >>= 0x10;
                n += 0x10;
            }

            if (value > 0x7F)
            {
                value >>= 0x08;
                n += 0x08;
            }

            if (value > 0x07)
            {
                value >>= 0x04;
                n += 0x04;
            }

            if (value > 0x01)
            {
                value >>= 0x02;
                n += 0x02;
            }

            if (value > 0)
            {
                n++;
            }

            return n;
        }
    }
}
