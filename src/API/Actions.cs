/*
 * Holds the request objects a client passes to AgentChange and QueueChange. Each agent request
 * fixes its kind and a single mask bit in its constructor, and takes JobId and ContainerID from
 * the caller. Queue requests only declare protected setters, so a derived type has to fill them.
 */
using System;
using CALBEREL.Atlas.CallCenter.Info;

namespace CALBEREL.Atlas.CallCenter.API
{
    #region Agent actions

    /// <summary>
    /// A client's request to change its agent; the derived class carries the details.
    /// </summary>
    public class ATCallCenterAgentActionDetail
    {
        /// <summary>
        /// Protected, so only the three requests below build it. The enum is stored as int, so
        /// ChangeContact gives ActionType Contact and Mask 2, and ChangeParams gives Params and
        /// Mask 4.
        /// </summary>
        protected ATCallCenterAgentActionDetail(Guid a_jobId, Guid a_containerID, ATCallCenterAgentChangeAction a_actionType, ATCallCenterAgentActionType a_mask)
        {
            JobId = a_jobId;
            ContainerID = a_containerID;
            ActionType = a_actionType;
            Mask = (int)a_mask;
        }

        /// <summary>
        /// Taken as given; the example passes a fresh Guid.NewGuid per request.
        /// </summary>
        public Guid JobId { get; private set; }
        public Guid ContainerID { get; private set; }
        public ATCallCenterAgentChangeAction ActionType { get; private set; }

        /// <summary>
        /// The ATCallCenterAgentActionType bit of this action.
        /// </summary>
        public int Mask { get; private set; }
    }

    public class ATCallCenterAgentActionChangeState : ATCallCenterAgentActionDetail
    {
        public ATCallCenterAgentActionChangeState(Guid a_jobId, Guid a_containerID, ATCallCenterAgentSimpleState a_state, ATCallCenterAgentChangeStateCause a_cause)
            : base(a_jobId, a_containerID, ATCallCenterAgentChangeAction.State, ATCallCenterAgentActionType.ChangeState)
        {
            // State and cause are stored as given, with no check against the agent's current
            // state; a ChangeState request always has Mask 1.
            State = a_state;
            ChangeCause = a_cause;
        }

        public ATCallCenterAgentSimpleState State { get; private set; }
        public ATCallCenterAgentChangeStateCause ChangeCause { get; private set; }
    }

    public class ATCallCenterAgentActionChangeContact : ATCallCenterAgentActionDetail
    {
        public ATCallCenterAgentActionChangeContact(Guid a_jobId, Guid a_containerID, string a_contact)
            : base(a_jobId, a_containerID, ATCallCenterAgentChangeAction.Contact, ATCallCenterAgentActionType.ChangeContact)
        {
            Contact = a_contact;
        }

        public string Contact { get; private set; }
    }

    public class ATCallCenterAgentActionChangeParams : ATCallCenterAgentActionDetail
    {
        /// <summary>
        /// The four timing values stay strings and are neither parsed nor checked here, so null or
        /// non-numeric text passes through unchanged.
        /// </summary>
        public ATCallCenterAgentActionChangeParams(Guid a_jobId, Guid a_containerID, string a_callTimeout, string a_rejectDelayTime, string a_busyDelayTime, string a_noAnswerDelayTime)
            : base(a_jobId, a_containerID, ATCallCenterAgentChangeAction.Params, ATCallCenterAgentActionType.ChangeParams)
        {
            AgentCallTimeout = a_callTimeout;
            AgentRejectDelayTime = a_rejectDelayTime;
            AgentBusyDelayTime = a_busyDelayTime;
            AgentNoAnswerDelayTime = a_noAnswerDelayTime;
        }

        public string AgentCallTimeout { get; private set; }
        public string AgentRejectDelayTime { get; private set; }
        public string AgentBusyDelayTime { get; private set; }
        public string AgentNoAnswerDelayTime { get; private set; }
    }

    #endregion

    #region Queue actions

    /// <summary>
    /// A supervisor's request to change a queue; the derived classes (Info) set the properties.
    /// </summary>
    public class ATCallCenterQueueActionDetail
    {
        /// <summary>
        /// All setters are protected and there is no constructor argument, so a base instance made
        /// directly keeps empty Guids, the default ActionType and Mask 0.
        /// </summary>
        public Guid JobId { get; protected set; }
        public Guid ContainerID { get; protected set; }
        public Guid QueueID { get; protected set; }
        public ATCallCenterQueueChangeAction ActionType { get; protected set; }

        /// <summary>
        /// (int)ATCallCenterQueueActionType of the action, 0 for the others.
        /// </summary>
        public int Mask { get; protected set; }
    }

    #endregion
}
