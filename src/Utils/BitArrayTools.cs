/*
 * Extension helpers for BitArray: trim trailing zero bits, take a prefix, AND two arrays of
 * different lengths, parse a "0"/"1" string and pack up to 32 bits into a uint. A comparer class
 * checks two arrays only at the positions set in a mask. Bit 0 is always the first string
 * character and the least significant bit of the uint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace APSCommon.Utils
{
    /// <summary>
    /// Provides functionality for performing operations on BitArrays
    /// </summary>
    public static class BitArrayTools
    {
        /// <summary>
        /// Cut any unused trailing 0 bits
        /// </summary>
        public static BitArray TrimEnd(this BitArray array)
        {
            // Scans down from the end for the highest set bit and keeps everything up to it. For
            // bits 1,0,1,0,0 the highest set index is 2, so 3 bits remain. An all-zero or empty
            // array becomes empty.
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }

            int length = 0;
            for (int index = array.Length - 1; index >= 0; index--)
            {
                if (array[index])
                {
                    length = index + 1;
                    break;
                }
            }

            return Take(array, length);
        }

        /// <summary>
        /// Returns a BitArray with the first length bits of the argument
        /// </summary>
        public static BitArray Take(this BitArray array, int length)
        {
            // Copies into a new array, clamping length to the source; Take(8) on a 5-bit array
            // returns 5 bits.
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length", "number of elements must be positive");
            }

            length = Math.Min(length, array.Length);
            BitArray res = new BitArray(length);
            for (int i = 0; i < length; i++)
            {
                res[i] = array[i];
            }
            return res;
        }

        /// <summary>
        /// BitArray.And throws on unequal lengths, so both sides are first cut to the shorter
        /// length; a 32-bit and a 4-bit array give a 4-bit result. And mutates a1, which is a copy,
        /// so neither input changes.
        /// </summary>
        public static BitArray SafeAnd(this BitArray array1, BitArray array2)
        {
            if (array1 == null)
            {
                throw new ArgumentNullException("array1");
            }
            if (array2 == null)
            {
                throw new ArgumentNullException("array2");
            }

            var maxLength = Math.Min(array1.Length, array2.Length);
            var a1 = array1.Take(maxLength);
            var a2 = array2.Take(maxLength);
            return a1.And(a2);
        }

        /// <summary>
        /// Builds a BitArray from a string of 0 and 1 characters
        /// </summary>
        public static BitArray FromString(string arrayString)
        {
            // Character i becomes bit i: "110" sets bits 0 and 1. An empty string yields an empty
            // array.
            if (arrayString.Any(c => c != '0' && c != '1'))
            {
                throw new ArgumentException("BitArrays should consisit of 0 and 1", arrayString);
            }

            return new BitArray(arrayString.Select(c => c == '1').ToArray());
        }

        /// <summary>
        /// CopyTo packs bit i into bit i of one int, so bits 1,0,1 give 5. The single int is why
        /// more than 32 bits are refused.
        /// </summary>
        public static uint ToUint32(this BitArray array)
        {
            if (array == null)
            {
                throw new ArgumentNullException("array");
            }
            if (array.Length > 32)
            {
                throw new ArgumentOutOfRangeException("array", "BitArray too long");
            }

            int[] oneArray = new[] { 0 };

            array.CopyTo(oneArray, 0);
            return (uint)oneArray[0];
        }
    }

    /// <summary>
    /// Mask bits set to 1 are compared and 0 bits are ignored. The mask is trimmed so its trailing
    /// zeros add no iterations.
    /// </summary>
    public class BitArrayMaskComparison : IEqualityComparer<BitArray>
    {
        private readonly BitArray _mask;

        public BitArrayMaskComparison(BitArray mask)
        {
            if (mask == null)
            {
                throw new ArgumentNullException("mask");
            }
            _mask = mask.TrimEnd();
        }

        public bool Equals(BitArray x, BitArray y)
        {
            //the mask marks which bits are compared (1 matters, 0 - does not matter)

            if (x == null && y == null)
                return true;
            if (x == null || y == null)
                return false;

            for (int i = 0; i < _mask.Length; i++)
            {
                if (_mask[i])
                {
                    // Reaching a masked position past the end of both arrays ends the comparison
                    // as equal. For mask 101, x = 10 and y = 11, bit 0 matches and position 2 is
                    // past both ends, so the result is true.
                    if (x.Length <= i && y.Length <= i)
                        return true;
                    if (x.Length <= i || y.Length <= i)
                        return false;
                    if (x[i] != y[i])
                        return false;
                }
            }

            return true;
        }

        public int GetHashCode(BitArray obj)
        {
            // Throws NotSupportedException, so this comparer works only through Equals and not in
            // hash-based collections such as Dictionary or Distinct.
            throw new NotSupportedException();
        }
    }
}
