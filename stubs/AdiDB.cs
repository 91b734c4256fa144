// Stand-in for the INSITE database client (Quabetro.INSITE.ClassAdi). The server is a folder on this
// machine; its current.txt holds the current well on line 1 and the current run on line 2.
using System;
using System.IO;

namespace Quabetro.INSITE.ClassAdi
{
    public class AdiDB : IDisposable
    {
        public bool SilentMode { get; set; }
        public string CurrentWell { get; private set; }
        public string CurrentRun { get; private set; }

        public void Initialize(string server)
        {
            string[] lines = File.ReadAllLines(Path.Combine(server, "current.txt"));
            CurrentWell = lines[0].Trim();
            CurrentRun = lines[1].Trim();
        }

        public void Dispose()
        {
        }
    }
}
