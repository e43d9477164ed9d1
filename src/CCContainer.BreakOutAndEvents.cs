/*
 * Handles forcing an agent out of a queued call, sending an agent's delay-time parameters to the
 * lower layer, and delivering queue, container, agent and user events to each container user's
 * UserAction callback. m_queues, m_user and m_syncRoot are the shared state. When a queue's
 * calling number changes, the handler updates that queue's calling data under m_syncRoot and
 * pushes its configuration to the lower layer if availability flips. It builds all resulting event
 * args inside the lock and fires them only after the lock is released.
 */
using CALBEREL.Atlas.CallCenter.API;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CALBEREL.Atlas.CallCenter
{
    internal partial class CCContainer
    {
        /// <summary>
        /// Maps the queue end cause to an agent break cause, finds the queue and call under
        /// m_syncRoot, and asks m_lower to break the agent's connection. The response callback only
        /// logs the outcome and does not retry. A bad agent URI, an unsupported cause, or a missing
        /// queue, call or agent-connection ID each log an error and return without calling the
        /// lower layer.
        /// </summary>
        public void DoForceAgentBreakOut(ATUri a_agent, Guid a_queueID, string a_callID, Info.ATCallCenterQueueEndCause a_breakOutCause, string a_newDestination)
        {
            // Only absolute URIs pass, because a_agent.Value is later handed to m_lower as the
            // agent address.
            if (a_agent == null || a_agent.Kind != ATUri.UriKind.Absolute)
            {
                Log.Module.ERROR(() => $"{this} Wrong argument 'a_agent'!");
                return;
            }

            AgentBreakCause cause;
            // Only Transferred and Redirected have a matching break cause; any other end cause,
            // such as a normal hang-up value, logs and returns before the lock is taken.
            switch (a_breakOutCause)
            {
                case Info.ATCallCenterQueueEndCause.Transferred:
                    cause = AgentBreakCause.Transferred;
                    break;

                case Info.ATCallCenterQueueEndCause.Redirected:
                    cause = AgentBreakCause.Redirected;
                    break;

                default:
                    Log.Module.ERROR(() => $"{this} Wrong cause '{a_breakOutCause}'!");
                    return;
            }

            try
            {
                lock (m_syncRoot)
                {
                    if (!m_queues.TryGetValue(a_queueID, out CCQueue queue))
                    {
                        Log.Module.ERROR(() => $"{this} No queue found '{a_queueID}'!");
                        return;
                    }
                    CCQueueCall call = null;
                    if ((call = queue.GetCall(a_callID)) == null)
                    {
                        Log.Module.ERROR(() => $"{this} No call found '{a_callID}'!");
                        return;
                    }
                    // Without an agent connection ID the call has no agent leg for the lower layer
                    // to break, so nothing is sent.
                    if (String.IsNullOrEmpty(call.AgentConnectionID))
                    {
                        Log.Module.ERROR(() => $"{this} No agent-connection-ID found!");
                        return;
                    }

                    // A null destination is sent as an empty string, so the lower layer always
                    // receives a non-null value.
                    string destination = a_newDestination ?? "";

                    Log.Module.TRACE(() =>
                            $"{this} - Break agent {a_agent.Value} AgentConnectionID:{call.AgentConnectionID} SessionID:{call.SessionID} cause:{cause} NewDestination:{destination}.",
                            level: ATLogLevel.LOW);
                    m_lower.AgentBreakCall(a_agent.Value, call.AgentConnectionID, call.SessionID, cause, destination, a_args =>
                        {
                            if (a_args.Success)
                            {
                                Log.Module.TRACE(() => $"{this} - Break agent successfully.", level: ATLogLevel.LOW);
                                return;
                            }
                            Log.Module.WARNING(() => $"{this} - Error while break agent: {a_args.Message}");
                        });
                }
            }
            catch (Exception e)
            {
                // Lookup and lower-layer request exceptions are logged by message only and are not
                // rethrown to the caller.
                Log.Module.ERROR(() => $"{this} {e.Message}");
            }
        }

        /// <summary>
        /// Bundles the three delay times, as strings, under the lower layer's parameter keys and
        /// sends them for the user's XPhoneXmppAddress. The dictionary order differs from the
        /// parameter order, but the values are matched by key. a_action, if given, receives the
        /// response.
        /// </summary>
        private void SetAgentParameters(string a_rejectDelayTime, string a_busyDelayTime, string a_noAnswerDelayTime, CCContainerUser user, Action<ResponseEventArgs> a_action = null)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>()
            {
                { "no_answer_delay_time", a_noAnswerDelayTime },
                { "reject_delay_time", a_rejectDelayTime },
                { "busy_delay_time", a_busyDelayTime }
            };
            m_lower.AgentSetParams(user.XPhoneXmppAddress.Value, dic, a_action);
        }

        /// <summary>
        /// Returns every queue in m_queues that lists the user as an agent, or an empty list if
        /// there is none. No lock is taken, so callers needing a consistent view must hold
        /// m_syncRoot themselves.
        /// </summary>
        private List<CCQueue> GetQueuesForAgent(ATUri a_user)
        {
            List<CCQueue> res = new List<CCQueue>();
            m_queues.Values.ForEach(x =>
            {
                if (x.TryGetAgent(a_user, out _))
                {
                    res.Add(x);
                }
            });
            return res;
        }

        /// <summary>
        /// The separately passed user is notified before everyone in m_user. If that user is still
        /// in m_user, it receives the event twice.
        /// </summary>
        private void FireUserEvent(ATCallCenterUserEventArgs a_evt, CCContainerUser a_deletedUser = null)
        {
            if (a_evt == null)
            {
                throw new ArgumentNullException(nameof(a_evt));
            }

            a_deletedUser?.UserAction?.Invoke(a_evt, SessionEventType.User);

            foreach (CCContainerUser user in m_user.Values)
            {
                user.UserAction?.Invoke(a_evt, SessionEventType.User);
            }
        }

        /// <summary>
        /// Only calling-number updates for this container change a queue. Removed-gateway events
        /// drop the gateway's fallback forwards from every queue before the container check.
        /// </summary>
        private void OnQueueCallingNumberChanged(object a_sender, CCQueueEvtArgs a_evt)
        {
            if (a_evt == null)
            {
                return;
            }

            if(a_evt.Type == QueueGwChangedEventType.GatewayRemoved)
            {
                // A GatewayRemoved type whose args are not the gateway-removed class is ignored
                // without logging.
                if(!(a_evt is CCQueueGatewayRemovedEvtArgs gatewayRemovedEvtArgs))
                {
                    return;
                }

                RemoveQueueFallbackFwdToGw(gatewayRemovedEvtArgs.Gateway);
                return;
            }

            if (a_evt.ContainerID != ID)
            {
                return;
            }

            try
            {
                // Event args are only collected inside the lock and fired afterwards, so user
                // callbacks never run while m_syncRoot is held.
                ATCallCenterQueueStateChangedEventArgs stateChangedEvtArgs = null;
                Info.ATCallCenterQueueInfoStateChangedEventArgs infoScStateChangedEvtArgs = null;
                ATCallCenterQueueCallingDataUpdateEventArgs callingDataUpdateEvtArgs = null;
                lock (m_syncRoot)
                {
                    if (!m_queues.TryGetValue(a_evt.QueueID, out CCQueue queue))
                    {
                        Log.Module.ERROR(() => $"{this} Queue with the ID '{a_evt.QueueID}' does not extist!");
                        return;
                    }
                    ATCallCenterQueueState oldState = queue.State;
                    if (a_evt.Type == QueueGwChangedEventType.CallingNumberUpdate)
                    {
                        CCQueueCallingNumberUpdateEvtArgs castedArgs = a_evt as CCQueueCallingNumberUpdateEvtArgs;
                        // Availability is captured before the calling data changes. The
                        // lower-layer configuration is resent only when the flag flips, for
                        // example from true to false after the calling-number list changes.
                        bool wasAvailable = queue.IsAvailable;
                        queue.ChangeCallingData(castedArgs.CallingDataList);
                        // A failing lower-layer update is logged here, so the calling-data event
                        // below is still produced and fired.
                        try
                        {
                            if (wasAvailable != queue.IsAvailable)
                            {
                                AddOrUpdateQueueConfigToLower(queue, false, false, true);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Module.ERROR(() => $"{this} {e.Message}");
                        }
                        // The calling-data event is created for every handled update, even when
                        // availability and state stay the same.
                        callingDataUpdateEvtArgs = new ATCallCenterQueueCallingDataUpdateEventArgs(queue.ID, ID, queue.CallingData);
                    }
                    else
                    {
                        Log.Module.ERROR(() => $"{this} The type '{a_evt.Type}' is not supported add the moment!");
                    }
                    ATCallCenterQueueState newState = queue.State;
                    // Comparing the state before and after ensures that both state-change events
                    // are fired only on a real transition.
                    if (oldState != newState)
                    {
                        stateChangedEvtArgs = new ATCallCenterQueueStateChangedEventArgs(queue.ID, ID, newState);
                        infoScStateChangedEvtArgs = new Info.ATCallCenterQueueInfoStateChangedEventArgs(ID, queue.ID, DateTime.UtcNow, newState);
                    }
                }
                if (stateChangedEvtArgs != null)
                {
                    FireQueueEvent(stateChangedEvtArgs);
                }
                if (infoScStateChangedEvtArgs != null)
                {
                    CallCenterData.Instance.FireInfoEvent(infoScStateChangedEvtArgs);
                }
                if (callingDataUpdateEvtArgs != null)
                {
                    FireQueueEvent(callingDataUpdateEvtArgs);
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged, including any ApplicationException from
                // FireQueueEvent for a queue that disappeared after the lock was released.
                Log.Module.ERROR(() => $"{this} {ex}");
            }
        }

        /// <summary>
        /// Throws if a_evt.ID is no longer in m_queues. If one user's callback throws, the
        /// remaining users are skipped and the exception is only logged.
        /// </summary>
        private void FireQueueEvent(ATCallCenterQueueChangedEventArgs a_evt)
        {
            if (a_evt == null)
            {
                throw new ArgumentNullException(nameof(a_evt));
            }

            if (!m_queues.TryGetValue(a_evt.ID, out _))
            {
                throw new ApplicationException("no queue found!");
            }

            try
            {
                // The set stops any user object that appears more than once among the values from
                // being invoked twice.
                HashSet<CCContainerUser> hashSet = new HashSet<CCContainerUser>();
                foreach (CCContainerUser user in m_user.Values)
                {
                    if (!(hashSet.Contains(user)))
                    {
                        user.UserAction?.Invoke(a_evt, SessionEventType.Queue);
                        hashSet.Add(user);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{this} {e}");
            }
        }

        /// <summary>
        /// An Added event goes only to the user matching XmppSelfUser and is dropped if there is
        /// none. QueueAdded and QueueRemoved require a_queue, though it is only null-checked here.
        /// Those and all other types are broadcast to every user.
        /// </summary>
        private void FireContainerEvent(ATCallCenterContainerChangedEventArgs a_evt, CCQueue a_queue = null)
        {
            if (a_evt == null)
            {
                throw new ArgumentNullException(nameof(a_evt));
            }

            try
            {
                switch (a_evt.Type)
                {
                    case ATCallCenterContainerEventType.Added:
                        ATCallCenterContainerAddedEventArgs info = a_evt as ATCallCenterContainerAddedEventArgs;
                        if (m_user.TryGetValue(info.XmppSelfUser, out CCContainerUser user1))
                        {
                            user1.UserAction?.Invoke(info, SessionEventType.Container);
                            return;
                        }
                        return;

                    case ATCallCenterContainerEventType.QueueAdded:
                    case ATCallCenterContainerEventType.QueueRemoved:
                        if (a_queue == null)
                        {
                            throw new ArgumentNullException(nameof(a_queue));
                        }
                        break;
                }
                HashSet<CCContainerUser> hashSet = new HashSet<CCContainerUser>();
                foreach (CCContainerUser user in m_user.Values)
                {
                    if (!(hashSet.Contains(user)))
                    {
                        user.UserAction?.Invoke(a_evt, SessionEventType.Container);
                        hashSet.Add(user);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{this} {e}");
            }
        }

        private void FireAgentEvent(ATCallCenterAgentChangedEventArgs a_evt)
        {
            // The agent's own user is notified first and is then excluded from the broadcast. If
            // no user matches the agent's XmppAddress, nobody is notified.
            if (m_user.TryGetValue(a_evt.XmppAddress, out CCContainerUser user))
            {
                user.UserAction?.Invoke(a_evt, SessionEventType.Agent);
                HashSet<CCContainerUser> hashSet = new HashSet<CCContainerUser>();
                hashSet.Add(user);
                foreach (CCContainerUser user2 in m_user.Values)
                {
                    if (!(hashSet.Contains(user2)))
                    {
                        user2.UserAction?.Invoke(a_evt, SessionEventType.Agent);
                        hashSet.Add(user2);
                    }
                }
            }
        }
        /// <summary>
        /// Provides the bracketed name that prefixes every log message in this class.
        /// </summary>
        public override string ToString() => "[" + Name + "]";
    }
}
