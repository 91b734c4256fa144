/*
 * Unpacks compressed azimuthal image counters into per-bin values, using per-tool compression
 * settings held in CompressionConfig objects keyed by ToolID. A faux ID such as "$ALD_8B_C" names
 * the tool, the bin count and the list. DecodeFauxId turns it into those three values and also
 * picks the binned-measurement key that later configuration lookups read, so it has to run before
 * the overloads that take a ToolID directly. The core path splits a counter into a start value,
 * per-bin deltas and a format key (DecompressIntermediate), then scales those fields and chains
 * them around the bins (Decompress). DecodeNewALDAlgorithm handles interleaved counters that carry
 * two keyed half-images: it rebuilds each half into the ordinary counter layout, decompresses
 * both, and fills the gaps by averaging. Key usage counts and histograms gathered along the way
 * are written to CSV files by Dispose.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Quabetro.INSITE.ClassAdi;

using Elneto.Telemetry.Download.Interfaces;
using Elneto.Telemetry.Download.Models;
using Elneto.FE.Compression.Configuration;

using Elneto.FE.ToolConversion;
using Elneto.Utilities;

namespace Elneto.FE.Compression
{
    /// <summary>
    /// Holds mutable state between calls: the current binned-measurement key, the AZI flag, the
    /// cached well and run, and the usage counters. Results of one call can therefore depend on the
    /// faux ID decoded by the call before it.
    /// </summary>
    public class AzimuthalDecompress : IDisposable
    {
        #region Private Constant Members
        /// <summary>
        /// Width of each interleaving key, so keys run from 0 to 7. The all-ones value 7 marks a
        /// half that carries a plain sensor value and has no delta block.
        /// </summary>
        private const ushort NumberOfInterleavedKeyBits = 3;
        /// <summary>
        /// Width of the even half's base delta. Subtracting 16 from the raw 0–31 value gives an
        /// offset of -16 to +15 from the odd start value.
        /// </summary>
        private const ushort NumberOfInterleavedBaseDeltaBits = 5;
        #endregion

        #region Private Readonly Members
        /// <summary>
        /// Configuration per tool. Lookups walk
        /// ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[binIndex].ListProp[listIndex],
        /// so both the tool and the current measurement key must be present for a lookup to
        /// succeed.
        /// </summary>
        private readonly Dictionary<ToolID, CompressionConfig> m_configurator = new Dictionary<ToolID, CompressionConfig>();
        #endregion

        #region Private Members
        /// <summary>
        /// Download record source. After LoadTagUDD, its BinnedMeasurements entries are read as
        /// "tool/measurement" strings, indexed by a sub ID or by a 4-bit tool index.
        /// </summary>
        private ITelemetryDownloadCore m_tagUDD;
        /// <summary>
        /// Key of the binned measurement used in configuration lookups. It is set by the
        /// constructor and overwritten by DecodeFauxId and by the AZI path in Decompress, so its
        /// value follows the last faux ID or counter decoded.
        /// </summary>
        private string m_strBinnedMeasurement = "";
        private ToolID m_decompToolID;
        /// <summary>
        /// Set by the instance DecodeFauxId when the tool segment is "AZI". It makes Decompress
        /// read the real tool from the counter's top 4 bits, and it adds 4 to the reported bit
        /// counts.
        /// </summary>
        private bool m_bFauxIDContainsAZI;
        /// <summary>
        /// Cached by InitializeWellAndRun and null until first needed.
        /// </summary>
        private string m_strWellName;
        private string m_strRunNumber;
        /// <summary>
        /// Taken by the decompression and lookup methods. C# locks re-enter on the same thread, so
        /// the nested overloads can call one another while holding it.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// Guards LoadTagUDD so the download record is read at most once per instance.
        /// </summary>
        private bool m_bDoneOnce;
        /// <summary>
        /// When set, ABD and AZI faux IDs select the "#ABD" measurement instead of "ABD".
        /// </summary>
        private bool m_bInterleavingEnabled;
        /// <summary>
        /// Built in the single-tool constructor. For each key 0–7 and each bin count 4, 8 or 16, it
        /// holds how that key's delta block is sized and expanded.
        /// </summary>
        private Dictionary<ushort, Dictionary<ushort, InterleavedKeyParameters>> m_keyToBinsToInterleavedParameters = new Dictionary<ushort, Dictionary<ushort, InterleavedKeyParameters>>();
        /// <summary>
        /// The same bin counts that ValidateParameters accepts.
        /// </summary>
        private ushort[] m_possibleNumberOfBins = { 4, 8, 16 };
        /// <summary>
        /// Per-key usage counts for the odd and even halves of decoded counters, written out by
        /// Dispose.
        /// </summary>
        private Dictionary<ushort, ulong> m_oddKeyCounter = new Dictionary<ushort, ulong>();
        private Dictionary<ushort, ulong> m_evenKeyCounter = new Dictionary<ushort, ulong>();
        /// <summary>
        /// 256-entry counts of the expanded delta values seen for the type C list. Encoding key 1
        /// is counted in the upper array and any other key in the lower one.
        /// </summary>
        private ulong[] m_upperKeyTypeCHistogram;
        private ulong[] m_lowerKeyTypeCHistogram;
        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Sets up a single tool. The order of steps matters: m_decompToolID and
        /// m_strBinnedMeasurement must be set before the key table is built, because
        /// GetKeyInformation reads the configuration through both of them.
        /// </summary>
        public AzimuthalDecompress(ToolID decompTool, bool interleavingEnabled)
        {
            m_tagUDD = new DynamicTelemetryDownloadCore();
            m_decompToolID = decompTool;
            string toolName = ToolConversions.RetrieveToolNameBasedOnToolID(decompTool);

            if (!m_configurator.ContainsKey(decompTool))
            {
                m_configurator.Add(decompTool, new CompressionConfig(toolName, interleavingEnabled));

                if (!ToolConversions.SensorsWithTypeAAzimuthalCompressionCollection.Contains(decompTool))
                {
                    //add the azi tool as well so that ALGs like AGGINC--TotalMDAzimuthal1 can work without modification.
                    m_configurator.Add(ToolID.ABD, new CompressionConfig(ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.ABD), interleavingEnabled));
                }
            }

            m_bInterleavingEnabled = interleavingEnabled;
            // Interleaved ABD uses the "#ABD" measurement. Otherwise the first entry enumerated
            // from the tool's BinnedMeasurement collection is taken, so the result depends on that
            // collection's enumeration order.
            if ( ( ToolID.ABD == decompTool ) && ( interleavingEnabled ) )
            {
                m_strBinnedMeasurement = "#ABD";
            }
            else
            {
                foreach(KeyValuePair<string, BinnedMeasurement> kc in m_configurator[decompTool].ConfigParameters.BinnedMeasurement)
                {
                    m_strBinnedMeasurement = kc.Key;
                    break;
                }
            }

            // Loops over keys 0 to 7 (2^3 values) and, for each key, builds parameters for 4, 8
            // and 16 bins. A key with no match in the configuration keeps default parameters.
            for (ushort key = 0; key < Math.Pow(2,NumberOfInterleavedKeyBits); key++)
            {
                Dictionary<ushort, InterleavedKeyParameters> binToParameters = new Dictionary<ushort, InterleavedKeyParameters>();
                for (ushort numberOfBinIndex = 0; numberOfBinIndex < m_possibleNumberOfBins.Length; numberOfBinIndex++ )
                {
                    InterleavedKeyParameters parameters = new InterleavedKeyParameters();
                    GetKeyInformation(key, m_possibleNumberOfBins[numberOfBinIndex], ref parameters);
                    binToParameters.Add(m_possibleNumberOfBins[numberOfBinIndex], parameters);
                }
                m_keyToBinsToInterleavedParameters.Add(key, binToParameters);
            }

            // Sized for expanded delta values 0–255.
            m_upperKeyTypeCHistogram = new ulong[256];
            m_lowerKeyTypeCHistogram = new ulong[256];
        }

        /// <summary>
        /// Single-tool setup with interleaving off.
        /// </summary>
        public AzimuthalDecompress(ToolID decompTool) : this(decompTool,false)
        {  }

        /// <summary>
        /// Chains to the collection constructor with interleaving off.
        /// </summary>
        public AzimuthalDecompress(ToolIDCollection decompTool) : this(decompTool, false) 
        { }

        /// <summary>
        /// Adds a configuration for each distinct tool in the collection, plus ABD, skipping
        /// duplicates. It sets no m_decompToolID, interleaving flag, key-table entries or
        /// histograms, so these keep their field defaults, and Dispose then writes no histogram
        /// files.
        /// </summary>
        public AzimuthalDecompress(ToolIDCollection decompToolCollection, bool interleavingEnabled)
        {
            m_tagUDD = new DynamicTelemetryDownloadCore();

            //build m_configurator from inputs
            foreach (ToolID tool in decompToolCollection)
            {
                string toolName = ToolConversions.RetrieveToolNameBasedOnToolID(tool);
                if (!m_configurator.ContainsKey(tool))
                {
                    m_configurator.Add(tool, new CompressionConfig(toolName, interleavingEnabled));
                }
            }

            //add the azi tool as well so that ALGs like AGGINC--TotalMDAzimuthal1 can work without modification.
            if (!m_configurator.ContainsKey(ToolID.ABD))
            {
                m_configurator.Add(ToolID.ABD, new CompressionConfig(ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.ABD), interleavingEnabled));
            }
        }

        /// <summary>
        /// Decompresses Attentuation and PhaseShift counts from the new ALD algorithm.
        /// </summary>
        /// <param name="count">The counter from Vstx01</param>
        /// <param name="numberOfBins">Number of bins with data</param>
        /// <param name="baseDelta">Whether the base delta algorithm is to used: ALD_8B_C</param>
        /// <param name="oddImage">Decompressed odd image array</param>
        /// <param name="evenImage">Decompressed even image array</param>
        public void DecodeNewALDAlgorithm(ulong count, int numberOfBins, bool baseDelta, ref double[] oddImage, ref string oddMnemonic, ref double[] evenImage, ref string evenMnemonic)
        {
            // Maps a bin count of 4, 8 or 16 to the Type index for that count.
            int binsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);

            //Resolution and # of Key Bits are identifiers that won't change for different intervals
            ushort numberofSensorBits = m_configurator[m_decompToolID].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[binsIndex].ListProp[0].StartValueProp.Bits;
            
            //loop variables
            ushort numberOfCountBitsProcessed = 0;
            ushort oddKey = 0;
            ushort evenKey = 0;
            ushort oddDeltaOrSensor = 0;
            ushort evenDeltaOrSensor = 0;

            // Layout, from the least significant bit up: odd key (3 bits), even key (3 bits), odd
            // start value (numberofSensorBits), even value (a 5-bit base delta or a full sensor
            // width, chosen by the even key), then the odd delta block and the even delta block,
            // each present only when its key is not 7.
            oddKey = (ushort)((count >> numberOfCountBitsProcessed) & (ulong)(Math.Pow(2, NumberOfInterleavedKeyBits) - 1));
            numberOfCountBitsProcessed += NumberOfInterleavedKeyBits;
            evenKey = (ushort)((count >> numberOfCountBitsProcessed) & (ulong)(Math.Pow(2, NumberOfInterleavedKeyBits) - 1));
            numberOfCountBitsProcessed += NumberOfInterleavedKeyBits;
            // The odd start value uses list 0's start-value width whatever the key.
            oddDeltaOrSensor = (ushort)((count >> numberOfCountBitsProcessed) & (ulong)(Math.Pow(2, numberofSensorBits) - 1));
            numberOfCountBitsProcessed += numberofSensorBits;

            // Per-key counts kept for the report that Dispose writes.
            if (!m_oddKeyCounter.ContainsKey(oddKey))
                m_oddKeyCounter.Add(oddKey, 0);
            if (!m_evenKeyCounter.ContainsKey(evenKey))
                m_evenKeyCounter.Add(evenKey, 0);
            m_oddKeyCounter[oddKey] += 1;
            m_evenKeyCounter[evenKey] += 1;

            if (evenKey != (ushort)(Math.Pow(2,NumberOfInterleavedKeyBits) - 1))  // even Key is a base delta
            {
                // Example: with an odd value of 100, a raw 20 gives 20-16=4, so the even value is
                // 104. A raw 10 gives ushort 10-16 = 65530, and 100+65530 cast back to ushort
                // wraps to 94, which is an offset of -6.
                evenDeltaOrSensor = (ushort)((count >> numberOfCountBitsProcessed) & (ulong)(Math.Pow(2, NumberOfInterleavedBaseDeltaBits) - 1));
                evenDeltaOrSensor -= 16;
                evenDeltaOrSensor = (ushort)(oddDeltaOrSensor + evenDeltaOrSensor);
                numberOfCountBitsProcessed += NumberOfInterleavedBaseDeltaBits;
            }
            else
            {
                // Key 7: the even half carries its own full-width start value.
                evenDeltaOrSensor = (ushort)((count >> numberOfCountBitsProcessed) & (ulong)(Math.Pow(2, numberofSensorBits) - 1));
                numberOfCountBitsProcessed += numberofSensorBits;
            }
            
            //process odd counter
            ulong oddRawDelta = 0;
            ulong oddActualDelta = 0;
            // These stay null unless the matching half is decoded.
            double[] odd = null;
            double[] even = null;
            // Key 7 means there is no odd delta block. oddImage is then left as the caller passed
            // it, and a null input falls back to the one-element result at the end.
            if (oddKey != (ushort)(Math.Pow(2, NumberOfInterleavedKeyBits) - 1))
            {
                // The parameters were precomputed per key and bin count, so only 4, 8 and 16 bins
                // are in the table.
                InterleavedKeyParameters parameters = m_keyToBinsToInterleavedParameters[oddKey][(ushort)numberOfBins];
                oddRawDelta = (count >> numberOfCountBitsProcessed) & (ulong)(Math.Pow(2, parameters.SourceDeltaBits) - 1);
                numberOfCountBitsProcessed += parameters.SourceDeltaBits;

                // Expands the raw bits into plain BitsPerDelta-wide delta fields. The start value,
                // deltas and encoding key are then reassembled in the order DecompressIntermediate
                // reads, most significant first. For example, with 8 bins, 4 delta bits and 1 key
                // bit, the start value sits above 7*4=28 delta bits, and the whole value is
                // shifted left 1 with the key in bit 0.
                oddActualDelta = PostProcessDelta(oddRawDelta, parameters);

                //create the compressed count for Decompress function
                ulong oddCompressedCount =
                    ( ( ( (ulong)(oddDeltaOrSensor) << (int)((numberOfBins - 1) * parameters.TargetDeltaBits) ) | oddActualDelta ) << parameters.TargetKeyBits ) | parameters.EncodingKey;
                // Only the type C mnemonic feeds the histograms, and the expanded delta is used as
                // the index into the 256-entry array.
                if (parameters.Mnemonic.Equals("$ALD_8B_C")) // type C
                {
                    if (parameters.EncodingKey == 1)
                        m_upperKeyTypeCHistogram[oddActualDelta] += 1;
                    else
                        m_lowerKeyTypeCHistogram[oddActualDelta] += 1;
                }
                // Goes through the faux-ID overload, which also resets m_strBinnedMeasurement and
                // the AZI flag from this mnemonic.
                odd = Decompress(oddCompressedCount, parameters.Mnemonic, baseDelta);

                oddImage = null;
                if (odd != null)
                {
                    // The odd half fills even positions 0, 2, …, 14 of a 16-slot image from the
                    // first 8 decompressed values. The odd positions are interpolated further
                    // down.
                    oddImage = new double[16];
                    for (int i = 0; i < 16; i+=2)
                        oddImage[i] = odd[i / 2];
                }
            }

            //process even counter
            ulong evenRawDelta = 0;
            ulong evenActualDelta = 0;
            if (evenKey != (ushort)(Math.Pow(2, NumberOfInterleavedKeyBits) - 1))
            {
                // Same steps as the odd half, reading the delta bits that follow the odd block.
                InterleavedKeyParameters parameters = m_keyToBinsToInterleavedParameters[evenKey][(ushort)numberOfBins];
                evenRawDelta = (count >> numberOfCountBitsProcessed) & (ulong)(Math.Pow(2, parameters.SourceDeltaBits) - 1);
                numberOfCountBitsProcessed += parameters.SourceDeltaBits;
                evenActualDelta = PostProcessDelta(evenRawDelta, parameters);

                //create the compressed count for Decompress function
                ulong evenCompressedCount = 
                    ( ( ( (ulong)(evenDeltaOrSensor)  << (int)((numberOfBins - 1) * parameters.TargetDeltaBits) ) | evenActualDelta ) << parameters.TargetKeyBits ) | parameters.EncodingKey;
                
                if (parameters.Mnemonic.Equals("$ALD_8B_C")) // type C
                {
                    if (parameters.EncodingKey == 1)
                        m_upperKeyTypeCHistogram[evenActualDelta] += 1;
                    else
                        m_lowerKeyTypeCHistogram[evenActualDelta] += 1;
                }
                // The encoding key rebuilt into the counter selects DeltaProp[Format] inside
                // Decompress.
                even = Decompress(evenCompressedCount, parameters.Mnemonic, baseDelta);

                evenImage = null;
                if (even != null)
                {
                    // The even half fills odd positions 1, 3, …, 15.
                    evenImage = new double[16];
                    for (int i = 0; i < 16; i+=2)
                        evenImage[i + 1] = even[i / 2];
                }
            }

            // Each gap at an odd position averages its two neighbours, wrapping from 15 back to 0,
            // plus the even image's value at that slot when there is one; for example, slot 1 =
            // (o[0]+o[2]+e[1])/3. Only the even slots of oddImage and the odd slots of evenImage
            // are read, so the two passes do not feed into each other.
            if (oddImage != null)
            {
                for (int i = 1; i < 16; i+=2)
                {
                    if (i == 15)
                    {
                        if (evenImage != null)
                            oddImage[i] = (oddImage[i - 1] + oddImage[0] + evenImage[i]) / 3;
                        else
                            oddImage[i] = (oddImage[i - 1] + oddImage[0])/2;
                    }
                    else
                    {
                        if (evenImage != null)
                            oddImage[i] = (oddImage[i - 1] + oddImage[i + 1] + evenImage[i]) / 3;
                        else
                            oddImage[i] = (oddImage[i - 1] + oddImage[i + 1]) / 2;
                    }
                }
            }
            // Gaps at even positions are filled the same way, with slot 0 wrapping back to slot
            // 15.
            if (evenImage != null)
            {
                for (int i = 0; i < 16; i+=2)
                {
                    if (i == 0)
                    {
                        if (oddImage != null)
                            evenImage[i] = (evenImage[15] + evenImage[i + 1] + oddImage[i]) / 3;
                        else
                            evenImage[i] = (evenImage[15] + evenImage[i + 1]) / 2;
                    }
                    else
                    {
                        if (oddImage != null)
                            evenImage[i] = (evenImage[i - 1] + evenImage[i + 1] + oddImage[i]) / 3;
                        else
                            evenImage[i] = (evenImage[i - 1] + evenImage[i + 1]) / 2;
                    }
                }
            }
            // A half with no decoded image is returned as its single start value under the
            // mnemonic "ABD". In every other case the mnemonic outputs are left unchanged.
            if (oddImage == null)
            {
                oddImage = new double[1];
                oddMnemonic = "ABD";
                oddImage[0] = oddDeltaOrSensor;
            }
            if (evenImage == null)
            {
                evenImage = new double[1];
                evenMnemonic = "ABD";
                evenImage[0] = evenDeltaOrSensor;
            }
        }

        /// <summary>
        /// Turns raw delta bits into packed deltas. Multiplier codes are expanded digit by digit,
        /// pattern codes index the configured pattern table (an index past the table gives
        /// ulong.MaxValue), and uncompressed bits pass through unchanged.
        /// </summary>
        private ulong PostProcessDelta(ulong delta, InterleavedKeyParameters parameters)
        {
            if (parameters.CompressionType == CompressionType.MULTIPLIER)
            {
                return GetActualDeltaFromMultiplier(delta, parameters.TargetDeltaBits, parameters.Multiplier);
            }
            else if (parameters.CompressionType == CompressionType.PATTERN)
            {
                if (delta < (ulong)parameters.Pattern.Length)
                {
                    return parameters.Pattern[delta];
                }
                else
                {
                    return ulong.MaxValue;
                }
            }
            else
            {
                return delta;
            }
        }

        /// <summary>
        /// Searches every list and delta entry of the current measurement for an EncodingBits slot
        /// equal to key, and the slot index picks the scheme: 0 none, 1 pattern, 2 or more
        /// multiplier. The search does not stop at a match, so the last match found wins; with no
        /// match the parameters keep their defaults.
        /// </summary>
        private void GetKeyInformation(ushort key, int numberOfBins, ref InterleavedKeyParameters parameters)
        {
            int binsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);
            for (int listIndex = 0; listIndex < m_configurator[m_decompToolID].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[binsIndex].ListProp.Length; listIndex++ )
            {
                ListProperties lists = m_configurator[m_decompToolID].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[binsIndex].ListProp[listIndex];
                for (int deltaIndex = 0; deltaIndex < lists.DeltaProp.Length; deltaIndex++)
                {
                    DeltaProperties deltas = lists.DeltaProp[deltaIndex];
                    for (int encodingBitsIndex = 0; encodingBitsIndex < deltas.EncodingBits.Length; encodingBitsIndex++)
                    {
                        if (deltas.EncodingBits[encodingBitsIndex] == key)
                        {
                            if (encodingBitsIndex == 0) //no compression
                            {
                                // Uncompressed means one full delta per bin after the first, for
                                // example 4 bits × 7 = 28 bits for 8 bins.
                                parameters.SourceDeltaBits = (ushort)(lists.BitsPerDelta * (numberOfBins - 1));
                                parameters.CompressionType = CompressionType.NONE;
                            }
                            else if (encodingBitsIndex == 1) //pattern
                            {
                                // The pattern index width is log2 of the table length, truncated,
                                // so 16 patterns give 4 bits.
                                parameters.SourceDeltaBits = (ushort)Math.Log(deltas.Patterns.Length, 2);
                                parameters.CompressionType = CompressionType.PATTERN;
                                parameters.Pattern = deltas.Patterns;
                            }
                            else  //multiplier
                            {
                                // The width is just large enough for the largest multiplier code
                                // over numberOfBins-1 digits.
                                parameters.SourceDeltaBits = GetMaxBitsRequired(deltas.Multiplier, numberOfBins);
                                parameters.CompressionType = CompressionType.MULTIPLIER;
                                parameters.Multiplier = deltas.Multiplier;
                            }
                            parameters.NumberOfBins = numberOfBins;
                            parameters.OriginalKey = key;
                            // The delta entry's position becomes the key written into the rebuilt
                            // counter.
                            parameters.EncodingKey = (ushort)deltaIndex;
                            // The list's faux ID is what DecodeNewALDAlgorithm later passes to
                            // Decompress.
                            parameters.Mnemonic = lists.FauxID;
                            parameters.TargetKeyBits = lists.BitsForDecodingIds;
                            parameters.TargetDeltaBits = lists.BitsPerDelta;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The loop runs numberOfBins-1 times, building max = max*m + (m-1). For m=3 and 4 bins,
        /// max goes 1→5→17→53, and ceil(log2 53) gives 6 bits.
        /// </summary>
        private ushort GetMaxBitsRequired(ushort multiplier, int numberOfBins)
        {
            ulong max = 1;
            for (int i = numberOfBins - 2; i >= 0; i--)
            {
                max = max * multiplier + (ulong)(multiplier - 1);
            }

            return (ushort)Math.Ceiling(Math.Log10(max) / Math.Log10(2));
        }

        /// <summary>
        /// Does a live search instead of using the precomputed table. It returns the pattern at the
        /// given index from the first delta entry whose encoding bits contain key, or
        /// ulong.MaxValue when nothing matches or the index is past the table.
        /// </summary>
        public ulong DecodePattern(byte pattern, ushort key, int numberOfBins)
        {
            int binsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);
            foreach (ListProperties list in m_configurator[m_decompToolID].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[binsIndex].ListProp)
            {
                foreach (DeltaProperties delta in list.DeltaProp)
                {
                    foreach (sbyte encodingBit in delta.EncodingBits)
                    {
                        if (encodingBit == key)
                        {
                            if (pattern < delta.Patterns.Length)
                                return delta.Patterns[pattern];
                            else
                                return ulong.MaxValue;
                        }

                    }
                }
            }

            return ulong.MaxValue;
        }

        /// <summary>
        /// Reads DeltaValue as base-multiplier digits, least significant first, and packs each
        /// digit into a bitsPerDelta field, shifting the earlier digits up. The loop ends once the
        /// quotient is 1 or less, and that last quotient is not packed. For example, 10 with
        /// multiplier 3 and 2 bits gives digit 1 and quotient 3, which is shifted to 4; then digit
        /// 0 and quotient 1, which stops the loop, so the result is 4. The multiplier must be
        /// nonzero, since modulo by zero throws.
        /// </summary>
        public ulong GetActualDeltaFromMultiplier(ulong DeltaValue, int bitsPerDelta, byte multiplier)
        {
            ulong actualDeltaValue = 0;

            while (true)
            {
                ushort remainder = (ushort)(DeltaValue % multiplier);
                actualDeltaValue |= remainder;
                DeltaValue = DeltaValue / multiplier;

                if (DeltaValue <= 1)
                    break;

                actualDeltaValue <<= bitsPerDelta;
            }

            return actualDeltaValue;
        }
        /// <summary>
        /// Opens the database only when the well or the run is still unknown, and sets SilentMode
        /// before Initialize.
        /// </summary>
        private void InitializeWellAndRun()
        {
            if (m_strWellName == null || m_strRunNumber == null)
            {
                using(AdiDB db = new AdiDB())
                {
                    db.SilentMode = true;
                    db.Initialize(ElnetoUtils.GetDefaultInsiteServer());

                    m_strWellName = db.CurrentWell;
                    m_strRunNumber = db.CurrentRun;
                }
            }
        }
        /// <summary>
        /// Uses the cached well and run with the non-base-delta scheme.
        /// </summary>
        public double[] Decompress(ulong compressedCounts, ToolID toolID, int listIndex, int numberOfBins)
        {
            lock (_locker)
            {
                InitializeWellAndRun();
                return Decompress(compressedCounts, toolID, listIndex, numberOfBins, m_strWellName, m_strRunNumber, false);
            }
        }

        /// <summary>
        /// Main path: it loads the download record, resolves AZI counters to their real tool and
        /// measurement, splits the counter, then scales the fields. Every output bin starts at
        /// -999.25 and keeps that value when validation fails or the split has the wrong length; a
        /// failed validation returns null.
        /// </summary>
        public double[] Decompress(ulong compressedCounts, ToolID toolID, int listIndex, int numberOfBins, string strWellName, string strRunNumber, bool baseDeltaAlgorithm)
        {
            lock (_locker)
            {
                // Only the first call's well and run are ever read.
                LoadTagUDD(strWellName, strRunNumber);

                if (m_bFauxIDContainsAZI == true)
                {
                    // Replaces toolID and the shared measurement key using the counter's 4-bit
                    // tool index.
                    m_strBinnedMeasurement = DetermineBinnedMeasurementForMultiAzi(compressedCounts, ref toolID, listIndex, numberOfBins);
                }

                double[] decompressedData = null;

                if (ValidateParameters(toolID, listIndex, numberOfBins))
                {
                    //retrieve the bit interval and new resolution
                    ushort[] decompressedIntermediate = DecompressIntermediate(compressedCounts, toolID, listIndex, numberOfBins);
                    decompressedData = new double[numberOfBins];

                    for (int i = 0; i < numberOfBins; i++)
                    {
                        decompressedData[i] = -999.25;
                    }

                    if (decompressedIntermediate.Length == numberOfBins + 1)
                    {
                        //the last index has the factor by which we multiplied the differences. use this number to calculate the resolution...
                        ushort Format = decompressedIntermediate[numberOfBins];
                        int nBinsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);

                        // The start value's scale and offset come from the list's StartValueProp.
                        // The delta minimum and resolution come from the delta entry selected by
                        // the decoded key, and the configured Location is 1-based.
                        float MinimumValue = m_configurator[toolID].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].StartValueProp.MinimumValue;
                        float StartResolution = m_configurator[toolID].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].StartValueProp.Resolution;
                        short DeltaMinimum = m_configurator[toolID].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].DeltaProp[Format].Minimum;
                        float DeltaResolution = m_configurator[toolID].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].DeltaProp[Format].Resolution;
                        ushort StartLocation = (ushort)(m_configurator[toolID].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].StartValueProp.Location - 1);

                        // Example: a raw start of 50 with resolution 0.5 and minimum 10 gives 35.
                        decompressedData[StartLocation] = decompressedIntermediate[0] * StartResolution + MinimumValue;
                        ushort previousbin = StartLocation;

                        // Bins are visited in a circle from the start bin, so 4 bins with Location
                        // 3 fill indices 2, 3, 0, 1. Each value is the reference bin plus (raw
                        // delta + DeltaMinimum) × DeltaResolution.
                        for (int i = 1; i < numberOfBins; i++)
                        {
                            // List C with the base delta algorithm adds every delta to the start bin. Everything else adds each delta to the previous bin.
                            if (!baseDeltaAlgorithm || listIndex != 2) { previousbin = StartLocation; }
                            StartLocation = GetNextBin(StartLocation, numberOfBins);

                            decompressedData[StartLocation] = decompressedData[previousbin] + (decompressedIntermediate[i] + DeltaMinimum) * DeltaResolution;
                        }
                    }
                }

                return decompressedData;
            }
        }
        
        /// <summary>
        /// m_bDoneOnce is set before connecting, so a failed read is not retried and the well and
        /// run passed in later calls are ignored.
        /// </summary>
        private void LoadTagUDD(string wellName, string runAlias)
        {
            lock (_locker)
            {
                if (!m_bDoneOnce)
                {
                    m_bDoneOnce = true;
                    m_tagUDD.ConnectToDatabase(ElnetoUtils.GetDefaultInsiteServer());
                    m_tagUDD.ReadDownloadRecord(wellName, runAlias);
                    m_tagUDD.ShutDownDatabase();
                }
            }
        }

        /// <summary>
        /// Splits a counter into numberOfBins+1 raw fields, reading from the most significant used
        /// bit down: the start value, then numberOfBins-1 deltas, then the decoding key as the last
        /// element. Example: 8 start bits, 4-bit deltas and 2 key bits over 4 bins make a 22-bit
        /// counter, with bits 21–14 as the start, then three 4-bit deltas, then bits 1–0 as the
        /// key. Bits above that width are ignored.
        /// </summary>
        public ushort[] DecompressIntermediate(ulong compressedCounts, ToolID tool, int listIndex, int numberOfBins)
        {
            lock (_locker)
            {
                if (numberOfBins < int.MaxValue)
                {
                    int nBinsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);
                    ushort sourceBits = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].StartValueProp.Bits;
                    ushort totalSource = (ushort)(sourceBits +
                        m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsPerDelta * (numberOfBins - 1) +
                         m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsForDecodingIds);
                    ulong remainder = 0;
                    // Each field is cast to ushort, so any field wider than 16 bits would be
                    // truncated.
                    ushort[] overflow = new ushort[numberOfBins + 1];
                    for (int i = 0; i < numberOfBins + 1; i++)
                    {
                        overflow[i] = 0;
                    }

                    overflow[0] = (ushort)Overflow(compressedCounts, sourceBits, totalSource, out remainder);
                    // totalSource shrinks by each field's width, so the next Overflow call reads
                    // the next lower field.
                    totalSource -= sourceBits;
                    ushort deltaBits = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsPerDelta;

                    for (int i = 1; i < numberOfBins; i++)
                    {
                        overflow[i] = (ushort)Overflow(remainder, deltaBits, totalSource, out remainder);
                        totalSource -= deltaBits;
                    }

                    overflow[numberOfBins] = (ushort)Overflow(remainder, m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsForDecodingIds, totalSource, out remainder);

                    return overflow;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the top BitsToShift bits of a BitsInNumber-wide value and passes the lower bits
        /// out through Remainder. Example: 182 (10110110), reading 3 of 8 bits, gives 182&gt;&gt;5
        /// = 5 as the result and 182 &amp; 31 = 22 as the remainder.
        /// </summary>
        private static ulong Overflow(ulong compressedCounts, ushort BitsToShift, ushort BitsInNumber, out ulong Remainder)
        {
            ushort ShiftAmount = (ushort)(BitsInNumber - BitsToShift);
            ulong analyzed = ((compressedCounts >> ShiftAmount) & (ulong)(Math.Pow(2, BitsToShift) - 1));
            ulong remove = (ulong)(Math.Pow(2, ShiftAmount) - 1);
            Remainder = compressedCounts & remove;
            return analyzed;
        }
        /// <summary>
        /// Moves to the next bin, wrapping to 0 after the last.
        /// </summary>
        private static ushort GetNextBin(ushort CurrentBin, int numberOfBins)
        {
            CurrentBin++;
            if (CurrentBin >= numberOfBins)
                CurrentBin = 0;

            return CurrentBin;
        }

        /// <summary>
        /// Faux-ID entry point that uses the cached well and run.
        /// </summary>
        public double[] Decompress(ulong compressedCounts, string fauxId)
        {
            lock (_locker)
            {
                InitializeWellAndRun();
                return Decompress(compressedCounts, fauxId, m_strWellName, m_strRunNumber);
            }
        }

        public double[] Decompress(ulong compressedCounts, string fauxId, bool baseDeltaAlgorithm)
        {
            lock (_locker)
            {
                InitializeWellAndRun();
                return Decompress(compressedCounts, fauxId, m_strWellName, m_strRunNumber, baseDeltaAlgorithm);
            }
        }

        /// <summary>
        /// Converts the integer run number to text.
        /// </summary>
        public double[] Decompress(ulong compressedCounts, string fauxId, string strWellName, int nRunNumber)
        {
            lock (_locker)
            {
                 return Decompress(compressedCounts, fauxId, strWellName, nRunNumber.ToString());
            }
        }

        public double[] Decompress(ulong compressedCounts, string fauxId, string strWellName, string strRunNumber)
        {
            lock (_locker)
            {
                 return Decompress(compressedCounts, fauxId, strWellName, strRunNumber, false);
            }
        }

        /// <summary>
        /// Decodes the faux ID, which also sets the shared measurement key and AZI flag, and
        /// returns null when the ID does not validate.
        /// </summary>
        public double[] Decompress(ulong compressedCounts, string fauxId, string strWellName, string strRunNumber, bool baseDeltaAlgorithm)
        {
            lock (_locker)
            {
                ToolID tool = (ToolID)0;
                int listIndex = -1;
                int numberOfBins = -1;
                double[] decompressedData = null;
                this.DecodeFauxId(fauxId, out tool, out listIndex, out numberOfBins);
                if (ValidateParameters(tool, listIndex, numberOfBins))
                {
                    decompressedData = this.Decompress(compressedCounts, tool, listIndex, numberOfBins, strWellName, strRunNumber, baseDeltaAlgorithm);
                }
                return decompressedData;
            }
        }

        /// <summary>
        /// For AZI counters, the bits above the data fields hold an index into the download
        /// record's BinnedMeasurements list, where each entry is "tool/measurement".
        /// GetNumberOfDataBits already counts the 4 index bits, so subtracting 4 gives the index's
        /// lowest bit; with 26 data bits plus 4, bits 26–29 are read. Enum.Parse throws for a tool
        /// name that is not in ToolID.
        /// </summary>
        private string DetermineBinnedMeasurementForMultiAzi(ulong compressedCounts, ref ToolID toolId, int listIndex, int numberOfBins)
        {
            lock (_locker)
            {
                if (m_tagUDD != null)
                {
                    int numberOfDataBits = GetNumberOfDataBits(toolId, listIndex, numberOfBins);

                    numberOfDataBits = numberOfDataBits - 4; // Tool is stored as the first 4 bits of the compressedCounts            
                    byte toolIndex = Convert.ToByte((compressedCounts >> numberOfDataBits) & 0xf);

                    toolId = (ToolID)Enum.Parse(typeof(ToolID), m_tagUDD.BinnedMeasurements[toolIndex].Split('/')[0]);
                    return m_tagUDD.BinnedMeasurements[toolIndex].Split('/')[1];
                }
                else
                {
                    return "";
                }
            }
        }
        /// <summary>
        /// Faux-ID form of DecompressIntermediate, returning null when the ID fails validation.
        /// </summary>
        public ushort[] DecompressIntermediate(ulong compressedCounts, string fauxId)
        {
            lock (_locker)
            {
                ToolID tool = (ToolID)0;
                int listIndex = -1;
                int numberOfBins = -1;
                this.DecodeFauxId(fauxId, out tool, out listIndex, out numberOfBins);
                ushort[] decompressedData = null;
                if (ValidateParameters(tool, listIndex, numberOfBins))
                {
                    decompressedData = this.DecompressIntermediate(compressedCounts, tool, listIndex, numberOfBins);
                }
                return decompressedData;
            }
        }

        /// <summary>
        /// Splits on '$' and '_', so "$ALD_8B_C" gives "", "ALD", "8B" and "C": the tool comes from
        /// "ALD", the last character of "8B" is dropped to get 8 bins, and "C" gives list 2. Any
        /// other piece count, an unknown list letter or a failed validation resets the outputs to
        /// 0, -1, -1, and a non-numeric bin segment throws from Convert.ToInt32. As side effects,
        /// it resets and may set m_bFauxIDContainsAZI and it replaces m_strBinnedMeasurement.
        /// </summary>
        public void DecodeFauxId(string fauxId, out ToolID tool, out int listIndex, out int numberOfBins)
        {
            lock (_locker)
            {
                m_bFauxIDContainsAZI = false;
                tool = (ToolID)0;
                listIndex = -1;
                numberOfBins = -1;

                char[] delimiterChars = { '$', '_' };

                string[] strDecodedFauxId = fauxId.Split(delimiterChars);
                if (strDecodedFauxId.Length == 4)
                {
                    string toolnameFromFauxId = strDecodedFauxId[1];
                    ToolConversions.RetrieveToolIDBasedOnToolName(toolnameFromFauxId, ref tool);

                    // Interleaved ABD and AZI select the "#ABD" measurement, and AZI also switches
                    // to the ABD tool ID. Other configured tools take their first enumerated
                    // measurement, and unconfigured tools leave the key unchanged.
                    if ((toolnameFromFauxId == ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.ABD)) && m_bInterleavingEnabled)
                    {
                        m_strBinnedMeasurement = "#ABD";
                    }
                    else if (toolnameFromFauxId == "AZI")
                    {
                        toolnameFromFauxId = ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.ABD);
                        ToolConversions.RetrieveToolIDBasedOnToolName(toolnameFromFauxId, ref tool);

                        if (m_bInterleavingEnabled)
                        {
                            m_strBinnedMeasurement = "#ABD";
                        }
                        else
                        {
                            m_strBinnedMeasurement = "ABD";
                        }

                        m_bFauxIDContainsAZI = true;
                    }
                    else if (m_configurator.ContainsKey(tool))
                    {
                        foreach (KeyValuePair<string, BinnedMeasurement> kc in m_configurator[tool].ConfigParameters.BinnedMeasurement)
                        {
                            m_strBinnedMeasurement = kc.Key;
                            break;
                        }
                    }

                    string strbinnumber = strDecodedFauxId[2].Substring(0, strDecodedFauxId[2].Length - 1);
                    numberOfBins = Convert.ToInt32(strbinnumber);
                    if (strDecodedFauxId[3] == "A")
                    {
                        listIndex = 0;
                    }
                    else if (strDecodedFauxId[3] == "B")
                    {
                        listIndex = 1;
                    }
                    else if (strDecodedFauxId[3] == "C")
                    {
                        listIndex = 2;
                    }
                }

                if (!ValidateParameters(tool, listIndex, numberOfBins))
                {
                    tool = (ToolID)0;
                    listIndex = -1;
                    numberOfBins = -1;
                }
            }
        }

        /// <summary>
        /// Static variant that returns the measurement key instead of storing it. The key is chosen
        /// from a fixed table of names and stays "" for tools not listed, and "AZI" is renamed to
        /// the ABD tool name before the ID lookup.
        /// </summary>
        public static void DecodeFauxId(string fauxId, bool Interleaved, out ToolID tool, out int listIndex, out int numberOfBins, out string strBinnedMeasurement, out bool bFauxIDContainsAZI)
        {
            bFauxIDContainsAZI = false;
            tool = (ToolID)0;
            listIndex = -1;
            numberOfBins = -1;
            strBinnedMeasurement = "";

            char[] delimiterChars = { '$', '_' };

            string[] strDecodedFauxId = fauxId.Split(delimiterChars);
            if (strDecodedFauxId.Length == 4)
            {
                string toolnameFromFauxId = strDecodedFauxId[1];

                // Tool names are compared with names from ToolConversions, and the first branch
                // that matches wins.
                if (toolnameFromFauxId == ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.AFR1))
                {
                    strBinnedMeasurement = "AFRMZ";
                }
                else if ((toolnameFromFauxId == ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.ABD)) && Interleaved)
                {
                    strBinnedMeasurement = "#ABD";
                }
                else if (toolnameFromFauxId == ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.ABD))                
                {
                    strBinnedMeasurement = "ABD";
                }
                else if (toolnameFromFauxId == "AZI")
                {
                    toolnameFromFauxId = ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.ABD);

                    if (Interleaved)
                    {
                        strBinnedMeasurement = "#ABD";
                    }
                    else
                    {
                        strBinnedMeasurement = "ABD";
                    }

                    bFauxIDContainsAZI = true;
                }
                else if (toolnameFromFauxId == ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.AGA))
                {
                    strBinnedMeasurement = "GABITQ";
                }
                else if (toolnameFromFauxId == ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.DEN1))
                {
                    strBinnedMeasurement = "ABD";
                }
                else if (toolnameFromFauxId == ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.XBAT))
                {
                    strBinnedMeasurement = "XBRADIHZ";
                }
                else if (toolnameFromFauxId == ToolConversions.RetrieveToolNameBasedOnToolID(ToolID.RBT))
                {
                    strBinnedMeasurement = "CIHSAZ";
                }

                ToolConversions.RetrieveToolIDBasedOnToolName(toolnameFromFauxId, ref tool);

                string strbinnumber = strDecodedFauxId[2].Substring(0, strDecodedFauxId[2].Length - 1);
                numberOfBins = Convert.ToInt32(strbinnumber);
                if (strDecodedFauxId[3] == "A")
                {
                    listIndex = 0;
                }
                else if (strDecodedFauxId[3] == "B")
                {
                    listIndex = 1;
                }
                else if (strDecodedFauxId[3] == "C")
                {
                    listIndex = 2;
                }
            }

            if (!ValidateParameters(tool, listIndex, numberOfBins))
            {
                tool = (ToolID)0;
                listIndex = -1;
                numberOfBins = -1;
            }
        }

        /// <summary>
        /// Inverse of DecodeFauxId: a tool named "ALD" with 8 bins and list 2 gives "$ALD_8B_C".
        /// Returns "" when the parameters fail validation.
        /// </summary>
        public static string EncodeFauxId(ToolID tool, int listIndex, int numberOfBins)
        {
            string fauxId = "";
            if (ValidateParameters(tool, listIndex, numberOfBins))
            {
                string toolname = ToolConversions.RetrieveToolNameBasedOnToolID(tool);
                string set = "?";
                if (listIndex == 0)
                    set = "A";
                else if (listIndex == 1)
                    set = "B";
                else if (listIndex == 2)
                    set = "C";

                fauxId = string.Format("${0}_{1}B_{2}", toolname, numberOfBins, set);
            }
            return fauxId;
        }

        /// <summary>
        /// Counter width is start bits + (bins-1) × delta bits + key bits, for example 8 + 3×4 + 2
        /// = 22 for 4 bins, and the AZI tool index adds 4. This reads the current measurement key,
        /// so the faux ID must be decoded first.
        /// </summary>
        public int GetNumberOfDataBits(ToolID tool, int listIndex, int numberOfBins)
        {
            lock (_locker)
            {
                int numberOfBits = -1;
                if (ValidateParameters(tool, listIndex, numberOfBins))
                {
                    int nBinsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);
                    ushort sourceBits = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].StartValueProp.Bits;
                    ushort deltaBits = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsPerDelta;
                    ushort encoderBits = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsForDecodingIds;
                    if (sourceBits > 0 && deltaBits > 0 && encoderBits > 0)
                    {
                        numberOfBits = sourceBits + (numberOfBins - 1) * deltaBits + encoderBits;
                    }

                    if (m_bFauxIDContainsAZI == true)
                    {
                        numberOfBits += 4; // Tool index comes from first 4 bits of counter
                    }
                }
                return numberOfBits;
            }
        }

        /// <summary>
        /// Decodes first so that the measurement key and AZI flag match this faux ID.
        /// </summary>
        public int GetNumberOfDataBits(string fauxId)
        {
            lock (_locker)
            {
                ToolID tool = (ToolID)0;
                int listIndex = -999;
                int numberOfBins = -999;
                this.DecodeFauxId(fauxId, out tool, out listIndex, out numberOfBins);
                int numberOfBits = -1;
                if (ValidateParameters(tool, listIndex, numberOfBins))
                {
                    numberOfBits = this.GetNumberOfDataBits(tool, listIndex, numberOfBins);
                }
                return numberOfBits;
            }
        }

        /// <summary>
        /// Static counterpart that builds a new CompressionConfig on each call instead of using
        /// m_configurator. outputBits is one start-width value per bin, for example 8 bits × 4 bins
        /// = 32.
        /// </summary>
        public static void GetNumberInputOutputDataBits(ToolID tool, bool Interleaved, int listIndex, int numberOfBins, string strBinnedMeasurement, bool bFauxIDContainsAZI, out int inputBits, out int outputBits)
        {
            inputBits = -1;
            outputBits = -1;
            if (ValidateParameters(tool, listIndex, numberOfBins))
            {
                int nBinsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);

                CompressionConfig configurator = new CompressionConfig(ToolConversions.RetrieveToolNameBasedOnToolID(tool), Interleaved);

                ushort sourceBits = configurator.ConfigParameters.BinnedMeasurement[strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].StartValueProp.Bits;
                ushort deltaBits = configurator.ConfigParameters.BinnedMeasurement[strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsPerDelta;
                ushort encoderBits = configurator.ConfigParameters.BinnedMeasurement[strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsForDecodingIds;
                if (sourceBits > 0 && deltaBits > 0 && encoderBits > 0)
                {
                    inputBits = sourceBits + (numberOfBins - 1) * deltaBits + encoderBits;
                }

                if (bFauxIDContainsAZI == true)
                {
                    inputBits = inputBits + 4; // Tool index comes from first 4 bits of counter
                }

                outputBits = sourceBits * numberOfBins;
            }
        }

         /// <summary>
         /// The image name is the tool name plus " Image", or "AZI Image" for AZI IDs. Both bit
         /// counts stay -1 when the ID fails validation.
         /// </summary>
         public static void GetNumberInputOutputDataBitsAndImageName(string fauxId, bool Interleaved, out int inputBits, out int outputBits, out string imageName)
        {
            ToolID tool = (ToolID)0;
            int listIndex = -999;
            int numberOfBins = -999;
            string strBinnedMeasurement = "";
            bool bFauxIDContainsAZI = false;

            DecodeFauxId(fauxId, Interleaved, out tool, out listIndex, out numberOfBins, out strBinnedMeasurement, out bFauxIDContainsAZI);

            imageName = ToolConversions.RetrieveToolNameBasedOnToolID(tool) + " Image";

            if (bFauxIDContainsAZI == true)
            {
                imageName = "AZI Image";
            }
            inputBits = -1;
            outputBits = -1;
            if (ValidateParameters(tool, listIndex, numberOfBins))
            {
               GetNumberInputOutputDataBits(tool, Interleaved, listIndex, numberOfBins, strBinnedMeasurement, bFauxIDContainsAZI, out inputBits, out outputBits);
            }
        }


        /// <summary>
        /// Don't expect to call this method directly. 
        /// This is a stop gap to allow for GRC to work for testing purposes.
        /// </summary>
        public ToolID LookupToolType(int subId, string wellName, string runAlias)
        {
            // Parses the tool part of entry subId as a ToolID name. Any failure, such as an index
            // out of range, a missing entry or an unknown name, is caught and gives (ToolID)0.
            lock (_locker)
            {
                LoadTagUDD(wellName, runAlias);
                ToolID toolType = (ToolID)0;
                try
                { 
                    string strToolName = m_tagUDD.BinnedMeasurements[subId].Split('/')[0];
                    toolType = (ToolID)Enum.Parse(typeof(ToolID), strToolName); 
                }
                catch (Exception) 
                { 
                }
                
                return toolType;
            }
        }

        /// <summary>
        /// Don't expect to call this method directly. 
        /// This is a stop gap to allow for GRC to work for testing purposes.
        /// </summary>
        public string LookupBinnedMeasurementVDFItem(int subId, string wellName, string runAlias)
        {
            // Returns the measurement part after '/' of entry subId, or "" when the entry is
            // missing or has no '/'.
            lock (_locker)
            {
                LoadTagUDD(wellName, runAlias);
                string vdf = "";
                try
                { 
                    vdf = m_tagUDD.BinnedMeasurements[subId].Split('/')[1]; 
                }
                catch (Exception) 
                { 
                }
                return vdf;
            }
        }

        /// <summary>
        /// Returns 0 when the faux ID fails validation.
        /// </summary>
        public int GetBitsPerDelta(string fauxId)
        {
            lock (_locker)
            {
                ToolID tool = (ToolID)0;
                int listIndex = -999;
                int numberOfBins = -999;
                this.DecodeFauxId(fauxId, out tool, out listIndex, out numberOfBins);
                ushort BitsPerDelta = 0;
                if (ValidateParameters(tool, listIndex, numberOfBins))
                {
                    int nBinsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);
                    BitsPerDelta = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsPerDelta;
                }
                return Convert.ToInt32(BitsPerDelta);
            }
        }

        /// <summary>
        /// Counts the 4-bit groups the counter spans, rounded up through (3 + bits) / 4, so 22 bits
        /// give 25/4 = 6. The AZI tool index adds one more group.
        /// </summary>
        public int GetNumberOfDataIntervalsInListForThisFauxId(string fauxId)
        {
            lock (_locker)
            {
                int numberOfDataIntervalsInListForThisFauxId = -1;
                ToolID tool = (ToolID)0;
                int listIndex = -999;
                int numberOfBins = -999;
                this.DecodeFauxId(fauxId, out tool, out listIndex, out numberOfBins);
                if (ValidateParameters(tool, listIndex, numberOfBins))
                {
                    int nBinsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);
                    ushort StartBit = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].StartValueProp.Bits;
                    ushort DeltaBitsNum = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsPerDelta;
                    ushort KeyBits = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].BitsForDecodingIds;
                    numberOfDataIntervalsInListForThisFauxId = (3 + StartBit + KeyBits + (numberOfBins - 1) * DeltaBitsNum) / 4;
                    if (m_bFauxIDContainsAZI == true)
                    {
                        numberOfDataIntervalsInListForThisFauxId++; // Tool index comes from first 4 bits of counter
                    }
                }
                return numberOfDataIntervalsInListForThisFauxId;
            }
        }

        /// <summary>
        /// Accepts a tool whose low byte is nonzero and which is not 57, a list index of 0–2, and
        /// 4, 8 or 16 bins.
        /// </summary>
        private static bool ValidateParameters(ToolID tool, int listIndex, int numberOfBins)
        {
            if ((byte)tool == 0 || tool == (ToolID)57)
            {
                return false;
            }
            if (listIndex < 0 || listIndex > 2)
            {
                return false;
            }
            switch (numberOfBins)
            {
                case 4:
                case 8:
                case 16:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the list's configured average bit value for the new or the old bit split, or 0
        /// when the faux ID fails validation.
        /// </summary>
        public float GetAverageBitValue(string fauxId, bool newBitSplit)
        {
            lock (_locker)
            {
                float averageBitValue = 0;
                ToolID tool = (ToolID)0;
                int listIndex = -1;
                int numberOfBins = -1;
                this.DecodeFauxId(fauxId, out tool, out listIndex, out numberOfBins);
                if (ValidateParameters(tool, listIndex, numberOfBins))
                {
                    int nBinsIndex = CompressionConfig.GetBinIndexFromNumberOfBins(numberOfBins);
                    if (newBitSplit)
                    {
                        averageBitValue = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].NewBitSplitAverageBitValue;
                    }
                    else
                    {
                        averageBitValue = m_configurator[tool].ConfigParameters.BinnedMeasurement[m_strBinnedMeasurement].Type[nBinsIndex].ListProp[listIndex].OldBitSplitAverageBitValue;
                    }

                }
                return averageBitValue;
            }
        }

        /// <summary>
        /// Closes the download core, then writes reports into the ALDInterleaving folder under the
        /// data path: one "key,count" CSV per half and two 256-row histogram CSVs, each file name
        /// stamped with the current time. Afterwards the counters are cleared and the histograms
        /// set to null, so a second call, such as the one from the finalizer, does not write them
        /// again.
        /// </summary>
        public void Dispose()
        {
            if (m_tagUDD != null)
            {
                this.m_tagUDD.ShutDownDatabase();
                ((IDisposable)this.m_tagUDD).Dispose();
            }

            // The folder is created even when there is nothing to write.
            if(!Directory.Exists(ElnetoUtils.GetInsiteDataPath() + "/ALDInterleaving"))
                Directory.CreateDirectory(ElnetoUtils.GetInsiteDataPath() + "/ALDInterleaving");

            if (m_oddKeyCounter != null && m_oddKeyCounter.Count > 0)
            {
                StreamWriter writeKeyCounter = new StreamWriter(ElnetoUtils.GetInsiteDataPath() + "/ALDInterleaving/ALDInterleavedKeys_Odd_" + ElnetoUtils.DateTimeToELS(DateTime.Now) + ".csv");
                foreach (ushort key in m_oddKeyCounter.Keys)
                {
                    writeKeyCounter.WriteLine(key + "," + m_oddKeyCounter[key]);
                }
                if (writeKeyCounter != null)
                {
                    writeKeyCounter.Close();
                    writeKeyCounter.Dispose();
                }

                m_oddKeyCounter.Clear();
            }
            if (m_evenKeyCounter != null && m_evenKeyCounter.Count > 0)
            {
                StreamWriter writeKeyCounter = new StreamWriter(ElnetoUtils.GetInsiteDataPath() + "/ALDInterleaving/ALDInterleavedKeys_Even_" + ElnetoUtils.DateTimeToELS(DateTime.Now) + ".csv");
                foreach (ushort key in m_evenKeyCounter.Keys)
                {
                    writeKeyCounter.WriteLine(key + "," + m_evenKeyCounter[key]);
                }
                if (writeKeyCounter != null)
                {
                    writeKeyCounter.Close();
                    writeKeyCounter.Dispose();
                }

                m_evenKeyCounter.Clear();
            }

            // The histograms are null after the collection constructor or after an earlier Dispose
            // has written them.
            if (m_upperKeyTypeCHistogram != null && m_lowerKeyTypeCHistogram != null)
            {
                StreamWriter upperWrite = new StreamWriter(ElnetoUtils.GetInsiteDataPath() + "/ALDInterleaving/UpperHistogram_" + ElnetoUtils.DateTimeToELS(DateTime.Now) + ".csv");
                StreamWriter lowerWrite = new StreamWriter(ElnetoUtils.GetInsiteDataPath() + "/ALDInterleaving/LowerHistogram_" + ElnetoUtils.DateTimeToELS(DateTime.Now) + ".csv");
                for (int i = 0; i < this.m_upperKeyTypeCHistogram.Length; i++)
                {
                    upperWrite.WriteLine(i + "," + this.m_upperKeyTypeCHistogram[i]);
                    lowerWrite.WriteLine(i + "," + this.m_lowerKeyTypeCHistogram[i]);
                }
                upperWrite.Close();
                upperWrite.Dispose();
                lowerWrite.Close();
                lowerWrite.Dispose();
                this.m_upperKeyTypeCHistogram = null;
                this.m_lowerKeyTypeCHistogram = null;
            }
        }

        /// <summary>
        /// Runs Dispose on collection, so the reports are written even when Dispose was never
        /// called explicitly.
        /// </summary>
        ~AzimuthalDecompress()
        {
            Dispose();
        }
        #endregion
    }
}
