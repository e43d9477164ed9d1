/*
 * Handles one queue event for this container. Under the container's lock it updates the queue's
 * call list, the links between agents and calls, and the per-call records in m_callInfo, and
 * collects at most one member event plus state and info events. After the lock is released it
 * fires those events in a fixed order. When a caller number was formatted it then starts a
 * directory number query, whose pending entry in m_vDirQueryInfos is keyed by a fresh ID. Member,
 * agent and bridge events for a call find it in the queue and in m_callInfo, so the MemberStart
 * for that call must be handled first; every exception is caught and logged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.VDir;

using MIHelper;


using IECCS = CALBEREL.Atlas.CallCenter.Info;

namespace CALBEREL.Atlas.CallCenter
{
    partial class CCContainer
    {
        //called from XCC
        void HandleQueueEvent(CCQueueEventArgs eventArg, CCQueue queue)
        {
            // Both IDs are read once and reused for every event argument built below, so each
            // event names the same queue and container.
            var queueID = queue.ID;
            var containerID = ID;
            try
            {
            // Each holder stays null unless its case assigns it. The fire calls after the lock
            // send only the non-null ones, so an early return inside the lock fires nothing.
            ATCallCenterQueueChangedEventArgs memberEvent = null;
            ATCallCenterQueueStateChangedEventArgs queueStateEvent = null;
            IECCS.ATCallCenterQueueInfoStateChangedEventArgs callCenterQueueEvent = null;
            IECCS.ATCallCenterQueueCallInfoEventArgs callInfoEvent = null;
            IECCS.ATCallCenterAgentOriginateInfoEventArgs agentCallInfoEvent = null;
            // The query ID and call number are set together, only when a number was formatted. The
            // call number's null check after the lock decides whether a query starts.
            ATGuid vDirQueryID = ATGuid.Empty;
            ATTCallNumber vDirRequestCallNumber = null;
            this.TRACE();
            // All queue and record changes happen inside this lock; events and the query are
            // started only after it is released.
            lock (m_syncRoot)
            {
                // The state is captured before the switch so it can be compared with the state
                // after the event was applied.
                var state = queue.State;
                switch (eventArg.Type)
                {
                    case QueueEventType.StateChanged:
                        // The throw is caught and logged by the outer handler. Queue state changes
                        // are reported through the before-and-after comparison below rather than
                        // through this event type.
                        throw new NotSupportedException();
                    case QueueEventType.RecordStop:
                        // Recording stop is passed on with the queue's recording target path and
                        // builds no event here.
                        HandleRecordStopEvent(eventArg as CCQueueRecordStopEventArgs, queue.AudioRecordingTargetPath);
                        break;
                    case QueueEventType.MemberStart:
                        {
                            // The caller counter goes up for every start, before any lookup, and
                            // whether or not the number can be formatted.
                            PerformanceCounterServices.Instance.IncCountOfCaller();

                            var evt = eventArg as CCQueueMemberStartEventArgs;
                            var callType = ATCallCenterCallType.Error;
                            var callerCnoServiceGuid = ATGuid.Empty;
                            this.TRACE();

                            // The queue's service GUID and the event's CnoID are passed with the
                            // raw number. The result carries the service and the formatted number,
                            // and that number is null when none was formatted.
                            var callerInfo = GetCallerInfo(queue.CnoServiceGuid, evt.CnoID,
                                evt.MemberNumber);
                            var cnoService = callerInfo.cnoService;
                            var displayNumber = callerInfo.formattedNumber;

                            // When no number was formatted, the raw number is shown, the call
                            // type stays Error, and no directory query is started. A query is
                            // started only when GetCallerInfo formatted the number. That path
                            // also relies on cnoService being non-null, because IsExternal is
                            // called on it.
                            if (displayNumber == null)
                                displayNumber = evt.MemberNumber;
                            else
                            {
                                callType = cnoService.IsExternal(evt.MemberNumber) ? ATCallCenterCallType.ExternalCall : ATCallCenterCallType.InternalCall;
                                vDirRequestCallNumber = new ATTCallNumber(evt.MemberNumber, cnoService);
                                vDirQueryID = ATGuid.NewGuid();
                                // The pending entry pairs the queue ID with a separate CCQueueCall
                                // copy of the member data. It is added inside the lock, while the
                                // query itself starts only at the end of the method.
                                m_vDirQueryInfos.TryAdd(vDirQueryID, 
                                    new System.ValueTuple<Guid, CCQueueCall>(queue.ID, 
                                        new CCQueueCall(evt.XccMemberUuid, evt.XccMemberSessionUuid, evt.MemberName, displayNumber, evt.JoinedTime)));
                            }
                            // Without a service the GUID stays Empty, so the record carries
                            // ATGuid.Empty as its service.
                            if (cnoService != null)
                                callerCnoServiceGuid = new ATGuid(cnoService.Guid);
                            memberEvent = new ATCallCenterQueueMemberStartEventArgs(queueID, containerID, evt.MemberName, 
                                displayNumber, evt.XccMemberUuid, evt.JoinedTime);
                            // The queue gets its own CCQueueCall instance, distinct from the one
                            // stored with the pending query. It holds the display number:
                            // formatted, or raw when formatting failed.
                            queue.AddCall(new CCQueueCall(evt.XccMemberUuid, evt.XccMemberSessionUuid, evt.MemberName, displayNumber, evt.JoinedTime));
                            // The record keeps the raw member number, not the display number, plus
                            // the queue's agent IDs, strategy and journal settings as they are at
                            // join time.
                            var callInfo = new CCCallerInfoData(
                                evt.XccMemberUuid, evt.XccMemberSessionUuid, this.ID, queue.ID, queue.Name,
                                evt.CalledQueueNumber, callerCnoServiceGuid, queue.Strategy,
                                evt.MemberNumber, evt.JoinedTime, queue.GetAgentIDs(),
                                queue.JournalControlInfo, callType, queue.ExtendedLogging);
                            this.TRACE();
                            // If a record with the same CallID already exists, TryAdd keeps the
                            // existing one and drops this one.
                            m_callInfo.TryAdd(callInfo.CallID, callInfo);
                            break;
                        }
                    case QueueEventType.MemberOutOfWorkingHours:
                    {
                        // Out-of-hours callers never enter the queue's call list and change no
                        // counter. Only a finished record is stored, and no member event is built.
                        var evt = eventArg as CCQueueMemberOutOfWorkingHoursEventArgs;
                        var callerCnoServiceGuid = ATGuid.Empty;
                        var callType = ATCallCenterCallType.Error;
                        this.TRACE();

                        var callerInfo = GetCallerInfo(queue.CnoServiceGuid, evt.CnoID,
                            evt.MemberNumber);
                        var cnoService = callerInfo.cnoService;
                        var displayNumber = callerInfo.formattedNumber;

                        if (displayNumber == null)
                            displayNumber = evt.MemberNumber;
                        else
                            callType = cnoService.IsExternal(evt.MemberNumber) ? ATCallCenterCallType.ExternalCall 
                                : ATCallCenterCallType.InternalCall;
                        if (cnoService != null)
                            callerCnoServiceGuid = new ATGuid(cnoService.Guid);
                        var callInfo = new CCCallerInfoData(
                            evt.XccMemberUuid, evt.XccMemberSessionUuid, this.ID, queue.ID, queue.Name,
                            evt.CalledQueueNumber, callerCnoServiceGuid, queue.Strategy, 
                            evt.MemberNumber, evt.JoinedTime, queue.GetAgentIDs(), 
                            queue.JournalControlInfo, callType, queue.ExtendedLogging);
                        // The end time is the join time and the destination is empty, so the
                        // record shows a call that ended as soon as it arrived.
                        callInfo.SetEndInfo(ATCallCenterQueueEndCause.OutOfWorkingHours, evt.JoinedTime, "");

                            // Unless the queue state changed, nothing is fired for this event.
                            m_callInfo.TryAdd(callInfo.CallID, callInfo);

                        break;
                    }
                    case QueueEventType.MemberFallbackFwd:
                    {
                        var evt = eventArg as CCQueueMemberFallbackFwd;
                        
                        // The match is by session UUID, not member UUID, so all records are
                        // scanned and the first whose XccSessionID matches is used. If none
                        // matches, the event is dropped without a log entry.
                        CCCallerInfoData foundInfo =
                            m_callInfo.Values.FirstOrDefault(ci => ci.XccSessionID == evt.XccMemberSessionUuid);
                        
                        if (foundInfo != null)
                            foundInfo.SetFallbackFwdInfo(evt.FwdDestination);
                        break;
                    }
                    case QueueEventType.MemberEnd:
                        {
                            // The counter is decremented before the call lookup, so it goes down
                            // even when the call is not found and the method returns.
                            PerformanceCounterServices.Instance.DecCountOfCaller();

                            var evt = eventArg as CCQueueMemberEndEventArgs;
                            // A missing call returns at once, so the queue list and the record are
                            // left untouched and nothing is fired.
                            var call = queue.GetCall(evt.XccMemberUuid);
                            if (call == null)
                            {
                                this.ERROR();
                                return;
                            }
                            // The event is built from the queued call before RemoveCall takes it
                            // out of the list. It reports the event's LeavingTime, while the
                            // record below gets the current UTC time as its end.
                            memberEvent = new ATCallCenterQueueMemberEndEventArgs(queueID, containerID, call.Name,
                                call.Number, call.ID, call.JoinedTime, evt.LeavingTime);
                            queue.RemoveCall(evt.XccMemberUuid);

                            // The end cause is converted through CCHelper. The resulting call-info
                            // event carries only the EndInfo flag.
                            if (m_callInfo.TryGetValue(evt.XccMemberUuid, out CCCallerInfoData callInfo))
                            {
                                callInfo.SetEndInfo(CCHelper.QueueEndCauseToATCallCenterQueueEndCause(evt.Cause), DateTime.UtcNow,
                                    evt.NewDestination);
                                callInfoEvent = callInfo.GetInfoEventArgs(IECCS.ATCallCenterInfoEventChangedFlags.EndInfo);
                            }
                            else
                            {
                                this.ERROR();
                            }
                        }
                        break;
                    case QueueEventType.MemberCount:
                        {
                            var evt = eventArg as CCQueueMemberCountEventArgs;
                            // The count from the event is forwarded unchanged and no queue data is
                            // touched.
                            memberEvent = new ATCallCenterQueueMemberCountChangedEventArgs(queueID, containerID, evt.Count);
                            break;
                        }
                    case QueueEventType.MemberCallerNoUpdate:
                        {
                            var evt = eventArg as CCQueueMemberCallerNoUpdateEventArgs;
                            // A wrong argument type, an empty new number or a missing record all
                            // end handling here without firing anything.
                            if (evt == null || String.IsNullOrEmpty(evt.NewCallerNo) 
                                || !m_callInfo.TryGetValue(evt.XccMemberUuid, out CCCallerInfoData callInfo))
                            {
                                this.ERROR();
                                return;
                            }
                            // A number equal to the one already recorded changes nothing in the
                            // queue or the record, and nothing is fired.
                            if (evt.NewCallerNo == callInfo.CallerNumber)
                            {
                                this.TRACE("Callerno update event for caller leg is used to update the Journal entry for the caller leg");
                                return;
                            }
                            // This check comes before UpdateCallerNumber, so the record keeps its
                            // old number when the call is no longer queued.
                            var call = queue.GetCall(evt.XccMemberUuid);
                            if (call == null)
                            {
                                this.TRACE("Call not found, probably already ended");
                                return;
                            }

                            // The record stores the raw new number; the queue entry below gets the
                            // formatted one when available.
                            callInfo.UpdateCallerNumber(evt.NewCallerNo);
                            
                            this.INFO("Callerno update event for agent leg");
                            this.TRACE();

                            // The new number is formatted with the event's CnoID. A formatted
                            // result starts a query whose pending CCQueueCall reuses the existing
                            // call and session IDs, with an empty name and DateTime.MinValue as
                            // its join time.
                            var callerInfo = GetCallerInfo(queue.CnoServiceGuid, evt.CnoID,
                                evt.NewCallerNo);
                            var cnoService = callerInfo.cnoService;
                            var displayNumber = callerInfo.formattedNumber;
                            if (displayNumber == null)
                                displayNumber = evt.NewCallerNo;
                            else
                            {
                                IECCS.ATCallCenterCallType callType = cnoService.IsExternal(evt.NewCallerNo)
                                    ? IECCS.ATCallCenterCallType.ExternalCall
                                    : IECCS.ATCallCenterCallType.InternalCall;
                                vDirRequestCallNumber = new ATTCallNumber(evt.NewCallerNo, cnoService);
                                vDirQueryID = ATGuid.NewGuid();
                                m_vDirQueryInfos.TryAdd(vDirQueryID,
                                    new System.ValueTuple<Guid, CCQueueCall>(queue.ID,
                                        new CCQueueCall(call.ID, call.SessionID, "", displayNumber, DateTime.MinValue)));
                            }
                            // The queue entry's name is cleared and the number slot is set to the
                            // formatted number, or to the raw new number when none was formatted.
                            queue.UpdateCallerNo(call.ID, "", displayNumber);

                            // The update event is built after UpdateCallerNo and reads Name and
                            // Number from the call object fetched earlier.
                            memberEvent = new ATCallCenterQueueMemberUpdateEventArgs(queue.ID, this.ID, call.Name, call.Number, call.ID);
                            break;
                        }
                    case QueueEventType.AgentOffering:
                        {
                            var evt = eventArg as CCQueueMemberAgentOfferingEventArgs;
                            var call = queue.GetCall(evt.XccMemberUuid);

                            if (call == null)
                            {
                                this.ERROR();
                                return;
                            }

                            // Agents are matched by address, ignoring case, and the first match
                            // wins. The same lookup is repeated in the bridge and UUID map cases.
                            var agent = queue.Agents.FirstOrDefault(a => a.User.XPhoneXmppAddress.Equals(evt.AgentName, StringComparison.OrdinalIgnoreCase));
                            if (agent != null)
                            {
                                // Linking the agent to the call is what MemberAgentUuidMap later
                                // relies on. The bridge end and bridge fail events clear this link
                                // again.
                                agent.SetCall(call);
                                memberEvent = new ATCallCenterQueueAgentOfferingEventArgs(queueID, containerID, agent.User.XPhoneXmppAddress, call.Name, call.Number, call.ID);
                                // If no record exists, the offering event still fires but no agent
                                // entry or originate event is produced.
                                if (m_callInfo.TryGetValue(evt.XccMemberUuid, out CCCallerInfoData callInfo))
                                {
                                    callInfo.AddAgent(new CCCallerInfoAgentData(agent.User.XPhoneXmppAddress, agent.User.XPhoneUserGuid, DateTime.UtcNow));
                                    // The agent entry and the originate event each read
                                    // DateTime.UtcNow on their own, so their timestamps can differ
                                    // slightly.
                                    agentCallInfoEvent = new ATCallCenterAgentOriginateInfoEventArgs(
                                        agent.User.XPhoneUserGuid, DateTime.UtcNow, callInfo.CallID, this.ID, this.Name,
                                        queue.ID, queue.Name, callInfo.CallerNumber, callInfo.CalledQueueNumber, callInfo.CnoServiceGuid
                                        );
                                }
                                else
                                {
                                    this.ERROR();
                                }
                            }
                            else
                            {
                                this.ERROR();
                            }
                            break;
                        }
                    case QueueEventType.AgentBridgeStart:
                        {
                            // The connected counter is raised before any check, so it goes up even
                            // when the call or agent is not found.
                            PerformanceCounterServices.Instance.IncCountOfConnectedCaller();

                            var evt = eventArg as CCQueueMemberAgentBridgeStartEventArgs;
                            var call = queue.GetCall(evt.XccMemberUuid);
                            if (call == null)
                            {
                                this.ERROR();
                                return;
                            }
                            // An unknown agent means no member event, no record update and no
                            // call-state change, only an error log.
                            var agent = queue.Agents.FirstOrDefault(a => a.User.XPhoneXmppAddress.Equals(evt.AgentName, StringComparison.OrdinalIgnoreCase));
                            if (agent != null)
                            {
                                memberEvent = new ATCallCenterQueueAgentBridgeStartEventArgs(queueID, containerID, agent.User.XPhoneXmppAddress, call.Name, call.Number, call.ID,
                                    evt.AgentCalledTime, evt.AgentAnsweredTime, evt.JoinedTime);
                                if (m_callInfo.TryGetValue(evt.XccMemberUuid, out CCCallerInfoData callInfo))
                                {
                                    this.TRACE();
                                    callInfo.UpdateAgentBridged(agent.User.XPhoneUserGuid, DateTime.UtcNow);
                                }
                                else
                                {
                                    this.ERROR();
                                }
                                // The queue is looked up again in m_queues by its ID. The call
                                // state is set only when a queue is registered under that ID,
                                // which may be a different object than the queue parameter.
                                if (m_queues.TryGetValue(queueID, out CCQueue bridgedQueue))
                                    bridgedQueue.UpdateCallState(evt.XccMemberUuid, true);
                            }
                            else
                            {
                                this.ERROR();
                            }
                            break;
                        }
                    case QueueEventType.AgentBridgeEnd:
                        {
                            // As with the bridge start, the counter goes down before the call and
                            // agent are checked.
                            PerformanceCounterServices.Instance.DecCountOfConnectedCaller();

                            var evt = eventArg as CCQueueMemberAgentBridgeEndEventArgs;
                            var call = queue.GetCall(evt.XccMemberUuid);
                            if (call == null)
                            {
                                this.ERROR();
                                return;
                            }
                            var agent = queue.Agents.FirstOrDefault(a => a.User.XPhoneXmppAddress.Equals(evt.AgentName, StringComparison.OrdinalIgnoreCase));
                            if (agent != null)
                            {
                                this.TRACE();
                                // The agent's connection ID on its current call is cleared before
                                // the link is removed. The null-conditional skips this when the
                                // agent has no linked call.
                                agent.Call?.AddOrUpdateAgentConnectionID(null);
                                agent.SetCall(null);
                                memberEvent = new ATCallCenterQueueAgentBridgeEndEventArgs(queueID, containerID, agent.User.XPhoneXmppAddress, call.Name, call.Number, call.ID,
                                evt.Cause.ToString(), evt.AgentCalledTime, evt.AgentAnsweredTime, evt.AgentEndCallTime, evt.JoinedTime);
                                if (m_callInfo.TryGetValue(evt.XccMemberUuid, out CCCallerInfoData callInfo))
                                {
                                    callInfo.UpdateAgentEnd(agent.User.XPhoneUserGuid, DateTime.UtcNow, CCHelper.AgentEndCauseToATCallCenterAgentEndCause(evt.Cause));
                                }
                                else
                                {
                                    this.ERROR();
                                }
                                
                            }
                            else
                            {
                                this.ERROR();
                            }
                            break;
                        }
                    case QueueEventType.AgentBridgeFail:
                        {
                            // Unlike the other agent events, a missing queued call does not stop
                            // handling; it is only traced.
                            var evt = eventArg as CCQueueMemberAgentBridgeFailEventArgs;
                            var call = queue.GetCall(evt.XccMemberUuid);
                            // With no call, the fail event below falls back to the record's caller
                            // number and CallID, with an empty name.
                            if (call == null)
                            {
                                this.TRACE();
                            }

                            var agent = queue.Agents.FirstOrDefault(a => a.User.XPhoneXmppAddress.Equals(evt.AgentName, StringComparison.OrdinalIgnoreCase));
                            if (agent != null)
                            {
                                this.TRACE();
                                // For LoseRace the call's agent connection ID is kept, but the
                                // agent is still unlinked from the call. Any other cause clears
                                // the ID first.
                                if (evt.Cause != AgentEndCause.LoseRace)
                                    agent.Call?.AddOrUpdateAgentConnectionID(null);
                                agent.SetCall(null);
                                if (m_callInfo.TryGetValue(evt.XccMemberUuid, out CCCallerInfoData callInfo))
                                {
                                    // The fail event is built only when a record exists, so an
                                    // unknown record means no member event even when the call is
                                    // present.
                                    if (call != null)
                                        memberEvent = new ATCallCenterQueueAgentBridgeFailEventArgs(queueID, containerID, agent.User.XPhoneXmppAddress,
                                            call.Name, call.Number, call.ID, evt.Cause.ToString(), evt.AgentCalledTime, evt.AgentAbortedTime, evt.JoinedTime);
                                    else
                                        memberEvent = new ATCallCenterQueueAgentBridgeFailEventArgs(queueID, containerID, agent.User.XPhoneXmppAddress,
                                            "", callInfo.CallerNumber, callInfo.CallID, evt.Cause.ToString(), evt.AgentCalledTime, evt.AgentAbortedTime, evt.JoinedTime);

                                    // The extra true argument sets this conversion apart from the
                                    // bridge end case, which uses the default.
                                    callInfo.UpdateAgentEnd(agent.User.XPhoneUserGuid, DateTime.UtcNow,
                                        CCHelper.AgentEndCauseToATCallCenterAgentEndCause(evt.Cause, true));
                                }
                                else
                                {
                                    this.ERROR();
                                }
                                    
                            }
                            else
                            {
                                this.ERROR();
                            }
                            break;
                        }
                    case QueueEventType.MemberAgentUuidMap:
                        {
                            var evt = eventArg as CCQueueMemberAgentUuidMapEventArgs;
                            // An empty leg UUID is logged but does not stop handling; it is still
                            // stored on the agent's call below.
                            if (string.IsNullOrEmpty(evt.AgentLegUuid))
                            {
                                this.ERROR();
                            }
                            var agent = queue.Agents.FirstOrDefault(a => a.User.XPhoneXmppAddress.Equals(evt.AgentName, StringComparison.OrdinalIgnoreCase));
                            if (agent == null)
                            {
                                this.ERROR();
                                return;
                            }
                            // The mapping needs the link made by the offering event; without a
                            // linked call it is dropped with an error.
                            if(agent.Call == null)
                            {
                                this.ERROR();
                                return;
                            }
                            this.TRACE();
                            // This stores the connection ID that the bridge end and most bridge
                            // fail events later reset to null.
                            agent.Call.AddOrUpdateAgentConnectionID(evt.AgentLegUuid);
                            break;
                        }
                }
                // A change from any case produces two events with the same new state: one for
                // queue listeners and one info event stamped with the current UTC time.
                var newState = queue.State;
                if (newState != state)
                {
                    queueStateEvent = new ATCallCenterQueueStateChangedEventArgs(queue.ID, ID, newState);
                    callCenterQueueEvent = new IECCS.ATCallCenterQueueInfoStateChangedEventArgs(this.ID, queue.ID, DateTime.UtcNow, newState);

                }
            }
            // These events fire outside the lock in a fixed order: member event, queue state, info
            // state, call end info, agent originate.
            if (memberEvent != null)
                FireQueueEvent(memberEvent);
            if (queueStateEvent != null)
                FireQueueEvent(queueStateEvent);
            if (callCenterQueueEvent != null)
                CallCenterData.Instance.FireInfoEvent(callCenterQueueEvent);
            if (callInfoEvent != null)
                CallCenterData.Instance.FireInfoEvent(callInfoEvent);
            if (agentCallInfoEvent != null)
            {
                this.TRACE();
                CallCenterData.Instance.FireInfoEvent(agentCallInfoEvent);
            }

            // Only the formatting branches of MemberStart and MemberCallerNoUpdate set the call
            // number. The query starts after all events have fired.
            if (vDirRequestCallNumber != null)
            { // means that we need to do a vdir call number query...
                try
                {
                    // The query uses a two-minute timeout, the default voice number columns and
                    // the container's return field list.
                    var query = new VDQueryCallNumber(vDirRequestCallNumber, false, ATGuid.Empty,
                        TimeSpan.FromMinutes(2), VDConfigSchema.GetAllDefaultVoiceNumberColumns(),
                        m_queryCallNumberReturnFields);

                    // OnVDirQueryFinished is passed as the callback, and vDirQueryID links the
                    // query to the pending entry added under the lock.
                    if (VDServices.StartQueryCallNumber(vDirQueryID, query, OnVDirQueryFinished))
                    {
                        this.TRACE();
                    }
                    else
                    {
                        // When the start is refused, the pending entry is removed so that
                        // m_vDirQueryInfos does not keep data for a query that is not running.
                        m_vDirQueryInfos.TryRemove(vDirQueryID, out _);
                        this.WARNING();
                    }
                }
                catch (Exception e)
                {
                    // A query that could not be started gets no callback; its entry goes too.
                    m_vDirQueryInfos.TryRemove(vDirQueryID, out _);
                    this.ERROR();
                }
            }
            }
            catch (Exception e)
            {
                // Any exception, including the one for StateChanged, is only logged. If it is
                // thrown inside the lock, none of the collected events fire. If it is thrown while
                // firing, the events after it and the query are skipped.
                this.ERROR();
            }
        }
    }
}
