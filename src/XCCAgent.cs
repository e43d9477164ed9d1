using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CALBEREL.Atlas.CallCenter.Lower.XCC;
using CALBEREL.Atlas.IO;
using FreeSwitch.EventSocket.General.CallCenter;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Contains agent information.
    /// </summary>
    internal class XCCAgent
    {
        #region private instance variables

        /// <summary>
        /// The constructor starts in Wrap_up with status Logged_Out; AgentState maps Logged_Out to
        /// LoggedOut regardless of this state.
        /// </summary>
        private enumCcAgentState _state;
        private enumCcAgentStatus _status;
        /// <summary>
        /// Set by SetQueueForCall and consumed once by TryCheckWrapup to pick the wrap-up mode of
        /// the queue the call came from.
        /// </summary>
        private QueueData _queueForCall;
        private bool m_isPreReceiving = false;

        #endregion

        #region public instance properties

        /// <summary>
        /// The name of the agent.
        /// Format: SIP:Extension@Domain or Tel:Number
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Determines if a Receiving state was set and the call setup is in the timeframe of 3 seconds.
        /// </summary>
        public bool IsInPreReceivingState
        {
            get
            {
                // The flag alone is not enough: it counts only within 3 seconds of
                // SetPreReceiving, so a flag that is never unset stops blocking state changes by
                // itself after that window.
                return m_isPreReceiving && (m_preReceivingTimeStamp + TimeSpan.FromSeconds(3)) > DateTime.UtcNow;
            }
        }

        #endregion

        /// <summary>
        /// Agent has to keep track of the queues, in which the agent is available.
        /// </summary>
        private readonly ConcurrentDictionary<string, QueueData> _queues = new ConcurrentDictionary<string, QueueData>();

        /// <summary>
        /// Holds the flags explaining why the agent is in the current state, plus the pending flags
        /// of a requested change not yet confirmed.
        /// </summary>
        public readonly XCCAgentStateChangeCause Cause = new XCCAgentStateChangeCause();

        private DateTime m_preReceivingTimeStamp = DateTime.MinValue;

        public string ContactNo { get; set; } = string.Empty;
        public string CallTimeout { get; set; } = string.Empty;

        #region public Methods

        /// <summary>
        /// Create a new agent.
        /// </summary>
        /// <param name="a_name">Name of the agent</param>
        public XCCAgent(string a_name)
        {
            Name = a_name;
            // Wrap_up as the start state lets the first state update leave wrap-up, which clears
            // the causes.
            _state = enumCcAgentState.Wrap_up;
            _status = enumCcAgentStatus.Logged_Out;
            CalleeId = string.Empty;
            AgentUuid = string.Empty;
            MemberSessionUuid = string.Empty;
        }

        /// <summary>
        /// Returns the global agent state. This state also includes the break state.
        /// </summary>
        public AgentState AgentState
        {
            get
            {
                AgentState l_rt;
                switch (_status)
                {
                    case enumCcAgentStatus.Logged_Out:
                        l_rt = AgentState.LoggedOut;
                        break;
                    case enumCcAgentStatus.OnBreak:
                        l_rt = AgentState.OnBreak;
                        break;
                    case enumCcAgentStatus.Available:
                    case enumCcAgentStatus.Available_On_Demand:
                        switch (_state)
                        {
                            case enumCcAgentState.Waiting:
                                // Available_On_Demand with Waiting is reported as
                                // AvailableWithWrapUp; only plain Available reports Available.
                                l_rt = _status == enumCcAgentStatus.Available_On_Demand ? AgentState.AvailableWithWrapUp : AgentState.Available;
                                break;
                            case enumCcAgentState.Receiving:
                                l_rt = AgentState.Receiving;
                                break;
                            case enumCcAgentState.In_a_queue_call:
                                l_rt = AgentState.InAQueueCall;
                                break;
                            case enumCcAgentState.Wrap_up:
                                l_rt = AgentState.WrapUp;
                                break;
                            default:
                                l_rt = AgentState.Unknown;
                                break;
                        }
                        break;
                    default:
                        l_rt = AgentState.Unknown;
                        break;
                }
                return l_rt;
            }
        }

        /// <summary>
        /// The number of the caller, if the agent is in a state to make an outbound member call.
        /// </summary>
        public string CalleeId { get; private set; }

        /// <summary>
        /// The uuid of the call for requesting call information.
        /// </summary>
        public string AgentUuid { get; private set; }

        /// <summary>
        /// MemberSessionUuid contains the callers uuid. With the stable member session uuid, the member
        /// session can be found on any instance of the freeswitch (switch) system.
        /// </summary>
        public string MemberSessionUuid { get; private set; }

        /// <summary>
        /// Returns true if the agent is in one queue to do a mandatory wrapup time otherwise false.
        /// </summary>
        public bool AutoWrapupIsNeeded
        {
            get
            {
                // True as soon as any assigned queue has a wrap-up mode; an agent without queues
                // needs none.
                foreach (QueueData l_queueData in _queues.Values)
                {
                    if (l_queueData.GlobalQueueInfo.Wrapup != WrapupMode.None)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Add a queue to the overall agent.
        /// </summary>
        /// <param name="a_queue">queue to add</param>
        public void AddQueue(XCCQueue a_queue)
        {
            // A queue already assigned under the same name keeps its entry and missed-call count.
            _queues.TryAdd(a_queue.Name, new QueueData { GlobalQueueInfo = a_queue, MissedCalls = 0 });
        }

        /// <summary>
        /// Remove a queue from overall agent.
        /// </summary>
        /// <param name="a_queueName">queue to remove</param>
        public void RemoveQueue(string a_queueName)
        {
            _queues.TryRemove(a_queueName, out _);
        }

        /// <summary>
        /// Check the maximum of missed calls in the queue.
        /// </summary>
        /// <param name="a_queueName">Name of the queue.</param>
        /// <returns>True if the missed call maximum is reached otherwise false.</returns>
        public bool MaxMissedCallsCaught(string a_queueName)
        {
            if (!_queues.TryGetValue(a_queueName, out var l_queueData))
            {
                return false;
            }

            // A maximum of 0 means the limit is switched off; XCCQueue clamps negative values to
            // 0.
            if (l_queueData.GlobalQueueInfo.MaxMissedCalls == 0)
            {
                return false;
            }

            // The limit counts as reached when equal, e.g. with a maximum of 3 the third missed
            // call triggers it.
            return l_queueData.MissedCalls >= l_queueData.GlobalQueueInfo.MaxMissedCalls;
        }

        /// <summary>
        /// Resets the missed calls counter.
        /// </summary>
        public void ResetMissedCalls()
        {
            foreach (QueueData l_queueData in _queues.Values)
            {
                l_queueData.MissedCalls = 0;
            }
        }

        public void ResetQueueMissedCalls(string a_queueName)
        {
            if (_queues.TryGetValue(a_queueName, out var l_queueData))
            {
                l_queueData.MissedCalls = 0;
            }
        }

        public void SetQueueForCall(string a_queueName)
        {
            if (_queues.TryGetValue(a_queueName, out var l_queue))
            {
                // An unknown queue name leaves the previous queue for the call unchanged.
                _queueForCall = l_queue;
            }
        }

        public void RemoveQueueForCall()
        {
            _queueForCall = null;
        }

        /// <summary>
        /// Increment the number of missed calls.
        /// </summary>
        /// <param name="a_queueName">The name of the queue in which the call is not taken.</param>
        /// <param name="a_maxMissedCallsCaught">True if the maximum of missed calls is caught otherwise false.</param>
        public void IncrementMissedCalls(string a_queueName, out bool a_maxMissedCallsCaught)
        {
            a_maxMissedCallsCaught = false;

            if (_queues.TryGetValue(a_queueName, out var l_queueData))
            {
                // With the limit off, missed calls are not counted at all, so enabling a limit
                // later starts from 0.
                if (l_queueData.GlobalQueueInfo.MaxMissedCalls > 0)
                {
                    // Not atomic; concurrent calls for the same queue can lose an increment.
                    l_queueData.MissedCalls++;
                    a_maxMissedCallsCaught = l_queueData.MissedCalls >= l_queueData.GlobalQueueInfo.MaxMissedCalls;
                }
            }
        }

        /// <summary>
        /// Add or update call inforamtions of the agent
        /// </summary>
        /// <param name="a_calleeId">Callee id of the current call</param>
        /// <param name="a_agentUuid">Agent uuid of the current call</param>
        /// <param name="a_memberSessionUuid">Member session uuid of the current call otherwise null</param>
        public void AddOrUpdateAgentCallInfo(string a_calleeId, string a_agentUuid, string a_memberSessionUuid)
        {
            // Null inputs become empty strings, so the three properties are never null.
            CalleeId = a_calleeId ?? String.Empty;
            AgentUuid = a_agentUuid ?? String.Empty;
            MemberSessionUuid = a_memberSessionUuid ?? String.Empty;
        }

        /// <summary>
        /// Sets the state to 'Receiving'
        /// </summary>
        public void SetPreReceiving()
        {
            m_isPreReceiving = true;
            m_preReceivingTimeStamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Unset the 'Receiving state
        /// </summary>
        public void UnsetPreReceiving()
        {
            m_isPreReceiving = false;
            m_preReceivingTimeStamp = DateTime.MinValue;
        }

        /// <summary>
        /// Resets agent call informations.
        /// </summary>
        public void ResetAgentCallInfo()
        {
            AddOrUpdateAgentCallInfo(String.Empty, String.Empty, String.Empty);
        }

        /// <summary>
        /// Checks from the converted states and the current state if a changing of the state should be happen.
        /// </summary>
        /// <param name="newAgentState">Gets the new state of the agent.</param>
        /// <param name="cause">Gets the state cause.</param>
        /// <param name="newStatus">Set status if the status has to be changed.</param>
        /// <param name="newState">Set state if the state has to be changed.</param>
        /// <param name="ignoreRequest">Set to true if the request has to be ignored.</param>
        /// <param name="setStateOnly">Set to true if only the state ON or OFF changes.</param>
        /// <param name="successResponse">Set to true to response with 'Sucessfull' otherwise with 'UnableToDelete'.</param>
        /// <returns>
        /// True if the state change can proceed. False if the state change should be ignored or an error occured.
        /// </returns>
        public bool TryVerifyChangeState(
            AgentState newAgentState, InternalAgentChangeStateCause cause,
            out enumCcAgentStatus newStatus, out enumCcAgentState newState,
            out bool ignoreRequest, out bool setStateOnly, out bool successResponse)
        {
            newStatus = enumCcAgentStatus.None;
            newState = enumCcAgentState.None;
            ignoreRequest = false;
            setStateOnly = false;
            successResponse = true;

            try
            {
                // The current and the new cause are logged before any step below changes them.
                Log.Module.INFO(() => $"[{Name}] AgentState:'{AgentState}' NewAgentState:'{newAgentState}' Cause:'{Cause}' NewCause:'{cause}'");

                if (newAgentState == AgentState.LoggedOut)
                {
                    // logged out => clear the prereceiving cause
                    Cause.ClearCause();
                    Cause.RemovePreRequestCause();
                }

                // Compares against the derived AgentState, not the raw status, so Available and
                // AvailableWithWrapUp are distinct targets even though both map to
                // Available_On_Demand.
                if (newAgentState == AgentState)
                {
                    Log.Module.INFO(() => $"[{Name}] Ignore Request -> the current state '{AgentState}' and the new state '{newAgentState}' are the same!");

                    // A rollback while already in the target state only drops the AutoBreak flag;
                    // if no other cause is left and the agent sits in WrapUp, the wrap-up is ended
                    // by moving the state alone to Waiting.
                    if (cause == InternalAgentChangeStateCause.AutoBreakRollback)
                    {
                        Cause.RemoveCause(InternalAgentChangeStateCause.AutoBreak);
                        if (AgentState == AgentState.WrapUp && Cause.IsEmpty())
                        {
                            Log.Module.INFO(() => $"{Name} Set state to 'waiting'!");
                            newState = enumCcAgentState.Waiting;
                            setStateOnly = true;
                        }
                        else
                        {
                            ignoreRequest = true;
                        }
                    }
                    else
                    {
                        // A repeated request for the current state is not applied but its cause is
                        // remembered, so a later rollback or state change can see why the agent is
                        // held there.
                        Cause.AddCause(cause);
                        ignoreRequest = true;
                    }

                    if (ignoreRequest)
                    {
                        Log.Module.INFO(() => $"{Name} Ignore Request -> Nothing to do.");
                    }

                    Log.Module.INFO($"[{Name}] newStatus:'{newStatus}' newState:'{newState}' ignoreRequest:'{ignoreRequest}' setStateOnly:'{setStateOnly}' successResponse:'{successResponse}'");
                }
                else if (IsInPreReceivingState || AgentState == AgentState.Receiving || AgentState == AgentState.InAQueueCall)
                {
                    Log.Module.INFO(() => $"{Name} Ignore Request -> Invalid state");
                    ignoreRequest = true;
                    successResponse = false;
                    Log.Module.INFO($"[{Name}] newStatus:'{newStatus}' newState:'{newState}' ignoreRequest:'{ignoreRequest}' setStateOnly:'{setStateOnly}' successResponse:'{successResponse}'");
                }
                else
                {
                    // all states (the normal path is available_on_demand)
                    // available_on_demand state (firstLoginAction (logged off) or modulestart (wrapup state init))
                    // available state (movement forth and back)
                    // logged out state (switch of the chain)
                    // break state (admin triggered break)
                    switch (newAgentState)
                    {
                        case AgentState.Available:
                        case AgentState.AvailableWithWrapUp:
                            // Both available targets map to Available_On_Demand; plain Available
                            // is never requested here, so the agent's status always stays on
                            // demand for queue calls.
                            newStatus = enumCcAgentStatus.Available_On_Demand;
                            newState = enumCcAgentState.Waiting;
                            break;
                        case AgentState.LoggedOut:
                            newStatus = enumCcAgentStatus.Logged_Out;
                            newState = enumCcAgentState.None;
                            break;
                        case AgentState.OnBreak:
                            newStatus = enumCcAgentStatus.OnBreak;
                            newState = enumCcAgentState.None;
                            break;
                        case AgentState.WrapUp:
                            newStatus = enumCcAgentStatus.Available_On_Demand;
                            newState = enumCcAgentState.Wrap_up;
                            break;
                        // Receiving, InAQueueCall and Unknown cannot be requested; the throw lands
                        // in the catch below and the method returns false with ignoreRequest set.
                        default: throw new ArgumentException($"ChangeState:'{newAgentState}' is an invalid action!");
                    }

                    // When the status is unchanged only the state needs to be sent, e.g. WrapUp to
                    // Available keeps Available_On_Demand and only changes Wrap_up to Waiting.
                    setStateOnly = _status == newStatus;
                }

                if (!ignoreRequest)
                {
                    // The cause of a first login (logged out to available) is not kept as a
                    // pre-request; every other accepted change carries its cause until the state
                    // update arrives.
                    if ((newAgentState != AgentState.Available && newAgentState != AgentState.AvailableWithWrapUp) || AgentState != AgentState.LoggedOut)
                    {
                        Cause.AddPreRequestCause(cause);
                    }
                }
                
                Log.Module.INFO($"[{Name}] newStatus:'{newStatus}' newState:'{newState}' ignoreRequest:'{ignoreRequest}' setStateOnly:'{setStateOnly}' successResponse:'{successResponse}'");
                return true;
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e);
            }

            // Reached only through the catch: the request is reported as ignored and failed.
            ignoreRequest = true;
            successResponse = false;
            Log.Module.INFO($"[{Name}] newStatus:'{newStatus}' newState:'{newState}' ignoreRequest:'{ignoreRequest}' setStateOnly:'{setStateOnly}' successResponse:'{successResponse}'");
            return false;
        }

        /// <summary>
        /// Set the telephony status.
        /// </summary>
        /// <param name="a_status">Status of the agent.</param>
        /// <param name="a_newAgentState">New state of the agent.</param>
        /// <returns>True if there was a change otherwise false.</returns>
        public bool UpdateStatusAndFireToUpper(enumCcAgentStatus a_status, out AgentState a_newAgentState)
        {
            a_newAgentState = AgentState;

            // Reported unchanged when the status is the same; the causes are then left as they
            // are.
            if (_status == a_status)
            {
                return false;
            }

            // Any real status change starts with no active or pending causes.
            Cause.ClearCause();

            if (a_status == enumCcAgentStatus.Logged_Out || a_status == enumCcAgentStatus.OnBreak)
            {
                // Logged out and on break have no telephony state, so a stale call or wrap-up
                // state is dropped.
                _state = enumCcAgentState.None;
            }

            _status = a_status;

            if (a_status == enumCcAgentStatus.Available || a_status == enumCcAgentStatus.Available_On_Demand)
            {
                // Becoming available resets all missed-call counters, and this change is not
                // reported upward (returns false).
                ResetMissedCalls();
                return false;
            }

            a_newAgentState = AgentState;
            return true;
        }

        /// <summary>
        /// Set the telephony state.
        /// </summary>
        /// <param name="a_state">State of the agent.</param>
        /// <param name="a_newAgentState">New state of the agent.</param>
        /// <returns>True if there was a change otherwise false.</returns>
        public bool UpdateStateAndFireToUpper(enumCcAgentState a_state, out AgentState a_newAgentState)
        {
            a_newAgentState = AgentState;

            // The pending cause becomes the active one on every state update, even when the state
            // itself does not change.
            Cause.PreRequestCauseToCause();

            // Leaving wrap-up ends the reason for it, so all causes, including the one just moved
            // over, are cleared.
            if (_state == enumCcAgentState.Wrap_up && a_state != enumCcAgentState.Wrap_up)
            {
                Cause.ClearCause();
            }

            if (_state == a_state)
            {
                return false;
            }            
            
            // prereceive state only valid once after a member_push event set by XPhone
            if (a_state != enumCcAgentState.Wrap_up)
            {
                UnsetPreReceiving();
            }

            _state = a_state;
            a_newAgentState = AgentState;
            return true;
        }

        /// <summary>
        /// Checks if a wrapup should be handled.
        /// </summary>
        /// <param name="a_newState">New agent state.</param>
        /// <param name="a_checkWrapupData"> Wrapup CheckWrapupResultDto.</param>
        public bool TryCheckWrapup(
            enumCcAgentState a_newState,
            out CheckWrapupResultDto a_checkWrapupData)
        {
            a_checkWrapupData = null;

            var l_checkWrapUpResult = new CheckWrapupResultDto();

            try
            {
                // Leaving wrap-up always stops the timer, before any status check.
                if (_state == enumCcAgentState.Wrap_up && a_newState != enumCcAgentState.Wrap_up)
                {
                    l_checkWrapUpResult.Todo = WrapupTodo.StopTimer;
                    a_checkWrapupData = l_checkWrapUpResult;
                    return true;
                }

                if (_status != enumCcAgentStatus.Available && _status != enumCcAgentStatus.Available_On_Demand)
                {
                    // the agent is not in a waiting state
                    a_checkWrapupData = l_checkWrapUpResult;
                    return true;
                }
                
                // status is available or available_on_demand
                if (_state != enumCcAgentState.In_a_queue_call && _state != enumCcAgentState.Receiving)
                {
                    // the agent has no call and no prereceiving state
                    a_checkWrapupData = l_checkWrapUpResult;
                    return true;
                }
                
                // state is in a queue call or receiving

                if (a_newState != enumCcAgentState.Wrap_up)
                {
                    // not a wrapup state
                    a_checkWrapupData = l_checkWrapUpResult;
                    return true;
                }

                // new state is wrap_up
                    
                // evaluate queue wrapup
                WrapupMode l_wrapup = WrapupMode.None;
                // The queue for the call is consumed here so it cannot select the wrap-up mode of
                // a later call; without it no wrap-up applies.
                if (_queueForCall != null)
                {
                    l_wrapup = _queueForCall.GlobalQueueInfo.Wrapup;
                    RemoveQueueForCall();
                }
                else
                {
                    Log.Module.ERROR(() => $"{Name} _queueForCall ist null!");
                }

                if (l_wrapup == WrapupMode.None)
                {
                    // With no wrap-up mode the agent goes straight back to Waiting and the wrap-up
                    // state is never reported.
                    l_checkWrapUpResult.Todo = WrapupTodo.ChangeState | WrapupTodo.DoNotFireEvent; // remove the wrapup state, and do not fire the event.
                    l_checkWrapUpResult.NewState = enumCcAgentState.Waiting;
                    a_checkWrapupData = l_checkWrapUpResult;
                    return true;
                }

                // wrapup required, so start the timers
                if (l_wrapup != WrapupMode.Manual)
                {
                    l_checkWrapUpResult.Todo = WrapupTodo.StartTimer; // Start the timer.
                }

                l_checkWrapUpResult.Wrapup = l_wrapup;
                a_checkWrapupData = l_checkWrapUpResult;
                return true;
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{Name} {e.Message}");
            }

            return false;
        }

        #endregion

        #region private classes

        /// <summary>
        /// Data about the call for a queue.
        /// </summary>
        private class QueueData
        {
            /// <summary>
            /// Information about the queue.
            /// </summary>
            public XCCQueue GlobalQueueInfo;
            /// <summary>
            /// Number of missed calls for this queue.
            /// Increment if the call does not handle by the agent in the expected time.
            /// </summary>
            public int MissedCalls;
        }

        #endregion
    }

    /// <summary>
    /// Helper class for the call center module providing several static methods converting and handling XCC internal things.
    /// </summary>
    internal static class XCCHelper
    {
        /// <summary>
        /// Unspecified kind, so results are neither local nor UTC by type.
        /// </summary>
        static private DateTime m_unixBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);

        /// <summary>
        /// Converts a unix timestamp to a datetime.
        /// If timestamps out of range a datetime of the minimum value will return.
        /// </summary>
        /// <param name="a_timeStamp"></param>
        /// <returns>The converted timestamp as datetime.</returns>
        internal static DateTime UnixTimeStampToDateTime(this double a_timeStamp)
        {
            DateTime l_datetime = DateTime.MinValue;
            try
            {
                // AddSeconds throws if the result falls outside the DateTime range;
                // DateTime.MinValue is returned then, e.g. for 1e12 seconds.
                l_datetime = m_unixBaseTime.AddSeconds(a_timeStamp);
            }
            catch
            {
                // this occurs when the timestamp out of range
            }
            return l_datetime;
        }

        /// <summary>
        /// Convert an AgentChangeStateCause to an InternalAgentChangeStateCause
        /// </summary>
        /// <param name="a_cause">Cause</param>
        /// <returns>The internal state cause.</returns>
        internal static InternalAgentChangeStateCause AgentChangeStateCauseToInternalAgentChangeStateCause(AgentChangeStateCause a_cause)
        {
            switch (a_cause)
            {
                case AgentChangeStateCause.Standard: return InternalAgentChangeStateCause.Standard;
                case AgentChangeStateCause.AutoBreak: return InternalAgentChangeStateCause.AutoBreak;
                case AgentChangeStateCause.AutoBreakRollback: return InternalAgentChangeStateCause.AutoBreakRollback;
                case AgentChangeStateCause.NoAnyDeviceLine: return InternalAgentChangeStateCause.NoAnyDeviceLine;
                case AgentChangeStateCause.NoLicense: return InternalAgentChangeStateCause.NoLicense;
            }

            // Unknown causes fall back to Standard, unlike XCCAgentStateChangeCause.ToInternal,
            // which returns None.
            return InternalAgentChangeStateCause.Standard;
        }

        /// <summary>
        /// Convert a WrapupMode to a timespan.
        /// </summary>
        /// <param name="a_mode">The wrapup mode</param>
        /// <returns>A timespan of the requested mode (number of seconds).</returns>
        internal static TimeSpan WrapupModeToTimeSpan(WrapupMode a_mode)
        {
            switch (a_mode)
            {
                case WrapupMode.Seconds30: return TimeSpan.FromSeconds(30.0);
                case WrapupMode.Minutes1: return TimeSpan.FromSeconds(60.0);
                case WrapupMode.Seconds90: return TimeSpan.FromSeconds(90.0);
                case WrapupMode.Minutes2: return TimeSpan.FromMinutes(2.0);
                case WrapupMode.Minutes3: return TimeSpan.FromMinutes(3.0);
                case WrapupMode.Minutes4: return TimeSpan.FromMinutes(4.0);
                case WrapupMode.Minutes5: return TimeSpan.FromMinutes(5.0);
                case WrapupMode.Minutes10: return TimeSpan.FromMinutes(10.0);
                case WrapupMode.Minutes15: return TimeSpan.FromMinutes(15.0);
                case WrapupMode.Minutes30: return TimeSpan.FromMinutes(30.0);
            }

            // 60mins is the max expected value for our timer
            return TimeSpan.FromMinutes(60.0);
        }

        /// <summary>
        /// Checks if the given content may indicates a mp3 file.
        /// </summary>
        /// <param name="a_content">Content to check</param>
        /// <returns>True if the content indicates a mp3 file otherwise false.</returns>
        internal static bool FileMaybeMP3(byte[] a_content)
        {
            return ATMimeType.GetMimeType(a_content).Equals("audio/mpeg");
        }

        /// <summary>
        /// Checks if the given content may indicates a wav file.
        /// </summary>
        /// <param name="a_content">Content to check</param>
        /// <returns>True if the content indicates a wav file otherwise false.</returns>
        internal static bool FileMaybeWAV(byte[] a_content)
        {
            return ATMimeType.GetMimeType(a_content).Equals("audio/wav");
        }

        /// <summary>
        /// Gets a pretty part of the given string.
        /// </summary>
        /// <param name="a_string">String to pretty</param>
        /// <param name="a_replaceChar">String to replace</param>
        internal static string GetPrettyAsciiString(string a_string, Dictionary<char, char> a_replaceChar = null)
        {
            if (string.IsNullOrEmpty(a_string))
            {
                // Whitespace-only input passes this check and becomes empty after Trim.
                throw new ArgumentNullException("a_string may not be null or empty!");
            }

            var l_prettyString = a_string.Trim();
            byte[] l_unicodeBytes = System.Text.Encoding.Unicode.GetBytes(l_prettyString);
            // Every character outside ASCII is replaced by 'x' on encoding, e.g. "Müller" becomes
            // "Mxller".
            byte[] l_asciiBytes = System.Text.Encoding.Convert(
                System.Text.Encoding.Unicode,
                System.Text.Encoding.GetEncoding(
                    System.Text.Encoding.ASCII.EncodingName,
                    new System.Text.EncoderReplacementFallback("x"),
                    new System.Text.DecoderExceptionFallback()),
                l_unicodeBytes);

            if (l_asciiBytes.Length == 0)
            {
                // Reached when the trimmed string is empty, e.g. input "   ".
                throw new ArgumentException("a_string does not contain UTF 8 characters!");
            }

            // Each run of characters other than letters, digits, '_' and '.' becomes one '_', e.g.
            // "a b-c" becomes "a_b_c".
            return System.Text.RegularExpressions.Regex.Replace(
                System.Text.Encoding.ASCII.GetString(l_asciiBytes),
                "[^a-zA-Z0-9_.]+", "_",
                System.Text.RegularExpressions.RegexOptions.Compiled);
        }
    }
}
