/*
 * Defines five queue-change actions built on ATCallCenterQueueActionDetail. They switch automatic
 * agent adding, add agents, update agents, remove agents, or change the queue's distribution
 * strategy. Every constructor fills the same three ids (job, container and queue) and an
 * ATCallCenterQueueChangeAction tag. It then stores its own payload in a property that only the
 * class itself can set. Only the update and remove actions also set Mask, from the separate
 * ATCallCenterQueueActionType enum.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.CallCenter.API;

namespace CALBEREL.Atlas.CallCenter.Info
{
    /// <summary>
    /// Switches the automatic adding of agents to a queue on or off.
    /// </summary>
    public class ATCallCenterQueueActionAddAgentsBehaviour : ATCallCenterQueueActionDetail
    {
        public ATCallCenterQueueActionAddAgentsBehaviour(Guid a_jobId, Guid a_containerID, Guid a_queueID, bool a_addAgentsAutomatically)
        {
            JobId = a_jobId;
            ContainerID = a_containerID;
            QueueID = a_queueID;
            ActionType = ATCallCenterQueueChangeAction.AddAgentsAutomatically;
            AddAgentsAutomatically = a_addAgentsAutomatically;
        }

        public bool AddAgentsAutomatically { get; private set; }
    }

    /// <summary>
    /// Adds agents to a queue.
    /// </summary>
    public class ATCallCenterQueueActionAddAgents : ATCallCenterQueueActionDetail
    {
        public ATCallCenterQueueActionAddAgents(Guid a_jobId, Guid a_containerID, Guid a_queueID, List<ATCallCenterAgentDTO> a_agents)
        {
            JobId = a_jobId;
            ContainerID = a_containerID;
            QueueID = a_queueID;
            ActionType = ATCallCenterQueueChangeAction.AddAgents;
            // The caller's list is kept by reference, not copied, so changes made to it after
            // construction show through Agents; a null list is stored as it is.
            Agents = a_agents;
        }

        public List<ATCallCenterAgentDTO> Agents { get; private set; }
    }

    /// <summary>
    /// Removes, adds or updates and reorders the agents of a queue; each list may be null.
    /// </summary>
    public class ATCallCenterQueueActionUpdateAgents : ATCallCenterQueueActionDetail
    {
        public ATCallCenterQueueActionUpdateAgents(Guid a_jobId, Guid a_containerID, Guid a_queueID, List<ATUri> a_agentsRemove, List<ATCallCenterAgentDTO> a_agentsAddOrUpdate, List<ATUri> a_agentsOrder)
        {
            JobId = a_jobId;
            ContainerID = a_containerID;
            QueueID = a_queueID;
            ActionType = ATCallCenterQueueChangeAction.UpdateAgent;
            // Mask takes the int value of ATCallCenterQueueActionType.UpdateAgents, while
            // ActionType comes from the separate ATCallCenterQueueChangeAction enum; apart from
            // this class and the remove action, the constructors here leave Mask alone.
            Mask = (int)ATCallCenterQueueActionType.UpdateAgents;
            // The three lists are kept by reference and any of them may be null, so code reading
            // them has to check each one before iterating.
            AgentsRemove = a_agentsRemove;
            AgentsAddOrUpdate = a_agentsAddOrUpdate;
            AgentsOrder = a_agentsOrder;
        }

        public List<ATUri> AgentsRemove { get; private set; }
        public List<ATCallCenterAgentDTO> AgentsAddOrUpdate { get; private set; }
        public List<ATUri> AgentsOrder { get; private set; }
    }

    /// <summary>
    /// Removes agents from a queue.
    /// </summary>
    public class ATCallCenterQueueActionRemoveAgents : ATCallCenterQueueActionDetail
    {
        public ATCallCenterQueueActionRemoveAgents(Guid a_jobId, Guid a_containerID, Guid a_queueID, List<ATUri> a_agentNames)
        {
            JobId = a_jobId;
            ContainerID = a_containerID;
            QueueID = a_queueID;
            ActionType = ATCallCenterQueueChangeAction.RemoveAgent;
            Mask = (int)ATCallCenterQueueActionType.RemoveAgents;
            AgentNames = a_agentNames;
        }

        /// <summary>
        /// Agents are named here by ATUri, as in AgentsRemove of the update action, not by
        /// ATCallCenterAgentDTO.
        /// </summary>
        public List<ATUri> AgentNames { get; private set; }
    }

    /// <summary>
    /// Changes the distribution strategy of a queue.
    /// </summary>
    public class ATCallCenterQueueActionChangeStrategy : ATCallCenterQueueActionDetail
    {
        public ATCallCenterQueueActionChangeStrategy(Guid a_jobId, Guid a_containerID, Guid a_queueID, ATCallCenterQueueStrategy a_strategy)
        {
            JobId = a_jobId;
            ContainerID = a_containerID;
            QueueID = a_queueID;
            ActionType = ATCallCenterQueueChangeAction.ChangeStrategy;
            Strategy = a_strategy;
        }

        public ATCallCenterQueueStrategy Strategy { get; private set; }
    }
}
