/*
 * Tests BitArrayTools and BitArrayMaskComparison using bit strings. AsString writes index 0 first,
 * the same order FromString reads, so each expected string lines up bit for bit with its input.
 */
using System;
using System.Collections;
using APSCommon.Utils;
using Xunit;

namespace APSCommon.Tests
{
    public class BitArrayToolsTests
    {
        private static string AsString(BitArray array)
        {
            var text = new char[array.Length];
            for (var i = 0; i < array.Length; i++)
            {
                text[i] = array[i] ? '1' : '0';
            }
            return new string(text);
        }

        [Fact]
        public void ArraysAreBuiltTrimmedCutAndJoined()
        {
            // TrimEnd drops trailing false bits, and an all-zero array trims to nothing. Take(10)
            // on three bits gives three bits, with no padding. SafeAnd keeps the shorter length:
            // "0111" AND "11" is "01". "101" sets bits 0 and 2, which gives 5.
            Assert.Equal("011", AsString(BitArrayTools.FromString("0110000").TrimEnd()));
            Assert.Equal("", AsString(BitArrayTools.FromString("000").TrimEnd()));
            Assert.Equal("011", AsString(BitArrayTools.FromString("011").Take(10)));
            Assert.Equal("01", AsString(BitArrayTools.FromString("0111").SafeAnd(BitArrayTools.FromString("11"))));
            Assert.Equal(5u, BitArrayTools.FromString("101").ToUint32());
        }

        [Fact]
        public void BadInputIsRefused()
        {
            // '2' is not a bit character, Take refuses a negative count, and 33 bits cannot fit in
            // a uint.
            Assert.Throws<ArgumentException>(() => BitArrayTools.FromString("012"));
            Assert.Throws<ArgumentOutOfRangeException>(() => new BitArray(2).Take(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new BitArray(33).ToUint32());
            Assert.Throws<ArgumentNullException>(() => new BitArrayMaskComparison(null));
        }

        [Fact]
        public void MaskComparisonLooksOnlyAtMaskedBits()
        {
            // Mask "1010" compares only bits 0 and 2. "1100" and "1001" agree on both, but "1000"
            // and "1010" differ at bit 2. A bit missing from the shorter array matches an unset
            // bit, so "1" equals "11" but not "111". A null pattern gives false, not an exception.
            var comparison = new BitArrayMaskComparison(BitArrayTools.FromString("1010"));
            Assert.True(comparison.Equals(BitArrayTools.FromString("1100"), BitArrayTools.FromString("1001")));
            Assert.False(comparison.Equals(BitArrayTools.FromString("1000"), BitArrayTools.FromString("1010")));
            Assert.True(comparison.Equals(BitArrayTools.FromString("1"), BitArrayTools.FromString("11")));
            Assert.False(comparison.Equals(BitArrayTools.FromString("1"), BitArrayTools.FromString("111")));
            Assert.False(comparison.Equals(null, new BitArray(1)));
        }
    }
}
