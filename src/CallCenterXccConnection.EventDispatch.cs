/*
 * Dispatches events arriving from the FreeSWITCH event socket to this connection's agent table and
 * upper-layer notifications. Callcenter info events update the XCCAgent objects in m_agents under
 * m_syncRoot, then raise agent or queue events through FireAgentEvent and FireQueueEvent, mostly
 * after the lock is released. Channel, call-update, record-stop and channel-create events are
 * turned into queue events or agent pre-receiving marks once a queue and container can be
 * resolved. Until m_socketSubscription is set, incoming events are not dispatched; each one
 * instead sets up the socket state observer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.Commands;
using FreeSwitch.EventSocket.Commands.CallCenter;
using FreeSwitch.EventSocket.General.CallCenter;

namespace CALBEREL.Atlas.CallCenter
{
    internal partial class CallCenterXccConnection : ICallCenterLowerConnection
    {
        /// <summary>
        /// Entry point for every socket event; everything runs inside one try block, so a failure
        /// in any branch is logged and the event dropped rather than thrown back to the socket
        /// layer.
        /// </summary>
        private void HandleSocketEventReceived(EventBase a_event)
        {
            try
            {
                // A null event is only logged here; when dispatch does run, no type pattern below
                // matches null, so such an event passes through the switch without effect.
                if (a_event == null)
                    Log.Module.TRACE(() => "a_event is null!");

                // Without a socket subscription the event itself is not handled; this call only
                // installs the socket state observer, and only later events reach the switch.
                if (m_socketSubscription == null)
                {
                    InitSocketStateObserver(out m_socketStateObserverCallback);
                    AddSocketStateObserver();
                }
                else
                {
                    switch (a_event)
                    {
                        case EventCallcenterInfo evt:
                            {
                                switch (evt.CcAction)
                                {
                                    // =========================
                                    // CC AGENT ADD
                                    // =========================
                                    case enumCcAction.agent_add:
                                        // The agent is created only if its name is not already
                                        // present, so a repeated agent_add leaves the existing
                                        // XCCAgent and its state untouched.
                                        lock (m_syncRoot)
                                            if (!m_agents.TryGetValue(evt.CcAgent, out _))
                                            {
                                                XCCAgent ccAgent = new XCCAgent(evt.CcAgent);
                                                m_agents.TryAdd(evt.CcAgent, ccAgent);
                                            }

                                        // Raised outside the lock and whether or not the agent
                                        // already existed, so listeners see one added event per
                                        // agent_add message.
                                        FireAgentEvent(new CCAgentAddedEventArgs(evt.CcAgent));
                                        break;

                                    // =========================
                                    // CC AGENT STATUS
                                    // =========================
                                    case enumCcAction.agent_status:
                                        {
                                            string agentName = evt.CcAgent;

                                            bool fireAgent = false;

                                            // A reported On_Break status is not stored; instead
                                            // the agent is asked to go to Available_On_Demand, and
                                            // the switch is left without updating the local status
                                            // or firing a state event.
                                            if (evt.CcAgentStatus == enumCcAgentStatus.On_Break)
                                            {
                                                Log.Module.INFO(() =>
                                                    $"XCC agent({agentName}) change to Available(OnBreak)");

                                                // The callback only logs the outcome; a failed
                                                // request leaves the agent as the server reports it.
                                                AgentSetStatus(agentName, enumCcAgentStatus.Available_On_Demand,
                                                    a_responseEventArgs =>
                                                    {
                                                        Log.Module.INFO(() =>
                                                            $"({agentName}) AgentSetStatus response={a_responseEventArgs.Success} reason={a_responseEventArgs.Message}");
                                                    });

                                                break;
                                            }

                                            AgentState agentLastState;
                                            lock (m_syncRoot)
                                            {
                                                // An unknown agent name ends the case; the break
                                                // leaves the lock and the switch, so no event is
                                                // fired.
                                                if (!m_agents.TryGetValue(agentName, out var ccAgent))
                                                {
                                                    Log.Module.ERROR($"No agent found '{agentName}'");
                                                    break;
                                                }

                                                // The agent decides whether the new status is worth
                                                // reporting and hands back the state to publish; the
                                                // event is raised after the lock is released.
                                                fireAgent = ccAgent.UpdateStatusAndFireToUpper(
                                                    evt.CcAgentStatus, out agentLastState);
                                            }

                                            if (fireAgent)
                                                FireAgentEvent(new CCAgentStateChangedEventArgs(agentName, agentLastState));

                                            break;
                                        }
                                    // =========================
                                    // CC AGENT STATE
                                    // =========================
                                    case enumCcAction.agent_state:
                                        {
                                            // Initialised so the name is usable after the lock
                                            // block; it is only read when the agent was found.
                                            string agentName = "";
                                            bool fireAgent = false;
                                            AgentState ccAgentLastState;

                                            lock (m_syncRoot)
                                            {
                                                if (!m_agents.TryGetValue(evt.CcAgent, out var ccAgent))
                                                {
                                                    Log.Module.ERROR($"No agent found '{evt.CcAgent}'");
                                                    break;
                                                }

                                                agentName = ccAgent.Name;

                                                // The wrapup check returns a set of flags, handled
                                                // in a fixed order: start timer, stop timer, change
                                                // state, then possibly suppress the event. For
                                                // example, a result with StartTimer and ChangeState
                                                // starts the timer, tags the cause and requests the
                                                // new state, then still falls through to the normal
                                                // state update.
                                                if (ccAgent.TryCheckWrapup(evt.CcAgentState, out var wrapupResult))
                                                {
                                                    Log.Module.TRACE(() => $"[{evt.CcQueue}][{evt.CcAgent}] Wrapup result:{wrapupResult}");

                                                    // wrapup
                                                    if ((wrapupResult.Todo & WrapupTodo.StartTimer) != 0)
                                                    {
                                                        // The auto-wrapup cause is only recorded when the
                                                        // timer really started, so the cause and the timer
                                                        // stay paired.
                                                        if (TryStartWrapupTimer(agentName, wrapupResult.Wrapup))
                                                        {
                                                            ccAgent.Cause.AddCause(InternalAgentChangeStateCause.XccAutoWrapup);
                                                        }
                                                    }
                                                    // Stopping removes the cause before the timer, so no
                                                    // path leaves the cause set without a running timer.
                                                    if ((wrapupResult.Todo & WrapupTodo.StopTimer) != 0)
                                                    {
                                                        ccAgent.Cause.RemoveCause(InternalAgentChangeStateCause.XccAutoWrapup);
                                                        StopWrapupTimer(agentName);
                                                    }

                                                    if ((wrapupResult.Todo & WrapupTodo.ChangeState) != 0)
                                                    {
                                                        AgentSetState(agentName, wrapupResult.NewState);
                                                    }

                                                    // With DoNotFireEvent the case ends here, which also
                                                    // skips UpdateStateAndFireToUpper, so the agent's
                                                    // stored state is not changed by this event.
                                                    if ((wrapupResult.Todo & WrapupTodo.DoNotFireEvent) != 0)
                                                    {
                                                        break;
                                                    }
                                                }

                                                // Reached for every state event without wrapup work,
                                                // and for wrapup results that do not suppress
                                                // firing.
                                                fireAgent = ccAgent.UpdateStateAndFireToUpper(
                                                    evt.CcAgentState, out ccAgentLastState);
                                            }

                                            if (fireAgent)
                                                FireAgentEvent(new CCAgentStateChangedEventArgs(agentName, ccAgentLastState));

                                            break;
                                        }

                                    // =========================
                                    // CONTACT
                                    // =========================
                                    case enumCcAction.agent_contact:
                                        // Contact changes are passed through without touching
                                        // m_agents, so they are reported even for agents never
                                        // added.
                                        FireAgentEvent(new CCAgentContactChangedEventArgs(evt.CcAgent, evt.CcAgentContact));
                                        break;

                                    // =========================
                                    // QUEUE EVENTS
                                    // =========================
                                    case enumCcAction.abandoned:
                                    // All these actions carry no agent bookkeeping here; Parse
                                    // maps the raw event to the matching queue event arguments.
                                    case enumCcAction.tier_state_change:
                                    case enumCcAction.member_queue_start:
                                    case enumCcAction.member_queue_end:
                                    case enumCcAction.queue_modify:
                                    case enumCcAction.DTMF:
                                    case enumCcAction.members_count:
                                    case enumCcAction.agent_offering:
                                    case enumCcAction.member_queue_out_of_working_hours:
                                    case enumCcAction.member_fallback_fwd:
                                        FireQueueEvent(Parse(evt));
                                        break;

                                    // =========================
                                    // BRIDGE START
                                    // =========================
                                    case enumCcAction.bridge_agent_start:
                                        // If the agent is unknown, the break exits the switch
                                        // before FireQueueEvent, so no bridge-start queue event is
                                        // raised for it.
                                        lock (m_syncRoot)
                                            if (!m_agents.TryGetValue(evt.CcAgent, out var ccAgent))
                                            {
                                                Log.Module.ERROR(() => $"Agent not found {evt.CcAgent}!");
                                                break;
                                            }
                                            else
                                            {
                                                // The call legs are kept while the call lasts, for the transfer detection.
                                                ccAgent.AddOrUpdateAgentCallInfo(evt.AgentCalleeId, evt.CcAgentUuid, evt.CcMemberSessionUuid);
                                            }
                                        // Do not use the lock for FireQueueEvent because this could cause an deadlock!
                                        FireQueueEvent(Parse(evt));
                                        break;

                                    // Unlike bridge start, the queue event is fired first and
                                    // outside the lock, so it is raised even when the agent lookup
                                    // below fails.
                                    case enumCcAction.bridge_agent_end:
                                        FireQueueEvent(Parse(evt));
                                        lock (m_syncRoot)
                                        {
                                            if (!m_agents.TryGetValue(evt.CcAgent, out var agent))
                                            {
                                                Log.Module.ERROR(() => $"Agent not found {evt.CcAgent}!");
                                                break;
                                            }

                                            Log.Module.TRACE(() =>
                                                $"Agent uuid:{evt.CcAgentUuid} member sessionUuid:{evt.CcMemberSessionUuid} callee:{evt.AgentCalleeId} originalCalleeID:{agent.CalleeId}!");

                                            // The ended bridge drops the call legs and clears this
                                            // queue's missed-call count for the agent.
                                            agent.ResetAgentCallInfo();
                                            // A completed bridge clears the agent's missed-call
                                            // count for this queue, so only failed offers in a row
                                            // count toward the limit.
                                            agent.ResetQueueMissedCalls(evt.CcQueue);
                                            // Records the queue of the call that just ended on the
                                            // agent.
                                            agent.SetQueueForCall(evt.CcQueue);
                                        }

                                        break;

                                    // The queue event is fired for every bridge failure; only the
                                    // cause check below decides whether it counts as a missed
                                    // call.
                                    case enumCcAction.bridge_agent_fail:
                                        {
                                            CCQueueEventArgs queueEventArgs = Parse(evt);
                                            FireQueueEvent(Parse(evt));

                                            // A lost race to another agent and a cancel by the
                                            // caller are not held against the agent, so they
                                            // neither reset call info nor count as missed calls.
                                            if (queueEventArgs is CCQueueMemberAgentBridgeFailEventArgs bridgeFailArgs &&
                                                bridgeFailArgs.Cause != AgentEndCause.LoseRace &&
                                                bridgeFailArgs.Cause != AgentEndCause.OriginatorCancel)
                                            {
                                                // The command is only built inside the lock and sent
                                                // after it, keeping the socket send out of the
                                                // locked section.
                                                SetCcAgent cmdSetAgent = null;
                                                string ccAgentName = "";

                                                lock (m_syncRoot)
                                                {
                                                    // An unknown agent ends the case here, so neither
                                                    // call info nor missed calls are touched and no
                                                    // command is sent.
                                                    if (!m_agents.TryGetValue(evt.CcAgent, out var ccAgent))
                                                    {
                                                        Log.Module.ERROR(() => $"Agent not found {evt.CcAgent}!");
                                                        break;
                                                    }

                                                    ccAgentName = ccAgent.Name;

                                                    ccAgent.ResetAgentCallInfo();

                                                    // The count is kept per queue name; the out flag
                                                    // reports whether this failure reached the agent's
                                                    // limit.
                                                    ccAgent.IncrementMissedCalls(bridgeFailArgs.XCCQueueName,
                                                        out bool maxMissedCallsReached);

                                                    // On reaching the limit the count for this queue is
                                                    // cleared first, so the next run of failures starts
                                                    // again from zero, and the agent is set to OnBreak.
                                                    // For example, with a limit of three, the third
                                                    // failed offer in a row sends OnBreak and the
                                                    // counter restarts.
                                                    if (maxMissedCallsReached)
                                                    {
                                                        ccAgent.ResetQueueMissedCalls(bridgeFailArgs.XCCQueueName);

                                                        cmdSetAgent =
                                                            new SetCcAgent(ccAgentName,
                                                                enumCcAgentStatus.OnBreak);
                                                    }
                                                }

                                                // Null when the limit was not reached, in which case
                                                // nothing is sent.
                                                if (cmdSetAgent != null)
                                                    m_eventManager.Send(cmdSetAgent);
                                            }
                                        }
                                        break;
                                }

                                // Ends the outer case for callcenter info events after the action
                                // switch.
                                break;
                            }

                        // =========================
                        // MEDIA EVENTS
                        // =========================
                        case EventChannelProgress _:
                        case EventChannelAnswer _:
                            {
                                // Both matched types are reached through ChannelEvent, which
                                // supplies the callcenter fields read below.
                                ChannelEvent evt = a_event as ChannelEvent;

                                // Only channel events that carry the agent-name-to-uuid mapping
                                // are used; other progress or answer events are ignored.
                                if (evt == null || !evt.IsAgentNameUuidMapEvent)
                                    break;

                                // Events whose queue name cannot be resolved to a queue and
                                // container are dropped silently.
                                if (!TryGetQueueAndContainerID(evt.CallCenterQueue, out string queueID, out string containerID))
                                    break;

                                // Links the member session, the agent name and the agent leg uuid
                                // under the resolved queue and container.
                                var args = new CCQueueMemberAgentUuidMapEventArgs(queueID, containerID,
                                    evt.CallCenterMemberSessionUuid, evt.CallCenterAgent, evt.CallCenterAgentUuid);

                                Log.Module.TRACE(() =>
                                    $"UuidMapEvent {evt.CallCenterAgent} AgentUuid:{evt.CallCenterAgentUuid}, CallerUuid:{evt.CallCenterMemberSessionUuid}, queueID:{queueID}, containerID:{containerID}");

                                FireQueueEvent(args);
                                break;
                            }

                        // Call updates are handled only for the listed user agent prefixes; the
                        // commented line shows a sample user agent string of the kind the
                        // OpenScape 4000 prefix matches.
                        case EventCallUpdate evt:

                            // A missing user agent string and any prefix not listed both end up in
                            // the ignore branch.
                            if (string.IsNullOrEmpty(evt.UserAgentString) || !( 
                                evt.UserAgentString.StartsWith("OpenScape Business M5T") 
                                || evt.UserAgentString.StartsWith("(innovaphone")
                                //OpenScape 4000;OpenScape 4000/10.0 (Build 22);AnyGate/v7.00 R6.0.1;MacOSX;127.0.0.1:2943;OpenScape%204000/v10
                                || evt.UserAgentString.StartsWith("OpenScape 4000")
                                || evt.UserAgentString.StartsWith("OpenScape Voice")
                                || evt.UserAgentString.StartsWith("anynode")
                                                            ))
                            {
                                Log.Module.TRACE(()=>
                                    $"CallUpdate - Event ignored because user agent string is '{evt.UserAgentString}'");
                                break;
                            }
                                   
                            Log.Module.TRACE(() => 
                                $"CallUpdate - agent:{evt.CallCenterAgent} direction:{evt.BridgedDirection} uuid:{evt.UniqueId} userAgentString:{evt.UserAgentString} CallSide:{evt.CallCenterCallSide}");


                            // Without a bridged direction the update cannot be sorted into one of
                            // the branches below, so it is ignored.
                            if (string.IsNullOrEmpty(evt.BridgedDirection))
                            {
                                Log.Module.TRACE(() => "CallUpdate - ignore BridgedDirection is empty!");
                                break;
                            }

                            // A RECV update on the outbound leg may carry a new member number;
                            // RECV on the inbound leg, or, for OpenScape Voice only, SEND on the
                            // outbound leg, leads to TryBreakAgentCall.
                            if (evt.BridgedDirection == "RECV" && evt.CallCenterCallSide == ChannelEvent.CallCenterLegSide.Outbound)
                            {
                                // The boolean result is not used; the method logs its own reasons
                                // for skipping.
                                TryUpdateMemberNo(evt);
                            }
                            else if ((evt.BridgedDirection == "RECV" && evt.CallCenterCallSide == ChannelEvent.CallCenterLegSide.Inbound)
                                     || ( (evt.UserAgentString.StartsWith("OpenScape Voice") &&  evt.BridgedDirection == "SEND" && evt.CallCenterCallSide == ChannelEvent.CallCenterLegSide.Outbound)))
                            {
                                TryBreakAgentCall(evt);
                            }
                            else
                            {
                                Log.Module.TRACE(()=> "CallUpdate - Nothing to do.");
                            }

                            Log.Module.TRACE(()=> $"CallUpdate - Finish");
                            break;

                        // =========================
                        // PRE-RECEIVING
                        // =========================
                        case EventChannelCreate evt:
                            // Channel creation matters only for loopback channels toward an agent;
                            // a null parse result or any other loopback type is skipped.
                            var info = LoopbackInfo.Parse(evt);

                            if (info == null)
                                break;

                            if (info.Type != LoopbackType.Agent)
                                break;

                            // Both the agent name and the queue must be present before the agent
                            // can be marked.
                            if ( string.IsNullOrEmpty(evt.CallCenterAgent) || string.IsNullOrEmpty(evt.CallCenterQueue))
                                break;

                            lock (m_syncRoot)
                            {
                                // The break leaves the lock and the switch, so an unknown agent is
                                // only logged.
                                if (!m_agents.TryGetValue(evt.CallCenterAgent, out var agent))
                                {
                                    Log.Module.ERROR($"Set agent to 'PreReceiving' failed: No agent found '{evt.CallCenterAgent}'");
                                    break;
                                }

                                Log.Module.TRACE(() =>
                                    $"[{agent.Name}] - Set agent to 'PreReceiving'.");

                                // Marks the agent as pre-receiving while the agent channel is
                                // created, before any bridge event for that call.
                                agent.SetPreReceiving();                              
                            }

                            break;

                        case EventRecordStop evt:
                            // The null-conditional reads let the log line be written even when
                            // caller or other-leg data is missing.
                            Log.Module.TRACE($"EventRecordStop Callee:{evt.CalleeName}; Caller:{evt.Caller?.CallerIdNumber}; CCGroupNo:{evt.OtherLeg?.RDNIS}; FileSize:{evt.FileSizeBytes} bytes; Duration:{evt.DurationMs} ms;");

                            // Record stops for queues that cannot be resolved produce no queue
                            // event.
                            if (!TryGetQueueAndContainerID(evt.CallCenterQueue, out string eventQueueID, out string eventContainerID))
                                break;

                            // The stop time is taken from the local UTC clock at handling time,
                            // and the duration is converted from milliseconds, so 1500 ms becomes
                            // 1.5 seconds. Caller and redirect fields may be null when the event
                            // lacks those parts.
                            CCQueueRecordStopEventArgs recordStopArgs =
                                new CCQueueRecordStopEventArgs(eventQueueID, eventContainerID, evt.FilePath, DateTime.UtcNow,
                                    TimeSpan.FromMilliseconds(evt.DurationMs),
                                    evt.Caller?.CalleeIdNumber,
                                    evt.CallCenterAgent,
                                    evt.CalleeName,
                                    evt.OtherLeg?.RDNIS,
                                    evt.Caller?.CallerIdNumber);

                            FireQueueEvent(recordStopArgs);
                            break;

                        // Device events are only logged; no agent or queue state is changed.
                        case EventCalberelDevice evtFmcDeviceChanged:
                            Log.Module.TRACE(() => $"{nameof(EventCalberelDevice)} - {evtFmcDeviceChanged}");
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from any branch, including handlers run by FireAgentEvent or
                // FireQueueEvent, ends handling of this event only.
                Log.Module.ERROR(e);
            }
        }

        /// <summary>
        /// Turns a call update on the member side into a caller-number update for the queue member;
        /// returns true only when the queue event was fired, and false when a required field is
        /// missing, the queue cannot be resolved, or an exception occurs.
        /// </summary>
        private bool TryUpdateMemberNo(EventCallUpdate a_evt)
        {
            try
            {
                Log.Module.TRACE(()=> "CallUpdate - Try update caller ID of the member.");

                // For FMC we have to use the partnerNumber, because the XCC has sometimes delay to update the calleridnumber, which is the caller number.
                // This can happen for example if the FMC call is build up over anynode to mobile network provider.
                // XCC also does not seem to provide a second leg for FMC connections over anynode to the mobile network provider.
                string sOutboundCallerIdNumber = a_evt.PartnerNumber;

                // An empty partner number gives nothing to report, so no event is raised.
                if (string.IsNullOrEmpty(sOutboundCallerIdNumber))
                {
                    Log.Module.TRACE(() => "CallUpdate - Ignore, because CallerIdNumber is emty.");
                    return false;
                }
                
                // Without the member uuid the upper layer could not tell which queue member to
                // update.
                if (string.IsNullOrEmpty(a_evt.CallCenterMemberUuid))
                {
                    Log.Module.TRACE(()=> "CallUpdate - Ignore, because CallCenterCallerUuid is emty.");
                    return false;
                }

                // The empty check runs first, so TryGetQueueAndContainerID is only asked about a
                // non-empty queue name.
                if (string.IsNullOrEmpty(a_evt.CallCenterQueue) ||
                    !TryGetQueueAndContainerID(a_evt.CallCenterQueue, out string queueID, out string containerID))
                {
                    Log.Module.TRACE(()=> "CallUpdate - Ignore, can't get the queue.");
                    return false;
                }

                // Carries the SIP profile name and CnoID along with the new number, so the
                // listener receives them together with the member it applies to.
                CCQueueMemberCallerNoUpdateEventArgs args =
                    new CCQueueMemberCallerNoUpdateEventArgs(queueID, containerID, a_evt.CallCenterMemberUuid,
                        sOutboundCallerIdNumber, a_evt.SipProfileName, a_evt.CnoID);

                FireQueueEvent(args);
                return true;
            }
            catch (Exception e)
            {
                // An exception, including one raised while firing the event, is logged and
                // reported as false.
                Log.Module.ERROR(e);
            }

            return false;
        }
    }
}
