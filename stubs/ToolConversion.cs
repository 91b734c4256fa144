// Stand-in for the outside Elneto.FE.ToolConversion library: the tool ids and tool names that AzimuthalDecompress uses.
using System.Collections.Generic;

namespace Elneto.FE.ToolConversion
{
    public enum ToolID
    {
        ABD = 1,
        AFR1,
        AGA,
        DEN1,
        XBAT,
        RBT
    }

    public class ToolIDCollection : List<ToolID>
    {
    }

    public static class ToolConversions
    {
        private static readonly Dictionary<ToolID, string> ToolNames = new Dictionary<ToolID, string>
        {
            { ToolID.ABD, "ALD" },
            { ToolID.AFR1, "AFR" },
            { ToolID.AGA, "AGA" },
            { ToolID.DEN1, "DEN" },
            { ToolID.XBAT, "XBAT" },
            { ToolID.RBT, "RBT" }
        };

        public static ToolIDCollection SensorsWithTypeAAzimuthalCompressionCollection { get; } = new ToolIDCollection { ToolID.ABD, ToolID.DEN1 };

        public static string RetrieveToolNameBasedOnToolID(ToolID tool)
        {
            string toolName;
            return ToolNames.TryGetValue(tool, out toolName) ? toolName : "";
        }

        /// <summary>
        /// Leaves the tool as it is when no tool has that name.
        /// </summary>
        public static void RetrieveToolIDBasedOnToolName(string toolName, ref ToolID tool)
        {
            foreach (KeyValuePair<ToolID, string> entry in ToolNames)
            {
                if (entry.Value == toolName)
                {
                    tool = entry.Key;
                }
            }
        }
    }
}
