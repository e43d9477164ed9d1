using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.CallCenter
{
    interface ICallCenterFileTransfer
    {
        /// <summary>
        /// Initializes the File Transfer Modul (once at first loading)
        /// </summary>
        /// <param name="a_satelliteID"></param>
        void Init(Guid a_satelliteID);

        /// <summary>
        /// Each tuple carries a sound's Guid, its file bytes and a callback for that sound's
        /// response.
        /// </summary>
        Task AddOrUpdateSoundsAsync(List<(Guid, byte[], Action<ResponseEventArgs>)> a_soundInfo);

        Task<bool> SendRecordingAsync(string a_fileName, string a_target);

        string GetTmpRecordingsDir();
    }
}
