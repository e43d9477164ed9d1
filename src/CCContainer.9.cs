using CALBEREL.Atlas.CallCenter.Objects;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.CallCenter
{
    internal partial class CCContainer
    {
        /// <summary>
        /// Called, when an agent is added to a queue in Lower.
        /// </summary>
        private void QueueDoAddAgent(ATCallCenterQueueActionAddAgent a_detail)
        {
            // Throws KeyNotFoundException for an unknown queue name, before the agent name is
            // validated.
            CCQueue t_queue = m_queue[a_detail.QueueName];
            var addedAgents = new List<ATCallCenterAgentDTO>();

            // The agent name must be a valid, non-empty VOIPID URI. Every check here throws, so
            // nothing is sent to Lower unless all of them pass.
            if (!ATUri.IsUriValidAndNotEmpty(a_detail.AgentName, ATUri.UriKind.VOIPID, true))
            {
                throw new ArgumentException("'detail.AgentName' is invalid!");
            }

            // Get the user from our list
            if (!m_user.TryGetValue(a_detail.AgentName, out CCContainerUser t_user))
            {
                throw new System.ApplicationException(String.Concat("Container user '", a_detail.AgentName.Value, "' not found!")); // Should not happen.
            }
            // Check, whether the user is a prospective agent.
            if (!t_user.IsProspectiveAgent)
            {
                throw new System.ApplicationException(String.Concat("Container user '", a_detail.AgentName.Value, "' not a prospective agent!")); // Should not happen.
            }

            // Check whether agent is already in queue
            if (t_queue.Agents.FirstOrDefault(agent => agent.User.Agent.Name == a_detail.AgentName.Value) != null)
            {
                throw new ApplicationException(string.Format("Agent {0} is already in the queue {1}", a_detail.AgentName.Value, t_queue.ID));
            }
            
            Log.Module.TRACE(() => String.Format("{0} Queue:{1} user:{2} (UserName:{3}, DisplayName:{4})", this, a_detail.QueueName, t_user.Guid, t_user.Agent.Name, t_user.Agent.DisplayName));

            // Default level and position
            int t_position = 0, t_level = 1;
            // Send a queue_add_agent command from our queue key to the queue to Lower
            m_lower.QueueAddAgent(t_queue.LowerName, t_user.XPhoneXmppAddress.Value, t_level, t_position, delegate(ResponseEventArgs a_args)
            {
                // The response handler runs with whatever outcome Lower reports. The ACD flag is
                // taken from the request's queue type, not from the queue object.
                this.QueueAddAgentResponse(a_args, t_user, t_queue, t_level, t_position, a_detail.QueueType == ATCallCenterQueueType.ACD);
                // A null response is treated as a failure.
                if (a_args?.Success == true)
                {
                    addedAgents.Add(t_user.Agent.GetAgentDto());
                }
            });
        }

        /// <summary>
        /// Called, when the strategy of a queue needs to change.
        /// </summary>
        private void QueueChangeStrategy(ATCallCenterQueueActionChangeStrategy a_detail)
        {
            Log.Module.TRACE(() => String.Format("{0} Queue:{1}", this, a_detail.QueueName));
            // Any exception thrown before the Lower command is sent, including an unknown queue
            // name, is logged as a warning and swallowed, so no result is reported for the job.
            try
            {
                // Get our queue from the queue Container
                CCQueue t_queue = m_queue[a_detail.QueueName];

                // Send a command to Lower changing the strategy of this queue
                m_lower.QueueChangeStrategy(t_queue.LowerName, a_detail.Strategy, delegate(ResponseEventArgs a_args)
                {
                    // Any queue that is not CDL is reported as ACD.
                    var t_queueType = t_queue.IsCDL ? ATCallCenterQueueType.CDL : ATCallCenterQueueType.ACD;
                    // The job result is reported on success and on failure alike. Configuration
                    // and events follow only on success.
                    this.ResultActionExecute($"{this} - QueueChangeStrategy",
                        new ATCallCenterResultEventArgs(a_detail.JobId, a_args.Success, a_args.Message),
                        a_queueId: t_queue.ID,
                        a_queueName: t_queue.Name);

                    // The configuration and events are written from t_queue.Strategy, not from
                    // a_detail.Strategy, so they only carry the new value if the queue object has
                    // already been updated.
                    if (a_args.Success)
                    {
                        // A failure while saving the configuration or firing events is logged here
                        // and never changes the result already reported.
                        try
                        {
                            // Update the configuration
                            Services.CCConfigManager.QueueChangeStrategy(ID, t_queue.ID, t_queue.Strategy);

                            // Then fire the event
                            this.FireQueueEvent(new ATCallCenterQueueStrategyChangedEventArgs(t_queue.ID, ID, t_queue.Strategy));
                            CallCenterData.Instance.FireInfoEvent(new ATCallCenterConfigQueueChangedInfoEventArgs(t_queue.ID, t_queue.Name, m_company.ID, m_company.Name, t_queueType, ATObjectChangeType.Update));
                        }
                        catch (Exception ex)
                        {
                            Log.Module.ERROR(() => string.Format("{0} {1}", this, ex.Message));
                        }
                    }
                });
            }
            catch (System.Exception e)
            {
                Log.Module.WARNING(() => String.Format("{0} {1}", this, e.Message));
            }
        }

        /// <summary>
        /// Called when AddAgentsAutomatically is to be changed.
        /// </summary>
        private void QueueChangeAddAgentsBehaviour(ATCallCenterQueueActionAddAgentsBehaviourChanged a_detail)
        {
            Log.Module.TRACE(() => String.Format("{0} Queue:{1} ({2}) AddAgentsAutomatically:{3}", this, m_queue[a_detail.Id].Name, a_detail.Id, m_queue[a_detail.Id].AddAgentsAutomatically));

            var addedAgents = new List<ATCallCenterAgentDTO>();
            // The counter must equal the number of callbacks still expected. The finishing block
            // runs only when it reaches exactly zero. If nothing is iterated, or the count differs
            // from the number of users enumerated below, that block either never runs or runs
            // early.
            int t_position = 0, counter = m_queue[a_detail.Id].AddAgentsAutomatically ? Services.CCAgentManager.ActiveAgentCount(a_detail.Id, a_detail.AddAllGroupMemberGuids ?? null) : m_queue[a_detail.Id].RemovedAgents.Count;
            
            // When automatic adding is on, every container user is sent, not just the ones counted
            // above. When it is off, the previously removed agents are restored.
            foreach (CCContainerUser x in m_queue[a_detail.Id].AddAgentsAutomatically ? m_user.Values : m_queue[a_detail.Id].RemovedAgents)
            {
                // Each agent's position is copied before the closure captures it. For example,
                // three users get positions 0, 1 and 2, not the final counter value.
                int t_agentPosition = t_position++;
                m_lower.QueueAddAgent(m_queue[a_detail.Id].LowerName, x.XPhoneXmppAddress.Value, 1, t_agentPosition, delegate(ResponseEventArgs a_args)
                {
                    this.QueueAddAgentResponse(a_args, x, m_queue[a_detail.Id], 1, t_agentPosition, false, true);

                    if (a_args?.Success == true)
                    {
                        addedAgents.Add(x.Agent.GetAgentDto());
                    }

                    // The configuration is saved and the event is fired only once, when the last
                    // callback arrives. The position saved is the position of whichever agent
                    // answered last.
                    if (--counter == 0)
                    {
                        try
                        {
                            // Update the configuration
                            Services.CCConfigManager.QueueChangeAddAgentsBehaviour(ID, m_queue[a_detail.Id].ID, m_queue[a_detail.Id].AddAgentsAutomatically, 1, t_agentPosition);

                            // Then fire the event
                            this.FireQueueEvent(new ATCallCenterQueueAddAgentsBehaviourChangedEventArgs(m_queue[a_detail.Id].ID, ID, m_queue[a_detail.Id].AddAgentsAutomatically));
                        }
                        catch (Exception ex)
                        {
                            Log.Module.ERROR(() => string.Format("{0} {1}", this, ex.Message));
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Called, when a queue needs to change.
        /// </summary>
        private void QueueDoChange(ATCallCenterQueueActionChange a_detail)
        {
            Log.Module.TRACE(() => String.Format("{0} Queue:{1}", this, a_detail.QueueName));
            var addedAgents = new List<ATCallCenterAgentDTO>();
            var orderedAgents = new List<ATUri>();
            try
            {
                // Get our queue from the queue Container
                CCQueue t_queue = m_queue[a_detail.QueueName];

                // paList holds the removals still waiting for an answer and shrinks as answers
                // come in. paRemovedList keeps every removed user so it can be reported in the
                // change event.
                var paList = new List<CCContainerUser>();
                var paRemovedList = new List<CCContainerUser>();
                var removedList = new List<ATUri>();
                var updateAgentResponseTasks = new List<Task>();

                // Remove all agents from the queue and save them in the list paList first. (Will be done in Lower)
                a_detail.CallcenterAgentsToDelete.ForEach(x =>
                    {
                        // The checks here only log an error. An agent that is found in the queue
                        // is still queued for removal even if the earlier lookups failed.
                        if (!ATUri.IsUriValidAndNotEmpty(x, ATUri.UriKind.VOIPID, true))
                        {
                            Log.Module.ERROR(() => string.Format("{0} 'detail.AgentName' is invalid!", this));
                        }

                        if (!m_user.TryGetValue(x, out CCContainerUser t_user))
                        {
                            Log.Module.ERROR(() => string.Format("{0} Container user '{1}' not found!", this, x.Value));
                        }

                        if (!t_queue.TryGetAgent(x, out CCAgent t_agent))
                        {
                            Log.Module.ERROR(() => string.Format("{0} Container user '{1}' in not an agent in the queue '{2}'!", this, x.Value, t_queue.Name));
                        }
                        else
                        {
                            paList.Add(t_user);
                            paRemovedList.Add(t_user);
                        }
                    });

                // Now delete all agents in paList one by one
                paList.ForEach(x =>
                {
                    // If this is the user's only queue (count 1), the remove command is told so,
                    // and the agent is removed globally in Lower as well.
                    int queueLeft = CallCenterData.Instance.GetUserAsQueueAgentCount(x.Agent.User.XPhoneUserGuid);
                    // Add Sofia name to list
                    removedList.Add(x.XPhoneXmppAddress);

                    // Each removal is given a task that finishes when cts is cancelled. This lets
                    // the reordering step below wait until every removal has been answered.
                    var cts = new CancellationTokenSource();
                    updateAgentResponseTasks.Add(DelayWithCancellationAsync(cts.Token));
                    m_lower.QueueRemoveAgent(t_queue.LowerName, x.XPhoneXmppAddress.Value, queueLeft == 1, delegate (ResponseEventArgs a_args)
                    {
                        if (a_detail.CallcenterAgentsToDelete.Contains(x.XPhoneXmppAddress))
                        {
                            Log.Module.INFO(() => String.Format("{0}:{1} ResponseEventArgs Success:{2}", this, x.XPhoneXmppAddress, a_args.Success));
                            Log.Module.INFO(() => String.Format("CallcenterAgentsToDelete.Count {0}", a_detail.CallcenterAgentsToDelete.Count));

                            // Remove agent from list, because we have a valid answer
                            paList.Remove(x);
                            // Only the answer that empties paList reports the job result, and it
                            // uses that answer's own success flag.
                            if (paList.Count == 0)
                            {
                                // We are done. Return result
                                ResultActionExecute($"{this} - DeleteAgentFromQueue",
                                    new ATCallCenterResultEventArgs(a_detail.JobId, a_args.Success, a_args.Message),
                                    a_queueId: t_queue.ID,
                                    a_queueName: t_queue.Name);
                            }
                            if (a_args.Success)
                            {
                                this.QueueDeleteAgentResponseProcessing(a_args, x, t_queue.ID, true);
                            }
                            else
                            {
                                Log.Module.WARNING(() => $"{this} Could not remove Agent {x.XPhoneDisplayName} from queue {t_queue.Name}");
                            }
                            // The wait task is released only when the agent was in the delete
                            // list. Any other answer never completes the task.
                            cts.Cancel();
                        }
                    });
                });

                // New agents get positions starting at 1, in list order. Agents already in the
                // queue are not re-added; they are collected only for reordering.
                int position = 1;
                bool orderChanged = false;

                // Now add all agents of ChangeAgentsList
                a_detail.CallcenterAgentsToAdd.ForEach(x =>
                {
                    var t_queue_agent = t_queue.Agents.FirstOrDefault(agent => agent.User.Agent.Name == x.AgentName.Value);
                    if (t_queue_agent != null)
                    {
                        orderedAgents.Add(t_queue_agent.User.XPhoneXmppAddress);
                    }
                    else
                    {
                        // Get the user from our list
                        m_user.TryGetValue(x.AgentName, out CCContainerUser t_user);

                        // Send a queue_add_agent command from our queue key to the queue to Lower
                        var t_position = position;
                        // t_user comes from an unchecked TryGetValue, so an agent name that is not
                        // among the container users results in a null dereference here.
                        m_lower.QueueAddAgent(t_queue.LowerName, t_user.XPhoneXmppAddress.Value, x.AgentLevel, t_position, delegate(ResponseEventArgs a_args)
                        {
                            // Remove the processed agent from the list
                            a_detail.CallcenterAgentsToAdd.RemoveAll((a) => a.AgentName == t_user.Agent.VoipId);

                            // Only the callback that finishes the add list passes the result
                            // action and the job id. Earlier callbacks report without them.
                            if (a_detail.CallcenterAgentsToAdd.Count == 0)
                            {
                                // Everything is done, return results
                                this.QueueAddAgentResponse(a_args, t_user, t_queue, x.AgentLevel, t_position, a_detail.QueueType == ATCallCenterQueueType.ACD, true, a_detail.SendCallbackEvent ? a_detail.ResultAction : null, a_detail.JobId);
                            }
                            else
                            {
                                // There are more agents to add, so don't fire the event yet
                                this.QueueAddAgentResponse(a_args, t_user, t_queue, x.AgentLevel, t_position, a_detail.QueueType == ATCallCenterQueueType.ACD);
                            }
                            if (a_args?.Success == true)
                            {
                                addedAgents.Add(t_user.Agent.GetAgentDto());
                            }
                        });
                        position++;
                    }
                });

                // These queue settings are pushed to Lower on every change, without waiting for
                // the add or remove callbacks.
                m_lower.QueueAutoPause(t_queue.LowerName, t_queue.AutoPause);
                m_lower.QueueLowerTimeSpanMaxWaitTime(t_queue.LowerName, t_queue.MaxWaitTime);
                m_lower.QueueLowerTimeSpanMaxWaitTimeWithNoAgent(t_queue.LowerName, t_queue.MaxWaitTimeWithNoAgent);
                m_lower.QueueDefaultMOH(t_queue.LowerName, t_queue.DefaultMoh);
                m_lower.QueueLowerTimeSpanTierRuleWaitTime(t_queue.LowerName, t_queue.TierRuleWaitTime);

                // Change queue position
                int counter = 0;
                // Reordering starts only after all removals are answered. Tasks added inside the
                // continuation are not awaited.
                Task.WhenAll(updateAgentResponseTasks).ContinueWith((successTask) =>
                {
                    // Reset overall position, to change the order of the agents
                    position = a_detail.CallcenterAgentsToDelete.Count;
                    // Change positions of workingset
                    orderedAgents.Reverse();
                    foreach (ATUri x in orderedAgents)
                    {
                        if (!ATUri.IsUriValidAndNotEmpty(x, ATUri.UriKind.VOIPID, true))
                        {
                            Log.Module.ERROR(() => String.Format("{0} 'detail.AgentName' is invalid!", this));
                        }

                        if (!m_user.TryGetValue(x, out var user))
                        {
                            Log.Module.ERROR(() => String.Format("{0} Container user '{1}' not found!", this, x.Value));
                        }

                        if (!t_queue.TryGetAgent(x, out var agent))
                        {
                            Log.Module.ERROR(() => String.Format("{0} Container user '{1}' in not an agent in the queue '{2}'!", this, x.Value, t_queue.Name));
                        }

                        // agent is dereferenced even if TryGetAgent failed and only logged an
                        // error.
                        var ccQueueAgent = agent.Queues[t_queue.ID];
                        if (ccQueueAgent.Position != ++position)
                        {
                            // Position changed for agent, so send the new position to Lower.
                            int agentPosition = position;
                            // The local position is set before Lower confirms it, so a failed
                            // update still leaves the new position stored locally.
                            ccQueueAgent.Position = position;
                            var cts = new CancellationTokenSource();
                            counter++;
                            updateAgentResponseTasks.Add(DelayWithCancellationAsync(cts.Token));
                            m_lower.QueueUpdateAgent(t_queue.LowerName, agent.Name, ccQueueAgent.Level, agentPosition, delegate (ResponseEventArgs args)
                            {
                                orderChanged = true;

                                // The order and change events fire once, when the last pending
                                // position update has been answered. If no position changed,
                                // neither event fires from this path.
                                if (--counter == 0)
                                {
                                    this.FireQueueEvent(
                                        new ATCallCenterQueueOrderChangedEventArgs(t_queue.ID,
                                            CallCenterData.Instance.GetOrderedCallCenterAgentsOrder(ID, t_queue.ID, t_queue.Strategy)
                                        ));

                                    // Notify all other modules
                                    if (a_detail.SendCallbackEvent || (paList.Count == 0 && counter == 0))
                                    {
                                        this.FireQueueEvent(new ATCallCenterQueueChangedEventArgs(t_queue.ID, ID, orderChanged || paRemovedList.Count > 0, addedAgents, paRemovedList, a_detail.JobId));
                                    }

                                    if (paList.Count == 0)
                                    {
                                        // And return results
                                        this.QueueAddAgentResponse(null, null, t_queue, 0, position, a_detail.QueueType == ATCallCenterQueueType.ACD, true, a_detail.ResultAction, a_detail.JobId);
                                    }
                                }
                            });
                        }
                    }
                });
                
            }
            catch (Exception e)
            {
                // An exception thrown synchronously in this method is logged as a warning only.
                // Callbacks that are already pending still run.
                Log.Module.WARNING(() => String.Format("{0} {1}", this, e.Message));
            }
        }
    }
}
