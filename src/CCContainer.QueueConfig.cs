/*
 * Keeps the container's queue table m_queues in step with incoming queue configuration and with
 * the lower layer m_lower. Adding or updating a queue takes m_syncRoot, compares the configuration
 * with the live CCQueue, sends agent and queue-parameter requests to m_lower and collects event
 * args; the events are fired only after the lock is released. Each agent request gets a task from
 * DelayWithCancellationAsync, and the request's response callback cancels that task's token. The
 * method awaits all of these tasks before it publishes the sorted agent list. Removing a queue,
 * dropping fallback targets, renaming the container and refreshing sounds and post actions follow
 * the same lock-then-fire pattern.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CALBEREL.Atlas;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.CallCenter.API;

namespace CALBEREL.Atlas.CallCenter
{
    internal partial class CCContainer
    {
        #region Config
        #region Queue

        /// <summary>
        /// Being async void, the caller cannot await or observe failures, so every exception,
        /// including the null check and the strategy check below, ends in the outer catch and is
        /// only logged. The ID decides the path: a known ID updates the existing CCQueue, an
        /// unknown one creates it.
        /// </summary>
        public async void ConfigAddOrUpdateQueue(CCConfigurationQueue a_queue)
        {
            try
            {
                if (a_queue == null)
                {
                    throw new ArgumentNullException(nameof(a_queue));
                }
                #region Update Queue obj
                // Update path: each change is detected through a Try* method on the queue, and
                // only changed aspects produce an event arg; null args are skipped when firing.
                if (m_queues.TryGetValue(a_queue.ID, out var queue))
                {
                    Log.Module.TRACE(() => $"Queue Update: {a_queue}", ATLogEventType.None, ATLogLevel.VERBOSE);
                    ATCallCenterQueueNameChangedEventArgs nameEvt = null;
                    ATCallCenterQueueAddAgentsBehaviourChangedEventArgs addAgentsEvt = null;
                    var infoEvt = default(ATCallCenterConfigQueueChangedInfoEventArgs);
                    ATCallCenterQueueKpiThresholdChangedEventArgs kpiEvt = null;
                    ATCallCenterQueueStrategyChangedEventArgs strategyEvt = null;
                    var isOperationModeChanged = false;
                    // These lists are filled by the response callbacks and by the removal loop,
                    // and end up in the single agents-changed event fired at the end.
                    List<ATCallCenterAgentDTO> addedAgents = new List<ATCallCenterAgentDTO>();
                    List<ATUri> removedAgents = new List<ATUri>();
                    List<ATUri> orderedAgents = new List<ATUri>();
                    // Holds one task per agent request sent to m_lower, so the method can wait for
                    // the responses before building the final agent list.
                    var agentResponseTasks = new List<Task>();

                    // Every comparison and mutation of the queue happens under m_syncRoot; events
                    // are only built here and fired after the block, so subscribers never run
                    // while the lock is held.
                    lock (m_syncRoot)
                    {
                        // A rename builds infoEvt from a fresh DTO; if the operation mode also
                        // changes below, infoEvt is rebuilt so it carries the later state.
                        if (queue.TryChangeName(a_queue.Name))
                        {
                            nameEvt = new ATCallCenterQueueNameChangedEventArgs(queue.ID, this.ID, queue.Name);
                            infoEvt = new ATCallCenterConfigQueueChangedInfoEventArgs(queue.ID, this.ID, queue.GetQueueDto());
                        }

                        queue.UpdateJournalInfoFlags(a_queue.JournalDetails);

                        // The strategy block runs only when the config update reports a change and
                        // the out flag says the operation mode changed; a config change without a
                        // mode change skips it.
                        if (queue.TryUpdateQueueConfig(a_queue, ref isOperationModeChanged) && isOperationModeChanged)
                        {
                            #region Set Distribution Strategy

                            // A disallowed strategy throws while the lock is held; the lock is
                            // released on unwind, the outer catch logs it, and none of the
                            // collected events are fired.
                            if (!queue.MaxCapabilities.CanSetStrategy(a_queue.DistributionStrategy))
                            {
                                throw new ApplicationException(
                                    $"{this} -> '{queue.Name}': Strategy {a_queue.DistributionStrategy} is not allowed!");
                            }

                            // This strategy event is fired after the lock; info clients learn of the
                            // change through infoEvt.
                            strategyEvt = new ATCallCenterQueueStrategyChangedEventArgs(queue.ID, this.ID,
                                queue.Strategy, null);
                            // Rebuilt here so the info event reflects the strategy just applied,
                            // replacing any DTO built for a name change.
                            infoEvt = new ATCallCenterConfigQueueChangedInfoEventArgs(queue.ID, this.ID,
                                queue.GetQueueDto());
                            // The queue parameters are pushed to m_lower with an empty callback,
                            // so the result of this request is neither waited for nor logged.
                            if (queue.TryGetLowerConfig(out var lowCfg))
                            {
                                m_lower.QueueAddOrUpdateParams(queue.LowerName, lowCfg, (a_args) => { });
                            }
                            else
                            {
                                Log.Module.ERROR(() => $"Could not retrieve configuration for queue:{queue.LowerName}");
                            }

                            #endregion Set Distribution Strategy
                        }

                        // Raises the add-agents-behaviour event only when the
                        // container-user-as-agent setting actually changed the queue.
                        if (queue.TryChangeAddAgentsBehaviour(a_queue.ContainerUserAsAgent))
                        {
                            addAgentsEvt = new ATCallCenterQueueAddAgentsBehaviourChangedEventArgs(queue.ID, ID,
                                queue.AddAgentsAutomatically);
                        }

                        // The KPI values are cast to uint and the longest waiting time is read as
                        // seconds, e.g. 90 becomes a 1 minute 30 second threshold.
                        if (queue.TryUpdateKPIThresholdValues((uint)a_queue.KPIAvailableAgent,
                            (uint)a_queue.KPIQueueCaller, TimeSpan.FromSeconds(a_queue.KPILongestWaitingCaller)))
                        {
                            kpiEvt = new ATCallCenterQueueKpiThresholdChangedEventArgs(queue.ID, ID,
                                queue.CriticalAvailableAgentThreshold, queue.CriticalCallerCountThreshold,
                                queue.CriticalCallerWaitingTimeThreshold);
                        }

                        #region Update agents

                        // The queue computes three disjoint sets from the configured agents;
                        // nothing is sent to m_lower unless it reports a difference.
                        if (queue.TryUpdateQueueAgents(a_queue.Agents, out var agentsToRemove, out var agentsToAdd,
                            out var agentsToUpdate))
                        {
                            #region ADD

                            // An agent whose user cannot be found is skipped without a request, a
                            // task or a log entry.
                            foreach (var agent in agentsToAdd)
                            {
                                lock (m_syncRoot)
                                {
                                    if (TryGetAgentUser(agent.ID, out var user))
                                    {
                                        // One source per request; the response callback cancels
                                        // it, which is what the later Task.WhenAll relies on to
                                        // end the task for this agent.
                                        CancellationTokenSource timeoutCancellationSource =
                                            new CancellationTokenSource();
                                        agentResponseTasks.Add(DelayWithCancellationAsync(
                                            timeoutCancellationSource.Token));
                                        m_lower.QueueAddAgent(queue.LowerName,
                                            user.XPhoneXmppAddress.Value, agent.AgentLevel, agent.AgentPriority, r =>
                                            {
                                                if (r.Success)
                                                {
                                                    Log.Module.TRACE(() =>
                                                        $"{this} Agent=[{user}, Level={agent.AgentLevel}, Priority={agent.AgentPriority}] added to queue '{queue.Name}'",
                                                        ATLogEventType.None, ATLogLevel.VERBOSE);
                                                }
                                                else
                                                {
                                                    Log.Module.ERROR(() =>
                                                        $"{this} Agent=[{user}] could not be added to queue '{queue.Name}'!");
                                                }

                                                // The model takes the agent on as on start-up,
                                                // so clients see it added and it can log on.
                                                QueueAddAgentResponse(r, user, queue, agent.AgentLevel, agent.AgentPriority);
                                                // Only successful adds reach addedAgents, and only
                                                // if the response arrives before the agents-changed
                                                // event is built.
                                                if (r.Success)
                                                {
                                                    addedAgents.Add(user.Agent.GetAgentDto());
                                                }

                                                // Runs on success and on failure, so a failed
                                                // request still releases its waiting task.
                                                timeoutCancellationSource?.Cancel();
                                            });
                                    }
                                }
                            }

                            #endregion ADD

                            #region UPDATE

                            // Updates of level or priority are only logged; no model call or event
                            // list entry follows a response.
                            foreach (var agent in agentsToUpdate)
                            {
                                lock (m_syncRoot)
                                {
                                    if (TryGetAgentUser(agent.ID, out var user))
                                    {
                                        CancellationTokenSource timeoutCancellationSource =
                                            new CancellationTokenSource();
                                        agentResponseTasks.Add(DelayWithCancellationAsync(
                                            timeoutCancellationSource.Token));
                                        m_lower.QueueUpdateAgent(queue.LowerName,
                                            user.XPhoneXmppAddress.Value, agent.AgentLevel, agent.AgentPriority, r =>
                                            {
                                                if (r.Success)
                                                {
                                                    Log.Module.TRACE(() =>
                                                        $"{this} Agent=[{user}, Level={agent.AgentLevel}, Priority={agent.AgentPriority}] updated in queue '{queue.Name}'",
                                                        ATLogEventType.None, ATLogLevel.VERBOSE);
                                                }
                                                else
                                                {
                                                    Log.Module.ERROR(() =>
                                                        $"{this} Agent=[{user}] could not be updated in queue '{queue.Name}'!");
                                                }

                                                timeoutCancellationSource?.Cancel();
                                            });
                                    }
                                }
                            }

                            #endregion UPDATE

                            #region REMOVE

                            // Removed agents are recorded before the lower layer answers, so they
                            // appear in the event even if the removal fails there.
                            foreach (var agentToRemove in agentsToRemove)
                            {
                                lock (m_syncRoot)
                                {
                                    removedAgents.Add(agentToRemove.User.XPhoneXmppAddress);

                                    CancellationTokenSource timeoutCancellationSource = new CancellationTokenSource();
                                    agentResponseTasks.Add(
                                        DelayWithCancellationAsync(timeoutCancellationSource.Token));
                                    m_lower.QueueRemoveAgent(queue.LowerName,
                                        agentToRemove.User.XPhoneXmppAddress.Value, false, r =>
                                        {
                                            if (r.Success)
                                            {
                                                Log.Module.TRACE(() =>
                                                    $"{this} Agent '{agentToRemove.User.XPhoneDisplayName}' removed from queue '{queue.Name}'",
                                                    ATLogEventType.None, ATLogLevel.VERBOSE);
                                                // Model-side cleanup runs only after the lower layer
                                                // confirms the removal; the false argument matches
                                                // the one passed in the request.
                                                QueueDeleteAgentResponseProcessing(r, agentToRemove.User, queue.ID, false);
                                            }
                                            else
                                            {
                                                Log.Module.ERROR(() =>
                                                    $"{this} Failed to remove agent '{agentToRemove.User.XPhoneDisplayName}' from lower queue layer! ");
                                            }

                                            timeoutCancellationSource?.Cancel();
                                        });
                                }
                            }

                            #endregion REMOVE
                        }

                        #endregion Update agents

                        // The return value is ignored; no event is raised for a changed CNO
                        // service GUID.
                        queue.TryChangeCnoServiceGuid(a_queue.CnoServiceGuid);

                        // Sounds, post actions and the lower queue config are refreshed on every
                        // update, whether or not anything else changed.
                        AddOrUpdateAvailability(a_queue);
                    }

                    // Called outside the lock, after all model changes of this update are done.
                    AddOrUpdateScheduledCollection(a_queue);
                    
                    // Firing order is name, strategy, add-agents behaviour, KPI, then the info
                    // event.
                    if (nameEvt != null)
                    {
                        this.FireQueueEvent(nameEvt);
                    }

                    if (strategyEvt != null)
                    {
                        this.FireQueueEvent(strategyEvt);
                    }

                    if (addAgentsEvt != null)
                    {
                        this.FireQueueEvent(addAgentsEvt);
                    }

                    if (kpiEvt != null)
                    {
                        this.FireQueueEvent(kpiEvt);
                    }

                    // When the operation mode changed, infoEvt holds the DTO built after the
                    // strategy change.
                    if (infoEvt != null)
                    {
                        CallCenterData.Instance.FireInfoEvent(infoEvt);
                    }

                    // ConfigureAwait(true) resumes on the captured context, if there is one, for
                    // the event firing that follows.
                    await Task.WhenAll(agentResponseTasks).ConfigureAwait(true);
                    // The ordered list is taken from the live queue after responses were
                    // processed, so it includes agents added by QueueAddAgentResponse and excludes
                    // removed ones; e.g. addresses "b@x" and "a@x" give the order a, b.
                    var orderedQueueAgents = queue.Agents.ToList();
                    orderedQueueAgents.Sort((a, b) => (a.User.XPhoneXmppAddress.Address.CompareTo(b.User.XPhoneXmppAddress.Address)));
                    orderedQueueAgents.ForEach(a => orderedAgents.Add(a.User.XPhoneXmppAddress));

                    // This event is fired on every update, even when no agent changed; the
                    // updated-agents slot is always null.
                    var agentEvt = new ATCallCenterQueueAgentsChangedEventArgs(queue.ID, this.ID,
                        addedAgents?.ToArray(), null, removedAgents?.ToArray(), orderedAgents?.ToArray());
                    this.FireQueueEvent(agentEvt);

                }
                #endregion Update Queue obj
                #region Add Queue obj
                else
                {
                    // Add path: the queue is created from the configuration, registered,
                    // configured in the lower layer and then populated with agents.
                    Log.Module.TRACE(() => $"Queue Added: {a_queue}", ATLogEventType.None, ATLogLevel.VERBOSE);
                    ATCallCenterContainerQueueAddedEventArgs evt = null;
                    var infoEvt = default(ATCallCenterConfigQueueAddedInfoEventArgs);
                    List<ATCallCenterAgentDTO> addedAgents = new List<ATCallCenterAgentDTO>();
                    List<ATUri> orderedAgents;
                    var addedAgentResponseTasks = new List<Task>();

                    lock (m_syncRoot)
                    {
                        // A CCQueue is built even if another thread registers the same ID first;
                        // in that case TryAdd fails and only an error is logged.
                        queue = new CCQueue(a_queue, this);
                        if (m_queues.TryAdd(a_queue.ID, queue))
                        {
                            // Counted only after TryAdd succeeds, keeping the queue counter equal
                            // to the number of registered queues.
                            PerformanceCounterServices.Instance.IncCountOfQueues();
                            // The lower-layer queue is configured before any agent is added to it;
                            // the response to this request is not checked.
                            if (queue.TryGetLowerConfig(out var lowCfg))
                            {
                                m_lower.QueueAddOrUpdateParams(queue.LowerName, lowCfg, (a_args) => { });
                            }
                            else
                            {
                                Log.Module.ERROR(() => $"Could not retrieve configuration for queue:{queue.LowerName}");
                            }

                            queue.UpdateJournalInfoFlags(a_queue.JournalDetails);
                            // Must follow TryAdd, because AddOrUpdateAvailability looks the queue
                            // up in m_queues and returns with an error if it is absent.
                            AddOrUpdateAvailability(a_queue);
                            // One DTO serves both the container event and the info event, so both
                            // describe the same state.
                            var queueDto = queue.GetQueueDto();
                            evt = new ATCallCenterContainerQueueAddedEventArgs(ID, queue.ID, queueDto);
                            infoEvt = new ATCallCenterConfigQueueAddedInfoEventArgs(queue.ID, ID, queueDto);

                            // Every configured agent with a known user gets an add request; unlike
                            // the update path, the callback only logs and cancels the timeout
                            // source.
                            foreach (var agent in a_queue.Agents)
                            {
                                lock (m_syncRoot)
                                {
                                    #region Add Agent

                                    if (TryGetAgentUser(agent.ID, out var user))
                                    {
                                        CancellationTokenSource timeoutCancellationSource = new CancellationTokenSource();
                                        addedAgentResponseTasks.Add(DelayWithCancellationAsync(timeoutCancellationSource.Token));
                                        m_lower.QueueAddAgent(queue.LowerName,
                                            user.XPhoneXmppAddress.Value, agent.AgentLevel, agent.AgentPriority, r =>
                                        {
                                            if (r.Success)
                                            {
                                                Log.Module.TRACE(() => $"{this} Agent=[{user}, Level={agent.AgentLevel}, Priority={agent.AgentPriority}] successfully added to queue '{queue.Name}'");
                                            }
                                            else
                                            {
                                                Log.Module.ERROR(() => $"{this} Failed to add agent '{user.XPhoneXmppAddress}' to queue '{queue.Name}'!");
                                            }

                                            timeoutCancellationSource?.Cancel();
                                        });
                                    }

                                    #endregion Add Agent
                                }
                            }
                        }
                        else
                        {
                            Log.Module.ERROR(() => $"{this} Failed to add queue={a_queue}");
                        }
                    }

                    // Runs after the lock even when TryAdd failed.
                    AddOrUpdateScheduledCollection(a_queue);
                    if (evt != null)
                    {
                        this.FireContainerEvent(evt, queue);
                    }

                    if (infoEvt != null)
                    {
                        CallCenterData.Instance.FireInfoEvent(infoEvt);
                    }

                    // Waits until every add request has answered or its delay task ended; with no
                    // agents the list is empty and this completes at once.
                    await Task.WhenAll(addedAgentResponseTasks).ConfigureAwait(true);
                    
                    orderedAgents = new List<ATUri>();
                    // Sorted by address the same way as on the update path, so clients receive a
                    // stable agent order.
                    var orderedQueueAgents = queue.Agents.ToList();
                    orderedQueueAgents.Sort((a, b) => (a.User.XPhoneXmppAddress.Address.CompareTo(b.User.XPhoneXmppAddress.Address)));
                    orderedQueueAgents.ForEach(a => orderedAgents.Add(a.User.XPhoneXmppAddress));

                    // Only the ordered list is filled here; the removed slot and the updated slot
                    // are null, and addedAgents stays empty on this path.
                    var agentEvt = new ATCallCenterQueueAgentsChangedEventArgs(queue.ID, this.ID,
                        addedAgents?.ToArray(), null, null, orderedAgents?.ToArray());
                    this.FireQueueEvent(agentEvt);
                }

                #endregion Add Queue obj
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => e);
            }
        }

        #endregion Queue

        /// <summary>
        /// An empty GUID throws before the try block, so unlike other failures it reaches the
        /// caller.
        /// </summary>
        internal void ConfigRemoveQueue(Guid a_queueID)
        {
            if (a_queueID.Equals(Guid.Empty))
            {
                throw new ArgumentNullException(nameof(a_queueID));
            }

            try
            {
                ATCallCenterContainerQueueRemovedEventArgs evt = null;
                var infoEvt = default(ATCallCenterConfigQueueRemovedInfoEventArgs);

                CCQueue queue = null;
                // First pass: agent removals are sent to m_lower without waiting, so their
                // callbacks may run after the queue has left m_queues.
                lock (m_syncRoot)
                {
                    if (m_queues.TryGetValue(a_queueID, out queue))
                    {
                    #region Remove all agents

                    // Each removal confirmed by the lower layer is followed by the model cleanup
                    // for that agent, using the captured queue ID.
                    foreach (var queueAgent in queue.Agents)
                    {
                        {
                            m_lower.QueueRemoveAgent(queue.LowerName,
                                queueAgent.User.XPhoneXmppAddress.Value, false, (ResponseEventArgs a_args) =>
                                {
                                if (a_args.Success)
                                {
                                    Log.Module.TRACE(() =>
                                        $"{this} Agent '{queueAgent.User.XPhoneDisplayName}' removed from queue '{queue.Name}'");
                                    QueueDeleteAgentResponseProcessing(a_args, queueAgent.User, a_queueID, false);
                                }
                                else
                                {
                                    Log.Module.ERROR(() =>
                                        $"{this} Agent '{queueAgent.User.XPhoneDisplayName}' removed from queue '{queue.Name}' Error:{a_args.Message}");
                                }
                            });
                        }
                    }

                    #endregion Remove all agents
                    }
                    else
                    {
                        Log.Module.ERROR(() => $"{this} Queue {a_queueID} not found!");
                    }
                }

                // Second, separate lock section; the queue is removed from the table even if it
                // was missing in the first pass, in which case TryRemove fails and a warning is
                // logged.
                lock (m_syncRoot)
                {
                    if (m_queues.TryRemove(a_queueID, out queue))
                    {
                        // Decremented only for a queue actually removed, mirroring the increment
                        // on the add path.
                        PerformanceCounterServices.Instance.DecCountOfQueues();
                        // The lower-layer queue config is deleted asynchronously; its result is
                        // only logged and does not affect the events.
                        m_lower.QueueRemoveConfig(queue.LowerName, (ResponseEventArgs a_args) =>
                        {
                            if (a_args.Success)
                            {
                                Log.Module.TRACE(() => $"{this} Removed the queue '{queue.Name}' successfully!");
                            }
                            else
                            {
                                Log.Module.ERROR(() => $"{this} Could not remove the queue '{queue.Name}'!");
                            }
                        });
                        evt = new ATCallCenterContainerQueueRemovedEventArgs(ID, queue.ID);
                        infoEvt = new ATCallCenterConfigQueueRemovedInfoEventArgs(queue.ID, ID);
                    }
                    else
                    {
                        Log.Module.WARNING(() => $"{this} Failed to remove queue:{a_queueID}!");
                    }
                }

                // Events are fired after the lock, and only when this call removed the queue.
                if (evt != null)
                {
                    this.FireContainerEvent(evt, queue);
                }

                if (infoEvt != null)
                {
                    CallCenterData.Instance.FireInfoEvent(infoEvt);
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{this} {e.Message}");
            }
        }

        /// <summary>
        /// An empty gateway ID is ignored silently. Every queue that had the gateway as a fallback
        /// forward target is re-sent to m_lower.
        /// </summary>
        internal void RemoveQueueFallbackFwdToGw(Guid a_gwID)
        {
            if (a_gwID.Equals(Guid.Empty))
            {
                return;
            }

            try
            {
                lock (m_syncRoot)
                {
                    // Holding m_syncRoot for the whole loop keeps the queue set and each queue's
                    // fallback settings stable while they are pushed.
                    foreach (var item in m_queues.Values)
                    {
                        if (item.TryRemoveFallbackFwdToGw(a_gwID))
                        {
                            // The first argument is the sounds-changed flag, as in
                            // AddOrUpdateAvailability; false means sounds are not treated as
                            // changed.
                            AddOrUpdateQueueConfigToLower(item, false, true, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{this} {e.Message}");
            }
        }

        /// <summary>
        /// Same as the gateway variant, but clears fallback forwards that point to the given queue,
        /// e.g. after that queue was removed.
        /// </summary>
        public void RemoveQueueFallbackFwdToQueue(Guid a_queueID)
        {
            if (a_queueID.Equals(Guid.Empty))
            {
                return;
            }

            try
            {
                lock (m_syncRoot)
                {
                    foreach (var item in m_queues.Values)
                    {
                        if (item.TryRemoveFallbackFwdToQueue(a_queueID))
                        {
                            AddOrUpdateQueueConfigToLower(item, false, true, true);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{this} {e.Message}");
            }
        }

        #endregion Config

        /// <summary>
        /// Renames the container and notifies both container subscribers and info clients; a null
        /// name throws to the caller before the try block.
        /// </summary>
        public void ConfigChangeName(string a_name)
        {
            if (a_name == null)
            {
                throw new ArgumentNullException(nameof(a_name));
            }
            try
            {
                ATCallCenterContainerNameChangedEventArgs evt = null;
                var infoEvt = default(ATCallCenterConfigContainerChangedInfoEventArgs);
                lock (m_syncRoot)
                {
                    // String.Equals is ordinal and case-sensitive, so a change in letter case
                    // alone counts as a rename.
                    if (!Name.Equals(a_name))
                    {
                        Log.Module.TRACE(() => $"{this} Renaming container from {Name} to {a_name} ({ID})");
                        Name = a_name;
                        evt = new ATCallCenterContainerNameChangedEventArgs(ID, Name);
                        infoEvt = new ATCallCenterConfigContainerChangedInfoEventArgs(ID, GetInterfaceObject(),
                            ATCallCenterContainerChanges.Name);
                    }
                    else
                    {
                        Log.Module.TRACE(() => $"{this} ({ID}) nothing todo!");
                    }
                }

                if (evt != null)
                {
                    // No queue is passed, since the event concerns the container itself.
                    FireContainerEvent(evt, null);
                }

                if (infoEvt != null)
                {
                    CallCenterData.Instance.FireInfoEvent(infoEvt);
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{this} {e.Message}");
            }
        }

        /// <summary>
        /// Applies the sounds and post-action parts of a queue configuration to the registered
        /// queue and pushes the resulting queue config to m_lower. It is called from both paths of
        /// ConfigAddOrUpdateQueue while m_syncRoot is already held; Monitor locks are re-entrant,
        /// so the lock here does not block that thread.
        /// </summary>
        internal void AddOrUpdateAvailability(CCConfigurationQueue a_queue, bool a_forceUpdate = false)
        {
            if (a_queue == null)
            {
                throw new ArgumentNullException(nameof(a_queue));
            }

            try
            {
                lock (m_syncRoot)
                {
                    // Requires the queue to be registered already; otherwise it logs and returns
                    // without touching m_lower.
                    if (!m_queues.TryGetValue(a_queue.ID, out var queue))
                    {
                        Log.Module.ERROR(() => $"Queue '{a_queue.Name}' not found!");

                        return;
                    }

                    #region Sounds

                    var listOfSounds = a_queue.Sounds.ToList();
                    var soundsChanged = false;

                    // SoundsEqual reports equality and sets soundsChanged through the ref
                    // argument; sounds are replaced and sent to the lower layer only when they
                    // differ.
                    if (!queue.SoundsEqual(listOfSounds, ref soundsChanged))
                    {
                        queue.AddOrUpdateSounds(a_queue.Sounds.ToList());
                        AddOrUpdateSoundsToLowerLayer(queue);
                    }

                    #endregion Sounds

                    // Post-action lists are refreshed on every call, without a change check.
                    queue.UpdatePostActionLists(a_queue);

                    // The queue config is pushed on every call, even when nothing differs;
                    // soundsChanged tells it whether sounds changed.
                    AddOrUpdateQueueConfigToLower(queue, soundsChanged, true, true);
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => e);
                // Unlike the other methods here, the error is logged and rethrown, so a caller
                // such as ConfigAddOrUpdateQueue also sees it and logs it again.
                throw;
            }
        }
    }
}
