/*
 * Handles callbacks and one public command for call-center queues and agents. GetCallerInfo picks
 * a number service, preferring the queue's over the SIP gateway's, and formats a caller number
 * with it. OnVDirQueryFinished takes the first directory hit for a pending query and writes the
 * caller's name into its queue. OnScheduleTimeChanged reacts to a queue entering or leaving its
 * schedule by pushing its config to the lower layer and raising state events. DoAgentChange checks
 * an agent request and routes it to the lower layer by action type. Shared queue state is read and
 * changed under m_syncRoot, and the handlers raise events only after that lock is released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.CallCenter.Objects;
using CALBEREL.Atlas.ScheduleCollection;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.VDir;
using FreeSwitch.EventSocket;
using ScheduledTime = CALBEREL.Atlas.ScheduleCollection.ATScheduledTime;

namespace CALBEREL.Atlas.CallCenter
{
    partial class CCContainer
    {
        /// <summary>
        /// Resolves the number service used to format a waiting caller's number and returns it with
        /// the formatted caller number. Either element may be null: both are null when no service is
        /// found, and the number is null when the given number is empty or formatting throws.
        /// </summary>
        private (CnoServiceClass cnoService, string formattedNumber) GetCallerInfo(ATGuid a_queueCnoID, string a_sipGwCnoID, string a_callerNumber)
        {
            // Both values start null so that every early return and the catch hand back whatever
            // was resolved so far.
            CnoServiceClass callerCNO = null;
            string formattedNumber = null;
            try
            {
                // preconditions ---------------------------
                //
                if (a_queueCnoID == ATGuid.Empty && string.IsNullOrEmpty(a_sipGwCnoID))
                {
                    // Neither source of a number service was given, so there is nothing to look up
                    // and both values come back null.
                    Log.Module.ERROR(() => string.Format("{0} Wrong parameters!", this));
                    return (callerCNO, formattedNumber);
                }
                //
                // -----------------------------------------

                // get CallerCNO
                //
                if (a_queueCnoID != ATGuid.Empty && CallCenter.Instance.TryGetCnoServiceClass(a_queueCnoID, out callerCNO))
                {
                    // Reached when a non-empty queue ID maps to a registered service; in that case
                    // the gateway ID is never consulted.
                    Log.Module.TRACE(() => string.Format("{0} Queue CNO service found.", this));
                }
                else if (!string.IsNullOrEmpty(a_sipGwCnoID) && ATGuid.TryParse(a_sipGwCnoID, out ATGuid gwCnoId) && CallCenter.Instance.TryGetCnoServiceClass(gwCnoId, out callerCNO))
                {
                    // The fallback gateway ID arrives as text and must parse as an ATGuid. For
                    // example, an empty queue ID plus a parseable, registered gateway ID lands
                    // here.
                    Log.Module.TRACE(() => string.Format("{0} SIP Gw CNO service found.", this));
                }
                else
                {
                    // Also reached when the gateway string fails to parse, not only when both
                    // lookups miss.
                    Log.Module.ERROR(() => string.Format("{0} No CNO service found!", this));
                    return (callerCNO, formattedNumber);
                }

                // convert callerNumber
                //
                if (string.IsNullOrEmpty(a_callerNumber))
                {
                    // The resolved service is still returned, so a caller can tell a missing
                    // number apart from a missing service.
                    Log.Module.ERROR(() => string.Format("{0} 'a_callerNumber' is null or empty!", this));
                    return (callerCNO, formattedNumber);
                }
                // An exception thrown while formatting is caught below, which leaves callerCNO set
                // and formattedNumber null.
                formattedNumber = callerCNO.DisplayToDisplayFmt(a_callerNumber, enumCallNumberFormat.E164_WithPlus);
            }
            catch (Exception x)
            {
                // Only the message is logged, not the stack trace, and the method does not rethrow
                // to its caller.
                Log.Module.ERROR(() => string.Format("{0} {1}", this, x.Message));
            }

            return (callerCNO, formattedNumber);
        }

        /// <summary>
        /// Completes a directory lookup started for a queued caller. a_querykey identifies the
        /// pending request, a_searchError is only logged, and a_results is searched for a display
        /// name.
        /// </summary>
        void OnVDirQueryFinished(ATGuid a_querykey, int a_searchError, List<VDRecord> a_results)
        {
            try
            {
                ValueTuple<Guid, CCQueueCall> info;

                // TryRemove both fetches and forgets the pending entry, so a repeated or unknown
                // key yields only a warning and no update. Item1 is the queue ID and Item2 the
                // waiting call.
                if (!m_vDirQueryInfos.TryRemove(a_querykey, out info))
                {
                    Log.Module.WARNING(() => string.Format("{0} VDir request info not found!", this));
                    return;
                }

                Log.Module.TRACE(() => string.Format("{0} VDir query finished - queue:{1} caller:{2}", this, info.Item1, info.Item2.Number));

                // Only the first record is used; any further hits are ignored.
                if (a_results != null && a_results.Count > 0)
                {
                    // found
                    VDRecord rec = a_results[0];
                    // The name is built from the givenName and sn attributes. If that yields only
                    // whitespace or nothing, the check below skips the update.
                    string name = ATUserCltServices.BuildUserName(rec["givenName"].GetFirstStringValue(),
                        rec["sn"].GetFirstStringValue());
                    CCQueue q = null;
                    if (!string.IsNullOrWhiteSpace(name))
                    {

                        lock (m_syncRoot)
                        {
                            // Queues are matched by ID among the dictionary values while the
                            // container lock is held, so the lookup and the name update happen
                            // together under one lock.
                            q = m_queues.Values.FirstOrDefault(x => x.ID == info.Item1);

                            if (q == null)
                            {
                                Log.Module.ERROR(() => string.Format("{0} No queue found {1}!", this, info.Item1));
                                // Returning from inside the lock releases it, and no event is
                                // raised.
                                return;
                            }

                            // A false result ends processing here without a log entry or an event.
                            if (!q.TryUpdateCallerName(info.Item2.ID, name))
                            {
                                return;
                            }
                        }

                        Log.Module.TRACE(() => string.Format("{0} Success: queue:{1} caller:{2} name:{3}", this, q.Name, info.Item2.Number, name));
                        // Raised outside the lock, so listeners run without holding m_syncRoot.
                        // The event carries the queue ID, container ID, new name, caller number
                        // and call ID.
                        FireQueueEvent(new ATCallCenterQueueMemberUpdateEventArgs(info.Item1, ID, name, info.Item2.Number, info.Item2.ID));
                    }
                    else
                    {
                        Log.Module.TRACE(() => string.Format("{0} Not found (name fields are empty): queue:{1} caller:{2}", this, info.Item1, info.Item2.Number));
                    }

                }
                else
                {
                    // Tells a null result list apart from an empty one in the trace.
                    string resCount = a_results == null ? "null" : a_results.Count.ToString();
                    Log.Module.TRACE(() => string.Format("{0} Not found: error:{1} queue:{2} caller:{3} resultCount:{4}",
                        this, a_searchError, info.Item1, info.Item2.Number, resCount));
                }
            }
            catch (Exception e)
            {
                // Exceptions stay inside this handler and are only logged.
                Log.Module.ERROR(() => e);
            }
        }


        /// <summary>
        /// Handles schedule transitions for a queue. The queue is taken from a_evtArgs.Sender, not
        /// from a_sender, and must be a CCQueue.
        /// </summary>
        void OnScheduleTimeChanged(object a_sender, ScheduleCollection.ATScheduledTimeChangedEventArgs a_evtArgs)
        {
            if (a_evtArgs == null || a_evtArgs.Sender == null)
            {
                Log.Module.ERROR(() => "");
                return;
            }

            CCQueue eventQueue = a_evtArgs.Sender as CCQueue;

            if (eventQueue == null)
            {
                Log.Module.ERROR(() => "");
                return;
            }

            try
            {
                // The event objects are built under the lock but raised after it is released; each
                // one stays null when the event type needs no notification.
                ATCallCenterQueueScheduledWeekChangedEventArgs scheduledEvt = null;
                ATCallCenterQueueStateChangedEventArgs stateEvt = null;
                ATCallCenterQueueInfoStateChangedEventArgs infoStateEvt = null;
                lock (m_syncRoot)
                {
                    bool lowerUpdate = false;
                    switch (a_evtArgs.EventType)
                    {
                        case ScheduleCollection.ATScheduleEventType.ScheduleActive:
                            // The queue's current State is read rather than a fixed value, so the
                            // events report whatever state the queue itself reports at this point.
                            var stateActive = eventQueue.State;
                            stateEvt = new ATCallCenterQueueStateChangedEventArgs(eventQueue.ID, ID, stateActive);
                            infoStateEvt = new ATCallCenterQueueInfoStateChangedEventArgs(ID, eventQueue.ID, DateTime.Now, stateActive);
                            lowerUpdate = true;
                            Log.Module.TRACE(() => string.Format("{0} Queue '{1}'  is in the schedule again. Queue will be enabled.", this, eventQueue.ID));
                            break;

                        // Same handling as ScheduleActive; only the trace text differs.
                        case ScheduleCollection.ATScheduleEventType.ScheduleExpired:
                            var stateInactive = eventQueue.State;
                            stateEvt = new ATCallCenterQueueStateChangedEventArgs(eventQueue.ID, ID, stateInactive);
                            infoStateEvt = new ATCallCenterQueueInfoStateChangedEventArgs(ID, eventQueue.ID, DateTime.Now, stateInactive);
                            lowerUpdate = true;
                            Log.Module.TRACE(() => string.Format("{0} Queue '{1}'  is not in the schedule anymore. Queue will be disabled.", this, eventQueue.ID));
                            break;
                    }

                    // Any other event type leaves lowerUpdate false, so nothing is pushed to the
                    // lower layer and no event is raised.
                    if (lowerUpdate)
                    {
                        // The queue config is sent to the lower layer while the container lock is
                        // still held.
                        AddOrUpdateQueueConfigToLower(eventQueue, false, false, true);
                    }
                }
                if (stateEvt != null)
                {
                    FireQueueEvent(stateEvt);
                }
                if (scheduledEvt != null)
                {
                    FireQueueEvent(scheduledEvt);
                }
                if (infoStateEvt != null)
                {
                    // The info event goes through the CallCenterData singleton rather than
                    // FireQueueEvent.
                    CallCenterData.Instance.FireInfoEvent(infoStateEvt);
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => e.ToString());
            }
        }

        /// <summary>
        /// Applies one agent change request (state, contact or parameters) and reports the outcome
        /// through a_resultAction, which may be null. Argument and readiness checks throw before
        /// anything is sent to the lower layer, and those exceptions are not logged here.
        /// </summary>
        public void DoAgentChange(ATUri a_agent, ATCallCenterAgentActionDetail a_detail, string a_agentLineAddressNumber, Action<string, ATCallCenterResultEventArgs> a_resultAction)
        {
            if (a_detail == null)
                throw new ArgumentNullException("a_detail");
            if (a_agent.IsEmpty)
                throw new ArgumentException("'a_agent' may not be empty!");
            if (a_detail.JobId.Equals(Guid.Empty))
                throw new ArgumentException("'a_jobId' may not be empty!");
            if (a_detail.ContainerID.Equals(Guid.Empty))
                throw new ArgumentException("'a_detail.ContainerID' may not be empty!");
            // The agent must be a known user of this container that is flagged as an agent; the
            // user found here is used by every branch below.
            if (!m_user.TryGetValue(a_agent, out CCContainerUser user) || !user.IsAgent)
                throw new ApplicationException("Agent '" + a_agent.Value + "' not found!");
            if (m_lower.State != LowerState.Up)
                throw new ApplicationException("Lower layer is not up!");
            if (!Initialized)
                throw new ApplicationException("Container is not yet fully initialized!");

            try
            {
                // An ActionType that no case handles does nothing and reports no result.
                switch (a_detail.ActionType)
                {
                    case ATCallCenterAgentChangeAction.State:
                        ATCallCenterAgentActionChangeState ev = a_detail as ATCallCenterAgentActionChangeState;
                        if (ev == null)
                            throw new ApplicationException("'a_detail' is wrong object type!");
                        Log.Module.TRACE(() => string.Format("{0} Event 'ATCallCenterAgentActionChangeState'", this));
                        ATCallCenterAgentSimpleState agentSimpleState = ev.State;
                        // Maps the simple state to the lower layer's agent state before branching.
                        var newState = agentSimpleState.ATCallCenterAgentSimpleStateToAgentState();
                        Log.Module.TRACE(() => string.Format("{0} Agent simple state: {1} - AutoLogon state: {2}", this, agentSimpleState, newState));

                        // An agent with no contact who asks to become Available is treated as a
                        // logon. Parameters are set and a contact is registered, but no state
                        // change is sent.
                        if (string.IsNullOrEmpty(user.Agent.Contact) && agentSimpleState == ATCallCenterAgentSimpleState.Available)
                        {
                            // Logon
                            if (!string.IsNullOrEmpty(a_agentLineAddressNumber))
                            {
                                // Default delay times come from global settings. A failure here is
                                // only logged and does not reach a_resultAction.
                                SetAgentParameters(CCGlobalSettings.Instance.AgentRejectDelayTime, CCGlobalSettings.Instance.AgentBusyDelayTime, CCGlobalSettings.Instance.AgentNoAnswerDelayTime,
                                    user,
                                    (reEv) =>
                                    {
                                        if (!reEv.Success)
                                            Log.Module.ERROR(() => string.Format("{0} Setting agent parameters failed! {1}", this, reEv.Message));
                                    });
                                // Registers the line address number as the contact, keyed by the
                                // user's XMPP address rather than the agent name. Only this
                                // callback reports the logon outcome.
                                m_lower.AgentSetContact(user.XPhoneXmppAddress.Value, a_agentLineAddressNumber, CCGlobalSettings.Instance.AgentCallTimeout,
                                    (cEv) =>
                                    {
                                        a_resultAction?.Invoke(string.Format("{0} ChangeState", this), new ATCallCenterResultEventArgs(a_detail.JobId,
                                            cEv.Success, cEv.Message));
                                    });
                            }
                            else
                            {
                                // Reported as a failed result instead of an exception, so the
                                // caller still gets a reply for the job.
                                a_resultAction?.Invoke(String.Format("{0} ChangeState", this), new ATCallCenterResultEventArgs(a_detail.JobId, false, "Agent line address number may not be empty!"));
                                Log.Module.ERROR(() => String.Format("{0} Agent logon without contact is not possible. Please provide device number with same format like the agent name!", this));
                            }
                        }
                        else
                        {
                            // For an Available request with the OutboundCall cause, the contact is
                            // cleared locally before the state request is sent.
                            if (ev.State == ATCallCenterAgentSimpleState.Available && ev.ChangeCause == ATCallCenterAgentChangeStateCause.OutboundCall)
                            {
                                Log.Module.ERROR(() => String.Format("{0} Unknown AgentStateCause not possible here. Will reset Contact before logon!", this));
                                user.Agent.ChangeContact("");
                            }
                            // The change cause is converted to the lower layer's type, and the
                            // reply is forwarded through the callback.
                            m_lower.AgentSetState(user.Agent.Name, newState, ev.ChangeCause.ATCallCenterAgentChangeStateCauseToAgentChangeStateCause(),
                                (aEv) =>
                                {
                                    a_resultAction?.Invoke(string.Format("{0} ChangeState", this), new ATCallCenterResultEventArgs(a_detail.JobId,
                                        aEv.Success, aEv.Message));
                                });
                        }
                        break;
                    case ATCallCenterAgentChangeAction.Contact:
                        ATCallCenterAgentActionChangeContact ev2 = a_detail as ATCallCenterAgentActionChangeContact;
                        if (ev2 == null)
                            throw new ApplicationException("'a_detail' is of wrong object type!");
                        Log.Module.TRACE(() => string.Format("{0} Event 'ATCallCenterAgentActionChangeContact'", this));
                        // Contact changes go straight to the lower layer under the agent name,
                        // using the global call timeout.
                        m_lower.AgentSetContact(user.Agent.Name, ev2.Contact, CCGlobalSettings.Instance.AgentCallTimeout,
                            (ev2Ev) =>
                            {
                                a_resultAction?.Invoke(string.Format("{0} ChangeContact", this), new ATCallCenterResultEventArgs(a_detail.JobId,
                                    ev2Ev.Success, ev2Ev.Message));
                            });
                        break;
                    case ATCallCenterAgentChangeAction.Params:
                        ATCallCenterAgentActionChangeParams ev3 = a_detail as ATCallCenterAgentActionChangeParams;
                        if (ev3 == null)
                            throw new ApplicationException("'a_detail' is of wrong object type!");
                        Log.Module.TRACE(() => string.Format("{0} Event 'ATCallCenterAgentActionChangeParams'", this));

                        // Unlike the logon path, the parameter result here is forwarded to
                        // a_resultAction.
                        SetAgentParameters(ev3.AgentRejectDelayTime, ev3.AgentBusyDelayTime, ev3.AgentNoAnswerDelayTime, user,
                            (ev3Ev) =>
                            {
                                a_resultAction?.Invoke(string.Format("{0} ChangeParams", this), new ATCallCenterResultEventArgs(a_detail.JobId,
                                    ev3Ev.Success, ev3Ev.Message));
                            });
                        break;
                }
            }
            catch (Exception e)
            {
                // Failures inside the switch, including a detail object of the wrong type, are
                // logged and then rethrown to the caller.
                Log.Module.ERROR(() => string.Format("{0} Agent change action failed! {1}", this, e.Message));
                throw;
            }
        }
    }
}
