/*
 * Keeps one call-center container in step with a lower telephony connection. The constructor
 * builds the container's users and queues from configuration. Init then wires up the connection,
 * and the queue configuration is pushed once the connection reports Up. Agent and queue events
 * from the connection are filtered to this container and handed to a single task queue, which
 * handles them one at a time. Two timers run in the background: one prunes finished or stale
 * caller-info records, and one publishes queue waiting times. Deinit undoes the wiring, stops the
 * timers and workers, and announces that the container was removed.
 */
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.TPL;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.CallCenter.API;

namespace CALBEREL.Atlas.CallCenter
{
    partial class CCContainer
    {
        #region Constructors

        /// <summary>
        /// Builds the in-memory state only and does not talk to the lower connection; Init must be
        /// called afterwards to bring the container up.
        /// </summary>
        public CCContainer (CCConfigurationContainer a_container)
        {
            m_containerConfig = a_container;
            ID = a_container.ID;
            Name = a_container.Name;
            Initialized = false;

            m_lower = CallCenterXccConnection.Instance;
            m_initReady = false;

            // user
            foreach (CCConfigurationUser user in a_container.Users)
            {
                // Only configured users flagged as call-center users become members; the result of
                // TryAddUser is discarded, so a failed or duplicate user is silently skipped.
                if (user.IsCallCenterUser)
                {
                    TryAddUser(user, out _);
                }
            }

            // queue
            foreach (CCConfigurationQueue q in a_container.Queues)
            {
                CCQueue newQueue = new CCQueue(q, this);

                // A null result leaves the new queue's calling data untouched; otherwise each
                // entry becomes a (number, comment) pair in the same order.
                var queueCallingNumbers = CallCenter.Instance.GetQueueCallingNumber(q.ID);
                if (queueCallingNumbers != null)
                {
                    List<(string, string)> items = new List<(string, string)>();
                    foreach (var item in queueCallingNumbers)
                        items.Add((item.CallingNumber, item.Comment));

                    newQueue.ChangeCallingData(items);

                }

                // With a duplicate queue ID the first queue is kept and the error is logged, and
                // the queue counter is raised only for queues actually added.
                if (!m_queues.TryAdd(q.ID, newQueue))
                    Log.Module.ERROR(() => $"{this} Could not add queue:{q.Name}!");
                else
                    PerformanceCounterServices.Instance.IncCountOfQueues();


                // This runs for every configured queue, including one that was rejected above as a
                // duplicate.
                AddOrUpdateScheduledCollection(q);
            }
        }

        #endregion // Constructors

        #region Properties

        public Guid ID
        {
            get;
            private set;
        }

        public string Name
        {
            get;
            private set;
        }

        public bool Initialized
        {
            get;
            private set;
        }

        public IReadOnlyDictionary<ATUri, CCContainerUser> User
        {
            get { return m_user; }
        }

        /// <summary>
        /// Builds a fresh snapshot list on each call without taking m_syncRoot, so later additions
        /// or removals do not affect a list already returned.
        /// </summary>
        internal List<CCQueue> Queues
        {
            get { return m_queues.Values.ToList(); }
        }

        /// <summary>
        /// Returns a new list on every call, copied while holding m_syncRoot.
        /// </summary>
        internal List<Guid> QueueIDs
        {
            get
            {
                List<Guid> queueIds = new List<Guid>();
                lock (m_syncRoot)
                    foreach (var q in m_queues)
                        queueIds.Add(q.Value.ID);

                return queueIds;
            }
        }

        #endregion // Properties

        #region internal methods
        /// <summary>
        /// Builds a transfer object for the container under m_syncRoot. A user may appear in both
        /// the supervisor and the prospective-agent lists, because the two role checks are
        /// independent. Any exception is logged and the method returns null, so callers such as
        /// Init can pass a null DTO onward.
        /// </summary>
        internal ATCallCenterContainerDTO GetInterfaceObject()
        {
            try
            {
                lock (m_syncRoot)
                {
                    ATCallCenterContainerDTO containerDto = new ATCallCenterContainerDTO()
                    {
                        ID = ID,
                        Name = Name
                    };

                    List<ATCallCenterSuperVisorDTO> superVisors = new List<ATCallCenterSuperVisorDTO>();
                    List<ATCallCenterQueueDTO> queues = new List<ATCallCenterQueueDTO>();
                    List<ATCallCenterBaseUserDTO> agents = new List<ATCallCenterBaseUserDTO>();


                    foreach (var user in m_user.Values)
                    {
                        if (user.IsSuperVisor)
                            superVisors.Add(user.GetSuperVisorDTO());
                        if (user.IsProspectiveAgent)
                            agents.Add(new ATCallCenterBaseUserDTO() { XmppAddress = user.XPhoneXmppAddress, UserGuid = user.XPhoneUserGuid });
                    }

                    foreach (var q in m_queues.Values)
                    {
                        queues.Add(q.GetQueueDto());
                    }

                    containerDto.SuperVisors = superVisors;
                    containerDto.ProspectiveAgents = agents;
                    containerDto.Queues = queues;

                    return containerDto;
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"{this} {ex}");
            }

            return null;
        }

        /// <summary>
        /// The order matters: the lower connection is brought up first, then the calling-number
        /// subscription and timers are started, and finally one ContainerAdded event is raised per
        /// member user. A failure at any step is logged, and the steps after it are skipped.
        /// </summary>
        internal void Init()
        {
            try
            {
                InitLower();

                CallCenter.Instance.OnQueueCallingNumberChanged += OnQueueCallingNumberChanged;


                // Caller-info sweep: the first run is after 5 minutes, then it repeats every 30
                // seconds. Events are gathered under the lock and raised only after the lock is
                // released, so event handlers never run while m_syncRoot is held.
                m_callInfoTimer = new Timer((a_state) =>
                {
                    try
                    {
                        List<EventArgs> evts = new List<EventArgs>();
                        lock (m_syncRoot)
                        {
                            Log.Module.TRACE(() => $"{this} CallInfo Checking calls in queue for info events", ATLogEventType.None);

                            CCCallerInfoData[] activeCalls = m_callInfo.Values.ToArray();
                            for (int index = 0; index < activeCalls.Length; index++)
                            {
                                var call = activeCalls[index];
                                if (call.QueueExtendedLoggingEnabled)
                                {
                                    Log.Module.WARNING(() => $"{this} Extended logging is enabled!");
                                    Log.Module.TRACE(() => $"{this} {call}", ATLogEventType.None);
                                }

                                // A call that ended less than 2 minutes ago is left alone for now,
                                // even if finished. For example, a call that ended 90 s ago is
                                // skipped and is looked at again on a later tick.
                                if (call.End != DateTime.MinValue && DateTime.UtcNow - call.End < TimeSpan.FromMinutes(2))
                                    continue;

                                // A finished call is removed and reported with the End flag. Each
                                // TryRemove guards against the entry having already gone, so no
                                // event is duplicated.
                                if (call.IsFinished && m_callInfo.TryRemove(call.CallID, out CCCallerInfoData finishedCall))
                                {
                                    Log.Module.TRACE(() => $"{this} CallInfo(count:{m_callInfo.Count}) finished {finishedCall.CallerNumber} Start:{finishedCall.Start.ToString("dd.MM.yyyy HH:mm:ss")} stopped:{finishedCall.End.ToString("dd.MM.yyyy HH:mm:ss")}", ATLogEventType.None);
                                    evts.Add(finishedCall.GetInfoEventArgs(Info.ATCallCenterInfoEventChangedFlags.End));
                                }
                                else if (call.End != DateTime.MinValue && DateTime.UtcNow - call.End > TimeSpan.FromHours(4) && m_callInfo.TryRemove(call.CallID, out CCCallerInfoData wrapUpTimedOutCall))
                                {
                                    call.ForceToFinish();
                                    Log.Module.ERROR(() => $"{this} CallInfo finished because end-wrapup-timeout {wrapUpTimedOutCall.CallerNumber} started:{wrapUpTimedOutCall.Start.ToString("dd.MM.yyyy HH:mm:ss")} stopped:{wrapUpTimedOutCall.End.ToString("dd.MM.yyyy HH:mm:ss")}");

                                }
                                else if (DateTime.UtcNow - call.Start > TimeSpan.FromHours(6) && m_callInfo.TryRemove(call.CallID, out CCCallerInfoData startTimedOutCall))
                                {
                                    call.ForceToFinish();
                                    Log.Module.ERROR(() => $"{this} CallInfo finished because start-timeout {startTimedOutCall.CallerNumber} started:{startTimedOutCall.Start.ToString("dd.MM.yyyy HH:mm:ss")}");
                                }
                            }
                        }

                        foreach (var infoEvent in evts)
                        {
                            CallCenterData.Instance.FireInfoEvent(infoEvent);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(() => $"{this} {ex}");
                    }

                }, null, TimeSpan.FromSeconds(300), TimeSpan.FromSeconds(30));

                // Waiting-time publisher: the first run is after 60 seconds, then it repeats every
                // 10 seconds. Each queue has its own try/catch, so one failing queue does not stop
                // the others from being reported.
                m_waitingTimeTimer = new Timer((a_state) =>
                {
                    try
                    {
                        foreach (CCQueue q in m_queues.Values.ToArray())
                        {
                            // These are the starting values passed by ref. An event is raised only
                            // when TryGetNewWaitingTimeData returns true.
                            TimeSpan waitingTime = TimeSpan.MinValue;
                            bool isPreview = false;
                            string calledAgentInfo = string.Empty;
                            try
                            {
                                if (q.TryGetNewWaitingTimeData(ref waitingTime, ref isPreview, ref calledAgentInfo))
                                    FireQueueEvent(new ATCallCenterQueueWaitingTimeDataChangedEventArgs(q.ID, ID, waitingTime, isPreview,calledAgentInfo));
                            }
                            catch (Exception ex)
                            {
                                Log.Module.ERROR(() => $"{this} {ex}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Module.ERROR(() => $"{this} {ex}");
                    }

                }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(10));

                foreach (var kp in m_user)
                {
                    // A fresh DTO is built for each user, keyed by that user's address, and it may
                    // be null if GetInterfaceObject failed.
                    ATCallCenterContainerAddedEventArgs res = new ATCallCenterContainerAddedEventArgs(ID, kp.Key, GetInterfaceObject());
                    FireContainerEvent(res);
                }
            }
            catch (Exception ex1)
            {
                Log.Module.ERROR(() => $"{this} {ex1}");
            }
        }

        /// <summary>
        /// Unsubscribes from calling-number changes before tearing down, so none of those changes
        /// are handled partway through. The timers are disposed and nulled, so a second Deinit does
        /// nothing with them.
        /// </summary>
        internal void Deinit()
        {
            try
            {
                CallCenter.Instance.OnQueueCallingNumberChanged -= OnQueueCallingNumberChanged;

                DeinitLower();

                m_waitingTimeTimer?.Dispose();
                m_waitingTimeTimer = null;

                m_callInfoTimer?.Dispose();
                m_callInfoTimer = null;

                // Iterating the keys while removing is allowed on a ConcurrentDictionary. The
                // Clear afterwards drops any worker added during the loop, but does not dispose
                // it.
                foreach (var id in m_scheduledWeekWorkers.Keys)
                {
                    if (m_scheduledWeekWorkers.TryRemove(id, out var worker))
                    {
                        worker?.Dispose();
                        worker = null;
                    }
                }

                m_scheduledWeekWorkers.Clear();

                ATCallCenterContainerRemovedEventArgs res = new ATCallCenterContainerRemovedEventArgs(ID);
                FireContainerEvent(res);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"{this} {ex}");
            }
        }

        /// <summary>
        /// The argument check sits outside the try block, so a null or empty user throws to the
        /// caller instead of being logged.
        /// </summary>
        internal void StartUserNoLicenseBehavior(ATUri a_user)
        {
            if (a_user == null || a_user == ATUri.Empty)
                throw new ApplicationException("'a_user' may not be null or empty!");

            try
            {
                // Applies only to members that currently hold the agent role. The state change
                // asks the lower connection to log the agent out with cause NoLicense, and the
                // callback just traces the result.
                if (m_user.TryGetValue(a_user, out CCContainerUser user) && user.IsAgent)
                {
                    m_lower.AgentSetState(user.Agent.Name, AgentState.LoggedOut,
                        AgentChangeStateCause.NoLicense,
                        a_args => Log.Module.TRACE(() => $"{this} - {user.Agent.Name} change state successfully:{a_args.Success}, message:{a_args.Message}",
                            ATLogEventType.None));
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"{this} {ex}");
            }
        }

        #endregion // internal methods

        #region Private methods

        /// <summary>
        /// The handlers are subscribed before m_lower.Init, so a status event raised during Init is
        /// not lost. If the connection is already Up afterwards, configuration is pushed here.
        /// Otherwise the Up branch of OnLowerStateChanged does it later, because m_initReady is now
        /// true.
        /// </summary>
        private void InitLower()
        {
            lock (m_syncRoot)
            {
                m_lower.OnStatusEvent += OnLowerStateChanged;

                m_lower.OnAgentEvent += OnAgentChanged;
                m_lower.OnQueueEvent += OnQueueChanged;

                m_lower.Init();

                m_initReady = true;
                if (m_lower.State == LowerState.Up)
                {
                    CallCenterFileTransfer.Instance.Init(m_lower.XccSatelliteId);

                    ConfigSetAll();
                    InitialStartScheduledWeekWorker();
                }
            }
        }

        /// <summary>
        /// Detaches this container from every member's global user record. Configuration is deleted
        /// remotely only when the container is initialized and the connection is Up, and the event
        /// handlers are unsubscribed last.
        /// </summary>
        private void DeinitLower()
        {
            lock (m_syncRoot)
            {
                foreach (var user in m_user.Values)
                {
                    CallCenterData.Instance.GetUser(user.XPhoneUserGuid).TryRemoveContainer(this);
                }

                if (Initialized && m_lower.State == LowerState.Up)
                    ConfigDeleteAll();

                m_lower.OnStatusEvent -= OnLowerStateChanged;

                m_lower.OnAgentEvent -= OnAgentChanged;
                m_lower.OnQueueEvent -= OnQueueChanged;
            }
        }

        /// <summary>
        /// The shared user record is registered with this container before the membership entry is
        /// attempted. Roles are combined as flags, so a user with both permissions gets
        /// ProspectiveAgent and SuperVisor together.
        /// </summary>
        private bool TryAddUser(CCConfigurationUser a_user, out CCContainerUser a_containerUser)
        {
            a_containerUser = null;
            try
            {
                var user = CallCenterData.Instance.GetOrAddUser(a_user);
                user.TryAddContainer(this);

                UserRole role = UserRole.Unknown;

                if (a_user.CanBeAssignedAgentRole)
                    role |= UserRole.ProspectiveAgent;
                if (a_user.HasSupervisorRole)
                    role |= UserRole.SuperVisor;

                lock (m_syncRoot)
                {
                    var tmpContUser = new CCContainerUser(user.XPhoneUserGuid, user.XPhoneXmppAddress, user.XPhoneDisplayName, user.FireEvent, role);
                    // Members are keyed by XMPP address, so a second user with the same address is
                    // rejected and the method returns false.
                    if (m_user.TryAdd(tmpContUser.XPhoneXmppAddress, tmpContUser))
                    {
                        a_containerUser = tmpContUser;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"{this} {ex}");
            }

            return false;
        }
        #endregion // Private methods

        #region private event handlers

        // Track the connection status
        private void OnLowerStateChanged(object a_sender, EventArgs a_evt)
        {
            if (a_evt == null)
            {
                Log.Module.ERROR(() => $"{this}: 'a_evt' may not be null!");
                return;
            }

            StatusEventArgs eventArg = a_evt as StatusEventArgs;
            if (eventArg == null)
            {
                Log.Module.ERROR(() => $"{this}: 'a_evt' is not valid!");
                return;
            }

            // The status event is not handled under m_syncRoot.
            try
            {
                switch (eventArg.State)
                {
                    case LowerState.Up:
                        // Configuration is pushed on Up only after InitLower has run, and only
                        // while the container is not yet initialized. This stops a repeated Up
                        // from running the setup again.
                        if (m_initReady && !Initialized)
                        {
                            CallCenterFileTransfer.Instance.Init(m_lower.XccSatelliteId);

                            ConfigSetAll();
                            InitialStartScheduledWeekWorker();
                        }
                        break;
                    case LowerState.Down:
                        Log.Module.ERROR(() => $"{this} Lower layer state is down! {eventArg.Message}");
                        // Clearing Initialized lets the next Up event run the full setup again,
                        // and the action counter starts again from zero.
                        Initialized = false;
                        m_actionCounter = 0;
                        break;
                    default:
                        Log.Module.ERROR(() => $"{this} Lower layer state is unknown! {eventArg.Message}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"{this} {ex.Message}");
            }
        }

        // Handle the agent events
        internal void OnAgentChanged(object a_sender, EventArgs a_evt)
        {
            if (a_evt == null)
            {
                Log.Module.ERROR(() => $"{this}: 'a_evt' may not be null!");
                return;
            }

            CCAgentEventArgs eventArg = a_evt as CCAgentEventArgs;
            if (eventArg == null)
            {
                Log.Module.ERROR(() => $"{this}: 'a_evt' is not valid!");
                return;
            }

            // The member is looked up by a SIP URI built from the event's agent name. Events for
            // agents who are not members of this container are dropped without logging.
            if (!m_user.TryGetValue(new ATUri(eventArg.Name, ATUri.UriKind.SIP), out CCContainerUser user))
                return;

            // Do not let the threads from FreeSWITCH messup the way the call center is handled,
            //  eg it cannot be guarenteed that LoggedIn and LoggedOut messages are received in the same order as 
            //  they are sent from FreeSWITCH. Therefore the messages are put into a queue and handled sequentially.
            m_lowerEventQueue.EnqueueAction(() => HandleAgentEvent(eventArg, user));
        }

        /// <summary>
        /// Waits 5 seconds. It throws at once if the token is already cancelled, but a cancellation
        /// during the wait is swallowed, so the caller simply continues early.
        /// </summary>
        private static async Task DelayWithCancellationAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();

            try
            {
                await Task.Delay(5000, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
        }

        // Handle the queue events
        internal void OnQueueChanged(object a_sender, EventArgs a_evt)
        {
            if (a_evt == null)
            {
                Log.Module.ERROR(() => $"{this}: 'a_evt' may not be null!");
                return;
            }

            CCQueueEventArgs eventArg = a_evt as CCQueueEventArgs;
            if (eventArg == null)
            {
                Log.Module.ERROR(() => $"{this}: 'a_evt' is not valid!");
                return;
            }

            // Events for another container, or with a container name that is not a Guid, are
            // ignored quietly. Only an unknown or unparsable queue of this container is logged as
            // an error.
            if (!Guid.TryParse(eventArg.ContainerName, out Guid containerID) || containerID != ID)
                return;

            if (!Guid.TryParse(eventArg.Name, out Guid queueID) || !m_queues.TryGetValue(queueID, out CCQueue queue))
            {
                Log.Module.ERROR(() => $"{this} Unable to map queue! {eventArg.Name}");
                return;
            }

            // Do not let the threads from FreeSWITCH messup the way the call center is handled,
            //  eg it cannot be guarenteed that CallerHasEntered and CallerHasLeft messages are received in the same order as 
            //  they are sent from FreeSWITCH. Therefore the messages are put into a queue and handled sequentially.
            m_lowerEventQueue.EnqueueAction(() => HandleQueueEvent(eventArg, queue));
        }

        /// <summary>
        /// The null check and path resolution run synchronously, so an invalid target path throws
        /// to the caller. The CSV write and upload then run in the background and are not awaited,
        /// so their errors are only logged.
        /// </summary>
        private void HandleRecordStopEvent(CCQueueRecordStopEventArgs a_evt, string a_targetPath)
        {
            if (a_evt == null)
                throw new ArgumentNullException(nameof(a_evt));

            string validPath = Path.GetFullPath(a_targetPath);

            _ = Task.Run(async () =>
            {
                try
                {
                    // The CSV is a header plus one semicolon-separated row. For example, a
                    // duration of 1 min 5.25 s is written as 00:01:05.250, and the start time is
                    // written in UTC with a trailing Z.
                    string csvFilePath = Path.Combine(CallCenterFileTransfer.Instance.GetTmpRecordingsDir(), a_evt.FileName + ".csv");
                    var csvLines = new[]
                    {
                        "starttime;duration;callernumber;redirectingnumber;calledagentnumber;calledagentname",
                        a_evt.UtcStartTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + ";" +
                        a_evt.RecordingDuration.ToString(@"hh\:mm\:ss\.fff") + ";" +
                        a_evt.CallerNo + ";" +
                        a_evt.CalledQueueNo + ";" +
                        a_evt.CalledAgentNumber + ";" +
                        a_evt.CalledAgentName
                    };

                    // Write all CSV lines
                    using (var writer = new StreamWriter(csvFilePath))
                    {
                        foreach (var line in csvLines)
                        {
                            await writer.WriteLineAsync(line);
                        }
                    }

                    // The upload starts only after the using block has disposed the writer, so the
                    // CSV file is fully written before the recording is sent.
                    await CallCenterFileTransfer.Instance.SendRecordingAsync(a_evt.FullFileName, validPath);

                }
                catch (Exception ex)
                {
                    Log.Module.ERROR(() => $"{this} {a_evt} {ex.Message}");
                }
            }).ConfigureAwait(false);
        }


        #endregion // Private event handlers

        #region Members
        private readonly object m_syncRoot = new object();
        /// <summary>
        /// Maps an ATGuid to the queue ID and queue call it belongs to.
        /// </summary>
        private readonly ConcurrentDictionary<ATGuid, (Guid queueId, CCQueueCall call)> m_vDirQueryInfos = new ConcurrentDictionary<ATGuid, (Guid, CCQueueCall)>();

        /// <summary>
        /// A single task queue that serializes every agent and queue event from the lower
        /// connection, so they are handled one after another in the order they arrived.
        /// </summary>
        private readonly ATTaskQueueEx m_lowerEventQueue = new ATTaskQueueEx(null);

        /// <summary>
        /// Member users, keyed by XMPP address in TryAddUser and looked up by SIP URI in
        /// OnAgentChanged.
        /// </summary>
        private readonly ConcurrentDictionary<ATUri, CCContainerUser> m_user = new ConcurrentDictionary<ATUri, CCContainerUser>();
        private readonly ConcurrentDictionary<Guid, ScheduleCollection.Public.IATScheduledWeekWorker> m_scheduledWeekWorkers = new ConcurrentDictionary<Guid, ScheduleCollection.Public.IATScheduledWeekWorker>();

        private readonly ConcurrentDictionary<Guid, CCQueue> m_queues = new ConcurrentDictionary<Guid, CCQueue>();
        /// <summary>
        /// Caller-info records keyed by call ID, pruned by the caller-info timer.
        /// </summary>
        private ConcurrentDictionary<string, CCCallerInfoData> m_callInfo = new ConcurrentDictionary<string, CCCallerInfoData>();
        private Timer m_callInfoTimer;
        private Timer m_waitingTimeTimer;

        /// <summary>
        /// Reset to zero whenever the lower connection reports Down.
        /// </summary>
        private int m_actionCounter;

        /// <summary>
        /// Set once InitLower has subscribed and initialized the connection. Until then, Up events
        /// do not trigger configuration.
        /// </summary>
        bool m_initReady;

        ICallCenterLowerConnection m_lower;
        CCConfigurationContainer m_containerConfig;
        #endregion // Members
    }
}
