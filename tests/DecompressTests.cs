/*
 * Tests that AzimuthalDecompress turns a packed counter into bin values or raw fields, chosen by
 * faux id or by tool, list and bin count. Each counter is a binary literal whose underscores split
 * its fields from the top down: start value, deltas, then the decoding id in the lowest bit.
 */
using Elneto.FE.ToolConversion;

using Xunit;

namespace Elneto.FE.Compression.Tests
{
    /// <summary>
    /// Expected values are worked out from Configuration/Data: AGA 8 bins list B has a 10-bit start value
    /// (resolution 1) at Location 5, 3-bit deltas, a 1-bit decoding id, DeltaProp[0] minimum -4 resolution 1
    /// and DeltaProp[1] minimum -4 resolution 4.
    /// </summary>
    public class DecompressTests : InsiteServerTest
    {
        // start 100, deltas 4 5 6 3 4 4 7, decoding id 0 or 1
        private const ulong AgaCounter = 0b0001100100_100_101_110_011_100_100_111_0;
        private const ulong AgaCounterId1 = AgaCounter | 1;

        [Fact]
        public void DecompressByFauxIdWalksCircularlyFromTheStartLocation()
        {
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.AGA))
            {
                // The deltas minus 4 are 0 1 2 -1 0 0 3; index 4 holds 100, and each later bin,
                // wrapping from index 7 to 0, adds the next delta to the bin before it: 100 100
                // 101 103, then 102 102 102 105.
                Assert.Equal(new double[] { 102, 102, 102, 105, 100, 100, 101, 103 }, decompress.Decompress(AgaCounter, "$AGA_8B_B", "W1", 7));
            }
        }

        [Fact]
        public void DecompressByToolListAndBinsUsesTheCurrentWellAndRun()
        {
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.AGA))
            {
                // List 1 at 8 bins names the same settings as "$AGA_8B_B", so the expected bins
                // match those of the faux-id test.
                Assert.Equal(new double[] { 102, 102, 102, 105, 100, 100, 101, 103 }, decompress.Decompress(AgaCounter, ToolID.AGA, 1, 8));
                // the download record read is that of the current well and run
                Assert.Equal(ToolID.AGA, decompress.LookupToolType(1, "none", "none"));
            }
        }

        [Fact]
        public void DecodingIdChoosesTheDeltaProperties()
        {
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.AGA))
            {
                // At resolution 4 the deltas become 0 4 8 -4 0 0 12, giving 100 100 104 112 from
                // index 4, then 108 108 108 120 after the wrap.
                Assert.Equal(new double[] { 108, 108, 108, 120, 100, 100, 104, 112 }, decompress.Decompress(AgaCounterId1, "$AGA_8B_B"));
            }
        }

        [Fact]
        public void ListCWithBaseDeltaTakesEveryDeltaFromTheStartBin()
        {
            // ALD 8 bins: 12-bit start 400 (resolution 0.25), 4-bit deltas 10 6 9 8 8 8 12 (minimum -8, resolution 0.25)
            const ulong counter = 0b000110010000_1010_0110_1001_1000_1000_1000_1100_0;
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.ABD))
            {
                // The start is 400 × 0.25 = 100 at index 0; with the flag true each bin is 100
                // plus its own delta: 0.5, -0.5, 0.25, 0, 0, 0 and 1.
                Assert.Equal(new double[] { 100, 100.5, 99.5, 100.25, 100, 100, 100, 101 }, decompress.Decompress(counter, "$ALD_8B_C", true));
                double[] previousBin = { 100, 100.5, 100, 100.25, 100.25, 100.25, 100.25, 101.25 };
                // With the flag false, or for list A, the deltas add up bin by bin, so index 2 is
                // 100.5 - 0.5 = 100.
                Assert.Equal(previousBin, decompress.Decompress(counter, "$ALD_8B_C", false));
                Assert.Equal(previousBin, decompress.Decompress(counter, "$ALD_8B_A", true));
            }
        }

        [Fact]
        public void AziCounterNamesItsToolByItsTopFourBits()
        {
            // above ABD's 41 data bits of 8 bins list A: the download record's sub id; below: start 100, deltas all 5
            const ulong data = 0b0001100100_101_101_101_101_101_101_101_0;
            ToolIDCollection tools = new ToolIDCollection { ToolID.AGA, ToolID.AFR1 };
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(tools))
            {
                // Sub id 1 names AGA in the download record, so the low 32 bits are read with
                // AGA's settings, stepping by 1 from 100.
                Assert.Equal(new double[] { 100, 101, 102, 103, 104, 105, 106, 107 }, decompress.Decompress((1UL << 41) | data, "$AZI_8B_A"));
                // Sub id 2 names AFR1, whose settings read the same bits as 50 in steps of 0.5.
                Assert.Equal(new double[] { 50, 50.5, 51, 51.5, 52, 52.5, 53, 53.5 }, decompress.Decompress((2UL << 41) | data, "$AZI_8B_A"));
            }
        }

        [Fact]
        public void DecompressIntermediateSplitsStartDeltasAndDecodingId()
        {
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.AGA))
            {
                // The fields come back undecoded, in counter order: the start, seven deltas and
                // the decoding id.
                ushort[] fields = { 100, 4, 5, 6, 3, 4, 4, 7, 1 };
                Assert.Equal(fields, decompress.DecompressIntermediate(AgaCounterId1, "$AGA_8B_B"));
                Assert.Equal(fields, decompress.DecompressIntermediate(AgaCounterId1, ToolID.AGA, 1, 8));
            }
        }

        [Fact]
        public void FauxIdsThatDoNotValidateGiveTheInvalidResults()
        {
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.AGA))
            {
                // List D, an unknown tool, 5 bins and a missing '$' each fail; the fallback
                // depends on the method: null arrays, -1 for sizes and counts, 0 for bits per
                // delta and the average.
                Assert.Null(decompress.Decompress(AgaCounter, "$AGA_8B_D"));
                Assert.Null(decompress.DecompressIntermediate(AgaCounter, "$XYZ_8B_A"));
                Assert.Equal(-1, decompress.GetNumberOfDataBits("$AGA_5B_A"));
                Assert.Equal(0, decompress.GetBitsPerDelta("AGA_8B_A"));
                Assert.Equal(-1, decompress.GetNumberOfDataIntervalsInListForThisFauxId("$AGA_8B_D"));
                Assert.Equal(0, decompress.GetAverageBitValue("$AGA_8B_D", true));

                decompress.DecodeFauxId("$AGA_8B_D", out ToolID tool, out int list, out int bins);
                Assert.Equal(((ToolID)0, -1, -1), (tool, list, bins));
                // Lists run from 0 to 2, so list 3 encodes to an empty string.
                Assert.Equal("", AzimuthalDecompress.EncodeFauxId(ToolID.AGA, 3, 8));
                AzimuthalDecompress.GetNumberInputOutputDataBitsAndImageName("$AGA_8B_D", false, out int inputBits, out int outputBits, out _);
                Assert.Equal((-1, -1), (inputBits, outputBits));
            }
        }
    }
}
