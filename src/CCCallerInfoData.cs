/*
 * Holds the state of one caller waiting in one queue: who called, the queue settings, one entry
 * for each agent offered the call, any fallback forwards, and how and when the call ended. Event
 * handlers feed it in order: the constructor first, then AddAgent for each offer, the UpdateAgent
 * methods as each agent leg is bridged, ended and wrapped up, SetFallbackFwdInfo on forwards, and
 * SetEndInfo when the caller leaves. IsFinished then decides whether the record is complete, and
 * ForceToFinish overrides that decision. All mutable state sits behind m_syncRoot, and
 * GetInfoEventArgs and ToString read a snapshot under that same lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.CallCenter.Info;
using System.Text;
using CALBEREL.Atlas.CallCenter.API;

namespace CALBEREL.Atlas.CallCenter
{
	internal class CCCallerInfoData
	{
		#region Instance Variables

		/// <summary>
		/// Every read and write of the agent list, fallback list, end fields, cached flags and log
		/// prefix goes through this lock. Monitor locks are re-entrant, so getters that lock again
		/// while it is held (as in ToString) do not deadlock.
		/// </summary>
		private object m_syncRoot = new object();

		private string _logPrefix;

		/// <summary>
		/// Filled once by the constructor. GetInfoEventArgs hands out this same list instance
		/// rather than a copy.
		/// </summary>
		internal readonly List<ATGuid> QueueAgents = new List<ATGuid>(); //queue.agents

		/// <summary>
		/// One entry per offer, in offer order, so the same agent can appear more than once. The
		/// UpdateAgent methods always act on the last entry for that agent.
		/// </summary>
		internal readonly List<CCCallerInfoAgentData> AgentData = new List<CCCallerInfoAgentData>(); //client to agent communcation spec.

        // List to store all fallback destinations -> dest address, timestamp (UTC)
        public readonly List<Tuple<string, DateTime>> m_fallbackDestinations = new List<Tuple<string, DateTime>>();

        /// <summary>
        /// Only ever goes from false to true. That lets the AgentConnected getter return it without
        /// taking the lock.
        /// </summary>
        private bool m_agentConnected = false;

        /// <summary>
        /// Latches in the same way as m_agentConnected, so the AgentsCalled getter can skip the
        /// lock once it is true.
        /// </summary>
        private bool m_agentsCalled = false;
        #endregion

        #region Properties
        internal string LogPrefix
        {
            get
            {
                // Double-checked lazy build. The first read fixes the text using the current
                // CallerNumber, and only UpdateLogPrefix replaces it later.
                if (_logPrefix == null)
                {
                    lock (m_syncRoot)
                    {
                        if (_logPrefix == null)
                        {
                            _logPrefix = "CallerInfo(Queue: " + QueueName + ", Caller:" + CallerNumber + " Start:" + Start.ToString("dd.MM.yyyy HH:mm:ss") + ")";
                        }
                    }
                }
                return _logPrefix;
            }
        }

        /// <summary>
        /// Replaces the cached prefix with one that shows both the previous and the new caller
        /// number. Because the cache is overwritten rather than cleared, LogPrefix never rebuilds
        /// the single-number form again.
        /// </summary>
        private void UpdateLogPrefix()
        {
            lock (m_syncRoot)
            {
                _logPrefix = "CallerInfo(Queue: " + QueueName + ", Caller:" + OrigCallerNumber + " NewCaller:" + CallerNumber + " Start:" + Start.ToString("dd.MM.yyyy HH:mm:ss") + ")";
            }
        }


        internal string CallID { get; private set; }

        internal string XccSessionID { get; private set; }

        internal Guid ContainerID { get; private set; }

        internal Guid QueueID { get; private set; }

        internal string QueueName { get; private set; }

        internal bool QueueExtendedLoggingEnabled { get; private set; }

        internal string CalledQueueNumber { get; private set; }

        internal ATGuid CnoServiceGuid { get; private set; }

        internal ATCallCenterJournalInfoControl JournalControlInfo { get; private set; }

        internal ATCallCenterQueueStrategy Strategy { get; private set; }

        internal string CallerNumber { get; private set; }

        internal string OrigCallerNumber { get; private set; }

        internal ATCallCenterCallType CallerType { get; private set; }

        internal string CallerDnReference { get; private set; }

        internal DateTime Start { get; private set; }

        internal DateTime End { get; private set; }

        internal ATCallCenterQueueEndCause EndCause { get; private set; }

        internal string NewDestination { get; private set; }

        public bool AgentConnected
        {
            get
            {
                // Unlocked fast path. It is valid because the flag is never reset to false.
                if (m_agentConnected) return m_agentConnected;
                
                lock (m_syncRoot)
                {
                    // True as soon as any agent entry has a Connected time other than
                    // DateTime.MinValue, that is, once some leg was bridged.
                    if (AgentData != null &&
                        AgentData.Count > 0)
                    {
                        foreach (var x in AgentData)
                        {
                            if (x.Connected != DateTime.MinValue)
                            {
                                m_agentConnected = true;
                                break;
                            }
                        }
                    }

                    return m_agentConnected;
                }
            }
        }

        public bool AgentsCalled
        {
            get
            {
                if (m_agentsCalled) return m_agentsCalled;

                lock (m_syncRoot)
                {
                    // A call counts as having reached agents as soon as one entry exists, whether
                    // or not anyone answered.
                    if (AgentData != null && AgentData.Count > 0)
                    {
                        m_agentsCalled = true;
                    }

                    return m_agentsCalled;
                }
            }
        }


        private bool m_isFinished;

        /// <summary>
        /// Returns false until End is set. After that, the result depends on whether agents were
        /// involved. For example, with one connected agent whose EndWrapUp is still MinValue, it
        /// returns false. With no agents and a fallback forward added 30 seconds ago, it also
        /// returns false. Two minutes after that forward it returns true.
        /// </summary>
        public bool IsFinished
        {
            get
            {
                Log.Module.TRACE(() => $"[{QueueName}] {nameof(IsFinished)}:{m_isFinished} {LogPrefix}");
                if (m_isFinished) return m_isFinished;
                
                lock (m_syncRoot)
                {

                    // End stays MinValue until SetEndInfo or ForceToFinish writes it, so an
                    // unended call is never finished.
                    if (End != DateTime.MinValue)
                    {
                        if (AgentsCalled)
                        {
                            if (AgentConnected)
                            {
                                // A connected agent who has not finished wrap-up keeps the call
                                // open even after the caller has gone.
                                foreach (var x in AgentData)
                                {
                                    if (x.Connected != DateTime.MinValue &&
                                        x.EndWrapUp == DateTime.MinValue)
                                    {
                                        goto end;
                                    }
                                }
                            }
                            else
                            {
                                // When no agent answered, a fallback forward recorded less than
                                // two minutes ago holds the call open. Last() cannot throw here
                                // because Count is checked first.
                                if (m_fallbackDestinations.Count > 0 &&
                                    (DateTime.UtcNow - m_fallbackDestinations.Last().Item2) < TimeSpan.FromMinutes(2))
                                {
                                    goto end;
                                }
                            }

                            // Besides wrap-up, every agent leg must have its own End set. One open
                            // leg, even an unanswered one, blocks completion.
                            foreach (var x in AgentData)
                            {
                                if (x.End == DateTime.MinValue)
                                {
                                    goto end;
                                }
                            }

                            //ALL END
                            m_isFinished = true;
                        }
                        else
                        {
                            // With no agents called, the same two-minute grace after the latest
                            // fallback forward applies.
                            if (m_fallbackDestinations.Count > 0 &&
                                (DateTime.UtcNow - m_fallbackDestinations.Last().Item2) < TimeSpan.FromMinutes(2))
                            {
                                goto end;
                            }

                            m_isFinished = true;
                        }
                    }

                // Every early exit jumps here so the result is logged and returned from one place;
                // m_isFinished keeps its earlier value.
                end:

                    Log.Module.TRACE(() => $"[{QueueName}] End-{nameof(IsFinished)}:{m_isFinished} {LogPrefix}");
                    return m_isFinished;
                }
            }
        }

        #endregion

        #region Constructor

        private CCCallerInfoData()
        {
            
        }

        public CCCallerInfoData
            (string a_callID, 
            string a_xccSessionID, 
            Guid a_containerID, 
            Guid a_queueID,
            string a_queueName,
            string a_calledQueueNumber,
            ATGuid a_cnoServiceGuid,
            ATCallCenterQueueStrategy a_strategy, 
            string a_callerNumber, 
            DateTime a_start, 
            List<ATGuid> a_queueAgents,
            ATCallCenterJournalInfoControl a_journalControlInfo,
            ATCallCenterCallType a_callerType = ATCallCenterCallType.PHONE,
            bool a_extendedLoggingEnabled = false)
        {
            CallID = a_callID;
            XccSessionID = a_xccSessionID;
            ContainerID = a_containerID;
            QueueID = a_queueID;
            QueueExtendedLoggingEnabled = a_extendedLoggingEnabled;
            Strategy = a_strategy;
            CallerNumber = a_callerNumber;
            Start = a_start;
            CallerType = a_callerType;
            QueueName = a_queueName;

            // A called number that is empty, or that starts with the text form of the queue ID, is
            // stored as an empty string instead of the number.
            if (string.IsNullOrEmpty(a_calledQueueNumber) ||
                a_calledQueueNumber.StartsWith(a_queueID.ToString()))
            {
                CalledQueueNumber = string.Empty;
            }
            else
            {
                CalledQueueNumber = a_calledQueueNumber;
            }
            CnoServiceGuid = a_cnoServiceGuid;
            JournalControlInfo = a_journalControlInfo;

           // List.AddRange throws ArgumentNullException when a_queueAgents is null, so a queue
           // agent list must be supplied.
           QueueAgents.AddRange(a_queueAgents);

            Log.Module.TRACE(()=>LogPrefix + " generated");
        }
        #endregion

        #region Instance Methods

        /// <summary>
        /// Records the end of the call. A null destination is stored as an empty string.
        /// </summary>
        public void SetEndInfo(ATCallCenterQueueEndCause a_cause, DateTime a_time, string a_newDestination = "")
        {
            Log.Module.TRACE(()=> $"{LogPrefix} {nameof(SetEndInfo)} cause:{a_cause} time:{a_time} newDestination:{a_newDestination}");
            lock (m_syncRoot)
            {
                EndCause = a_cause;
                End = a_time;
                NewDestination = a_newDestination ?? "";

                // nur der letzte wird notfalls beendet (siehe Auto erzeugte Anrufe - CallerTypes)
                CCCallerInfoAgentData agent = null;
                // Earlier entries that are still open are left alone here. Those entries keep
                // IsFinished false until their own end arrives or ForceToFinish closes them.
                if (AgentData.Count > 0)
                {
                    agent = AgentData.Last();
                    if (agent.End == DateTime.MinValue)
                    {
                        agent.SetEnd(a_time, ATCallCenterAgentEndCause.Rejected);
                    }
                }
            }
        }
        /// <summary>
        /// Empty or null destinations are ignored. The timestamp is taken in UTC because IsFinished
        /// compares it against DateTime.UtcNow for the two-minute grace.
        /// </summary>
        public void SetFallbackFwdInfo(string a_fwdDestination)
        {
            Log.Module.TRACE(()=> $"{LogPrefix} {nameof(SetFallbackFwdInfo)} fwdDestination:{a_fwdDestination}");
            if (string.IsNullOrEmpty(a_fwdDestination)) return;

            lock (m_syncRoot)
            {
                m_fallbackDestinations.Add(new Tuple<string, DateTime>(a_fwdDestination, DateTime.UtcNow));
            }
        }

        /// <summary>
        /// Closes every open agent entry and sets the call as finished regardless of what
        /// IsFinished would decide; EndCause is overwritten with None.
        /// </summary>
        public void ForceToFinish()
        {
            Log.Module.TRACE(()=> $"{LogPrefix} {nameof(ForceToFinish)} {nameof(m_isFinished)}:{m_isFinished}");
            // This check runs outside the lock. Once m_isFinished is true it is never cleared, so
            // a second call returns at once.
            if (m_isFinished)
            {
                return;
            }

            lock (m_syncRoot)
            {
                // An end time already set by SetEndInfo is kept, and only a missing one is filled
                // with the current UTC time.
                if (End == DateTime.MinValue)
                {
                    End = DateTime.UtcNow;
                }

                foreach (var x in AgentData)
                {
                    // Any leg still open is closed now with Rejected, which satisfies the per-leg
                    // End check that IsFinished uses.
                    if (x.End == DateTime.MinValue)
                    {
                        x.SetEnd(DateTime.UtcNow, ATCallCenterAgentEndCause.Rejected);
                    }

                    // The wrap-up end is copied from the entry's end time, so forced entries
                    // record no wrap-up duration.
                    if (x.EndWrapUp == DateTime.MinValue)
                    {
                        x.SetEndWrapUp(x.End);
                    }
                }

                EndCause = ATCallCenterQueueEndCause.None;
                m_isFinished = true;
            }
            Log.Module.TRACE(()=> $"{LogPrefix} {nameof(ForceToFinish)} End-{nameof(m_isFinished)}:{m_isFinished}");
        }

        //for history
        public void AddAgent(CCCallerInfoAgentData a_agent)
        {
            // Entries are appended, never replaced, so re-offering the call to the same agent adds
            // a second entry.
            Log.Module.TRACE(()=> $"[{QueueName}][{a_agent.AgentXmppAddress}] Agent offering started: {a_agent.Offering.ToString("dd.MM.yyyy HH:mm:ss")}, {LogPrefix}");
            lock (m_syncRoot)
            {
                AgentData.Add(a_agent);
            }
        }
        // durch offering-Event bedingt kann der agent für diesen Caller gelöscht worden sein
        public void UpdateAgentBridged(ATGuid a_agent, DateTime a_bridged)
        {
            lock (m_syncRoot)
            {
                CCCallerInfoAgentData agentData = null;

                // Uses the latest entry for the agent. If no entry matches, the bridge time is
                // dropped without any error.
                if ((agentData = AgentData.LastOrDefault(x => x.Agent == a_agent)) != null)
                {
                    agentData.SetBridged(a_bridged);
                    Log.Module.TRACE(()=> $"[{QueueName}][{agentData.AgentXmppAddress}] Agent bridged: {agentData.Connected.ToString("dd.MM.yyyy HH:mm:ss")}, {LogPrefix}");
                }
            }
        }

        public void UpdateAgentEnd(ATGuid a_agent, DateTime a_end, ATCallCenterAgentEndCause a_cause)
        {
            lock (m_syncRoot)
            {
                CCCallerInfoAgentData agentData = null;

                // Updates the same latest entry as the bridge update. When no entry matches,
                // nothing happens.
                if ((agentData = AgentData.LastOrDefault(x => x.Agent == a_agent)) != null)
                {
                    agentData.SetEnd(a_end, a_cause);
					Log.Module.TRACE(()=> $"[{QueueName}][{agentData.AgentXmppAddress}] Agent call end: {agentData.End.ToString("dd.MM.yyyy HH:mm:ss")}-{agentData.EndCause}, {LogPrefix}");
				}
            }
        }

        public void UpdateAgentEndWrapup(ATGuid a_agent, DateTime a_endWrapUp)
        {
            lock (m_syncRoot)
            {
                CCCallerInfoAgentData agentData = null;

                // Sets the wrap-up end on the latest entry for the agent. IsFinished waits for
                // this on every connected leg.
                if ((agentData = AgentData.LastOrDefault(x => x.Agent == a_agent)) != null)
                {
                    agentData.SetEndWrapUp(a_endWrapUp);
					Log.Module.TRACE(() => $"[{QueueName}][{agentData.AgentXmppAddress}] Agent wrapup end: {agentData.EndWrapUp.ToString("dd.MM.yyyy HH:mm:ss")}, {LogPrefix}");
				}
            }
        } 

        public void UpdateCallerNumber(string a_newCallerNo)
        {
            // A null or empty number never replaces the current one.
            if (string.IsNullOrEmpty(a_newCallerNo))
            {
                return;
            }

            lock (m_syncRoot)
            {
                // OrigCallerNumber keeps only the number just before the latest change. For
                // example, changes from 100 to 200 and then to 300 leave OrigCallerNumber at 200.
                if (a_newCallerNo != CallerNumber)
                {
                    OrigCallerNumber = CallerNumber;
                    CallerNumber = a_newCallerNo;
                    UpdateLogPrefix();
                    Log.Module.TRACE(()=> $"{LogPrefix} {nameof(UpdateCallerNumber)}");
				}
            }
        }

        public override string ToString()
        {
            // Any exception raised while building the text is returned as its message instead of
            // being thrown to the caller.
            try
            {
                string val = null;
                lock (m_syncRoot)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine(LogPrefix);
                    sb.AppendLine(string.Format("\tID:{0}\n\tQueueID:{1}\n\tContainerID:{2}\n\tStrategy:{3}\n\tCallerType:{4}", CallID, QueueID, ContainerID, Strategy, CallerType));
                    sb.AppendLine("\tCalledQueueNumber:" + CalledQueueNumber + "\n\tCallerNumber:" + CallerNumber + "\n\tOrigCallerNumber:" + OrigCallerNumber);
                    sb.AppendLine(string.Format("\tStart:{0}\n\tEnd:{1}\n\tCause:{2}", Start.ToString("dd.MM.yyyy HH:mm:ss"), End.ToString("dd.MM.yyyy HH:mm:ss"), EndCause));
                    // Reading AgentConnected here can latch m_agentConnected to true as a side
                    // effect.
                    sb.AppendLine(string.Format("\tAgentConnected:{0}", AgentConnected));
                    foreach (CCCallerInfoAgentData agent in AgentData)
                    {
                        sb.AppendLine(string.Format("\t\t{0}", agent));
                    }

                    val = sb.ToString();
                }

                return val;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

       /// <summary>
       /// Builds the event payload from one locked snapshot. On any exception it logs the error and
       /// returns null, so callers must handle a null result.
       /// </summary>
       internal ATCallCenterQueueCallInfoEventArgs GetInfoEventArgs(ATCallCenterInfoEventChangedFlags a_flags)
       {
			ATCallCenterQueueCallInfoEventArgs ret = null;
			Log.Module.TRACE(()=> $"{LogPrefix} {nameof(GetInfoEventArgs)} flags:{a_flags}");

			try
			{
                lock (m_syncRoot)
                {
                    var agentList = new List<ATCallCenterQueueCallToAgentInfoData>();
                    // The agent list is rebuilt on each call from each entry's own event data, so
                    // later changes to AgentData do not alter this payload.
                    AgentData.ForEach(x => agentList.Add(x.GetAgentInfoEventArgs()));

                    ATCallCenterAftermathCause aftermathCause = ATCallCenterAftermathCause.UNDEFINED;
                    List<string> fallbackDestinations = null;
                    // The aftermath cause becomes FALLBACK only when at least one forward was
                    // recorded. With no forwards, the destination list stays null rather than
                    // empty.
                    if (m_fallbackDestinations.Count > 0)
                    {
                        aftermathCause = ATCallCenterAftermathCause.FALLBACK;
                        foreach (var fallbackDestination in m_fallbackDestinations)
                        { 
                            if (fallbackDestinations == null)
                            {
                                fallbackDestinations = new List<string>();
                            }

                            fallbackDestinations.Add(fallbackDestination.Item1);
                        }
                    }

                    // QueueAgents is passed as the live list instance, while the agent list and
                    // the fallback list are new lists built for this call.
                    ret = new ATCallCenterQueueCallInfoEventArgs(
                        CallID,
                        ContainerID,
                        QueueID,
                        QueueName,
                        CalledQueueNumber,
                        CnoServiceGuid,
                        Strategy,
                        CallerNumber,
                        CallerType,
                        Start,
                        End,
                        EndCause,
                        agentList,
                        AgentConnected,
                        JournalControlInfo,
                        QueueAgents,
                        a_flags,
                        NewDestination,
                        aftermathCause,
                        fallbackDestinations);
				}
			}
			catch (Exception ex)
			{
				Log.Module.ERROR(()=> ex);
			}

            return ret;
        }
#endregion
    }
}
