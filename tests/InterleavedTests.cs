using System;
using System.IO;
using System.Linq;

using Elneto.FE.ToolConversion;

using Xunit;

namespace Elneto.FE.Compression.Tests
{
    /// <summary>
    /// Counters are written from the top down: deltas, the even start or its offset, the odd start, the even key
    /// and the odd key. Expected values are worked out from the 8-bin lists of #ABD in Configuration/Data/ALD.xml:
    /// 10-bit start values of resolution 0.25; list A at Location 1 with 3-bit deltas, list B at Location 5 with
    /// 2-bit deltas, list C at Location 1 with 1-bit deltas.
    /// </summary>
    public class InterleavedTests : InsiteServerTest
    {
        private static void Decode(ulong count, out double[] odd, out string oddMnemonic, out double[] even, out string evenMnemonic)
        {
            odd = null;
            even = null;
            oddMnemonic = "odd";
            evenMnemonic = "even";
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.ABD, true))
            {
                decompress.DecodeNewALDAlgorithm(count, 8, false, ref odd, ref oddMnemonic, ref even, ref evenMnemonic);
            }
        }

        [Fact]
        public void PatternHalvesFillTwoImagesInterpolatedFromEachOther()
        {
            // odd key 1: list A pattern 1 (73: deltas 0 0 0 0 1 1 1, minimum -4, resolution 0.25), start 400;
            // even key 4: list B pattern 2 (170: deltas 0 0 0 2 2 2 2, minimum -2, resolution 0.25), offset 20 - 16
            Decode(0b10_01_10100_0110010000_100_001, out double[] odd, out string oddMnemonic, out double[] even, out string evenMnemonic);

            // the decoded odd bins stand in the even slots, the even bins in the odd slots
            Assert.Equal(new double[] { 100, 99, 98, 97, 96, 95.25, 94.5, 93.75 }, odd.Where((value, slot) => slot % 2 == 0));
            Assert.Equal(new double[] { 99.5, 99.5, 99.5, 99.5, 101, 100.5, 100, 99.5 }, even.Where((value, slot) => slot % 2 == 1));
            Assert.Equal((100 + 99 + 99.5) / 3, odd[1], 6);
            Assert.Equal((93.75 + 100 + 99.5) / 3, odd[15], 6);
            Assert.Equal((99.5 + 99.5 + 100) / 3, even[0], 6);
            Assert.Equal((99.5 + 101 + 96) / 3, even[8], 6);
            Assert.Equal(("odd", "even"), (oddMnemonic, evenMnemonic));
        }

        [Fact]
        public void UncompressedHalfBesideAKeySevenHalf()
        {
            // odd key 0: list A uncompressed deltas all 5 (+0.25 each), start 400; even key 7: full start value 300
            Decode(0b101_101_101_101_101_101_101_0100101100_0110010000_111_000, out double[] odd, out string oddMnemonic, out double[] even, out string evenMnemonic);

            Assert.Equal(new double[] { 300 }, even);
            Assert.Equal("ABD", evenMnemonic);
            Assert.Equal("odd", oddMnemonic);
            Assert.Equal(new[] { 100, 100.125, 100.25 }, odd.Take(3));
            Assert.Equal((101.75 + 100) / 2, odd[15]);
        }

        [Fact]
        public void MultiplierHalfWithANegativeEvenOffset()
        {
            // odd key 7: start 400 alone; even key 5: list B multiplier 3 (14 gives deltas 0 0 0 0 0 2 1, minimum -1,
            // resolution 0.5), offset 3 - 16 from the odd start: 387
            Decode(0b0000000001110_00011_0110010000_101_111, out double[] odd, out string oddMnemonic, out double[] even, out string evenMnemonic);

            Assert.Equal(new double[] { 400 }, odd);
            Assert.Equal("ABD", oddMnemonic);
            Assert.Equal(new[] { 94.75, 94.25, 94.75, 94.75, 96.75, 96.25, 95.75, 95.25 }, even.Where((value, slot) => slot % 2 == 1));
            Assert.Equal((95.25 + 94.75) / 2, even[0]);
            Assert.Equal("even", evenMnemonic);
        }

        [Fact]
        public void DisposeWritesKeyCountsAndTypeCHistograms()
        {
            string dataPath = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("INSITE_DATA_PATH", dataPath);
            try
            {
                // odd key 6: list C pattern 1 (85), decoding id 0; even key 3: list C uncompressed 42, decoding id 1
                Decode(0b0101010_1_10000_0110010000_011_110, out _, out _, out _, out _);
                Func<string, string[]> read = name => File.ReadAllLines(Directory.GetFiles(Path.Combine(dataPath, "ALDInterleaving"), name + "_*.csv").Single());
                Assert.Equal(new[] { "6,1" }, read("ALDInterleavedKeys_Odd"));
                Assert.Equal(new[] { "3,1" }, read("ALDInterleavedKeys_Even"));
                Assert.Equal(new[] { "42,1" }, read("UpperHistogram").Where(line => !line.EndsWith(",0")));
                Assert.Equal(new[] { "85,1" }, read("LowerHistogram").Where(line => !line.EndsWith(",0")));
                Assert.Equal(256, read("LowerHistogram").Length);
            }
            finally
            {
                Environment.SetEnvironmentVariable("INSITE_DATA_PATH", Folder);
            }
        }

        [Fact]
        public void DeltaHelpersDecodePatternsAndMultiplierDigits()
        {
            using (AzimuthalDecompress decompress = new AzimuthalDecompress(ToolID.ABD, true))
            {
                Assert.Equal(146UL, decompress.DecodePattern(2, 1, 8));
                Assert.Equal(ulong.MaxValue, decompress.DecodePattern(4, 1, 8));
                // 22 in base 2: digits 0 1 1 0 (least significant first) and a last quotient 1 left out
                Assert.Equal(0b000_001_001_000UL, decompress.GetActualDeltaFromMultiplier(22, 3, 2));
            }
        }
    }
}
