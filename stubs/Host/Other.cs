// Stand-in for the host server's satellite manager, MIME sniffing, server configuration values and exception type:
// not the host's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// Supplies an exception type and two settable three-second call-center delays. It also has a
    /// MIME sniffer that recognises only RIFF/WAVE headers and ID3 or MPEG-frame headers. Its
    /// satellite manager knows no satellites, reports any satellite as disconnected, and fails
    /// every transfer with InvalidOperationException.
    /// </summary>
    public class ATException : Exception
    {
        public ATException(string a_message) : base(a_message)
        {
        }
    }
}

namespace CALBEREL.Atlas.Config
{
    /// <summary>Server configuration values (settable for tests).</summary>
    public static class ATConfigFile
    {
        public static TimeSpan CallCenterAutoBreakDelay { get; set; } = TimeSpan.FromSeconds(3);

        public static TimeSpan CallCenterAutoBreakRollbackDelay { get; set; } = TimeSpan.FromSeconds(3);
    }
}

namespace CALBEREL.Atlas.IO
{
    public static class ATMimeType
    {
        /// <summary>The MIME type read from the content's header ("audio/wav", "audio/mpeg"), else "application/octet-stream".</summary>
        public static string GetMimeType(byte[] a_content)
        {
            if (a_content != null && a_content.Length >= 12 && a_content[0] == 'R' && a_content[1] == 'I' && a_content[2] == 'F' && a_content[3] == 'F'
                && a_content[8] == 'W' && a_content[9] == 'A' && a_content[10] == 'V' && a_content[11] == 'E')
            {
                return "audio/wav";
            }
            if (a_content != null && a_content.Length >= 3 && ((a_content[0] == 'I' && a_content[1] == 'D' && a_content[2] == '3')
                || (a_content[0] == 0xFF && (a_content[1] & 0xE0) == 0xE0)))
            {
                return "audio/mpeg";
            }
            return "application/octet-stream";
        }
    }
}

namespace CALBEREL.Atlas.Satellite
{
    public enum ATConnectionState
    {
        DISCONNECTED,
        CONNECTED
    }

    public class ATSatelliteInfo
    {
        public ATConnectionState ConnectionState { get; set; }
    }

    public class ATSatelliteInfoContainer
    {
        public ATSatelliteInfo SatelliteInfo { get; set; }
    }

    public interface ISatelliteManager
    {
        IEnumerable<ATGuid> GetSatellites();
        ATSatelliteInfoContainer GetSatelliteInfo(ATGuid a_satellite);
        Task<Stream> DownloadFile(ATGuid a_satellite, string a_remotePath);
        Task UploadFile(ATGuid a_satellite, string a_localPath, string a_remotePath);
    }

    /// <summary>A host without satellites: none is known or connected, transfers fail.</summary>
    public class SatelliteManager : ISatelliteManager
    {
        public IEnumerable<ATGuid> GetSatellites()
        {
            return new ATGuid[0];
        }

        public ATSatelliteInfoContainer GetSatelliteInfo(ATGuid a_satellite)
        {
            return new ATSatelliteInfoContainer { SatelliteInfo = new ATSatelliteInfo { ConnectionState = ATConnectionState.DISCONNECTED } };
        }

        public Task<Stream> DownloadFile(ATGuid a_satellite, string a_remotePath)
        {
            return Task.FromException<Stream>(new InvalidOperationException("No satellite connected"));
        }

        public Task UploadFile(ATGuid a_satellite, string a_localPath, string a_remotePath)
        {
            return Task.FromException(new InvalidOperationException("No satellite connected"));
        }
    }
}
