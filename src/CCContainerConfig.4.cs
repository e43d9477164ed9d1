using CALBEREL.Atlas.CallCenter.Objects;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Utilities;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.CallCenter
{
    internal partial class CCContainer
    {
        /// <summary>
        /// Called when the configuration within a queue has changed.
        /// </summary>
        private void ConfigAddOrUpdateQueue(CCConfigurationQueue a_queue)
        {
            // Building the queue name may throw. In that case the trace falls back to a generic
            // message rather than failing the update.
            Log.Module.TRACE(() => { try { string s = getName(a_queue); return "ConfigAddOrUpdateQueue. Update of an queue(" + s + ")."; } catch { } return "ConfigAddOrUpdateQueue. Update of an existing queue."; });

            // If Lower has no key for this queue, the update becomes a full add. Errors from the
            // add are logged and the method returns without applying the strategy or agent changes
            // below.
            if (!m_lower.TryGetQueueKey(m_queue[a_queue.ID].LowerName))
            {
                // Should not happen, but if it does (for unknown reasons) we need to add the queue to lower.
                Log.Module.ERROR(() => { return string.Format("{0} Could not get the lower configuration!", this); });
                Log.Module.TRACE(() => { try { string s = getName(a_queue); return "ConfigAddOrUpdateQueue. Creating queue(" + s + ")..."; } catch { } return "ConfigAddOrUpdateQueue. Creating a new queue entry..."; });
                try
                {
                    ConfigAddQueue(a_queue);
                }
                catch (Exception e)
                {
                    Log.Module.ERROR(() => { return $"{this} {e.Message}"; });
                }
                return;
            }

            // Direct update of properties
            CCContainerConfig.QueueDirectUpdate(this, a_queue);
            
            // First, set the strategy
            if (a_queue.IsDelayedEA)
            {
                // Both branches send the strategy first and add agents only after Lower accepts
                // it. If it is rejected, no agent is added.
                m_lower.QueueChangeStrategy(m_queue[a_queue.ID].LowerName, a_queue.Strategy, delegate(ResponseEventArgs a_args)
                {
                    if (a_args.Success)
                    {
                        // The queue is looked up again inside the callback, so it reflects the
                        // container's entry at response time.
                        CCQueue queue = m_queue[a_queue.ID];
                        this.FireQueueEvent(new ATCallCenterQueueStrategyChangedEventArgs(a_queue.ID, ID, a_queue.Strategy));

                        var addedAgents = new List<ATCallCenterAgentDTO>();
                        var orderedAgents = new List<ATUri>();
                        var addedAgentResponseTasks = new List<Task>();

                        // orderedAgents is filled here but not read anywhere later in this method.
                        foreach (var agent in queue.Agents)
                        {
                            orderedAgents.Add(agent.User.XPhoneXmppAddress);
                        }

                        CallCenterData.Instance.FireInfoEvent(new ATCallCenterConfigQueueChangedInfoEventArgs(a_queue.ID, a_queue.Name, m_company.ID, m_company.Name, a_queue.IsCDL ? ATCallCenterQueueType.CDL : ATCallCenterQueueType.ACD, ATObjectChangeType.Update));


                        foreach (var agent in a_queue.Agents)
                        {
                            // Each configured agent ID is resolved to its XMPP address as a
                            // VOIPID. Agents that are not container users are skipped, and no wait
                            // task is created for them.
                            var agentName = new ATUri(Services.UserManager.UserGetXmppAddress(new ATGuid(agent.ID), ATUserIncludeFlag.ActiveTelephony | ATUserIncludeFlag.TelephonyAgent, true), ATUri.UriKind.VOIPID);

                            if (!m_user.TryGetValue(agentName, out CCContainerUser user))
                            {
                                Log.Module.ERROR(() => { return $"{this} User {agentName.Value} not found!"; });
                                continue;
                            }

                            var cts = new CancellationTokenSource();
                            addedAgentResponseTasks.Add(DelayWithCancellationAsync(cts.Token));
                            // Position is taken from AgentPriority. Existing agents are not
                            // removed first.
                            m_lower.QueueAddAgent(queue.LowerName, agentName.Value, agent.AgentLevel, agent.AgentPriority, delegate(ResponseEventArgs a_argsII)
                            {
                                this.QueueAddAgentResponse(a_argsII, user, queue, agent.AgentLevel, agent.AgentPriority, false, false, null, null);
                                // Unlike the other add paths, this one dereferences a_argsII
                                // without a null check.
                                if (a_argsII.Success)
                                {
                                    addedAgents.Add(user.Agent.GetAgentDto());
                                }
                                cts.Cancel();
                            });
                        }

                        // One change event is sent once every add has been answered, with
                        // orderChanged always true. The cached ordered-agent arguments are then
                        // cleared so they are rebuilt.
                        Task.WhenAll(addedAgentResponseTasks).ContinueWith((successTask) =>
                        {
                            queue.FireQueueEvent(new ATCallCenterQueueChangedEventArgs(queue.ID, ID, true, addedAgents, null));
                            queue.PrivateOrderedAgentsEventArgs = null;
                        });
                    }
                    else
                    {
                        Log.Module.ERROR(() => { return String.Format("{0} Could not change the strategy for the queue '{1}'!", this, a_queue.Name); });
                    }
                });
            }
            else
            {
                m_lower.QueueChangeStrategy(m_queue[a_queue.ID].LowerName, a_queue.Strategy, delegate(ResponseEventArgs a_args)
                {
                    if (a_args.Success)
                    {
                        Log.Module.TRACE(() => { return String.Format("{0} Added queue config for the queue '{1}' successfully!", this, a_queue.Name); });

                        foreach (var agent in a_queue.Agents)
                        {
                            var agentName = new ATUri(Services.UserManager.UserGetXmppAddress(new ATGuid(agent.ID), ATUserIncludeFlag.ActiveTelephony | ATUserIncludeFlag.TelephonyAgent, true), ATUri.UriKind.VOIPID);
                            if (!m_user.TryGetValue(agentName, out CCContainerUser user))
                            {
                                Log.Module.ERROR(() => { return String.Format("{0} User {1} not found!", this, agentName.Value); });
                                continue;
                            }

                            // Nothing waits on this token, so the cancel in the callback has no
                            // observer. Added agents are not tracked and no change event is fired.
                            var cts = new CancellationTokenSource();
                            m_lower.QueueAddAgent(m_queue[a_queue.ID].LowerName, agentName.Value, agent.AgentLevel, agent.AgentPriority, delegate(ResponseEventArgs a_argsII)
                            {
                                this.QueueAddAgentResponse(a_argsII, user, m_queue[a_queue.ID], agent.AgentLevel, agent.AgentPriority);
                                cts.Cancel();
                            });
                        }
                    }
                    else
                    {
                        Log.Module.ERROR(() => { return String.Format("{0} Could not add the config for the queue '{1}'!", this, a_queue.Name); });
                    }
                });
            }
        }
    }
}
