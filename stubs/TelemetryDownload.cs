// Stand-in for the telemetry download database (Elneto.Telemetry.Download). The server is a folder on
// this machine; the download record of a well and run is <well>/<run>.txt in it, one binned measurement
// entry "TOOL/MEASUREMENT" a line, the line's index being the entry's sub id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elneto.Telemetry.Download.Interfaces
{
    public interface ITelemetryDownloadCore
    {
        List<string> BinnedMeasurements { get; }
        void ConnectToDatabase(string server);
        void ReadDownloadRecord(string wellName, string runAlias);
        void ShutDownDatabase();
    }
}

namespace Elneto.Telemetry.Download.Models
{
    using Elneto.Telemetry.Download.Interfaces;

    public class DynamicTelemetryDownloadCore : ITelemetryDownloadCore, IDisposable
    {
        private string m_server;

        public List<string> BinnedMeasurements { get; } = new List<string>();

        public void ConnectToDatabase(string server)
        {
            if (!Directory.Exists(server))
            {
                throw new DirectoryNotFoundException("No INSITE server folder: " + server);
            }
            m_server = server;
        }

        public void ReadDownloadRecord(string wellName, string runAlias)
        {
            BinnedMeasurements.Clear();
            string record = Path.Combine(m_server, wellName, runAlias + ".txt");
            if (File.Exists(record))
            {
                BinnedMeasurements.AddRange(File.ReadAllLines(record).Select(line => line.Trim()).Where(line => line.Length > 0));
            }
        }

        public void ShutDownDatabase()
        {
            m_server = null;
        }

        public void Dispose()
        {
            ShutDownDatabase();
        }
    }
}
