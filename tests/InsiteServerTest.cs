using System;
using System.IO;

using Xunit;

// The INSITE_SERVER and INSITE_DATA_PATH settings are process-wide: tests don't run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elneto.FE.Compression.Tests
{
    /// <summary>
    /// Points INSITE_SERVER and INSITE_DATA_PATH at a stand-in server folder: current well W1, run 7, whose
    /// download record names ABD/ABD, AGA/GABITQ and AFR1/AFRMZ at sub ids 0, 1 and 2.
    /// </summary>
    public abstract class InsiteServerTest
    {
        protected static readonly string Folder = Path.Combine(Path.GetTempPath(), "insite-" + Guid.NewGuid().ToString("N"));

        static InsiteServerTest()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "W1"));
            File.WriteAllLines(Path.Combine(Folder, "current.txt"), new[] { "W1", "7" });
            File.WriteAllLines(Path.Combine(Folder, "W1", "7.txt"), new[] { "ABD/ABD", "AGA/GABITQ", "AFR1/AFRMZ" });
            Environment.SetEnvironmentVariable("INSITE_SERVER", Folder);
            Environment.SetEnvironmentVariable("INSITE_DATA_PATH", Folder);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Folder, true);
        }
    }
}
