using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Elneto.FE.Compression.Configuration
{
    /// <summary>
    /// The compression settings of one tool, read from the tool's file in Configuration/Data (embedded
    /// as "&lt;tool name&gt;.xml"). A binned measurement whose name starts with '#' is the interleaved one,
    /// loaded only when interleaving is enabled.
    /// </summary>
    public class CompressionConfig
    {
        public ConfigParameters ConfigParameters { get; } = new ConfigParameters();

        public CompressionConfig(string toolName, bool interleavingEnabled)
        {
            XDocument document;
            using (Stream stream = typeof(CompressionConfig).Assembly.GetManifestResourceStream(toolName + ".xml"))
            {
                document = XDocument.Load(stream);
            }

            foreach (XElement measurement in document.Root.Elements("BinnedMeasurement"))
            {
                string name = (string)measurement.Attribute("Name");
                if (name.StartsWith("#") && !interleavingEnabled)
                    continue;

                BinnedMeasurement binnedMeasurement = new BinnedMeasurement();
                foreach (XElement type in measurement.Elements("Type"))
                {
                    binnedMeasurement.Type[GetBinIndexFromNumberOfBins((int)type.Attribute("Bins"))] = new TypeProperties
                    {
                        ListProp = type.Elements("List").Select(ReadList).ToArray()
                    };
                }
                ConfigParameters.BinnedMeasurement.Add(name, binnedMeasurement);
            }
        }

        /// <summary>
        /// 4, 8 and 16 bins give 0, 1 and 2, the index into BinnedMeasurement.Type.
        /// </summary>
        public static int GetBinIndexFromNumberOfBins(int numberOfBins)
        {
            switch (numberOfBins)
            {
                case 4:
                    return 0;
                case 8:
                    return 1;
                case 16:
                    return 2;
            }
            throw new ArgumentOutOfRangeException("numberOfBins", numberOfBins, "4, 8 or 16 bins");
        }

        private static ListProperties ReadList(XElement list)
        {
            XElement start = list.Element("StartValue");
            return new ListProperties
            {
                FauxID = (string)list.Attribute("FauxID"),
                BitsPerDelta = (ushort)(int)list.Attribute("BitsPerDelta"),
                BitsForDecodingIds = (ushort)(int)list.Attribute("BitsForDecodingIds"),
                NewBitSplitAverageBitValue = (float)list.Attribute("NewBitSplitAverageBitValue"),
                OldBitSplitAverageBitValue = (float)list.Attribute("OldBitSplitAverageBitValue"),
                StartValueProp = new StartValueProperties
                {
                    Bits = (ushort)(int)start.Attribute("Bits"),
                    MinimumValue = (float)start.Attribute("MinimumValue"),
                    Resolution = (float)start.Attribute("Resolution"),
                    Location = (ushort)(int)start.Attribute("Location")
                },
                DeltaProp = list.Elements("Delta").Select(delta => new DeltaProperties
                {
                    EncodingBits = Numbers(delta, "EncodingBits").Select(value => (sbyte)value).ToArray(),
                    Patterns = Numbers(delta, "Patterns").Select(value => (byte)value).ToArray(),
                    Multiplier = (byte)((int?)delta.Attribute("Multiplier") ?? 0),
                    Minimum = (short)(int)delta.Attribute("Minimum"),
                    Resolution = (float)delta.Attribute("Resolution")
                }).ToArray()
            };
        }

        /// <summary>
        /// A space-separated list of numbers; a missing attribute is an empty list.
        /// </summary>
        private static IEnumerable<int> Numbers(XElement element, string attribute)
        {
            return ((string)element.Attribute(attribute) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
        }
    }

    public class ConfigParameters
    {
        /// <summary>
        /// The binned measurements of the tool, by name, in file order.
        /// </summary>
        public Dictionary<string, BinnedMeasurement> BinnedMeasurement = new Dictionary<string, BinnedMeasurement>();
    }

    public class BinnedMeasurement
    {
        /// <summary>
        /// One entry for each of 4, 8 and 16 bins (see CompressionConfig.GetBinIndexFromNumberOfBins).
        /// </summary>
        public TypeProperties[] Type = new TypeProperties[3];
    }

    public class TypeProperties
    {
        /// <summary>
        /// Lists A, B and C at 0, 1 and 2.
        /// </summary>
        public ListProperties[] ListProp;
    }

    public class ListProperties
    {
        public StartValueProperties StartValueProp;
        public ushort BitsPerDelta;
        public ushort BitsForDecodingIds;
        /// <summary>
        /// Indexed by the decoding id at the low end of the counter.
        /// </summary>
        public DeltaProperties[] DeltaProp;
        public string FauxID;
        public float NewBitSplitAverageBitValue;
        public float OldBitSplitAverageBitValue;
    }

    public class StartValueProperties
    {
        public ushort Bits;
        public float MinimumValue;
        public float Resolution;
        /// <summary>
        /// The 1-based bin of the start value.
        /// </summary>
        public ushort Location;
    }

    public class DeltaProperties
    {
        /// <summary>
        /// The interleaved keys of this format: position 0 uncompressed, 1 pattern, 2 and on multiplier; -1 unused.
        /// </summary>
        public sbyte[] EncodingBits;
        public byte[] Patterns;
        public byte Multiplier;
        public short Minimum;
        public float Resolution;
    }
}
