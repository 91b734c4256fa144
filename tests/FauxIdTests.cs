/*
 * Tests how a faux id maps to tool, list and bin count, and how that choice fixes the counter
 * sizes. A counter's size is its start bits, plus one delta for each bin after the first, plus a
 * decoding-id bit; for AGA at 8 bins that is 10 + 7 × 3 + 1 = 32.
 */
using Elneto.FE.ToolConversion;

using Xunit;

namespace Elneto.FE.Compression.Tests
{
    /// <summary>
    /// Expected sizes are worked out from Configuration/Data: GABITQ (AGA) lists have 10-bit start values, a
    /// 1-bit decoding id and 3-bit deltas; ABD (ALD) lists have 12-bit start values, a 1-bit decoding id and
    /// 4-bit deltas (3-bit at 16 bins); #ABD list C at 8 bins has 10-bit start values and 1-bit deltas.
    /// </summary>
    public class FauxIdTests : InsiteServerTest
    {
        [Fact]
        public void FauxIdsEncodeAndDecode()
        {
            // List index 1 is written as the letter B, and the tool by its short name.
            Assert.Equal("$AGA_8B_B", AzimuthalDecompress.EncodeFauxId(ToolID.AGA, 1, 8));
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.AGA))
            {
                // AZI decodes as ABD, and list A is 0.
                decompress.DecodeFauxId("$AZI_8B_A", out ToolID tool, out int list, out int bins);
                Assert.Equal((ToolID.ABD, 0, 8), (tool, list, bins));
            }
            // With interleaving off, DEN1 names the measurement "ABD", without the '#'.
            AzimuthalDecompress.DecodeFauxId("$DEN_16B_B", false, out ToolID denTool, out int denList, out int denBins, out string measurement, out bool azi);
            Assert.Equal((ToolID.DEN1, 1, 16, "ABD", false), (denTool, denList, denBins, measurement, azi));
            // With interleaving on, the AZI id picks the "#ABD" measurement and sets azi to true.
            AzimuthalDecompress.DecodeFauxId("$AZI_4B_C", true, out ToolID aziTool, out int aziList, out int aziBins, out measurement, out azi);
            Assert.Equal((ToolID.ABD, 2, 4, "#ABD", true), (aziTool, aziList, aziBins, measurement, azi));
        }

        [Fact]
        public void CounterGeometryComesFromTheConfigurationAndAziAddsTheToolIndex()
        {
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.AGA))
            {
                Assert.Equal(32, decompress.GetNumberOfDataBits("$AGA_8B_A"));
                // AGA at 16 bins, list B: 10 + 15 × 3 + 1 = 56.
                Assert.Equal(56, decompress.GetNumberOfDataBits(ToolID.AGA, 1, 16));
                Assert.Equal(3, decompress.GetBitsPerDelta("$AGA_16B_B"));
                Assert.Equal(8, decompress.GetNumberOfDataIntervalsInListForThisFauxId("$AGA_8B_A"));
                Assert.Equal(4f, decompress.GetAverageBitValue("$AGA_8B_A", true));
                Assert.Equal(4.75f, decompress.GetAverageBitValue("$AGA_8B_A", false));
                // ABD's 41 bits (12 + 7 × 4 + 1) plus the 4-bit tool index above them.
                Assert.Equal(41 + 4, decompress.GetNumberOfDataBits("$AZI_8B_A"));
                Assert.Equal(44 / 4 + 1, decompress.GetNumberOfDataIntervalsInListForThisFauxId("$AZI_8B_A"));
            }
        }

        [Fact]
        public void SizesAndImageNameWithoutAnInstance()
        {
            AzimuthalDecompress.GetNumberInputOutputDataBitsAndImageName("$AGA_8B_A", false, out int inputBits, out int outputBits, out string imageName);
            // The output size here is bins times start-value bits: 8 × 10 = 80.
            Assert.Equal((32, 80, "AGA Image"), (inputBits, outputBits, imageName));
            AzimuthalDecompress.GetNumberInputOutputDataBitsAndImageName("$AZI_16B_B", false, out inputBits, out outputBits, out imageName);
            // ABD at 16 bins: 12 + 15 × 3 + 1 = 58, plus 4 index bits; the output is 16 × 12 =
            // 192.
            Assert.Equal((58 + 4, 192, "AZI Image"), (inputBits, outputBits, imageName));
            AzimuthalDecompress.GetNumberInputOutputDataBits(ToolID.ABD, true, 2, 8, "#ABD", false, out inputBits, out outputBits);
            // #ABD list C: 10 + 7 × 1 + 1 = 18 input bits, and 8 × 10 = 80 output bits.
            Assert.Equal((18, 80), (inputBits, outputBits));
        }

        [Fact]
        public void DownloadRecordLookUpsBySubId()
        {
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.AGA))
            {
                // Sub ids index the lines of W1/7.txt, and the measurement lookup returns the part
                // after the slash.
                Assert.Equal(ToolID.AGA, decompress.LookupToolType(1, "W1", "7"));
                Assert.Equal("AFRMZ", decompress.LookupBinnedMeasurementVDFItem(2, "W1", "7"));
                // Sub id 9 is past the three lines, so the lookups give tool 0 and an empty name.
                Assert.Equal((ToolID)0, decompress.LookupToolType(9, "W1", "7"));
                Assert.Equal("", decompress.LookupBinnedMeasurementVDFItem(9, "W1", "7"));
            }
        }
    }
}
