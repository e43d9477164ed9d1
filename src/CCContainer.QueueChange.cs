/*
 * Applies a supervisor's change to one call-center queue and keeps three views of it in step: the
 * in-memory queue and agent objects, the stored configuration in Services.CCConfigManager, and the
 * lower layer reached through m_lower. DoQueueChange checks the caller and the lower layer, then
 * branches on the action type to switch automatic agent adding, add, update or remove agents, or
 * change the strategy. Each branch starts lower-layer tasks, waits for them, reports through the
 * result callback and then raises a queue event. The strategy branch is the exception: it reports
 * and raises its events from a lower-layer callback. GetNextAgentPosition and
 * AdjustAgentsPositions work out agent positions for those branches, and m_syncRoot guards the two
 * branches that change queue-wide settings.
 */
using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Log.Utils;
using CALBEREL.Atlas.TeamDesk;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALBEREL.Atlas.CallCenter.API;

namespace CALBEREL.Atlas.CallCenter
{
    internal partial class CCContainer
    {
        #region DoQueueChange
        /// <summary>
        /// The caller must be a known supervisor, the lower layer must be up, and both IDs must be
        /// set. These checks run before the try block, so their exceptions reach the caller without
        /// being logged here. The runtime type of a_detail must match its ActionType, because each
        /// branch casts it with as to the matching subclass.
        /// </summary>
        public void DoQueueChange(ATUri a_superVisor, ATCallCenterQueueActionDetail a_detail, Action<string, ATCallCenterResultEventArgs> a_resultAction)
        {
            // Both an invalid and an empty supervisor URI are rejected.
            if (!ATUri.IsUriValidAndNotEmpty(a_superVisor))
            {
                throw new ArgumentException("'a_superVisor' is invalid!");
            }

            // A URI that belongs to a known user who is not a supervisor is rejected just like an
            // unknown one.
            if (!m_user.TryGetValue(a_superVisor, out CCContainerUser superVisor) || !superVisor.IsSuperVisor)
            {
                throw new ApplicationException($"SuperVisor '{a_superVisor}' not found! Access violation!");
            }

            // Every branch sends calls to m_lower, so nothing starts unless it reports
            // LowerState.Up.
            if (m_lower.State != LowerState.Up)
            {
                throw new ApplicationException("Lower layer is not up!");
            }


            // Only the two IDs are checked here. The container ID is checked for emptiness but is
            // not compared with this container's ID in this method.
            if (Guid.Empty.Equals(a_detail.ContainerID) || Guid.Empty.Equals(a_detail.QueueID))
            {
                throw new ArgumentException("'a_detail.ContainerID' and 'a_detail.QueueID' may not be empty!");
            }

            // Exceptions from here on are logged by the catches at the end and rethrown. The
            // AddAgentsAutomatically branch is the only one that catches its own failures and
            // reports them through a_resultAction.
            try
            {
                if (m_queues.TryGetValue(a_detail.QueueID, out CCQueue queue))
                {
                    // Each branch calls a_resultAction before it fires its queue event, so a
                    // caller sees the job result before observers see the change.
                    switch (a_detail.ActionType)
                    {
                        // Switches automatic agent adding on or off. Turning it on pulls every
                        // ready non-supervisor user into the queue at once.
                        case ATCallCenterQueueChangeAction.AddAgentsAutomatically:
                            {
                                // When the requested value equals the current one, the else branch
                                // reports success with "Nothing to do!" and nothing is stored or
                                // sent.
                                if (queue.AddAgentsAutomatically != (a_detail as ATCallCenterQueueActionAddAgentsBehaviour).AddAgentsAutomatically)
                                {
                                    try
                                    {
                                        ATCallCenterQueueAddAgentsBehaviourChangedEventArgs evt = null;
                                        List<ATCallCenterAgentDTO> addedAgents = new List<ATCallCenterAgentDTO>();
                                        List<Task> addedAgentResponseTasks = new List<Task>();
                                        // The lock covers the behaviour switch, the choice of
                                        // positions and the creation of the lower-layer tasks. The
                                        // wait for those tasks happens after the lock is released,
                                        // so other locked work is not held up by the lower layer.
                                        lock (m_syncRoot)
                                        {
                                            // From here on the code reads
                                            // queue.AddAgentsAutomatically rather than the
                                            // requested value, so the stored setting follows what
                                            // the queue actually holds after the call.
                                            queue.TryChangeAddAgentsBehaviour((a_detail as ATCallCenterQueueActionAddAgentsBehaviour).AddAgentsAutomatically);

                                            // Turning the setting off only stores it and prepares
                                            // the behaviour-changed event. Agents already in the
                                            // queue stay where they are.
                                            if (!queue.AddAgentsAutomatically)
                                            {
                                                Services.CCConfigManager.QueueChangeAddAgentsBehaviour(ID, queue.ID, queue.AddAgentsAutomatically, ATCallCenterAgentStatus.Ready, GetNextAgentPosition(queue));
                                                evt = new ATCallCenterQueueAddAgentsBehaviourChangedEventArgs(queue.ID, ID, queue.AddAgentsAutomatically);
                                            }
                                            else
                                            {
                                                // The candidates are users who are not supervisors
                                                // and whose login status is Ready. Users with any
                                                // other status are not added.
                                                var list = m_user.Values.Where(usr => usr.IsSuperVisor == false && usr.LogInStatus == ATCallCenterAgentStatus.Ready);
                                                var counter = list.Count();
                                                // With no ready users there is nothing to add, so
                                                // the outcome matches the switch-off case: store the
                                                // setting and prepare a behaviour-changed event.
                                                if (counter == 0)
                                                {
                                                    Services.CCConfigManager.QueueChangeAddAgentsBehaviour(ID, queue.ID, queue.AddAgentsAutomatically, ATCallCenterAgentStatus.Ready, GetNextAgentPosition(queue));
                                                    evt = new ATCallCenterQueueAddAgentsBehaviourChangedEventArgs(queue.ID, ID, queue.AddAgentsAutomatically);
                                                }
                                                else
                                                {
                                                    var agentPosition = GetNextAgentPosition(queue);
                                                    list.ForEach((usr) =>
                                                    {
                                                        // An existing CCAgent on the user is reused, and a
                                                        // new one is built only when the user has none.
                                                        CCAgent agent = usr.Agent ?? new CCAgent(usr);
                                                        agent.SetQueueAssign(queue, agentPosition++, LogOutReason.NotSpecified);

                                                        queue.AddAgent(agent);

                                                        addedAgents.Add(agent.CreateExternalDTO(CCAgent.ENTITY_TYPE.SIMPLE));

                                                        // For each agent, three lower-layer calls are
                                                        // started: create, add to queue at its position,
                                                        // and login. They run
                                                        // concurrently and are collected for one wait.
                                                        addedAgentResponseTasks.Add(m_lower.AgentCreateAsync(agent.CreateLowerDTO()));
                                                        addedAgentResponseTasks.Add(m_lower.QueueAddAgentAsync(queue.LowerName, agent.LowerName, agent.Queues[queue.ID].Position));
                                                        addedAgentResponseTasks.Add(m_lower.AgentLoginAsync(agent.LowerName));
                                                        // Each added agent is also stored with its queue
                                                        // position, so the stored configuration matches the
                                                        // in-memory queue.
                                                        Services.CCConfigManager.QueueChangeAddAgent(queue.ID, usr.XPhoneUserGuid.Guid, agent.Queues[queue.ID].Position);
                                                    });
                                                    // After the loop, agentPosition holds one more than
                                                    // the last position handed out. That value is stored
                                                    // with the behaviour.
                                                    Services.CCConfigManager.QueueChangeAddAgentsBehaviour(ID, queue.ID, queue.AddAgentsAutomatically, ATCallCenterAgentStatus.Ready, agentPosition);
                                                }
                                            }
                                        }

                                        // evt stays null only when agents were added. In that case
                                        // the lower-layer tasks are awaited and an agents-changed
                                        // event is raised instead of the behaviour-changed event.
                                        if (evt == null)
                                        {
                                            Task.WaitAll(addedAgentResponseTasks.ToArray());

                                            // The ordered list holds the user IDs of all agents in
                                            // the queue sorted by their position in this queue,
                                            // not only the agents just added.
                                            List<ATUri> orderedAgents = new List<ATUri>();
                                            List<CCAgent> agents = queue.Agents.ToList();
                                            agents.Sort((CCAgent x, CCAgent y) =>
                                            {
                                                return x.Queues[queue.ID].Position.CompareTo(y.Queues[queue.ID].Position);
                                            });
                                            agents.ForEach((agent) =>
                                            {
                                                orderedAgents.Add(agent.User.ID);
                                            });

                                            ATCallCenterQueueAgentsChangedEventArgs queueEvt = new ATCallCenterQueueAgentsChangedEventArgs(queue.ID, ID, addedAgents?.ToArray(), null, null, orderedAgents?.ToArray());
                                            FireQueueEvent(queueEvt);
                                        }

                                        // Success is reported only after the lower-layer waits
                                        // have finished without an exception.
                                        a_resultAction?.Invoke($"{this} - QueueChangeAddAgentsBehaviour", new ATCallCenterResultEventArgs(a_detail.JobId, true));

                                        // The behaviour-changed event is raised after the result
                                        // callback, and only on the paths that did not add agents.
                                        if (evt != null)
                                        {
                                            FireQueueEvent(evt);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any exception in this branch, including a lower-layer
                                        // failure unwrapped from WaitAll, is reported as a failed
                                        // result with its message and is not rethrown.
                                        a_resultAction?.Invoke($"{this} - QueueChangeAddAgentsBehaviour", new ATCallCenterResultEventArgs(a_detail.JobId, false, ex.Message));
                                    }
                                }
                                else
                                {
                                    // Reported as a success, so repeating a request is harmless.
                                    a_resultAction?.Invoke($"{this} - QueueChangeAddAgentsBehaviour", new ATCallCenterResultEventArgs(a_detail.JobId, true, "Nothing to do!"));
                                }
                                break;
                            }

                        case ATCallCenterQueueChangeAction.AddAgents:
                            {
                                // Manual adding is refused while automatic adding is on. The
                                // exception is logged and rethrown by the outer catch.
                                if (queue.AddAgentsAutomatically)
                                {
                                    throw new ApplicationException($"For the queue '{queue.Name}' is the feature 'AddAgentsAutomatically' enabled!");
                                }

                                // When a_detail is not an ATCallCenterQueueActionAddAgents,
                                // addAgents is null. No agents are added, but the rest of the
                                // branch still runs and fires an event.
                                ATCallCenterQueueActionAddAgents addAgents = a_detail as ATCallCenterQueueActionAddAgents;
                                List<ATCallCenterAgentDTO> addedAgents = new List<ATCallCenterAgentDTO>();
                                List<Task> updateAgentResponseTasks = new List<Task>();
                                List<(CCContainerUser user, int position, int newPosition)> paList = new List<(CCContainerUser user, int position, int newPosition)>();

                                if (addAgents != null)
                                {
                                    addAgents.Agents.ForEach((agent) =>
                                    {
                                        // Agents whose XMPP address is not a known user are
                                        // skipped silently and do not appear in the event.
                                        if (m_user.TryGetValue(agent.XmppAddress, out CCContainerUser usr))
                                        {
                                            CCAgent ccAgent;

                                            // An agent already in the queue is reused, so adding
                                            // it again reassigns its position instead of creating
                                            // a second agent.
                                            if (!queue.TryGetAgent(agent.XmppAddress, out ccAgent))
                                            {
                                                ccAgent = usr.Agent ?? new CCAgent(usr);
                                            }
                                            ccAgent.SetQueueAssign(queue, agent.QueueAgentPosition, LogOutReason.NotSpecified);

                                            queue.AddAgent(ccAgent);
                                            addedAgents.Add(agent);
                                            Services.CCConfigManager.QueueChangeAddAgent(queue.ID, usr.XPhoneUserGuid.Guid, agent.QueueAgentPosition);

                                            updateAgentResponseTasks.Add(m_lower.AgentCreateAsync(ccAgent.CreateLowerDTO()));
                                            updateAgentResponseTasks.Add(m_lower.QueueAddAgentAsync(queue.LowerName, ccAgent.LowerName, ccAgent.Queues[queue.ID].Position));

                                            // Unlike the automatic branch, login is sent only for
                                            // agents whose status is Ready. Other agents are
                                            // created and queued but not logged in.
                                            if (ccAgent.Status == ATCallCenterAgentStatus.Ready)
                                            {
                                                updateAgentResponseTasks.Add(m_lower.AgentLoginAsync(ccAgent.LowerName));
                                            }
                                        }
                                    });
                                }

                                var agentChangeList = AdjustAgentsPositions(queue, paList);

                                paList.ToArray().ForEach((pos) =>
                                {
                                    pos.user.Queues[queue.ID].Position = pos.newPosition;

                                    queue.GetAgent(pos.user.ID).SetQueuePosition(queue.ID, pos.newPosition);

                                    Services.CCConfigManager.QueueChangeAddAgentPosition(queue.ID, pos.user.XPhoneUserGuid.Guid, pos.newPosition);

                                    updateAgentResponseTasks.Add(m_lower.QueueChangeAgentPositionAsync(queue.LowerName, pos.user.XPhoneXmppAddress.Value, pos.newPosition));
                                });
                                // Every agent in the queue, not only the new ones, is synced with
                                // its current position, the queue's automatic flag and its reason.
                                queue.Agents.ForEach((agent) =>
                                {
                                    agent.SyncAgent(new CCQueueAgentInfoDTO { QueueID = queue.ID, Position = agent.Queues[queue.ID].Position, AddAutomatically = queue.AddAgentsAutomatically, Reason = agent.Queues[queue.ID].Reason });                                    
                                });

                                // All create, add, login and position calls are awaited together.
                                // A failure surfaces as an AggregateException, which the outer
                                // catch unwraps and rethrows.
                                Task.WaitAll(updateAgentResponseTasks.ToArray());

                                List<ATUri> orderedAgents = new List<ATUri>();
                                List<CCAgent> agents = queue.Agents.ToList();
                                agents.Sort((CCAgent x, CCAgent y) =>
                                {
                                    return x.Queues[queue.ID].Position.CompareTo(y.Queues[queue.ID].Position);
                                });
                                agents.ForEach((agent) =>
                                {
                                    orderedAgents.Add(agent.User.ID);
                                });

                                // The success result is sent only after every lower-layer task has
                                // completed.
                                a_resultAction?.Invoke($"{this} - AddAgentsToQueue", new ATCallCenterResultEventArgs(a_detail.JobId, true));

                                ATCallCenterQueueAgentsChangedEventArgs evt = new ATCallCenterQueueAgentsChangedEventArgs(queue.ID, ID, addedAgents?.ToArray(), null, null, orderedAgents.ToArray());
                                FireQueueEvent(evt);

                                break;
                            }
                        case ATCallCenterQueueChangeAction.UpdateAgent:
                            {
                                if (queue.AddAgentsAutomatically)
                                {
                                    throw new ApplicationException($"For the queue '{queue.Name}' is the feature 'AddAgentsAutomatically' enabled!");
                                }

                                // The update applies in three stages: removals, then additions and
                                // repositioning, then an explicit order. Each stage is skipped
                                // when its list is null.
                                if (a_detail is ATCallCenterQueueActionUpdateAgents updateAgents)
                                {
                                    //# Changes #########
                                    List<ATCallCenterAgentDTO> addedAgents = null;
                                    List<ATUri> removedAgents = null;
                                    List<ATUri> orderedAgents = null;
                                    List<Task> updateAgentResponseTasks = new List<Task>();
                                    string strErrorMessage = "";
                                    bool orderChanged = false;
                                    //# Changes #########

                                    if (updateAgents.AgentsRemove != null)
                                    {
                                        List<CCContainerUser> paRemovedList = new List<CCContainerUser>();
                                        // Names that are not known users are skipped without an
                                        // error. Known users who are not in this queue add a
                                        // message and are left out of the removal.
                                        updateAgents.AgentsRemove.ForEach((agentName) =>
                                        {
                                            if (m_user.TryGetValue(agentName, out CCContainerUser usr))
                                            {
                                                // The return leaves only this lambda call, so the
                                                // loop continues with the next name.
                                                if (!queue.TryGetAgent(usr.ID, out _))
                                                {
                                                    strErrorMessage += $"   For the queue '{queue.Name}' is the agent '{agentName}' not found!";
                                                    return;
                                                }

                                                paRemovedList.Add(usr);
                                            }
                                        });

                                        removedAgents = new List<ATUri>();

                                        // Each removed agent is taken out of the queue and the
                                        // stored configuration, then removed from the lower-layer
                                        // queue and destroyed there.
                                        paRemovedList.ToArray().ForEach((agent) =>
                                        {
                                            queue.RemoveAgent(agent.ID);

                                            Services.CCConfigManager.QueueRemoveAgent(queue.ID, agent.XPhoneUserGuid.Guid);
                                            updateAgentResponseTasks.Add(m_lower.QueueRemoveAgentAsync(queue.LowerName, agent.XPhoneXmppAddress.Value, true));
                                            updateAgentResponseTasks.Add(m_lower.AgentDestroyAsync(agent.XPhoneXmppAddress.Value));

                                            removedAgents.Add(agent.ID);
                                        });

                                        // Without an explicit order, the stored positions of the
                                        // remaining agents are closed up in their current order.
                                        // Example: positions 2, 5 and 7 are stored as 1, 2 and 3.
                                        if (updateAgents.AgentsOrder == null)
                                        {
                                            List<CCAgent> currentAgents = new List<CCAgent>(queue.Agents);

                                            currentAgents.RemoveAll((agent) =>
                                            {
                                                return paRemovedList.Any((usr) => { return usr.ID == agent.User.ID; });
                                            });
                                            currentAgents.Sort((CCAgent x, CCAgent y) =>
                                            {
                                                return x.Queues[queue.ID].Position.CompareTo(y.Queues[queue.ID].Position);
                                            });

                                            // The pre-increment makes numbering start at 1.
                                            int position = 0;
                                            currentAgents.ForEach((agent) =>
                                            {
                                                Services.CCConfigManager.QueueChangeAddAgentPosition(queue.ID, agent.User.XPhoneUserGuid.Guid, ++position);
                                            });
                                        }
                                    }

                                    if (updateAgents.AgentsAddOrUpdate != null)
                                    {
                                        // addList collects agents that are already in the queue
                                        // and only need a new position. Agents not yet in the
                                        // queue are added directly below.
                                        List<(ATUri agent, int position)> addList = new List<(ATUri agent, int position)>();
                                        addedAgents = new List<ATCallCenterAgentDTO>();

                                        updateAgents.AgentsAddOrUpdate.ForEach((agent) =>
                                        {
                                            // Entries whose address is not a known user are
                                            // ignored.
                                            if (m_user.TryGetValue(agent.XmppAddress, out CCContainerUser usr))
                                            {
                                                if (queue.TryGetAgent(agent.XmppAddress, out _))
                                                {
                                                    addList.Add((agent.XmppAddress, agent.QueueAgentPosition));
                                                }
                                                else
                                                {
                                                    // New agents are assigned the requested position as
                                                    // given and are logged in on the lower layer
                                                    // regardless of their status.
                                                    CCAgent ccAgent = usr.Agent ?? new CCAgent(usr);
                                                    ccAgent.SetQueueAssign(queue, agent.QueueAgentPosition, LogOutReason.NotSpecified);
                                                    queue.AddAgent(ccAgent);

                                                    Services.CCConfigManager.QueueChangeAddAgent(queue.ID, agent.UserGuid.Guid, agent.QueueAgentPosition);

                                                    addedAgents.Add(agent);

                                                    // The lower-layer agent is created from a DTO
                                                    // holding only the agent name, built from the
                                                    // request's XMPP address.
                                                    updateAgentResponseTasks.Add(m_lower.AgentCreateAsync(new QueueAgentDTO { AgentName = agent.XmppAddress.ToString() }));
                                                    updateAgentResponseTasks.Add(m_lower.QueueAddAgentAsync(queue.LowerName, usr.XPhoneXmppAddress.Value, agent.QueueAgentPosition));
                                                    updateAgentResponseTasks.Add(m_lower.AgentLoginAsync(usr.XPhoneXmppAddress.Value));
                                                }
                                            }
                                        });

                                        // Each tuple pairs the user with its current position in
                                        // this queue and the position it asked for.
                                        List<(CCContainerUser user, int position, int newPosition)> paList = new List<(CCContainerUser user, int position, int newPosition)>();
                                        addList.ForEach((agent) =>
                                        {
                                            if (m_user.TryGetValue(agent.agent, out CCContainerUser usr))
                                            {
                                                paList.Add((usr, usr.Queues[queue.ID].Position, agent.position));
                                            }
                                        });

                                        var agentChangeList = AdjustAgentsPositions(queue, paList);

                                        // Each requested position is written to the user's queue
                                        // entry, the agent, the stored configuration and the lower
                                        // layer. Other agents that share the same position are not
                                        // moved here.
                                        paList.ToArray().ForEach((pos) =>
                                        {
                                            pos.user.Queues[queue.ID].Position = pos.newPosition;

                                            queue.GetAgent(pos.user.ID).SetQueuePosition(queue.ID, pos.newPosition);
                                            Services.CCConfigManager.QueueChangeAddAgentPosition(queue.ID, pos.user.XPhoneUserGuid.Guid, pos.newPosition);

                                            updateAgentResponseTasks.Add(m_lower.QueueChangeAgentPositionAsync(queue.LowerName, pos.user.XPhoneXmppAddress.Value, pos.newPosition));
                                        });
                                    }

                                    // Removals, additions and position changes must finish before
                                    // explicit ordering starts, so this wait comes first.
                                    Task.WaitAll(updateAgentResponseTasks.ToArray());
                                    updateAgentResponseTasks.Clear();

                                    // The explicit order list is authoritative. Each agent's
                                    // position becomes its index in the list plus one.
                                    if (updateAgents.AgentsOrder != null)
                                    {
                                        List<string> orderList = new List<string>();
                                        foreach (ATUri agent in updateAgents.AgentsOrder)
                                        {
                                            orderList.Add(agent.Value);
                                        }

                                        // This sync sends the positions held before the reorder
                                        // below is applied.
                                        queue.Agents.ForEach((agent) =>
                                        {
                                            agent.SyncAgent(new CCQueueAgentInfoDTO { QueueID = queue.ID, Position = agent.Queues[queue.ID].Position, AddAutomatically = queue.AddAgentsAutomatically, Reason = agent.Queues[queue.ID].Reason });
                                        });

                                        // Example: the order x, y, z gives y position 2. An agent
                                        // missing from the list is given position -1 in storage
                                        // and on the lower layer, and an error is added. Its
                                        // in-memory position is left unchanged.
                                        queue.Agents.ToArray().ForEach((agent) =>
                                        {
                                            if (orderList.Contains(agent.User.ID.Value))
                                            {
                                                // IndexOf returns the first match, so for a URI
                                                // listed twice the earlier index decides the
                                                // position.
                                                var position = orderList.IndexOf(agent.User.ID.Value) + 1;
                                                Log.Module.INFO(() => $"{queue.Name} -> {agent.User.Name}: change position from {agent.Queues[queue.ID].Position}->{position}", LogTags.CC, nameof(CCContainer), nameof(DoQueueChange));

                                                Services.CCConfigManager.QueueChangeAddAgentPosition(queue.ID, agent.User.XPhoneUserGuid.Guid, position);
                                                updateAgentResponseTasks.Add(m_lower.QueueChangeAgentPositionAsync(queue.LowerName, agent.User.XPhoneXmppAddress.Value, position));
                                                agent.SetQueuePosition(queue.ID, position);
                                                orderChanged = true;
                                            }
                                            else
                                            {
                                                Log.Module.ERROR(() => $"{queue.Name} -> {agent.User.Name} not found in order list!", LogTags.CC, nameof(CCContainer), nameof(DoQueueChange));

                                                Services.CCConfigManager.QueueChangeAddAgentPosition(queue.ID, agent.User.XPhoneUserGuid.Guid, -1);
                                                updateAgentResponseTasks.Add(m_lower.QueueChangeAgentPositionAsync(queue.LowerName, agent.User.XPhoneXmppAddress.Value, -1));
                                                strErrorMessage += $"   {queue.Name} -> {agent.User.ID} not found in the queue!";
                                            }
                                        });
                                    }

                                    // When no order was given, the list is empty after the earlier
                                    // Clear and this wait returns at once.
                                    Task.WaitAll(updateAgentResponseTasks.ToArray());

                                    // An ordered agent list is built only when at least one agent
                                    // matched the order list. Otherwise the event carries null for
                                    // the order.
                                    if (orderChanged)
                                    {
                                        orderedAgents = new List<ATUri>();
                                        List<CCAgent> currentAgents = queue.Agents.ToList();
                                        currentAgents.Sort((CCAgent x, CCAgent y) =>
                                        {
                                            return x.Queues[queue.ID].Position.CompareTo(y.Queues[queue.ID].Position);
                                        });

                                        currentAgents.ForEach((agent) =>
                                        {
                                            orderedAgents.Add(agent.User.ID);
                                        });
                                    }

                                    // Success is true exactly when no error text was collected,
                                    // and the text is passed as the result message.
                                    a_resultAction?.Invoke($"{this} - UpdateAgentsInQueue", new ATCallCenterResultEventArgs(a_detail.JobId, string.IsNullOrEmpty(strErrorMessage), strErrorMessage));

                                    // Null lists in the event mean that the corresponding stage
                                    // did not run.
                                    ATCallCenterQueueAgentsChangedEventArgs evt = new ATCallCenterQueueAgentsChangedEventArgs(queue.ID, ID, addedAgents?.ToArray(), null, removedAgents?.ToArray(), orderedAgents?.ToArray());
                                    FireQueueEvent(evt);
                                }
                                break;
                            }

                        case ATCallCenterQueueChangeAction.RemoveAgent:
                            {
                                if (queue.AddAgentsAutomatically)
                                {
                                    throw new ApplicationException($"For the queue '{queue.Name}' is the feature 'AddAgentsAutomatically' enabled!");
                                }

                                ATCallCenterQueueActionRemoveAgents removeAgents = a_detail as ATCallCenterQueueActionRemoveAgents;
                                List<CCContainerUser> paRemovedList = new List<CCContainerUser>();
                                List<Task> updateAgentResponseTasks = new List<Task>();

                                // The detail is cast as ATCallCenterQueueActionRemoveAgents
                                // without a null check, so it must be that type. Unknown names are
                                // skipped.
                                removeAgents.AgentNames.ForEach((agentName) =>
                                {
                                    if (m_user.TryGetValue(agentName, out CCContainerUser usr))
                                    {
                                        paRemovedList.Add(usr);
                                    }
                                });

                                List<ATUri> removedList = new List<ATUri>();

                                // Unlike the update branch, users are removed here without first
                                // checking that they are in this queue.
                                paRemovedList.ToArray().ForEach((agent) =>
                                {
                                    queue.RemoveAgent(agent.ID);

                                    Services.CCConfigManager.QueueRemoveAgent(queue.ID, agent.XPhoneUserGuid.Guid);
                                    updateAgentResponseTasks.Add(m_lower.QueueRemoveAgentAsync(queue.LowerName, agent.XPhoneXmppAddress.Value, true));
                                    updateAgentResponseTasks.Add(m_lower.AgentDestroyAsync(agent.XPhoneXmppAddress.Value));

                                    removedList.Add(agent.ID);
                                });

                                // Stored positions of the remaining agents are compacted to 1..n
                                // in their current order, as in the update branch. In-memory
                                // positions are not changed.
                                List<CCAgent> agents = new List<CCAgent>(queue.Agents);

                                agents.RemoveAll((agent) =>
                                {
                                    return paRemovedList.Any((usr) => { return usr.ID == agent.User.ID; });
                                });
                                agents.Sort((CCAgent x, CCAgent y) =>
                                {
                                    return x.Queues[queue.ID].Position.CompareTo(y.Queues[queue.ID].Position);
                                });

                                // Captured and pre-incremented in the lambda, so the first agent
                                // gets 1.
                                int position = 0;
                                agents.ForEach((agent) =>
                                {
                                    Services.CCConfigManager.QueueChangeAddAgentPosition(queue.ID, agent.User.XPhoneUserGuid.Guid, ++position);
                                });

                                // The stored positions above are written synchronously, so only
                                // the lower-layer remove and destroy calls are awaited.
                                Task.WaitAll(updateAgentResponseTasks.ToArray());

                                // The ordered list comes from in-memory positions, which may still
                                // have gaps left by the removed agents.
                                List<ATUri> orderedAgents = new List<ATUri>();
                                List<CCAgent> sortedAgents = queue.Agents.ToList();
                                sortedAgents.Sort((CCAgent x, CCAgent y) =>
                                {
                                    return x.Queues[queue.ID].Position.CompareTo(y.Queues[queue.ID].Position);
                                });

                                sortedAgents.ForEach((agent) =>
                                {
                                    orderedAgents.Add(agent.User.ID);
                                });

                                a_resultAction?.Invoke($"{this} - RemoveAgentsFromQueue", new ATCallCenterResultEventArgs(a_detail.JobId, true));

                                ATCallCenterQueueAgentsChangedEventArgs evt = new ATCallCenterQueueAgentsChangedEventArgs(queue.ID, ID, null, null, removedList.ToArray(), orderedAgents.ToArray());
                                FireQueueEvent(evt);

                                break;
                            }

                        case ATCallCenterQueueChangeAction.ChangeStrategy:
                            {
                                ATCallCenterQueueStrategy strategy = (a_detail as ATCallCenterQueueActionChangeStrategy).Strategy;
                                // An unchanged strategy reports "Nothing to do!" as a success
                                // without storing or sending anything.
                                if (queue.Strategy != strategy)
                                {
                                    // The capability check, storage, in-memory change and
                                    // lower-layer update happen together under the lock.
                                    lock (m_syncRoot)
                                    {
                                        // The queue's MaxCapabilities decide which strategies this
                                        // queue allows.
                                        if (!queue.MaxCapabilities.CanSetStrategy(strategy))
                                        {
                                            throw new ApplicationException($"{this} -> '{queue.Name}': Strategy {strategy} is not allowed!");
                                        }

                                        // The strategy is stored before the queue object changes,
                                        // so a storage failure leaves the in-memory strategy as it
                                        // was. The exception is logged here and again by the outer
                                        // catch.
                                        try
                                        {
                                            Services.CCConfigManager.QueueChangeStrategy(ID, queue.ID, strategy);
                                        }
                                        catch (Exception e)
                                        {
                                            Log.Module.ERROR(() => $"{queue.Name} -> no strategy module instance available: {e.Message}", LogTags.CC);
                                            throw;
                                        }

                                        // From here on queue.Strategy holds the new strategy,
                                        // which the lower config and the events below read.
                                        queue.ChangeStrategy(strategy);

                                        // Task and Focus strategies force automatic adding off.
                                        // The setting is stored and its event is raised only when
                                        // TryChangeAddAgentsBehaviour returns true.
                                        if ((strategy == ATCallCenterQueueStrategy.Task || strategy == ATCallCenterQueueStrategy.Focus) && queue.TryChangeAddAgentsBehaviour(false))
                                        {
                                            Services.CCConfigManager.QueueChangeAddAgentsBehaviour(ID, queue.ID, queue.AddAgentsAutomatically, ATCallCenterAgentStatus.Ready, 1);
                                            ATCallCenterQueueAddAgentsBehaviourChangedEventArgs evt2 = new ATCallCenterQueueAddAgentsBehaviourChangedEventArgs(queue.ID, ID, queue.AddAgentsAutomatically);
                                            FireQueueEvent(evt2);
                                        }

                                        // The return value of TryGetLowerConfig is ignored, so
                                        // configParams is sent to the lower layer whatever it
                                        // holds.
                                        queue.TryGetLowerConfig(out Dictionary<string, string> configParams);

                                        // Both events are created before the lower-layer call and
                                        // fired only from its callback.
                                        ATCallCenterQueueStrategyChangedEventArgs evt = new ATCallCenterQueueStrategyChangedEventArgs(queue.ID, ID, queue.Strategy);

                                        ATCallCenterConfigQueueChangedInfoEventArgs infoEvt = new ATCallCenterConfigQueueChangedInfoEventArgs(queue.ID, ID, queue.GetQueueDto());
                                        
                                        // Unlike the other branches, this one does not wait. The
                                        // result callback runs when the lower layer responds,
                                        // possibly after DoQueueChange has returned and the lock
                                        // has been released.
                                        m_lower.QueueAddOrUpdateParams(queue.LowerName, configParams, (responseArgs) =>
                                        {
                                            if (responseArgs.Success)
                                            {
                                                FireQueueEvent(evt);
                                                CallCenterData.Instance.FireInfoEvent(infoEvt);
                                            }
                                            else
                                            {
                                                Log.Module.ERROR(() => "DoQueueChange", LogTags.CC);
                                            }
                                            // The lower layer's success flag and message become
                                            // the job result, whether or not the events fired.
                                            a_resultAction?.Invoke($"{this} - QueueChangeStrategy", new ATCallCenterResultEventArgs(a_detail.JobId, responseArgs.Success, responseArgs.Message));
                                        });
                                    }
                                }
                                else
                                {
                                    // Same no-op reply as in the automatic-adding branch.
                                    a_resultAction?.Invoke($"{this} - QueueChangeStrategy", new ATCallCenterResultEventArgs(a_detail.JobId, true, "Nothing to do!"));
                                }

                                break;
                            }

                        default:
                            {
                                // Any action type without a case is rejected, and the exception is
                                // logged by the outer catch.
                                throw new NotImplementedException();
                            }
                    }
                }
                else
                {
                    throw new ApplicationException($"No queue with the id '{a_detail.QueueID}' found!");
                }
            }
            catch (AggregateException aggrEx)
            {
                // AggregateException mostly comes from Task.WaitAll. The first inner exception is
                // rethrown so callers see the lower-layer error itself. When there is no inner
                // exception, the aggregate itself is thrown.
                Exception ex = aggrEx.InnerException ?? aggrEx;

                Log.Module.ERROR(() => $"{this} -> {a_detail?.GetType().Name}: {ex.Message}", LogTags.CC);

                throw ex;
            }
            catch (Exception e)
            {
                // Other exceptions are logged with the detail's type name and rethrown unchanged.
                Log.Module.ERROR(() => $"{this} -> {a_detail?.GetType().Name}: {e.Message}", LogTags.CC);

                throw;
            }
        }
        #endregion DoQueueChange


        // Agentposition: die höchste Position, die existiert, plus 1!!!!!!!!!!!!!
        private int GetNextAgentPosition(CCQueue queue)
        {
            // Positions are compared with a start of 0, so zero or negative positions never win
            // and an empty queue yields 1. Example: positions 3, 1 and 7 give 8.
            int agentPosition = 0;
            foreach (CCAgent agent in queue.Agents)
            {
                var position = agent.Queues[queue.ID].Position;

                if (position > agentPosition)
                {
                    agentPosition = position;
                }
            }

            // The pre-increment returns one more than the highest position found.
            return ++agentPosition;
        }

        /// <summary>
        /// Merges the queue's current agents (isNew false) with the requested entries (isNew true,
        /// at their requested position), sorts them and numbers the result 1..n. It returns each
        /// entry whose number differs from its position, plus every new entry. A user listed in
        /// both sets appears twice in the merge.
        /// </summary>
        private List<(Guid userGuid, int oldPosition, int newPosition, bool isNew)> AdjustAgentsPositions(CCQueue queue, List<(CCContainerUser user, int position, int newPosition)> addedAgents)
        {
            List<(Guid userID, int position, bool isNew)> list = new List<(Guid userID, int position, bool isNew)>();

            foreach (CCAgent agent in queue.Agents)
            {
                list.Add((agent.User.XPhoneUserGuid.Guid, agent.Queues[queue.ID].Position, false));
            }
            foreach (var added in addedAgents)
            {
                list.Add((added.user.XPhoneUserGuid.Guid, added.newPosition, true));
            }
            // Position 0 sorts after all non-zero positions, other positions sort in ascending
            // order, and on equal positions a new entry goes ahead of an existing one.
            list.Sort((x, y) =>
            {
                if (x.position == 0 && y.position != 0)
                {
                    return 1;
                }
                if (x.position != 0 && y.position == 0)
                {
                    return -1;
                }
                if (x.position < y.position)
                {
                    return -1;
                }
                if (x.position > y.position)
                {
                    return 1;
                }
                if (x.isNew == false && y.isNew == true)
                {
                    return 1;
                }
                if (x.isNew == true && y.isNew == false)
                {
                    return -1;
                }

                return 0;
            });

            List<(Guid user, int oldValue, int newValue, bool isNew)> paList = new List<(Guid user, int oldValue, int newValue, bool isNew)>();
            int i = 0;
            // Example: existing A at 1, B at 2 and C at 3, with new D at 2, sort as A, D, B, C.
            // The result is D (2 to 2, new), B (2 to 3) and C (3 to 4), while A stays at 1 and is
            // left out.
            foreach (var agentTuple in list)
            {
                if (agentTuple.position != ++i || agentTuple.isNew)
                {
                    paList.Add((agentTuple.userID, agentTuple.position, i, agentTuple.isNew));
                }
            }

            return paList;
        }

        /// <summary>
        /// Returns true only when the agents' positions, with requested positions replacing current
        /// ones for the same user, form exactly 1..n with no gaps or repeats, where n is the number
        /// of distinct users.
        /// </summary>
        private bool CheckAgentsPositionsInQueue(CCQueue queue, List<(CCContainerUser user, int position, int newPosition)> addedOrUpdatedAgents)
        {
            Dictionary<Guid, int> chkList = new Dictionary<Guid, int>();
            foreach (CCAgent agent in queue.Agents)
            {
                chkList[agent.User.XPhoneUserGuid.Guid] = agent.Queues[queue.ID].Position;
            }
            foreach (var tup in addedOrUpdatedAgents)
            {
                chkList[tup.user.XPhoneUserGuid.Guid] = tup.newPosition;
            }

            // Each position removes its own value from the expected range 1..n. A repeat fails
            // because the value is already gone, and a value out of range fails because it was
            // never there. Example: 1, 3 and 3 fail on the second 3, and 1, 2 and 4 fail on 4.
            List<int> checkList = Enumerable.Range(1, chkList.Count).ToList();
            foreach (var tuple in chkList)
            {
                if (!checkList.Remove(tuple.Value))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
