/*
 * Holds a set of per-key values as plain mutable fields that start at zero, null or NONE, plus an
 * enum with three members.
 */
namespace Elneto.FE.Compression
{
    internal class InterleavedKeyParameters
    {
        internal ushort OriginalKey = 0;
        internal int NumberOfBins = 0;
        internal ushort SourceDeltaBits = 0;
        internal string Mnemonic = null;
        internal ushort TargetKeyBits = 0;
        internal ushort TargetDeltaBits = 0;
        internal ushort EncodingKey = 0;
        internal byte Multiplier = 0;
        internal byte[] Pattern = null;
        internal CompressionType CompressionType = CompressionType.NONE;
    }

    internal enum CompressionType
    {
        /// <summary>
        /// Being 0, NONE is also the value any unassigned CompressionType takes.
        /// </summary>
        NONE = 0,
        PATTERN,
        MULTIPLIER
    }
}
