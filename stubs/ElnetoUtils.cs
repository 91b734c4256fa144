// Stand-in for the outside Elneto.Utilities library: the INSITE server and data path come from the
// INSITE_SERVER and INSITE_DATA_PATH settings of the environment.
using System;
using System.IO;

namespace Elneto.Utilities
{
    public static class ElnetoUtils
    {
        public static string GetDefaultInsiteServer()
        {
            return Environment.GetEnvironmentVariable("INSITE_SERVER");
        }

        public static string GetInsiteDataPath()
        {
            return Environment.GetEnvironmentVariable("INSITE_DATA_PATH") ?? Path.GetTempPath();
        }

        /// <summary>
        /// A time stamp fit for a file name.
        /// </summary>
        public static string DateTimeToELS(DateTime time)
        {
            return time.ToString("yyyyMMdd_HHmmss_fff");
        }
    }
}
