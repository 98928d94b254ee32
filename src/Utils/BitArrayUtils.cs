using System;
using System.Collections;

namespace UniversalActivator.Utils
{
    public static class BitArrayUtils
    {
        /// <summary>
        /// Packs a bit array into one Int64. Without msbFirst, bit i of the array is 2^i of the
        /// value; with it, bit 0 is the most significant. Bits past the 64th are dropped when
        /// truncate is set, and refused otherwise.
        /// </summary>
        public static long GetValueFromBitArrayInt64(BitArray bits, bool msbFirst, bool truncate)
        {
            if (bits.Length > 64 && !truncate)
            {
                throw new ArgumentException("More than 64 bits cannot be packed into an Int64.", "bits");
            }

            int count = Math.Min(bits.Length, 64);
            ulong value = 0;
            for (int i = 0; i < count; i++)
            {
                if (bits[i])
                {
                    value |= 1UL << (msbFirst ? count - 1 - i : i);
                }
            }

            return unchecked((long)value);
        }
    }
}
