using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.CallCenter.Objects;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.ClientConfigSrv;
using CALBEREL.Atlas.Data.People.API;
using CALBEREL.Atlas.Data.People.Objects;
using CALBEREL.Atlas.DataSource.Objects;
using CALBEREL.Atlas.Device.API;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Serialization;
using CALBEREL.Atlas.Telephony.API;
using CALBEREL.Atlas.Telephony.Objects;
using CALBEREL.Atlas.Telephony.Objects.Device;
using CALBEREL.Atlas.UserService.API;
using CALBEREL.Atlas.UserService.Info;
using CALBEREL.Atlas.UserService.Objects;
using CALBEREL.Server.Module.XPhone.API;
using CALBEREL.XPhone.CCInfoService.API;
using CALBEREL.XPhone.Common.Objects.Dependency;
using CALBEREL.XPhone.CtiSrv.ManagedXpClient.Device;
using CALBEREL.XPhone.CtiSrv.ManagedXpClient.Info;
using CALBEREL.XPhone.CtiSrv.ManagedXpClient.Types;
using CALBEREL.XPhone.OttSrv.API.Info;

namespace CALBEREL.Atlas.CallCenter
{
    #region Types

    /// <summary>
    /// Container to solve the issue that CTI's agent change state event does not contain an UCID. The CCS solves this issue by storing states and calls
    /// in this container class. The container class resolves a UCID by matching states and calls.
    /// </summary>
    internal partial class CCContainer
    {
        #region Private Methods

        private void OnQueueEvent(object sender, CCQueueEventArgs eventArg)
        {
            CCQueue queue = (CCQueue)sender;
            
            Log.VERBOSE(() => $"[{queue.Name}] Event type '{eventArg.Type}' received");

            // Each case casts to its own args type, so the runtime type of the event args has to
            // match its Type value, or the cast throws.
            switch (eventArg.Type)
            {
                case CCQueueEventTypes.AgentBridgeFail:
                    OnQueueMemberAgentBridgeFailEvent(queue, (CCQueueMemberAgentBridgeFailEventArgs)eventArg);
                    break;

                case CCQueueEventTypes.MemberAgentUuidMap:
                    OnQueueMemberAgentUuidMapEvent(queue, (CCQueueMemberAgentUuidMapEventArgs)eventArg);
                    break;

                case CCQueueEventTypes.MemberStart:
                    OnQueueMemberStartEvent(queue, (CCQueueMemberStartEventArgs)eventArg);
                    break;

                case CCQueueEventTypes.MemberOutOfWorkingHours:
                    OnQueueMemberOutOfWorkingHoursEvent(queue, (CCQueueMemberOutOfWorkingHoursEventArgs)eventArg);
                    break;

                case CCQueueEventTypes.MemberFallbackFwd:
                    OnQueueMemberFallbackFwdEvent(queue, (CCQueueMemberFallbackFwd)eventArg);
                    break;

                case CCQueueEventTypes.MemberEnd:
                    OnQueueMemberEndEvent(queue, (CCQueueMemberEndEventArgs)eventArg);
                    break;

                case CCQueueEventTypes.MemberCallerNoUpdate:
                    OnQueueMemberCallerNoUpdateEvent(queue, (CCQueueMemberCallerNoUpdateEventArgs)eventArg);
                    break;

                case CCQueueEventTypes.AgentOffering:
                    OnQueueMemberAgentOfferingEvent(queue, (CCQueueMemberAgentOfferingEventArgs)eventArg);
                    break;

                case CCQueueEventTypes.AgentBridgeStart:
                    OnQueueMemberAgentBridgeStartEvent(queue, (CCQueueMemberAgentBridgeStartEventArgs)eventArg);
                    break;

                case CCQueueEventTypes.AgentBridgeEnd:
                    OnQueueMemberAgentBridgeEndEvent(queue, (CCQueueMemberAgentBridgeEndEventArgs)eventArg);
                    break;

                default:
                    Log.WARN(() => $"{this} [{queue.Name}] Unknown Type '{eventArg.Type}'");
                    break;
            }
        }

        private void OnQueueMemberAgentBridgeFailEvent(object sender, CCQueueMemberAgentBridgeFailEventArgs evt)
        {
            CCQueue queue = (CCQueue)sender;
            CCQueueCall call;
            if (!queue.TryGetCallByNumber(evt.MemberNumber, out call))
            {
                Log.INFO(() => $"{this} AgentBridgeFail, No call {evt.MemberNumber} on queue {queue.Name} found!");
                return;
            }

            CCAgent agent;
            if (!queue.TryGetAgent(x => x.User.XPhoneXmppAddress.Value == evt.AgentName, out agent))
            {
                Log.TRACE(() => $"{this} AgentBridgeFail failed, Agent with Name '{evt.AgentName}' not found!");
                return;
            }
            
            // Unlike the other agent events, agent.Call is not null-checked here, so this branch
            // needs the agent to have a call.
            if (eChanged.HasSubscriber())
            {
                ATCallCenterQueueMemberAgentBridgeFailInfo event_arg = new ATCallCenterQueueMemberAgentBridgeFailInfo
                {
                    Handle = new ATCallCenterCallHandle(call.ObjectRef.Reference, null),
                    State = new ATCallCenterQueueCallState
                    {
                        ConnectionState = agent.Call.ConnectionState,
                        TalkingState = ATCallCenterCallTalkingState.DestinationBusy
                    },
                    LowerUUID = call.ID,
                    AgentName = evt.AgentName,
                    Timestamp = evt.Timestamp,
                    QueueUserUuid = GetUserGuid(call.Name)
                };

                eChanged.Invoke(this, event_arg);

                Log.INFO(() => $"{this}[{agent.User.XPhoneXmppAddress.Value}] AgentBridgeFail, CallLeg removed, UUID: {agent.Call?.AgentConnectionID}");
            }
            else
            {
                Log.TRACE(() => $"{this}[{agent.User.XPhoneXmppAddress.Value}] AgentBridgeFail, Call not found!");
            }
        }

        private void OnQueueMemberAgentUuidMapEvent(object sender, CCQueueMemberAgentUuidMapEventArgs evt)
        {
            CCQueue queue = (CCQueue)sender;

            CCAgent agent;
            if (!queue.TryGetAgent(x => x.User.XPhoneXmppAddress.Value == evt.AgentName, out agent))
            {
                Log.TRACE(() => $"{this} MemberAgentUuidMap failed, Agent with Name '{evt.AgentName}' not found!");
                return;
            }

            // The agent leg uuid is stored on the agent's current call, so this event must arrive
            // while the agent still has a call; otherwise the mapping is dropped.
            if (agent.Call == null)
            {
                Log.INFO(() => $"{this}[{agent.User.XPhoneXmppAddress.Value}] MemberAgentUuidMap failed, Agent has no call");
                return;
            }

            agent.Call.AgentConnectionID = evt.AgentLegUuid;
            Log.TRACE(() => $"{this}[{agent.User.XPhoneXmppAddress.Value}] Add AgentLegUuid:{evt.AgentLegUuid}");
        }

        private void OnQueueMemberStartEvent(object sender, CCQueueMemberStartEventArgs evt)
        {
            CCQueue queue = (CCQueue)sender;

            // Prepare CallerInfo object
            CCCallerInfoData callInfo = new CCCallerInfoData(MemberStartEventArgsToInCallInfo(evt))
            {
                CallerCno = "",
                CallerE164 = ""
            };

            try
            {
                // A lookup failure is only logged, so the entry is still cached with empty
                // Cno/E164 and the session id set.
                var cnoInfo = ATCtiSrvStatusInfo.GetCNOInfo(m_device, evt.MemberNumber);
                var e164Info = ATCtiSrvStatusInfo.GetE164Info(m_device, evt.MemberNumber);
                Log.TRACE(() => $"{this} Try get CNO service class and E164 No for caller {evt.MemberNumber} on queue {queue.Name}.");

                if (cnoInfo != null) callInfo.CallerCno = cnoInfo.ServiceClass;
                if (e164Info != null) callInfo.CallerE164 = e164Info.Number;
            }
            catch (Exception e)
            {
                Log.WARN(() => $"{this} {evt} {e.Message}");
            }

            callInfo.XccSessionID = evt.XccMemberSessionUuid;
            m_callerInfo.Add(callInfo);

            Log.TRACE(() => $"{this} CallInfo add new {callInfo.CallerNumber} started:{callInfo.Start.ToString("dd.MM.yyyy HH:mm:ss")}");
        }

        private void OnQueueMemberOutOfWorkingHoursEvent(object sender, CCQueueMemberOutOfWorkingHoursEventArgs evt)
        {
            CCQueue queue = (CCQueue)sender;

            // Caller info is only cached when the queue has an out-of-hours target configured, so
            // a later FallbackFwd event for a queue without one finds no entry.
            if (queue.MemberOutOfWorkingHours != null)
            {
                // Prepare CallerInfo object
                CCCallerInfoData callInfo = new CCCallerInfoData(MemberOutOfWorkingHoursEventArgsToInCallInfo(evt))
                {
                    CallerCno = "",
                    CallerE164 = ""
                };

                try
                {
                    var cnoInfo = ATCtiSrvStatusInfo.GetCNOInfo(m_device, evt.MemberNumber);
                    var e164Info = ATCtiSrvStatusInfo.GetE164Info(m_device, evt.MemberNumber);

                    Log.TRACE(() => $"{this} Try get CNO service class and E164 No for caller {evt.MemberNumber} on queue {queue.Name}.");

                    if (cnoInfo != null) callInfo.CallerCno = cnoInfo.ServiceClass;
                    if (e164Info != null) callInfo.CallerE164 = e164Info.Number;
                }
                catch (Exception e)
                {
                    Log.WARN(() => $"{this} {evt} {e.Message}");
                }

                callInfo.XccSessionID = evt.XccMemberSessionUuid;

                m_callerInfo.Add(callInfo);
               
            }
        }

        private void OnQueueMemberFallbackFwdEvent(object sender, CCQueueMemberFallbackFwd evt)
        {
            // The entry is matched by session id only; if there are several it takes the first.
            CCCallerInfoData callInfo = m_callerInfo.FirstOrDefault(x => x.XccSessionID == evt.XccMemberSessionUuid);

            if (callInfo != null)
            {
                callInfo.m_outOfHoursTarget = evt.ToNumber;
            }
        }

        private void OnQueueMemberEndEvent(object sender, CCQueueMemberEndEventArgs evt)
        {
            CCQueue queue = (CCQueue)sender;

            // With no subscribers the event is skipped, but the cached caller entries are still
            // removed below.
            if (eChanged.HasSubscriber())
            {
                CCQueueCall call;
                if (!queue.TryGetCallByNumber(evt.MemberNumber, out call))
                {
                    Log.INFO(() => $"{this} No call {evt.MemberNumber} on queue {queue.Name} found!");
                    return;
                }

                ATCallCenterQueueMemberEndInfo event_arg = new ATCallCenterQueueMemberEndInfo
                {
                    Handle = new ATCallCenterCallHandle(call.ObjectRef.Reference, null),
                    State = new GenericCallState
                    {
                        ConnectionState = GenericCallConnectionState.Released,
                        TalkingState = GenericCallTalkingState.Unknown
                    },
                    LowerUUID = call.ID,
                    Cause = evt.Cause,
                    CallTime = evt.CallTime,
                    MemberName = evt.MemberName,
                    MemberNumber = evt.MemberNumber,
                    MemberLanguage = evt.MemberLanguage,
                    MemberPriority = evt.MemberPriority,
                    Timestamp = evt.Timestamp,
                    QueueingTime = evt.QueueingTime,
                    QueueUserUuid = GetUserGuid(call.Name),
                    XccMemberUuid = evt.XccMemberUuid,
                    XccMemberSessionUuid = evt.XccMemberSessionUuid
                };
                eChanged.Invoke(this, event_arg);
            }
            else
            {
                Log.INFO(() => $"{this} No call {evt.MemberNumber} on queue {queue.Name} found!");
            }

            // we need to remove both, the callera and the calleddata from the cached call collection
            // the same call can get unique only by session- and the xcc-member-uuid!
            lock (m_callerInfo)
            {
                // A cached caller entry is only unique by the pair of session id and member uuid,
                // so both must match; matching on the session alone could remove other legs of the
                // same session.
                List<CCCallerInfoData> callsToRemove = m_callerInfo.Where(inCall => (inCall.XccSessionID == evt.XccMemberSessionUuid) && (inCall.XccMemberUuid == evt.XccMemberUuid)).ToList();
                foreach (CCCallerInfoData call in callsToRemove)
                {                    
                    Log.INFO(() => $"{this} Removed cached queue call - Debug-Info - sessionid:{call.XccSessionID}, uuid:{call.XccMemberUuid}, caller:{call.CallerNumber}");
                    m_callerInfo.Remove(call);
                }
            }
        }
        
        private void OnQueueMemberCallerNoUpdateEvent(object sender, CCQueueMemberCallerNoUpdateEventArgs evt)
        {
            CCQueue queue = (CCQueue)sender;

            // Matched by member uuid only. The new number is written before the lookups run, so
            // even if they throw, CallerNumber and OrigCallerNumber are already updated.
            CCCallerInfoData callInfo = m_callerInfo.FirstOrDefault(inCall => inCall.XccMemberUuid == evt.XccMemberUuid);

            if (callInfo != null)
            {
                // The number before the change is kept so the original caller stays known after
                // transfers; a second update overwrites it with the previous new number.
                callInfo.OrigCallerNumber = callInfo.CallerNumber;
                callInfo.CallerNumber = evt.NewCallerNo;

                try
                {
                    var cnoInfo = ATCtiSrvStatusInfo.GetCNOInfo(m_device, evt.NewCallerNo);
                    var e164Info = ATCtiSrvStatusInfo.GetE164Info(m_device, evt.NewCallerNo);
                    Log.TRACE(() => $"{this} Try get CNO service class and E164 No for caller {evt.NewCallerNo} on queue {queue.Name}.");

                    callInfo.CallerCno = cnoInfo == null ? "Unknown" : cnoInfo.ServiceClass;
                    callInfo.CallerE164 = e164Info == null ? "Unknown" : e164Info.Number;
                    Log.TRACE(() => $"{this} Update caller number old:{callInfo.OrigCallerNumber} new:{callInfo.CallerNumber}");
                }
                catch (Exception e)
                {
                    Log.WARN(() => $"{this} {evt} {e.Message}");
                }
            }
            else
            {
                Log.WARN(() => $"{this} Could not update the caller number MemberUuid:{evt.XccMemberUuid} NewCallerNo:{evt.NewCallerNo}!");
            }                
        }

        private void OnQueueMemberAgentOfferingEvent(object sender, CCQueueMemberAgentOfferingEventArgs evt)
        {
            CCQueue queue = (CCQueue)sender;
            CCQueueCall call;

            if (!queue.TryGetCallByNumber(evt.MemberNumber, out call))
            {
                Log.INFO(() => $"{this} AgentOffering, No call {evt.MemberNumber} on queue {queue.Name} found!");
                return;
            }

            CCAgent agent;
            if (!queue.TryGetAgent(x => x.User.XPhoneXmppAddress.Value == evt.AgentName, out agent))
            {
                Log.TRACE(() => $"{this} AgentOffering failed, Agent with Name '{evt.AgentName}' not found!");
                return;
            }

            if (agent.Call == null)
            {
                Log.INFO(() => $"{this}[{agent.User.XPhoneXmppAddress.Value}] AgentOffering failed, Call not found!");
                return;
            }

            if (eChanged.HasSubscriber())
            {
                ATCallCenterQueueMemberAgentOfferingInfo event_arg = new ATCallCenterQueueMemberAgentOfferingInfo
                {
                    Handle = new ATCallCenterCallHandle(call.ObjectRef.Reference, null),
                    State = new ATCallCenterQueueCallState
                    {
                        ConnectionState = agent.Call.ConnectionState,
                        TalkingState = agent.Call.TalkingState
                    },
                    LowerUUID = call.ID,
                    AgentName = evt.AgentName,
                    Timestamp = evt.Timestamp,
                    QueueUserUuid = GetUserGuid(call.Name)
                };

                eChanged.Invoke(this, event_arg);
            }
        }

        private void OnQueueMemberAgentBridgeStartEvent(object sender, CCQueueMemberAgentBridgeStartEventArgs evt)
        {
            CCQueue queue = (CCQueue)sender;
            CCQueueCall call;
            if (!queue.TryGetCallByNumber(evt.MemberNumber, out call))
            {
                Log.INFO(() => $"{this} AgentBridgeStart, No call {evt.MemberNumber} on queue {queue.Name} found!");
                return;
            }

            CCAgent agent;
            if (!queue.TryGetAgent(x => x.User.XPhoneXmppAddress.Value == evt.AgentName, out agent))
            {
                Log.TRACE(() => $"{this} AgentBridgeStart failed, Agent with Name '{evt.AgentName}' not found!");
                return;
            }

            if (agent.Call == null)
            {
                Log.INFO(() => $"{this}[{agent.User.XPhoneXmppAddress.Value}] AgentBridgeStart failed, Call not found!");
                return;
            }

            if (eChanged.HasSubscriber())
            {
                ATCallCenterQueueMemberAgentBridgeStartInfo event_arg = new ATCallCenterQueueMemberAgentBridgeStartInfo
                {
                    Handle = new ATCallCenterCallHandle(call.ObjectRef.Reference, null),
                    State = new ATCallCenterQueueCallState
                    {
                        ConnectionState = agent.Call.ConnectionState,
                        TalkingState = agent.Call.TalkingState
                    },
                    LowerUUID = call.ID,
                    AgentName = evt.AgentName,
                    Timestamp = evt.Timestamp,
                    QueueUserUuid = GetUserGuid(call.Name)
                };

                eChanged.Invoke(this, event_arg);

                Log.INFO(() => $"{this}[{agent.User.XPhoneXmppAddress.Value}] AgentBridgeStart, CallLeg added, Call-UUID: {call.ID}");
            }
        }

        private void OnQueueMemberAgentBridgeEndEvent(object sender, CCQueueMemberAgentBridgeEndEventArgs evt)
        {
            CCQueue queue = (CCQueue)sender;
            CCQueueCall call;
            if (!queue.TryGetCallByNumber(evt.MemberNumber, out call))
            {
                Log.INFO(() => $"{this} AgentBridgeEnd, No call {evt.MemberNumber} on queue {queue.Name} found!");
                return;
            }

            CCAgent agent;
            if (!queue.TryGetAgent(x => x.User.XPhoneXmppAddress.Value == evt.AgentName, out agent))
            {
                Log.TRACE(() => $"{this} AgentBridgeEnd failed, Agent with Name '{evt.AgentName}' not found!");
                return;
            }

            if (agent.Call == null)
            {
                Log.INFO(() => $"{this}[{agent.User.XPhoneXmppAddress.Value}] AgentBridgeEnd failed, Call not found!");
                return;
            }

            if (eChanged.HasSubscriber())
            {
                ATCallCenterQueueMemberAgentBridgeEndInfo event_arg = new ATCallCenterQueueMemberAgentBridgeEndInfo
                {
                    Handle = new ATCallCenterCallHandle(call.ObjectRef.Reference, null),
                    State = new ATCallCenterQueueCallState
                    {
                        ConnectionState = agent.Call.ConnectionState,
                        TalkingState = agent.Call.TalkingState
                    },
                    LowerUUID = call.ID,
                    AgentName = evt.AgentName,
                    Timestamp = evt.Timestamp,
                    QueueUserUuid = GetUserGuid(call.Name),
                    Reason = evt.Reason
                };

                eChanged.Invoke(this, event_arg);

                Log.INFO(() => $"{this}[{agent.User.XPhoneXmppAddress.Value}] AgentBridgeEnd, CallLeg removed, UUID: {agent.Call?.AgentConnectionID}");
            }
        }
        #endregion
    }

    internal partial class CCContainer
    {
        #region Public Methods

        /// <summary>
        /// Sets the queue state for the time within the schedule.
        /// </summary>
        /// <param name="state">new queue state</param>
        public void SetQueueStateUp(ATCallCenterQueueState state)
        {
            Log.TRACE(() => $"{this} Set the queue state:{state} for 'InSchedule'.");

            string strMessage = m_lower.SetQueueStateInSchedule(state);

            // The lower layer signals success with an empty or whitespace message; any other text
            // is treated as an error and thrown.
            if (!string.IsNullOrWhiteSpace(strMessage))
            {
                throw new ApplicationException($"{ this} ### SetQueueStateInSchedule failed! error= '{strMessage}'");
            }
        }

        /// <summary>
        /// Sets the queue state for the time outside the schedule.
        /// </summary>
        /// <param name="state">new queue state</param>
        public void SetQueueStateDown(ATCallCenterQueueState state)
        {
            Log.TRACE(() => $"{this} Set the queue state:{state} for 'OutOfSchedule'.");

            string strMessage = m_lower.SetQueueStateOutOfSchedule(state);

            // Same as above: any non-blank message from the lower layer means failure.
            if (!string.IsNullOrWhiteSpace(strMessage))
            {
                throw new ApplicationException($"{ this} ### SetQueueStateOutOfSchedule failed! error= '{strMessage}'");
            }
        }
        #endregion
    }

    internal partial class CCContainer
    {
        #region Public Methods

        /// <summary>
        /// async void: the caller cannot await or observe failures; errors are only logged in the
        /// catch below, and results reach the caller only through a_resultAction. The bits of Mask
        /// are checked in order, and only the first matching action runs.
        /// </summary>
        public async void DoAgentChange(string a_agentLineAddressNumber, ATCallCenterAgentActionDetail a_detail, Action<string, ATCallCenterResultEventArgs> a_resultAction)
        {
            try
            {
                CCContainerUser user;
                // The user is always looked up by the client URI, not by a_agentLineAddressNumber;
                // if the URI is unknown the method returns without calling a_resultAction.
                if (!m_user.TryGetValue(m_client.Uri, out user))
                {
                    return;
                }

                var actionType = (ATCallCenterAgentActionType)a_detail.Mask;

                if ((actionType & ATCallCenterAgentActionType.ChangeState) != 0)
                {
                    var ev = (ATCallCenterAgentActionChangeState)a_detail;
                    AgentState newState = CCHelper.ATCallCenterAgentStateToAgentState(ev.State);
                    Log.VERBOSE(() => $"{this} Set state:{ev.State} for agent:{user.XPhoneXmppAddress} UserGuid:{user.XPhoneUserGuid}");
                    Log.INFO(() => $"{this} {user.XPhoneXmppAddress} oldState:{user.Agent.State} newState:{newState}");

                    // The state is first published to the softphone, and the lower-layer agent
                    // state is set only if that succeeds; on failure a_resultAction is never
                    // invoked.
                    await m_topic_CallControl.Publish(() => new CC_Topic_CallControl_Request(user.Tenant, user.XPhoneUserGuid, CallControlAction.SetAgentState, new CC_Topic_CallControlInfo_Request(newState)), new DdoNodeAddress(user.Tenant, user.XPhoneUserGuid), CommunicationTypes.SoftPhone, m_client).ContinueWith(x =>
                    {
                        if (x.Result.Success)
                        {
                            Log.TRACE(() => $"{this} '{user.XPhoneDisplayName}' contact '{a_agentLineAddressNumber}'.");
                            m_lower.AgentSetState(user.Agent.Name, newState, CCHelper.ATCallCenterAgentChangeStateCauseToAgentChangeStateCause(ev.ChangeCause), a_args => a_resultAction?.Invoke($"{this} ChangeState", new ATCallCenterResultEventArgs(a_detail.JobId, a_args.Success, a_args.Message)));
                        }
                        else
                        {
                            Log.ERROR(() => $"{this} '{user.XPhoneDisplayName}' {x.Result.Error.Value}!");
                        }
                    });
                    
                    return;
                }

                if ((actionType & ATCallCenterAgentActionType.ChangeContact) != 0)
                {
                    var ev = (ATCallCenterAgentActionChangeContact)a_detail;

                    Log.VERBOSE(() => $"{this} Set contact: {ev.Contact} for agent:{user.XPhoneXmppAddress} UserGuid:{user.XPhoneUserGuid}");

                    // An empty contact is reported to the caller as a failure with no message, and
                    // nothing is sent to the lower layer.
                    if (string.IsNullOrEmpty(ev.Contact))
                    {
                        Log.INFO(() => $"{this} '{user.XPhoneDisplayName}' contact is null or empty!");
                        a_resultAction?.Invoke($"{this} - ChangeContact", new ATCallCenterResultEventArgs(a_detail.JobId, false, null));
                        return;
                    }

                    // When the contact is the agent's own name, a standard account with no
                    // direct-controlled AnyDevice line is logged off instead of having its contact
                    // changed.
                    if (user.Agent.Name == ev.Contact)
                    {
                        // Every other case, including an agent that does have an AnyDevice line,
                        // falls through to the plain contact change below.
                        if (((API.IATAccount)user).AccountType == CALBEREL.Atlas.Object.Core.AccountType.Standard)
                        {
                            var directoryNumbers = user.LineList.Values.Where(x => x.IsDirectControlled && x.NumberType == DirectoryNumberType.AnyDevice).ToList();

                            if (directoryNumbers.Count == 0)
                            {
                                Log.WARN(() => $"{this} Agent {user.XPhoneDisplayName} has no AnyDevice line and will logged off!");
                                await m_topic_CallControl.Publish(() => new CC_Topic_CallControl_Request(user.Tenant, user.XPhoneUserGuid, CallControlAction.SetAgentState, new CC_Topic_CallControlInfo_Request(AgentState.LoggedOff)), new DdoNodeAddress(user.Tenant, user.XPhoneUserGuid), CommunicationTypes.SoftPhone, m_client).ContinueWith(x =>
                                {
                                    if (x.Result.Success)
                                    {
                                        Log.INFO(() => $"{this} '{user.XPhoneDisplayName}' {x.Result.Error.Value}!");
                                        m_lower.AgentSetState(user.Agent.Name, AgentState.LoggedOff, AgentChangeStateCause.Voluntarily, a_args =>
                                        {
                                            if (!a_args.Success)
                                            {
                                                Log.ERROR(() => $"{this} {user.XPhoneDisplayName} {a_args.Message}");
                                            }

                                            a_resultAction?.Invoke($"{this} - ChangeState", new ATCallCenterResultEventArgs(a_detail.JobId, a_args.Success, a_args.Message));
                                        });
                                    }
                                    else
                                    {
                                        Log.ERROR(() => $"{this} '{user.XPhoneDisplayName}' {x.Result.Error.Value}!");
                                    }
                                });
                                return;                         
                            }
                        }  
                    }

                    m_lower.AgentSetContact(user.Agent.Name, ev.Contact, a_args =>
                    {
                        a_resultAction?.Invoke($"{this} - ChangeContact", new ATCallCenterResultEventArgs(a_detail.JobId, a_args.Success, a_args.Message));
                    });

                    return;
                }

                if ((actionType & ATCallCenterAgentActionType.ChangeParams) != 0)
                {
                    var ev = (ATCallCenterAgentActionChangeParams)a_detail;

                    Log.TRACE(() => $"{this} Set reject_delay_time {ev.AgentRejectDelayTime}, busy_delay_time {ev.AgentBusyDelayTime} " +
                                    $" no_answer_delay_time {ev.AgentNoAnswerDelayTime} for agent:{user.XPhoneXmppAddress} UserGuid:{user.XPhoneUserGuid}");

                    // Each delay passed to the lower layer is cumulative, not the raw value:
                    // reject, then reject+busy, then reject+busy+no-answer. Example: reject 10,
                    // busy 20, no-answer 30 gives 10, 30 and 60, so the three thresholds are
                    // always non-decreasing as long as the inputs are non-negative.
                    m_lower.AgentSetParameters(user.Agent.Name, ev.AgentRejectDelayTime, ev.AgentRejectDelayTime + ev.AgentBusyDelayTime, ev.AgentRejectDelayTime + ev.AgentBusyDelayTime + ev.AgentNoAnswerDelayTime, a_args =>
                    {
                        if (!a_args.Success)
                        {
                            Log.ERROR(() => $"{this} {user.XPhoneDisplayName} {a_args.Message}");
                        }

                        a_resultAction?.Invoke($"{this} - SetAgentParameters", new ATCallCenterResultEventArgs(a_detail.JobId, a_args.Success, a_args.Message));
                    });

                    return;
                }
            }
            catch (Exception e)
            {
                Log.ERROR(() => $"{this} {e.Message}");
            }
        }

        /// <summary>
        /// Throws when the queue is unknown; only RemoveAgents and UpdateAgents are handled, and
        /// any other mask returns without calling a_resultAction.
        /// </summary>
        public void DoQueueChange(string a_queueLinedAddresNumber, CCContainerUser a_requestUser, ATCallCenterQueueActionDetail a_detail, Action<string, ATCallCenterResultEventArgs> a_resultAction)
        {
            CCQueue queue;
            if (!TryGetQueue(a_queueLinedAddresNumber, out queue))
            {
                throw new ApplicationException($"{this} Queue '{a_queueLinedAddresNumber}' not found!");
            }

            switch ((ATCallCenterQueueActionType)a_detail.Mask)
            {
                case ATCallCenterQueueActionType.RemoveAgents:
                {
                    // ALL Agents
                    List<CCContainerUser> paList = new List<CCContainerUser>();
                    // Only removed
                    List<CCContainerUser> paRemovedList = new List<CCContainerUser>();

                    ((ATCallCenterQueueActionRemoveAgents)a_detail).AgentName.Do(x =>
                    {
                        // Invalid URIs and unknown container users are only logged and do not skip
                        // the entry, so paContainerAgent can be null when it is added below.
                        if (!ATUri.IsUriValidAndNotEmpty(x, ATUri.UriKind.User, true))
                        {
                            Log.ERROR(() => $"{this} 'detail.AgentName' is invalid!");
                        }

                        CCContainerUser paContainerAgent;
                        if (!m_user.TryGetValue(x, out paContainerAgent))
                        {
                            Log.ERROR(() => $"{this} Container user '{x.Value}' not found!");
                        }

                        CCAgent paAgent;
                        // The flag is true when the agent is NOT found in the queue; only agents
                        // that are found are added to the lists below.
                        bool paAgentInQueue = !queue.TryGetAgent(x, out paAgent);

                        if (paAgentInQueue)
                        {
                            Log.ERROR(() => $"{this} Container user '{x.Value}' in not an agent in the queue '{queue.Name}'!");
                        }

                        if (!paAgentInQueue)
                        {
                            paList.Add(paContainerAgent);
                            paRemovedList.Add(paContainerAgent);
                        }
                    });


                    List<Task> updateAgentResponseTasks = new List<Task>();                    
                    List<ATUri> removedAgents = new List<ATUri>();
                    List<ATUri> orderedAgents = new List<ATUri>();
                    List<ATCallCenterAgentDTO> addedAgents = new List<ATCallCenterAgentDTO>();
                    bool orderChanged = false;
                    string strErrorMessage = null;

                    queue.Agents.Where(x => paRemovedList.Contains(x.User)).Select(x => x.User).ToList().Do(x =>
                    {
                        // When this is the agent's only queue, the lower layer is told so through
                        // isOnlyQueue; the count is read before the removal is sent.
                        bool isOnlyQueue = (CallCenterData.Instance.GetUserAsQueueAgentCount(x.Agent.User.XPhoneUserGuid) == 1);
                        removedAgents.Add(x.XPhoneXmppAddress);

                        var cts = new CancellationTokenSource();
                        // Each lower-layer request gets a placeholder task that finishes when its
                        // callback cancels the token, which lets the code below wait for all
                        // responses without the callback API returning a task.
                        updateAgentResponseTasks.Add(DelayWithCancellationAsync(cts.Token));

                        m_lower.QueueRemoveAgent(queue.LowerName, x.XPhoneXmppAddress.Value, isOnlyQueue, a_args =>
                        {
                            if (a_args.Success)
                            {
                                QueueDeleteAgentResponseProcessing(a_args, x, queue.ID, true);
                            }
                            else
                            {
                                strErrorMessage = a_args.Message;
                                Log.WARN(() => $"{this} Could not remove Agent {x.XPhoneDisplayName} from queue {queue.Name}");
                            }
                            // Cancel runs for both success and failure, so a rejected removal
                            // still completes its placeholder task and the waiting code is not
                            // held up by it.
                            cts.Cancel(false);
                        });
                    });

                    // strErrorMessage is only set from inside the removal callbacks, so this check
                    // only sees failures whose callbacks have already run by this point; a failure
                    // reported later does not stop the renumbering below.
                    if (strErrorMessage != null)
                    {
                        Task.Factory.StartNew(async () =>
                        {
                            await Task.WhenAll(updateAgentResponseTasks.ToArray());
                            a_resultAction?.Invoke($"{this} - RemoveAgent", new ATCallCenterResultEventArgs(a_detail.JobId, false, strErrorMessage));
                        });
                        return;
                    }

                    List<CCAgent> remainingAgents = queue.Agents.Where(x => !paRemovedList.Contains(x.User)).ToList();
                    // Sorting by the stored per-queue position keeps the relative order of the
                    // remaining agents, so removing agents only closes gaps and never reorders the
                    // others.
                    remainingAgents.Sort((x, y) => x.Queues[queue.ID].Position.CompareTo(y.Queues[queue.ID].Position));

                    int position = 0;
                    remainingAgents.Do(x =>
                    {
                        CCQueueAgent ccQueueAgent = x.Queues[queue.ID];
                        // Positions are renumbered densely from 1 in the current sort order; the
                        // pre-increment means the first remaining agent must be at 1. Example:
                        // remaining positions 1, 3, 4 become 1, 2, 3, and only the agents at 3 and
                        // 4 get an update request.
                        if (ccQueueAgent.Position != ++position)
                        {
                            // The loop variable position keeps changing after this iteration, so
                            // its value is copied here for the asynchronous callback; capturing
                            // position directly would report the final count to every callback.
                            int agentPosition = position;
                            ccQueueAgent.Position = position;
                            orderChanged = true;

                            var cts = new CancellationTokenSource();
                            updateAgentResponseTasks.Add(DelayWithCancellationAsync(cts.Token));

                            m_lower.QueueUpdateAgent(queue.LowerName, x.Name, ccQueueAgent.Level, agentPosition, args =>
                            {
                                QueueUpdateAgentResponse(args, x.User, queue, false, default, default, ccQueueAgent.Level, agentPosition);
                                cts.Cancel(false);
                            });
                        }
                    });

                    remainingAgents.Do(x => orderedAgents.Add(x.User.XPhoneXmppAddress));

                    Task.Factory.StartNew(async () =>
                    {
                        // Waiting is done in slices of the configured interval, and the loop only
                        // exits once every placeholder task has completed, so the result is never
                        // reported while a removal or reorder response is still outstanding.
                        while (true)
                        {
                            // The list is copied with ToArray on each pass, so this wait covers
                            // the tasks that exist at that moment.
                            await Task.WhenAny(Task.WhenAll(updateAgentResponseTasks.ToArray()), Task.Delay(CallCenter.Properties.Settings.Default.QueueListChangeRequest));

                            if (updateAgentResponseTasks.All(x => x.IsCompleted))
                            {
                                break;
                            }
                        }


                        // addedAgents is never filled in the removal branch, so the agent list
                        // sent here is always empty; only the event type tells the receiver that
                        // agents were removed.
                        a_resultAction?.Invoke($"{this} QUEUE - REMOVE", new ATCallCenterResultEventArgs(
                            a_detail.JobId, 
                            true,
                            Serializer.ToCompressedDto(new ATCallCenterDataListDTO()
                            {
                                AgentList = addedAgents?.Select(x => x.User.Value).ToArray(),
                                EventList = new[] { ((int)CCQueueEventTypesToATCallCenterServiceEventNotifyType(CCQueueEventTypes.AgentRemove)).ToString() }
                            }),
                            orderChanged ? Serializer.ToCompressedDto(new ATCallCenterDataListDTO()
                            {
                                AgentList = orderedAgents.Select(x => x.Value).ToArray()
                            }) : null,
                            null
                        ));
                    });

                    return;
                }

                case ATCallCenterQueueActionType.UpdateAgents:
                {
                    // Only added (status not prospective or in queue
                    List<(CCContainerUser, int, int)> paList = new List<(CCContainerUser, int, int)>();
                    // Subscriptions to be updated
                    List<(ATUri,int)> addList = new List<(ATUri, int)>();

                    ((ATCallCenterQueueActionUpdateAgents)a_detail).Agents.Do(newAgent => {

                        // Only agents whose name is not yet in the queue are collected; agents
                        // that are already present are left unchanged, with no level or position
                        // update.
                        CCAgent oldAgent = queue.Agents.FirstOrDefault(x => x.Name == newAgent.AgentName.Value);

                        if (oldAgent == null)
                        {
                            addList.Add((newAgent.AgentName, newAgent.QueueAgentLevel));
                        }                        
                    });

                    addList.Do(x =>
                    {
                        // Any invalid, unknown, non-prospective or already present agent throws
                        // here, before any add request is sent, so one bad entry cancels the whole
                        // update.
                        if (!ATUri.IsUriValidAndNotEmpty(x.Item1, ATUri.UriKind.User, true))
                        {
                            throw new ArgumentException("'detail.AgentName' is invalid!");
                        }

                        CCContainerUser paUser;
                        if (!m_user.TryGetValue(x.Item1, out paUser))
                        {
                            throw new ApplicationException($"Container user '{x.Item1.Value}' not found!");
                        }

                        if (!paUser.IsProspectiveAgent)
                        {
                            throw new ApplicationException($"Container user '{x.Item1.Value}' not a prospective agent!");
                        }

                        CCAgent oldAgent = queue.Agents.FirstOrDefault(agent => (agent.User.Agent.Name == x.Item1.Value));
                        if(oldAgent != null)
                        {
                            throw new ApplicationException($"Agent {x.Item1.Value} is already in the queue {queue.ID}");
                        }

                        // Every new agent is added with level 1 and position 0; the level
                        // requested for it is applied only in the second step after all adds have
                        // completed.
                        paList.Add((paUser, 1, 0));
                    });

                    List<(Guid,int,int,bool)> agentChangeList = new List<(Guid,int,int,bool)>();                    
                    List<Task> updateAgentResponseTasks = new List<Task>();

                    paList.Do(x =>
                    {
                        // agentChangeList is never filled, so FirstOrDefault yields the default
                        // tuple and the position is always 0.
                        int position = agentChangeList.FirstOrDefault(y => y.Item1 == x.Item1.XPhoneUserGuid).Item3;

                        var cts = new CancellationTokenSource();
                        updateAgentResponseTasks.Add(DelayWithCancellationAsync(cts.Token));

                        m_lower.QueueAddAgent(queue.LowerName, x.Item1.XPhoneXmppAddress.Value, x.Item2, position, args =>
                        {
                            QueueAddAgentResponse(args, x.Item1, queue, true, x.Item2, position);
                            cts.Cancel(false);
                        });
                    });

                    List<Task> addedAgentResponseTasks = new List<Task>();
                    List<ATCallCenterAgentDTO> addedAgents = new List<ATCallCenterAgentDTO>();
                    List<ATUri> orderedAgents = new List<ATUri>();

                    Task.Factory.StartNew(async () =>
                    {
                        // The level update is sent only after every add response has arrived,
                        // because QueueUpdateAgent needs the agent to exist in the queue already.
                        await Task.WhenAll(updateAgentResponseTasks.ToArray());
                        // The order snapshot is taken after the adds complete, so it includes the
                        // new agents as the queue now lists them.
                        queue.Agents.Do(x => orderedAgents.Add(x.User.XPhoneXmppAddress));

                        addList.Do(x =>
                        {
                            CCContainerUser paUser;
                            if (m_user.TryGetValue(x.Item1, out paUser))
                            {
                                var cts = new CancellationTokenSource();
                                addedAgentResponseTasks.Add(DelayWithCancellationAsync(cts.Token));

                                // This sends the requested level with position 0; only agents that
                                // confirm are reported back as added.
                                m_lower.QueueUpdateAgent(queue.LowerName, x.Item1.Value, x.Item2, 0, args =>
                                {
                                    if (args.Success)
                                    {
                                        addedAgents.Add((ATCallCenterAgentDTO)QueueAgent.ConvertToQueueAgentDTO(paUser, queue.ID, x.Item2, 0));
                                    }
                                    else
                                    {
                                        Log.WARN(() => $"Added agent {x.Item1.Value} is not responsive");
                                    }
                                    cts.Cancel(false);
                                });
                            }
                            else
                            {
                                Log.ERROR(() => $"{this} Agent {x.Item1.Value} is not member in queue {queue.ID}");
                            }
                        });

                        // The wait is limited by the configured interval, so agents that answer
                        // later are missing from the reported list while the result still reports
                        // success.
                        await Task.WhenAny(Task.WhenAll(addedAgentResponseTasks.ToArray()), Task.Delay(CallCenter.Properties.Settings.Default.QueueListChangeRequest));

                        a_resultAction?.Invoke($"{this} QUEUE - ADD", new ATCallCenterResultEventArgs(
                            a_detail.JobId,
                            true,
                            Serializer.ToCompressedDto(new ATCallCenterDataListDTO()
                            {
                                AgentList = addedAgents?.Select(x => x.User.Value).ToArray(),
                                EventList = new[] { ((int)CCQueueEventTypesToATCallCenterServiceEventNotifyType(CCQueueEventTypes.AgentAdd)).ToString() }
                            }),
                            Serializer.ToCompressedDto(new ATCallCenterDataListDTO()
                            {
                                AgentList = orderedAgents.Select(x => x.Value).ToArray()
                            }),
                            null
                        ));
                    });
                    
                    return;
                }
            }
        }
        #endregion
    }
    #endregion
}
