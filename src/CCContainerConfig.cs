/*
 * Handles the lower layer's responses to configuration requests. During initialisation, each
 * handler decrements m_actionCounter and sets Initialized once the counter reaches zero, so every
 * counted request must produce exactly one response. The add-agent handler creates or extends the
 * user's CCAgent, adds it to the queue and, if asked, persists the assignment through
 * CCConfigManager. It fires queue and info events only after m_syncRoot is released. The update
 * handler changes an agent's level and position and persists them.
 */
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.TeamDesk;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace CALBEREL.Atlas.CallCenter
{
    internal partial class CCContainer
    {
        /// <summary>
        /// Counts down one outstanding initialisation request whatever the result, so Initialized
        /// becomes true even if some requests failed, which are only logged. For example, a counter
        /// of 3 reaches 0 after the third response.
        /// </summary>
        private void ConfigAllRequestFinalizer(ResponseEventArgs a_evtArgs)
        {
            try
            {
                Interlocked.Decrement(ref m_actionCounter);
                if (m_actionCounter == 0)
                {
                    Initialized = true;
                }
                if (!a_evtArgs.Success)
                {
                    Log.Module.ERROR(() => $"{this} {a_evtArgs.Message}");
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{this} {e.Message}");
            }
        }

        /// <summary>
        /// On failure the handler still counts down and reports the result, then returns without
        /// touching the agent or the queue.
        /// </summary>
        private void QueueAddAgentResponse(ResponseEventArgs a_args, CCContainerUser a_user, CCQueue a_queue, int a_agentLevel, int a_agentPosition, bool a_isInitialising = false, bool a_addAgent = false, Action<string, ATCallCenterResultEventArgs> a_resultAction = null, Guid? a_jobID = null)
        {
            if (a_isInitialising)
            {
                Interlocked.Decrement(ref m_actionCounter);
                if (m_actionCounter == 0)
                {
                    Initialized = true;
                }
            }

            // The result is reported before the success check, so the caller always learns the
            // outcome; a missing job ID is reported as Guid.Empty.
            a_resultAction?.Invoke($"{this} - AddAgentToQueue", new ATCallCenterResultEventArgs(a_jobID ?? Guid.Empty, a_args.Success, a_args.Message));

            if (!a_args.Success)
            {
                Log.Module.ERROR(() => $"{this} {a_args.Message}");
                return;
            }

            try
            {
                ATCallCenterQueueAgentAddedEventArgs evtArgs = null;
                Info.ATCallCenterAgentInfoAddedEventArgs infoScEvtArgs = null;
                ATCallCenterQueueStateChangedEventArgs stateChangedEvtArgs = null;
                Info.ATCallCenterQueueInfoStateChangedEventArgs infoScStateChangedEvtArgs = null;
                // The last known simple state is read before locking. It sets the initial state of
                // a newly created agent and the logged-out flag of the info event.
                ATCallCenterAgentSimpleState agentlastState = CallCenterData.Instance.GetAgentState(a_user.XPhoneUserGuid);
                lock (m_syncRoot)
                {
                    AgentState stateForNewAgent = AgentState.LoggedOut;
                    ATCallCenterQueueState oldState = a_queue.State;


                    // hinzufügen oder state aktualisieren
                    if (a_user.Agent != null)
                    {
                        // An existing agent keeps its current state. TryAdd leaves an earlier
                        // entry in place if the agent already has this queue.
                        stateForNewAgent = a_user.Agent.State;
                        a_user.Agent.Queues.TryAdd(a_queue.ID, new Objects.CCQueueAgent(a_agentLevel, a_agentPosition, a_queue));
                    }
                    else
                    {
                        stateForNewAgent = CCHelper.ATCallCenterAgentSimpleStateToAgentState(agentlastState);
                        // An unknown last state is treated as logged out, so a new agent never
                        // starts in the Unknown state.
                        if (stateForNewAgent == AgentState.Unknown)
                        {
                            stateForNewAgent = AgentState.LoggedOut;
                        }

                        ConcurrentDictionary<Guid, Objects.CCQueueAgent> queues = new ConcurrentDictionary<Guid, Objects.CCQueueAgent>();
                        queues.TryAdd(a_queue.ID, new Objects.CCQueueAgent(a_agentLevel, a_agentPosition, a_queue));
                        a_user.SetAgent(new CCAgent(a_user, queues, stateForNewAgent));
                    }
                    // hinzufügen in a_queue
                    a_queue.AddAgent(a_user.Agent);
                    // Only when a_addAgent is set is the assignment written through
                    // CCConfigManager; otherwise only the in-memory state changes.
                    if (a_addAgent)
                    {
                        Services.CCConfigManager.QueueAddAgent(ID, a_queue.ID, new CCConfigurationAgent(a_user.XPhoneUserGuid.Guid, a_queue.ID, a_agentLevel, a_agentPosition));
                    }
                    // During initialisation no agent-added events are raised, but queue
                    // state-change events still are.
                    if (!a_isInitialising)
                    {
                        evtArgs = new ATCallCenterQueueAgentAddedEventArgs(a_queue.ID, ID, a_user.Agent.GetAgentDto());
                        // The last argument is true when the agent's last known state was
                        // LoggedOut.
                        infoScEvtArgs = new Info.ATCallCenterAgentInfoAddedEventArgs(a_user.XPhoneUserGuid, DateTime.UtcNow, CCHelper.AgentStateToATCallCenterAgentSimpleState(a_user.Agent.State), a_queue.ID, ID, agentlastState == ATCallCenterAgentSimpleState.LoggedOut);
                    }
                    ATCallCenterQueueState newState = a_queue.State;
                    if (oldState != newState)
                    {
                        stateChangedEvtArgs = new ATCallCenterQueueStateChangedEventArgs(a_queue.ID, ID, newState);
                        infoScStateChangedEvtArgs = new Info.ATCallCenterQueueInfoStateChangedEventArgs(ID, a_queue.ID, DateTime.UtcNow, newState);
                    }
                }
                // Events are fired outside the lock in a fixed order: agent added, then queue
                // state, then info state, then info agent added.
                if (evtArgs != null)
                {
                    FireQueueEvent(evtArgs);
                }
                if (stateChangedEvtArgs != null)
                {
                    FireQueueEvent(stateChangedEvtArgs);
                }
                if (infoScStateChangedEvtArgs != null)
                {
                    CallCenterData.Instance.FireInfoEvent(infoScStateChangedEvtArgs);
                }
                if (infoScEvtArgs != null)
                {
                    CallCenterData.Instance.FireInfoEvent(infoScEvtArgs);
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{this} {e.Message}");
            }
        }

        /// <summary>
        /// Counts down and reports the result just as the add handler does. Level and position
        /// default to 1 when not given.
        /// </summary>
        private void QueueUpdateAgentResponse(ResponseEventArgs a_args, CCContainerUser a_user, CCQueue a_queue, bool a_isInitialising = false, Action<string, ATCallCenterResultEventArgs> a_resultAction = null, Guid? a_jobID = null, int a_agentLevel = 1, int a_agentPosition = 1)
        {
            if (a_isInitialising)
            {
                Interlocked.Decrement(ref m_actionCounter);
                if (m_actionCounter == 0)
                {
                    Initialized = true;
                }
            }

            a_resultAction?.Invoke($"{this} - UpdateAgentForQueue", new ATCallCenterResultEventArgs(a_jobID ?? Guid.Empty, a_args.Success, a_args.Message));

            if (!a_args.Success)
            {
                Log.Module.ERROR(() => $"{this} {a_args.Message}");
                return;
            }

            try
            {
                CallCenterData.Instance.GetAgentState(a_user.XPhoneUserGuid);
                lock (m_syncRoot)
                {
                    // The in-memory update and its persistence happen under the same lock, so the
                    // queue and the stored configuration change together.
                    a_queue.UpdateAgent(a_user.Agent, a_agentLevel, a_agentPosition);
                    Services.CCConfigManager.QueueUpdateAgent(ID, a_queue.ID, new CCConfigurationAgent(a_user.XPhoneUserGuid.Guid, a_queue.ID, a_agentLevel, a_agentPosition));
                }
            }
            catch (Exception e)
            {
                Log.Module.ERROR(() => $"{this} {e.Message}");
            }
        }
    }
}
