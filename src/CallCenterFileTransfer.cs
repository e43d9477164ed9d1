/*
 * Keeps call-center sound files and recordings in sync between a temporary folder under the
 * application's base directory and an optional remote satellite. Sounds arrive in batches and are
 * checked and written locally. When a satellite is configured and connected, every .wav in the
 * sound folder that has not been uploaded yet is sent to it, and each item's handler then gets the
 * combined result through a queued callback. Recordings move the other way: they are pulled from
 * the satellite, or moved from the local recordings folder, into a target folder along with any
 * matching .csv. Init sets the satellite id and clears both caches, and until it is given a
 * non-empty id everything stays local.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Satellite;
using CALBEREL.Atlas.TPL;
using ATGuid = CALBEREL.Atlas.ATGuid;

namespace CALBEREL.Atlas.CallCenter
{
    internal class CallCenterFileTransfer : ICallCenterFileTransfer
    {
        private static readonly Lazy<CallCenterFileTransfer> m_instanceFactory = new Lazy<CallCenterFileTransfer>(() => new CallCenterFileTransfer());
        /// <summary>
        /// Names of .wav files already uploaded to the satellite, and only the keys are used. Being
        /// static, it is cleared as a whole by Init, or for one name when that file is written
        /// again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> SoundDictionary = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Allows one check-and-upload at a time, so two overlapping batches cannot both see a name
        /// as missing and upload it twice.
        /// </summary>
        private static readonly SemaphoreSlim SoundFilesAsyncLock = new SemaphoreSlim(1, 1);
        
        public static ICallCenterFileTransfer Instance => m_instanceFactory.Value;

        private string m_tmpSoundDir;

        private string m_tmpRecordingsDir;
        private Guid m_satelliteID;
        private readonly ATTaskQueueEx m_eventQueue = new ATTaskQueueEx(null);

        /// <summary>
        /// Last content persisted for each sound id, used to skip rewriting a file whose bytes have
        /// not changed. It is also the lock object in PersistSoundLocally.
        /// </summary>
        private ConcurrentDictionary<Guid, byte[]> m_soundsOnXcc { get; } = new ConcurrentDictionary<Guid, byte[]>();

        private CallCenterFileTransfer()
        {
        }

        /// <summary>
        /// An empty id means no satellite is configured. Clearing both caches makes every sound be
        /// rewritten and uploaded again afterwards.
        /// </summary>
        public void Init(Guid a_satelliteID)
        {
            m_satelliteID = a_satelliteID;
            m_soundsOnXcc.Clear();
            SoundDictionary.Clear();
        }

        public async Task AddOrUpdateSoundsAsync(List<(Guid, byte[], Action<ResponseEventArgs>)> a_soundInfo)
        {
            if (a_soundInfo == null)
            {
                throw new ArgumentNullException(nameof(a_soundInfo));
            }
            // Stays false unless the upload finished, and it is read in the finally below, so
            // handlers report failure when the satellite is offline or the upload throws.
            var transferSucceeded = false;
            // The argument checks in PersistSoundLocally run outside its try, so an empty id or
            // empty content is thrown to the caller from here, and no handler is called for any
            // item in the batch.
            var soundInfos = PersistAndGetSoundInfos(a_soundInfo);
            
            try
            {
                // Without a satellite the local write is the whole job, so each handler gets only
                // its local result.
                if (!IsSatelliteConfigured)
                {
                    foreach (var info in soundInfos)
                    {
                        FireResponse(info.ResponseHandler, new ResponseEventArgs(info.Success, "file persistance result local: " + info.Message));
                    }
                    return;
                }
                try
                {
                    ISatelliteManager satelliteManager;
                    // When the satellite is not connected nothing is uploaded and
                    // transferSucceeded stays false, so every handler is told failure even if its
                    // local write worked. The files stay on disk and are sent with a later batch.
                    if (IsSatelliteConnected(out satelliteManager))
                    {
                        await UploadSoundFile(satelliteManager, new ATGuid(m_satelliteID));
                        transferSucceeded = true;
                    }
                    return;
                }
                catch (Exception ex)
                {
                    ((IATLog)Log.Module).ERROR((object)("Error moving sound file to remote: " + ex.Message));
                    return;
                }
                finally
                {
                    // This runs after a finished upload, a failed one, or the not-connected return
                    // alike. Example: a valid sound whose upload failed gets Success false with an
                    // empty message, because a successful local write leaves the message empty.
                    foreach (var info in soundInfos)
                    {
                        FireResponse(info.ResponseHandler, new ResponseEventArgs(info.Success && transferSucceeded, "file persistance result local: " + info.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                ((IATLog)Log.Module).ERROR((object)("Error moving sound file to remote: " + ex.Message));
            }
        }

        /// <summary>
        /// Returns true once the recording itself reached the target. Moving the .csv comes after
        /// that, so an error there is logged while the result stays true. Errors before that point,
        /// including an existing destination file, are logged and give false.
        /// </summary>
        public async Task<bool> SendRecordingAsync(string a_fileName, string a_targetPath)
        {
            var result = false;
            try
            {
                Directory.CreateDirectory(a_targetPath);

                var destination = Path.Combine(a_targetPath, a_fileName);
                
                if (IsSatelliteConfigured)
                {
                    ISatelliteManager satelliteManager;
                    if (IsSatelliteConnected(out satelliteManager))
                    {
                        using var sourceStream = await satelliteManager.DownloadFile(new ATGuid(m_satelliteID), "/var/lib/freeswitch/recordings/" + a_fileName);
                        
                        // CreateNew throws if the destination already exists, so an earlier copy
                        // is never overwritten, and the exception ends in the catch below.
                        using (var writer = File.Open(destination, FileMode.CreateNew))
                        {
                            await sourceStream.CopyToAsync(writer);
                        }
                        
                        result = true;
                    }
                    else
                    {
                        ((IATLog)Log.Module).WARNING(() => $"Satellite not connected, file {a_fileName} could not be downlaoded.");
                    }
                }
                else
                {
                    // Without a satellite the recording is expected in the local recordings
                    // folder. Copy then delete acts as a move, and File.Copy also refuses to
                    // overwrite.
                    var tmpFile = Path.Combine(GetTmpRecordingsDir(), a_fileName);
                    
                    File.Copy(tmpFile, destination);
                    File.Delete(tmpFile);
                    
                    result = true;
                }

                if (result)
                {
                    // The companion file has the recording's name with .csv, for example call1.wav
                    // becomes call1.csv. It is always taken from the local folder, even for
                    // downloaded recordings.
                    var csvName = Path.ChangeExtension(a_fileName, ".csv");
                    var tmpCsvFile = Path.Combine(GetTmpRecordingsDir(), csvName) ;
                    var csvDest = Path.Combine(a_targetPath, csvName);
                    if (File.Exists(tmpCsvFile))
                    {
                        File.Copy(tmpCsvFile, csvDest);
                        File.Delete(tmpCsvFile);
                    }
                }
                
            }
            catch (Exception ex)
            {
                ((IATLog)Log.Module).ERROR(() => string.Format("Error while sending recording file: {0}", ex));
            }

            return result;
        }

        public string GetTmpRecordingsDir()
        {
            // Built once from the base directory and reused on later calls.
            if (m_tmpRecordingsDir == null)
            {
                m_tmpRecordingsDir = Path.Combine(GetBaseDir(), "XCC", "recordings");
            }
            return m_tmpRecordingsDir;
        }

        /// <summary>
        /// Items are persisted in order. A failure recorded in an item's result does not stop the
        /// rest, but a thrown argument check does.
        /// </summary>
        private List<SoundInfo> PersistAndGetSoundInfos(IEnumerable<(Guid, byte[], Action<ResponseEventArgs>)> a_soundInfo)
        {
            var soundInfos = a_soundInfo.Select(x => new SoundInfo(x)).ToList();
            foreach (var info in soundInfos)
            {
                var (succeeded, message) = PersistSoundLocally(info.Id, info.Content);
                info.Success = succeeded;
                info.Message = message;
            }
            
            return soundInfos;
        }
        
        private (bool Succeeded, string Message) PersistSoundLocally(Guid a_id, byte[] a_content)
        {
            // These checks throw to the caller, and the try below only turns failures while
            // writing into a false result.
            if (a_id == Guid.Empty)
            {
                throw new ArgumentException("'a_id' may not be empty!");
            }
            if (a_content == null)
            {
                throw new ArgumentNullException(nameof(a_content));
            }
            if (a_content.Length == 0)
            {
                throw new ArgumentException("'a_content' may not be empty!");
            }
            try
            {
                var persistSucceeded = false;
                var message = "";

                // Serializes writes so two batches cannot write the same file or update the cache
                // for one id at the same time.
                lock (m_soundsOnXcc)
                {
                    try
                    {
                        var soundFileName = $"{a_id}.wav";
                        var tmpSoundFqn = Path.Combine(GetTmpSoundDir(), soundFileName);

                        // Content rejected by this check is not written and gives false with an
                        // "Unsupported format" message.
                        if (!XCCHelper.FileMaybeWAV(a_content))
                        {
                            message = "Unable to add sound " + soundFileName + " - Unsupported format";
                            ((IATLog)Log.Module).TRACE(() => message);
                        }
                        else
                        {
                            // Identical bytes already persisted for this id count as success
                            // without touching the disk.
                            if (m_soundsOnXcc.TryGetValue(a_id, out var item) && a_content.SequenceEqual(item))
                            {
                                ((IATLog)Log.Module).INFO(() => $"{this} Ignore sound {a_id} because file already exists");
                                persistSucceeded = true;
                            }
                            else
                            {
                                try
                                {
                                    // Creates the sound folder on first use, since WriteAllBytes
                                    // fails if it is missing.
                                    new FileInfo(tmpSoundFqn).Directory?.Create();

                                    File.WriteAllBytes(tmpSoundFqn, a_content);
                                    // The changed file is uploaded again on the next transfer.
                                    SoundDictionary.TryRemove(soundFileName, out _);

                                    ((IATLog)Log.Module).INFO(() => "Persisted sound " + tmpSoundFqn + " to hard drive successfully");
                                    persistSucceeded = true;
                                    // The content is recorded only after a successful write, so a
                                    // failed write is tried again next time with the same bytes.
                                    m_soundsOnXcc.AddOrUpdate(a_id, a_content, (key, val) => val.SequenceEqual(a_content) ? val : a_content);
                                }
                                catch (Exception ex)
                                {
                                    message = "Failed to add sound " + soundFileName + " - " + ex.Message;
                                    ((IATLog)Log.Module).ERROR(() => message);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ((IATLog)Log.Module).ERROR((object)ex);
                        // Rethrown so the outer catch turns it into a false result carrying the
                        // exception text.
                        throw;
                    }
                }

                return (persistSucceeded, message);
            }
            catch (Exception ex)
            {
                ((IATLog)Log.Module).ERROR(() => "Error writing sound files to XCC: " + ex.Message);
                return (false, ex.Message);
            }
        }
        
        private bool IsSatelliteConfigured => m_satelliteID != Guid.Empty;

        /// <summary>
        /// Returns true only when the loaded manager knows this satellite and reports it CONNECTED.
        /// Any exception, including a missing manager or more than one satellite with this id, is
        /// logged and gives false, and the out value may still hold the manager.
        /// </summary>
        private bool IsSatelliteConnected(out ISatelliteManager a_satelliteManager)
        {
            a_satelliteManager = null;
            try
            {
                a_satelliteManager = ATLoaderServices.GetObject("SatelliteManagement", "SatelliteManagementManager") as ISatelliteManager;
                if (a_satelliteManager == null)
                {
                    throw new Exception("Satellite manager can not be null");
                }
                var atGuid = a_satelliteManager.GetSatellites().SingleOrDefault(s => s.Guid == m_satelliteID);

                return a_satelliteManager.GetSatelliteInfo(atGuid).SatelliteInfo.ConnectionState == ATConnectionState.CONNECTED;
            }
            catch (Exception ex)
            {
                ((IATLog)Log.Module).ERROR((object)ex);
            }
            return false;
        }

        /// <summary>
        /// GetFiles throws if the sound folder has never been created, and the caller logs that as
        /// an upload error.
        /// </summary>
        private async Task UploadSoundFile(ISatelliteManager satelliteManager, ATGuid satelliteId)
        {
            // Every .wav file in the sound directory is sent, not only those in this batch.
            // SoundDictionary makes sure each file name is uploaded only once until Init clears
            // it or the file is written again.
            var tmpSoundFiles = Directory.GetFiles(GetTmpSoundDir(), "*.wav");
            foreach (var soundFile in tmpSoundFiles)
            {
                var soundFileName = Path.GetFileName(soundFile);
                
                // Taken for each file, so a file uploaded by one batch is marked done before
                // another batch checks it.
                await SoundFilesAsyncLock.WaitAsync();

                try
                {
                    if (!SoundDictionary.ContainsKey(soundFileName))
                    {
                        var soundDir = "/usr/share/freeswitch/sounds/callcenter/";
                        await satelliteManager.UploadFile(satelliteId, soundFile, soundDir + soundFileName);

                        // Marked only after UploadFile returns. A throw leaves this file and the
                        // remaining ones for a later batch, and the exception goes up to
                        // AddOrUpdateSoundsAsync.
                        SoundDictionary.TryAdd(soundFileName, true);
                    }
                }
                finally
                {
                    SoundFilesAsyncLock.Release();
                }

            }
        }

        private string GetTmpSoundDir()
        {
            if (m_tmpSoundDir == null)
            {
                m_tmpSoundDir = Path.Combine(GetBaseDir(), "XCC", "sounds", "callcenter");
            }
            return m_tmpSoundDir;
        }

        private string GetBaseDir()
        {
            // BaseDirectory normally ends with a separator, so this only drops it: C:\app\bin\
            // gives C:\app\bin.
            var baseDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            if (string.IsNullOrEmpty(baseDir))
            {
                // For a root such as C:\ GetDirectoryName returns null, so the root itself is
                // used.
                baseDir = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);
            }
            return baseDir;
        }

        /// <summary>
        /// Handlers run later through the event queue, not inside the transfer code, and an
        /// exception from a handler is logged there without reaching the caller. A missing handler
        /// or event is skipped.
        /// </summary>
        private void FireResponse(Action<ResponseEventArgs> a_action, ResponseEventArgs a_evt)
        {
            if (a_action == null || a_evt == null)
            {
                return;
            }
            m_eventQueue.EnqueueAction(delegate
            {
                try
                {
                    a_action?.Invoke(a_evt);
                }
                catch (Exception ex)
                {
                    ((IATLog)Log.Module).ERROR((object)ex);
                }
            });
        }
        
        /// <summary>
        /// Pairs one input item with the outcome of its local write, so its handler can be given
        /// that result after the upload.
        /// </summary>
        private class SoundInfo
        {
            public Guid Id { get; }
            public byte[] Content { get; }
            public Action<ResponseEventArgs> ResponseHandler { get; }
            public bool Success { get; set; }
            public string Message { get; set; }

            public SoundInfo((Guid Id, byte[] Content, Action<ResponseEventArgs> ResponseHandler) a_info)
            {
                Id = a_info.Id;
                Content = a_info.Content;
                ResponseHandler = a_info.ResponseHandler;
            }
        }
    }
}
