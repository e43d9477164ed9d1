/*
 * Sends agent status and state commands over the event socket, runs one-shot wrap-up timers that
 * move an agent back to Waiting, and turns call-center info events into typed queue event
 * arguments. Agents are looked up by name in m_agents, and the wrap-up timer callback and
 * AgentRemovePreRequestCause read agents and change their cause lists under m_syncRoot. When a
 * wrap-up timer fires, it checks that the agent is still in WrapUp and has no remaining cause,
 * then calls AgentSetState with Waiting. Parse uses QueueNameToQueueAndContainer to split the
 * queue name and returns null rather than throwing on a bad event. The two Clear methods dispose
 * pending timers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.TPL;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.Commands;
using FreeSwitch.EventSocket.Commands.CallCenter;
using FreeSwitch.EventSocket.General.CallCenter;

namespace CALBEREL.Atlas.CallCenter
{

    internal partial class CallCenterXccConnection : ICallCenterLowerConnection
    {
        #region "Constructors"

        public CallCenterXccConnection()
        {
        }

        #endregion //Constructors

        #region "Members"

        /// <summary>
        /// Default command timeout in milliseconds, 30000 ms being 30 seconds; being public, static
        /// and not readonly, any code can change it for every instance.
        /// </summary>
        public static int COMMAND_TIMEOUT_MILLISECONDS = 30000;

        /// <summary>
        /// One pending wrap-up timer per agent name; TryStartWrapupTimer stops any earlier entry
        /// first, and the timer callback removes its own entry when it fires.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer>                                                                                    m_wrapupTimer       = new ConcurrentDictionary<string, Timer>();
        /// <summary>
        /// Timers keyed by command Guid; ClearCommandTimeHandle removes and disposes them.
        /// </summary>
        private          ConcurrentDictionary<Guid, Timer>                                                                                      m_commandTimeHandle = new ConcurrentDictionary<Guid, Timer>();
        /// <summary>
        /// Per-command reply bookkeeping keyed by string: the command's Guid, the command, its
        /// reply and the caller's callback; ClearCommandTimeHandle empties it without invoking the
        /// callbacks.
        /// </summary>
        private          ConcurrentDictionary<string, Tuple<Guid, CmdBase, CommandReply, Action<ResponseEventArgs>>>                            m_commandReplyHandle = new ConcurrentDictionary<string, Tuple<Guid, CmdBase, CommandReply, Action<ResponseEventArgs>>>();
        /// <summary>
        /// Known agents keyed by agent name; wrap-up logic and AgentSetStatus look agents up here.
        /// </summary>
        private readonly ConcurrentDictionary<string, XCCAgent>                                                                                 m_agents            = new ConcurrentDictionary<string, XCCAgent>();
        private readonly ConcurrentDictionary<string, XCCQueue>                                                                                 m_queues            = new ConcurrentDictionary<string, XCCQueue>();
        private readonly ConcurrentDictionary<Guid, Byte[]>                                                                                     m_soundsOnXcc       = new ConcurrentDictionary<Guid, byte[]>();
        private readonly ATTaskQueueEx                                                                                                          m_eventQueue        = new ATTaskQueueEx(null);
        /// <summary>
        /// Lock taken around agent lookups and cause changes in AgentRemovePreRequestCause and the
        /// wrap-up timer callback, so a check of state and causes is not interleaved with another
        /// change to the same causes.
        /// </summary>
        private readonly object m_syncRoot = new object();

        #endregion //Members

        #region "Properties"

        /// <summary>
        /// Single shared instance created on first access of Value; Lazy's default thread-safe mode
        /// makes concurrent first accesses get the same object.
        /// </summary>
        private static readonly Lazy<CallCenterXccConnection> m_xccConnection = new Lazy<CallCenterXccConnection>(() => new CallCenterXccConnection());
        #endregion //Properties
        #region "Methods"

        /// <summary>
        /// Set agent status.
        /// </summary>
        /// <param name="a_agentName">The name of the agent.</param>
        private async void AgentSetStatus(string a_agentName, enumCcAgentStatus a_status, Action<ResponseEventArgs> a_action = null,
                                          [CallerMemberName] string a_memberName = "")
        {
            // As an async void method it cannot hand exceptions to the caller, so everything,
            // including the argument check below, is caught and only logged at the end.
            try
            {
                //Sanity checks
                if (string.IsNullOrEmpty(a_agentName) || a_status == enumCcAgentStatus.None)
                {
                    // This throw lands in the catch below, so an empty name or a None status is
                    // logged and a_action is not invoked.
                    throw new ArgumentException(String.Format("Invalid arguments a_agentName:{0} a_status:{1}", a_agentName, a_status));
                }
                Log.Module.TRACE(() => String.Format("[Caller:{0}, Agent:{1}] SetAgentStatus '{2}'", a_memberName, a_agentName, a_status));

                // Only Available gets extra handling; every other status goes straight to the
                // command block below.
                if (a_status == enumCcAgentStatus.Available)
                {
                    //If wrapping up is turned on, get agent and check if auto wrapping up is needed. 
                    //If not the status goes back to unavailable
                    //If yes proceed
                    XCCAgent agent;
                    // A missing agent reports failure through a_action but does not stop the
                    // method: agent stays null and the else branch below runs.
                    if (m_agents.TryGetValue(a_agentName, out agent) == false)
                    {
                        a_action?.Invoke(new ResponseEventArgs(false, "Agent " + a_agentName + " not found!"));
                    }
                    // A known agent that does not need auto wrap-up has its requested Available
                    // replaced by OnBreak, so the single command below sends OnBreak.
                    if (agent != null && agent.AutoWrapupIsNeeded == false)
                    {
                        a_status = enumCcAgentStatus.OnBreak;
                    }
                    else
                    {
                        // Otherwise OnBreak is sent first and awaited, and only then the requested
                        // Available; a failure of this first command is logged but does not stop
                        // the second.
                        var cmd = new SetCcAgent(a_agentName, enumCcAgentStatus.OnBreak);
                        var replyQ = await EventManager.Instance.SendAsyncJobAsync(cmd).ConfigureAwait(false);
                        if (replyQ.Success == false)
                        {
                            Log.Module.ERROR(() => String.Format("[Caller:{0}, Agent:{1}] SetStatus '{2}' failed. Message: {3}",
                                                                 a_memberName, a_agentName, a_status, replyQ.ErrorMessage));
                        }
                    }
                }

                //Set agent state
                {
                    // Sends the final status, either the original one or OnBreak when replaced
                    // above, and awaits the reply.
                    var cmd = new SetCcAgent(a_agentName, a_status);
                    var replyQ = await EventManager.Instance.SendAsyncJobAsync(cmd).ConfigureAwait(false);
                    if (replyQ.Success)
                    {
                        Log.Module.TRACE(() => String.Format("[Caller:{0}, Agent:{1}] SetStatus '{2}' successfully", a_memberName, a_agentName, a_status));
                    }
                    else
                    {
                        Log.Module.ERROR(() => String.Format("[Caller:{0}, Agent:{1}] SetStatus '{2}' failed. Message: {3}",
                                                             a_memberName, a_agentName, a_status, replyQ.ErrorMessage));
                    }

                    // The caller's callback receives the outcome of this final command, including
                    // its error message on failure.
                    a_action?.Invoke(new ResponseEventArgs(replyQ.Success, replyQ.ErrorMessage));
                }
            }
            catch (Exception e)
            {
                // The log names the caller through a_memberName, filled in automatically by
                // CallerMemberName when the caller omits it.
                Log.Module.ERROR(() => String.Format("[Caller:{0}, Agent:{1}] SetStatus '{2}' failed. Exception: {3}",
                                                     a_memberName, a_agentName, a_status, e));
            }
        }
        /// <summary>
        /// Sets the state of the agent. 
        /// </summary>
        /// <param name="a_agentName">The name of the agent.</param>
        private void AgentSetState(string a_agentName, enumCcAgentState a_state, Action<ResponseEventArgs> a_action = null)
        {
            //Sanity checks
            if (String.IsNullOrEmpty(a_agentName) || a_state == enumCcAgentState.None)
            {
                // This check is outside the try, so unlike AgentSetStatus an invalid name or a
                // None state throws straight to the caller.
                throw new ArgumentException(String.Format("Invalid arguments a_agentName:{0} a_status:{1}", a_agentName, a_state));
            }
            try
            {
                // The caller name is fixed to "AgentSetState" here because this method has no
                // CallerMemberName parameter.
                Log.Module.TRACE(() => String.Format("[Caller:{0}, Agent:{1}] SetAgentState '{2}'", "AgentSetState", a_agentName, a_state));

                //Get timer and set command
                var timerID   = AddRequestTimer(a_action, String.Format("set agent state {0}--{1}", a_agentName, a_state));
                // The reply handler is attached before Send so that a fast reply still reaches it.
                // Inside it, DeleteRequestTimer runs first with the id from AddRequestTimer, and
                // then a_action, if given, receives the reply's success flag and a message
                // prefixed with "SetAgentState: ".
                var setStatus = new SetCcAgent(a_agentName, a_state);

                //Register reply
                setStatus.ReplyReceived += (a_commandQ, a_replyQ) =>
                {
                    //Stop and remove timer
                    DeleteRequestTimer(timerID);
                    //Do resonse
                    var args = new ResponseEventArgs(a_replyQ.Success, "SetAgentState: " + a_replyQ.ErrorMessage);
                    // A null callback only skips the notification; the request timer was already
                    // deleted above.
                    if (a_action == null)
                        return;
                    a_action(args);
                };

                //Send
                m_eventManager.Send(setStatus);
            }
            catch (Exception e)
            {
                Log.Module.ERROR(e);
                // Failures in building or sending the command are logged and then rethrown to the
                // caller, unlike in AgentSetStatus.
                throw;
            }
        }
        /// <summary>
        /// Adds the cause directly to the given agent without a name lookup or taking m_syncRoot; a
        /// null agent is ignored.
        /// </summary>
        private void AgentAddPreRequestCause(XCCAgent a_agent, InternalAgentChangeStateCause a_cause)
        {
            if (a_agent == null)
                return;

            a_agent.Cause.AddPreRequestCause(a_cause);
        }
        /// <summary>
        /// Looks the agent up by name under m_syncRoot; an empty name or an unknown agent does
        /// nothing.
        /// </summary>
        private void AgentRemovePreRequestCause(string a_agentName)
        {
            if (String.IsNullOrEmpty(a_agentName))
                return;

            lock (m_syncRoot)
            {
                XCCAgent agent;
                if (m_agents.TryGetValue(a_agentName, out agent) == false)
                    return;
                agent.Cause.RemovePreRequestCause();
            }
        }
        private void ClearCommandTimeHandle()
        {
            // Keys on a ConcurrentDictionary returns a snapshot, so removing entries inside the
            // loop is allowed; TryRemove skips any key another thread removed first.
            foreach (Guid key in m_commandTimeHandle.Keys)
            {
                // Each disposal has its own try so that one failing timer is logged and the loop
                // carries on with the rest.
                try
                {
                    Timer timer;
                    if (m_commandTimeHandle.TryRemove(key, out timer))
                        timer.Dispose();
                }
                catch (Exception e)
                {
                    Log.Module.ERROR(e);
                }
            }
            // Reply handles are dropped after the timers, and their stored callbacks are never
            // invoked.
            m_commandReplyHandle.Clear();
        }
        private void ClearWrapupTimer()
        {
            // ToArray takes a fixed copy of the keys so entries can be removed while iterating.
            foreach (string key in m_wrapupTimer.Keys.ToArray())
            {
                try
                {
                    Timer timer;
                    if (m_wrapupTimer.TryRemove(key, out timer))
                        timer?.Dispose();
                }
                catch (Exception e)
                {
                    Log.Module.ERROR(e);
                }
            }
            // Empties the map after the loop.
            m_wrapupTimer.Clear();
        }
        /// <summary>
        /// Returns true only when a timer was scheduled; an empty name, Manual or None returns
        /// false.
        /// </summary>
        private bool TryStartWrapupTimer(string a_agentName, WrapupMode a_wrapup)
        {
            if (string.IsNullOrEmpty(a_agentName))
                return false;

            //Stop timer if any
            StopWrapupTimer(a_agentName);

            // Manual and None modes start no timer, and the method returns false. The agent then
            // stays in wrapup until something else changes its state.
            if (a_wrapup == WrapupMode.Manual || a_wrapup == WrapupMode.None)
                return false; //No timer needed

            // The delay comes from XCCHelper.WrapupModeToTimeSpan; the timer below fires once
            // after it, because its period is Timeout.InfiniteTimeSpan.
            var wrapupTimeSpan = XCCHelper.WrapupModeToTimeSpan(a_wrapup);
            // StopWrapupTimer has just removed any earlier entry for this agent; the return value
            // of TryAdd is not checked.
            m_wrapupTimer.TryAdd(a_agentName,new Timer
                                 (a_state =>
                                 {
                                     // An exception escaping a thread-pool timer callback would
                                     // end the process, so the whole callback is wrapped and
                                     // errors are only logged.
                                     try
                                     {
                                         //Remove and dispose timer instance
                                         Timer t;
                                         // The agent's entry is removed from the map and disposed
                                         // before any checks, so StopWrapupTimer later finds
                                         // nothing for this agent.
                                         if (m_wrapupTimer.TryRemove(a_agentName, out t))
                                             t?.Dispose();

                                         // State, cause removal and the emptiness check happen
                                         // together under the lock, so they see one consistent
                                         // view of the agent.
                                         lock (m_syncRoot)
                                         {
                                             XCCAgent agent;
                                             if (m_agents.TryGetValue(a_agentName, out agent) == false)
                                                 return;

                                             //Check state
                                             if (agent.AgentState != AgentState.WrapUp)
                                                 return;

                                             //Check cause
                                             agent.Cause.RemoveCause(InternalAgentChangeStateCause.XccAutoWrapup);
                                             // Removing XccAutoWrapup is not enough on its own: if
                                             // any other cause is still recorded, the agent stays
                                             // in WrapUp and no state change is sent.
                                             if (agent.Cause.IsEmpty() == false)
                                                 return;
                                         }

                                         // The state request below is made after the lock is
                                         // released, so m_syncRoot is not held while the command
                                         // is built and sent.
                                         Log.Module.TRACE(() => String.Format("{0} ChangeStateRequest newState:{1}", a_agentName, enumCcAgentState.Waiting));
                                         // The result is only traced; nothing retries if the
                                         // change to Waiting fails.
                                         AgentSetState(a_agentName, enumCcAgentState.Waiting,
                                                       (a_args) =>
                                                           Log.Module.TRACE(() =>
                                                                            String.Format("{0} ChangeStateResult success:{1} message:{2}", a_agentName, a_args.Success, a_args.Message)));
                                     }
                                     catch (Exception e)
                                     {
                                         // Logs this instance together with the exception.
                                         Log.Module.ERROR(() => String.Format("{0} {1}", this, e));
                                     }
                                 }, null, wrapupTimeSpan, Timeout.InfiniteTimeSpan));
            return true;
        }
        /// <summary>
        /// Removes and disposes this agent's pending timer, if any, so it never fires; an empty
        /// name or no timer does nothing.
        /// </summary>
        private void StopWrapupTimer(string a_agentName)
        {
            if (String.IsNullOrEmpty(a_agentName))
                return;

            Timer timer;
            if (m_wrapupTimer.TryRemove(a_agentName, out timer))
                timer?.Dispose();
        }
        /// <summary>
        /// Splits "&lt;queue&gt;@&lt;container&gt;" on '@', dropping empty parts. For example
        /// "sales@tenantA" gives "sales" and "tenantA" and returns true. "a@b@c" also succeeds with
        /// "a" and "b", and the rest is ignored.
        /// </summary>
        private static bool QueueNameToQueueAndContainer(string a_queueName, out string a_queue, out string a_container)
        {
            a_queue     = null;
            // Both outputs start as null so they are defined on every return path.
            a_container = null;

            try
            {
                // A null input throws here and "sales" or "@x" leave fewer than two parts, so
                // ret[1] throws. The empty catch turns these cases into a return of false.
                string[] ret = a_queueName.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                a_queue = ret[0];
                // On failure a_queue may already hold the first part, so callers must check the
                // return value before using either output.
                a_container = ret[1];
                return true;
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Returns null for a null event, an empty or malformed queue name, an unsupported action
        /// or any other exception; each is logged, so callers must handle null.
        /// </summary>
        private CCQueueEventArgs Parse(EventCallcenterInfo a_evt)
        {
            CCQueueEventArgs args = null;

            try
            {
                //The given event may not be null
                if (a_evt == null)
                {
                    throw new ArgumentNullException("a_evt");
                }

                //The given event must contain the queue name.
                if (string.IsNullOrEmpty(a_evt.CcQueue))
                {
                    throw new ArgumentException("'a_evt.CcQueue' may not be null or empty!");
                }

                //The queue name must (<queue>@<container>).
                string queue, container;
                if (QueueNameToQueueAndContainer(a_evt.CcQueue, out queue, out container) == false)
                {
                    throw new ArgumentException("'a_evt.CcQueue' == '" + a_evt.CcQueue + "' is invalid!");
                }

                //Parse the event
                switch (a_evt.CcAction)
                {
                    // A missing or non-numeric CcCount becomes 0 instead of failing the event.
                    case enumCcAction.members_count:
                        args = new CCQueueMemberCountEventArgs(queue, container, int.TryParse(a_evt.CcCount, out var memberCount) ? memberCount : 0);
                        break;
                    case enumCcAction.member_queue_start:
                        // When the redirecting variable is set, it must look like
                        // "<number>@<host>", and its number part replaces CalledQueueNumber for
                        // this start event only; later events use CalledQueueNumber as it is.
                        var redirectingNumber    = ((EventBase)a_evt).AllParameters["variable_calberel_redirecting_id"];
                        var calledQueueNumber = a_evt.CalledQueueNumber;
                        if (string.IsNullOrEmpty(redirectingNumber) == false)
                        {
                            if (redirectingNumber.Contains('@') == false)
                                throw new Exception("variable_calberel_redirecting_id needs to contain the 'SipTo' address");

                            var redirectingPhoneNumber = redirectingNumber.Split(new[] { '@' })[0];
                            // The number part may start with one '+' followed only by digits:
                            // "+123@pbx" yields "+123", while "12a@pbx" throws, and the catch
                            // below turns that into a null result.
                            if (Regex.IsMatch(redirectingPhoneNumber, @"^\+?\d+$") == false)
                                throw new Exception($"Parsing failed '{redirectingNumber}'. variable_calberel_redirecting_id needs to contain a telephone number that maybe starts with a +");

                            calledQueueNumber = redirectingPhoneNumber;
                        }
                        args = new CCQueueMemberStartEventArgs(queue, container,                                              
                                                               calledQueueNumber, a_evt.SipProfileName, a_evt.CnoID,
                                                               a_evt.CcMemberUuid, a_evt.CcMemberSessionUuid,
                                                               a_evt.CcMemberCidName, a_evt.CcMemberCidNumber);
                        break;
                    case enumCcAction.member_queue_end:
                        var sQueueEndCause = QueueEndCause.None;
                        // CcCause picks the mapping. "Terminated" is refined by the hangup cause
                        // and "Cancel" by the cancel reason; an unknown value is logged and leaves
                        // the cause None, but the end event is still built.
                        switch (a_evt.CcCause)
                        {
                            case "Redirected":
                                sQueueEndCause = QueueEndCause.Redirected;
                                break;
                            case "Transferred":
                                sQueueEndCause = QueueEndCause.Transferred;
                                break;
                            case "Terminated":
                                switch (a_evt.CcHangupCause)
                                {
                                    case "NONE":
                                        sQueueEndCause = QueueEndCause.None;
                                        break;
                                    case "NORMAL_CLEARING":
                                        sQueueEndCause = QueueEndCause.NormalClearing;
                                        break;
                                    case "SUCCESS":
                                        // SUCCESS is treated the same as NORMAL_CLEARING; any
                                        // hangup cause not listed counts as Error.
                                        sQueueEndCause = QueueEndCause.NormalClearing;
                                        break;
                                    default:
                                        sQueueEndCause = QueueEndCause.Error;
                                        break;
                                }
                                break;
                            case "Cancel":
                                Log.Module.TRACE(()=>$"Called: case Cancel: sQueueEnumCause:{sQueueEndCause}");
                                switch (a_evt.CcCancelReason)
                                {
                                    // Only the listed cancel reasons map to named causes; anything
                                    // else, including an empty reason, becomes Error.
                                    case "NONE":
                                        sQueueEndCause = QueueEndCause.None;
                                        break;
                                    case "BREAK_OUT":
                                        sQueueEndCause = QueueEndCause.CanceledByCaller;
                                        break;
                                    case "TIMEOUT":
                                        sQueueEndCause = QueueEndCause.Timeout;
                                        break;
                                    case "NO_AGENT_TIMEOUT":
                                        sQueueEndCause = QueueEndCause.TimeoutNoAgent;
                                        break;
                                    default:
                                        sQueueEndCause = QueueEndCause.Error;
                                        break;
                                }
                                break;
                            default:
                                Log.Module.ERROR(()=>$"Possibly not handling all values. Value: {a_evt.CcCause}");
                                break;
                        }
                        // Joined and leaving times arrive as Unix timestamps and are converted to
                        // DateTime here.
                        args = new CCQueueMemberEndEventArgs(queue, container,
                                                             a_evt.CalledQueueNumber,
                                                             a_evt.CcMemberUuid, a_evt.CcMemberSessionUuid,
                                                             a_evt.CcMemberCidName, a_evt.CcMemberCidNumber,
                                                             a_evt.CcMemberJoinedTime.UnixTimeStampToDateTime(),
                                                             a_evt.CcMemberLeavingTime.UnixTimeStampToDateTime(), sQueueEndCause,
                                                             a_evt.TransferDestination);
                        break;
                    case enumCcAction.member_queue_out_of_working_hours:
                        // This event carries no member uuid of its own, so a fresh Guid is
                        // generated each time, and the timestamp is the parse time in UTC, not a
                        // time from the event.
                        args = new CCQueueMemberOutOfWorkingHoursEventArgs(queue, container,
                                                                           a_evt.CalledQueueNumber,
                                                                           a_evt.SipProfileName, a_evt.CnoID, Guid.NewGuid().ToString(),
                                                                           a_evt.CcMemberSessionUuid,
                                                                           a_evt.CcMemberCidName, a_evt.CcMemberCidNumber,
                                                                           DateTime.UtcNow);
                        break;
                    case enumCcAction.member_fallback_fwd:
                        args = new CCQueueMemberFallbackFwd(queue, container, a_evt.CcMemberSessionUuid, a_evt.CcMemberFallbackFwdDest);
                        break;
                    case enumCcAction.agent_offering:
                        args = new CCQueueMemberAgentOfferingEventArgs(queue, container,
                                                                       a_evt.CalledQueueNumber,
                                                                       a_evt.CcAgent,
                                                                       a_evt.CcMemberUuid, a_evt.CcMemberSessionUuid,
                                                                       a_evt.CcMemberCidName, a_evt.CcMemberCidNumber);
                        break;
                    case enumCcAction.bridge_agent_start:
                        args = new CCQueueMemberAgentBridgeStartEventArgs(queue, container,
                                                                          a_evt.CalledQueueNumber,
                                                                          a_evt.CcAgent,
                                                                          a_evt.CcMemberUuid, a_evt.CcMemberSessionUuid,
                                                                          a_evt.CcMemberCidName, a_evt.CcMemberCidNumber,
                                                                          a_evt.CcAgentCalledTime.UnixTimeStampToDateTime(),
                                                                          a_evt.CcAgentAnsweredTime.UnixTimeStampToDateTime(),
                                                                          a_evt.CcMemberJoinedTime.UnixTimeStampToDateTime());
                        break;
                    case enumCcAction.bridge_agent_end:
                    case enumCcAction.bridge_agent_fail:
                        // End and fail share one hangup-cause mapping. Unlike the queue-end case
                        // there is no NONE entry, so a missing or unlisted cause becomes Error.
                        var agentCause = AgentEndCause.None;
                        switch (a_evt.CcHangupCause)
                        {
                            case "NORMAL_CLEARING":
                                agentCause = AgentEndCause.NormalClearing;
                                break;
                            case "SUCCESS":
                                agentCause = AgentEndCause.Success;
                                break;
                            case "USER_BUSY":
                                agentCause = AgentEndCause.Rejected;
                                break;
                            case "ALLOTTED_TIMEOUT":
                                agentCause = AgentEndCause.Timeout;
                                break;
                            case "LOSE_RACE":
                                agentCause = AgentEndCause.LoseRace;
                                break;
                            case "ORIGINATOR_CANCEL":
                                agentCause = AgentEndCause.OriginatorCancel;
                                break;
                            default:
                                agentCause = AgentEndCause.Error;
                                break;
                        }

                        // The two actions differ only in their times: end carries the answered and
                        // bridge-terminated times, while fail carries the aborted time instead.
                        if (a_evt.CcAction == enumCcAction.bridge_agent_end)
                        {
                            Log.Module.TRACE(()=>$"Called: case BridgeEnd: agentCause:{agentCause}");
                            args = new CCQueueMemberAgentBridgeEndEventArgs(queue, container,
                                                                            a_evt.CalledQueueNumber,
                                                                            a_evt.CcAgent,
                                                                            a_evt.CcMemberUuid, a_evt.CcMemberSessionUuid,
                                                                            a_evt.CcMemberCidName, a_evt.CcMemberCidNumber,
                                                                            agentCause,
                                                                            a_evt.CcAgentCalledTime.UnixTimeStampToDateTime(),
                                                                            a_evt.CcAgentAnsweredTime.UnixTimeStampToDateTime(),
                                                                            a_evt.CcBridgeTerminatedTime.UnixTimeStampToDateTime(),
                                                                            a_evt.CcMemberJoinedTime.UnixTimeStampToDateTime());
                        }
                        else
                        {
                            Log.Module.TRACE(()=>$"Called: case BridgeFail: agentCause:{agentCause}");
                            args = new CCQueueMemberAgentBridgeFailEventArgs(queue, container,
                                                                             a_evt.CalledQueueNumber,
                                                                             a_evt.CcAgent,
                                                                             a_evt.CcMemberUuid, a_evt.CcMemberSessionUuid,
                                                                             a_evt.CcMemberCidName, a_evt.CcMemberCidNumber,
                                                                             agentCause,
                                                                             a_evt.CcAgentCalledTime.UnixTimeStampToDateTime(),
                                                                             a_evt.CcAgentAbortedTime.UnixTimeStampToDateTime(),
                                                                             a_evt.CcMemberJoinedTime.UnixTimeStampToDateTime());
                        }
                        break;
                    default:
                        // Any other action is reported as unsupported; the catch below logs it and
                        // the method returns null.
                        throw new NotSupportedException(String.Format("a_evt.CcAction = '{0}'", a_evt.CcAction));
                }
                return args;
            }
            catch (Exception e)
            {
                Log.Module.ERROR(()=>$"Exception: {e}");
            }
            return null;
        }

        #endregion //Methods

    }
}
