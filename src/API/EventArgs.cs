/*
 * Defines the payloads that client callbacks receive: a job result, an initial snapshot, and
 * agent, container, user and queue change events. Each family has a base class with a protected
 * constructor that fixes a Type value, and subclasses add their own data, all set once through
 * private setters. Many subclasses pass None and several share a Type, so a receiver has to check
 * the runtime class, as PrintingCallback does with pattern matching. The only change after
 * construction is UpdateCause on the agent state event.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.CallCenter.Info;

namespace CALBEREL.Atlas.CallCenter.API
{
    #region Result and init

    /// <summary>
    /// Result of one client job.
    /// </summary>
    public class ATCallCenterResultEventArgs : EventArgs
    {
        /// <summary>
        /// Both shorter constructors chain to the full one, filling ErrorMsg with null and
        /// ErrorDetailCode with 0; (job, false, "busy") ends as Success false, ErrorMsg "busy" and
        /// detail 0.
        /// </summary>
        public ATCallCenterResultEventArgs(Guid a_jobId, bool a_success)
            : this(a_jobId, a_success, null, 0)
        {
        }

        public ATCallCenterResultEventArgs(Guid a_jobId, bool a_success, string a_errorMsg)
            : this(a_jobId, a_success, a_errorMsg, 0)
        {
        }

        /// <summary>
        /// Nothing ties the fields together: a success may carry a message, and a failure may carry
        /// none.
        /// </summary>
        public ATCallCenterResultEventArgs(Guid a_jobId, bool a_success, string a_errorMsg, int a_errorDetailCode)
        {
            JobId = a_jobId;
            Success = a_success;
            ErrorMsg = a_errorMsg;
            ErrorDetailCode = a_errorDetailCode;
        }

        public Guid JobId { get; private set; }
        public bool Success { get; private set; }
        public string ErrorMsg { get; private set; }
        public int ErrorDetailCode { get; private set; }
    }

    public class ATCallCenterInitializedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the snapshot reference itself, since the DTO is a class, so later changes to that
        /// object show through this event.
        /// </summary>
        public ATCallCenterInitializedEventArgs(ATUri a_xmppAddress, ATCallCenterUserDTO a_snapshot)
        {
            XmppAddress = a_xmppAddress;
            Snapshot = a_snapshot;
        }

        public ATUri XmppAddress { get; private set; }
        public ATCallCenterUserDTO Snapshot { get; private set; }
    }

    #endregion

    #region Agent events

    public class ATCallCenterAgentChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Protected, so only the subclasses build it, each choosing its own Type.
        /// </summary>
        protected ATCallCenterAgentChangedEventArgs(ATCallCenterAgentEventType a_type, ATUri a_xmppAddress, Guid a_containerID)
        {
            Type = a_type;
            XmppAddress = a_xmppAddress;
            ContainerID = a_containerID;
        }

        /// <summary>
        /// In the classes here Type is never CapabilitiesChanged: state events pass StateChanged
        /// and contact events pass None.
        /// </summary>
        public ATCallCenterAgentEventType Type { get; private set; }
        public ATUri XmppAddress { get; private set; }
        public Guid ContainerID { get; private set; }
    }

    public class ATCallCenterAgentStateChangedEventArgs : ATCallCenterAgentChangedEventArgs
    {
        /// <summary>
        /// ChangeCause is not a constructor parameter, so it starts as the enum default Unknown (0)
        /// until UpdateCause sets it.
        /// </summary>
        public ATCallCenterAgentStateChangedEventArgs(ATUri a_xmppAddress, Guid a_containerID, ATCallCenterAgentSimpleState a_state, ATCallCenterAgentCaps a_caps)
            : base(ATCallCenterAgentEventType.StateChanged, a_xmppAddress, a_containerID)
        {
            State = a_state;
            Capabilities = a_caps;
        }

        public ATCallCenterAgentSimpleState State { get; private set; }
        /// <summary>
        /// Capabilities travel with both the state and the contact event, so either one updates
        /// what the agent may do.
        /// </summary>
        public ATCallCenterAgentCaps Capabilities { get; private set; }
        public ATCallCenterAgentChangeStateCause ChangeCause { get; private set; }

        /// <summary>
        /// Replaces the change cause.
        /// </summary>
        public void UpdateCause(ATCallCenterAgentChangeStateCause a_cause)
        {
            // The only property changed after construction; it writes into this instance, so every
            // holder of the same event sees the new cause.
            ChangeCause = a_cause;
        }
    }

    public class ATCallCenterAgentContactChangedEventArgs : ATCallCenterAgentChangedEventArgs
    {
        /// <summary>
        /// Passes None because the agent event type has no contact value; receivers recognise this
        /// event by its class.
        /// </summary>
        public ATCallCenterAgentContactChangedEventArgs(ATUri a_xmppAddress, Guid a_containerID, string a_contact, ATCallCenterAgentCaps a_caps)
            : base(ATCallCenterAgentEventType.None, a_xmppAddress, a_containerID)
        {
            Contact = a_contact;
            Capabilities = a_caps;
        }

        public string Contact { get; private set; }
        public ATCallCenterAgentCaps Capabilities { get; private set; }
    }

    #endregion

    #region Container events

    public class ATCallCenterContainerChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Of the container subclasses, only the added, queue-added and queue-removed events pass a
        /// specific Type; removal and renaming both pass None and differ only by class.
        /// </summary>
        protected ATCallCenterContainerChangedEventArgs(ATCallCenterContainerEventType a_type, Guid a_containerID)
        {
            Type = a_type;
            ContainerID = a_containerID;
        }

        public ATCallCenterContainerEventType Type { get; private set; }
        public Guid ContainerID { get; private set; }
    }

    public class ATCallCenterContainerAddedEventArgs : ATCallCenterContainerChangedEventArgs
    {
        public ATCallCenterContainerAddedEventArgs(Guid a_containerID, ATUri a_xmppSelfUser, ATCallCenterContainerDTO a_container)
            : base(ATCallCenterContainerEventType.Added, a_containerID)
        {
            // XmppSelfUser and the container DTO are stored as given, with no check that the DTO
            // belongs to a_containerID.
            XmppSelfUser = a_xmppSelfUser;
            Container = a_container;
        }

        public ATUri XmppSelfUser { get; private set; }
        public ATCallCenterContainerDTO Container { get; private set; }
    }

    public class ATCallCenterContainerRemovedEventArgs : ATCallCenterContainerChangedEventArgs
    {
        /// <summary>
        /// Carries nothing but the container id.
        /// </summary>
        public ATCallCenterContainerRemovedEventArgs(Guid a_containerID)
            : base(ATCallCenterContainerEventType.None, a_containerID)
        {
        }
    }

    public class ATCallCenterContainerNameChangedEventArgs : ATCallCenterContainerChangedEventArgs
    {
        public ATCallCenterContainerNameChangedEventArgs(Guid a_containerID, string a_name)
            : base(ATCallCenterContainerEventType.None, a_containerID)
        {
            Name = a_name;
        }

        public string Name { get; private set; }
    }

    public class ATCallCenterContainerQueueAddedEventArgs : ATCallCenterContainerChangedEventArgs
    {
        /// <summary>
        /// QueueID is kept apart from the queue DTO, and nothing here checks that the two agree.
        /// </summary>
        public ATCallCenterContainerQueueAddedEventArgs(Guid a_containerID, Guid a_queueID, ATCallCenterQueueDTO a_queue)
            : base(ATCallCenterContainerEventType.QueueAdded, a_containerID)
        {
            QueueID = a_queueID;
            Queue = a_queue;
        }

        public Guid QueueID { get; private set; }
        public ATCallCenterQueueDTO Queue { get; private set; }
    }

    public class ATCallCenterContainerQueueRemovedEventArgs : ATCallCenterContainerChangedEventArgs
    {
        public ATCallCenterContainerQueueRemovedEventArgs(Guid a_containerID, Guid a_queueID)
            : base(ATCallCenterContainerEventType.QueueRemoved, a_containerID)
        {
            QueueID = a_queueID;
        }

        public Guid QueueID { get; private set; }
    }

    #endregion

    #region User events

    public class ATCallCenterUserEventArgs : EventArgs
    {
        /// <summary>
        /// Only the added-user subclass reports Added; role change, removal and licence change pass
        /// None.
        /// </summary>
        protected ATCallCenterUserEventArgs(ATCallCenterUserEventType a_type, ATUri a_xmppAddress)
        {
            Type = a_type;
            XmppAddress = a_xmppAddress;
        }

        public ATCallCenterUserEventType Type { get; private set; }
        public ATUri XmppAddress { get; private set; }
    }

    public class ATCallCenterUserAddedEventArgs : ATCallCenterUserEventArgs
    {
        /// <summary>
        /// Takes the same five values in the same order as the role-change event below; the two
        /// differ only in Type and class.
        /// </summary>
        public ATCallCenterUserAddedEventArgs(ATUri a_xmppAddress, Guid a_containerID, string a_displayName, bool a_isSuperVisor, bool a_isProspectiveAgent)
            : base(ATCallCenterUserEventType.Added, a_xmppAddress)
        {
            ContainerID = a_containerID;
            DisplayName = a_displayName;
            IsSuperVisor = a_isSuperVisor;
            IsProspectiveAgent = a_isProspectiveAgent;
        }

        public Guid ContainerID { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsSuperVisor { get; private set; }
        public bool IsProspectiveAgent { get; private set; }
    }

    public class ATCallCenterUserChangedRoleEventArgs : ATCallCenterUserEventArgs
    {
        public ATCallCenterUserChangedRoleEventArgs(ATUri a_xmppAddress, Guid a_containerID, string a_displayName, bool a_isSuperVisor, bool a_isProspectiveAgent)
            : base(ATCallCenterUserEventType.None, a_xmppAddress)
        {
            ContainerID = a_containerID;
            DisplayName = a_displayName;
            IsSuperVisor = a_isSuperVisor;
            IsProspectiveAgent = a_isProspectiveAgent;
        }

        public Guid ContainerID { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsSuperVisor { get; private set; }
        public bool IsProspectiveAgent { get; private set; }
    }

    public class ATCallCenterUserRemovedEventArgs : ATCallCenterUserEventArgs
    {
        /// <summary>
        /// Carries only the address and the container, with no display name or roles.
        /// </summary>
        public ATCallCenterUserRemovedEventArgs(ATUri a_xmppAddress, Guid a_containerID)
            : base(ATCallCenterUserEventType.None, a_xmppAddress)
        {
            ContainerID = a_containerID;
        }

        public Guid ContainerID { get; private set; }
    }

    public class ATCallCenterUserChangedLicenseEventArgs : ATCallCenterUserEventArgs
    {
        /// <summary>
        /// Stores the licence flag and a snapshot reference side by side; nothing here makes the
        /// flag agree with the snapshot's HasLicense.
        /// </summary>
        public ATCallCenterUserChangedLicenseEventArgs(ATUri a_xmppAddress, bool a_hasLicense, ATCallCenterUserDTO a_snapshot)
            : base(ATCallCenterUserEventType.None, a_xmppAddress)
        {
            HasLicense = a_hasLicense;
            Snapshot = a_snapshot;
        }

        public bool HasLicense { get; private set; }
        public ATCallCenterUserDTO Snapshot { get; private set; }
    }

    #endregion

    #region Queue events

    /// <summary>
    /// Base of the queue events.
    /// </summary>
    public class ATCallCenterQueueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Only some queue subclasses pass a specific type: the state event, the waiting-time event
        /// and the caller and member-count events. The name, strategy, add-agents, threshold, week,
        /// calling-data and agent events pass None.
        /// </summary>
        protected ATCallCenterQueueChangedEventArgs(ATCallCenterQueueEventType a_type, Guid a_queueID, Guid a_containerID)
        {
            Type = a_type;
            ID = a_queueID;
            ContainerID = a_containerID;
        }

        public ATCallCenterQueueEventType Type { get; private set; }

        /// <summary>
        /// The queue's id.
        /// </summary>
        public Guid ID { get; private set; }
        public Guid ContainerID { get; private set; }
    }

    public class ATCallCenterQueueStateChangedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        public ATCallCenterQueueStateChangedEventArgs(Guid a_queueID, Guid a_containerID, ATCallCenterQueueState a_state)
            : base(ATCallCenterQueueEventType.StateChanged, a_queueID, a_containerID)
        {
            // The only queue event whose Type is StateChanged.
            State = a_state;
        }

        public ATCallCenterQueueState State { get; private set; }
    }

    public class ATCallCenterQueueNameChangedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        public ATCallCenterQueueNameChangedEventArgs(Guid a_queueID, Guid a_containerID, string a_name)
            : base(ATCallCenterQueueEventType.None, a_queueID, a_containerID)
        {
            Name = a_name;
        }

        public string Name { get; private set; }
    }

    public class ATCallCenterQueueStrategyChangedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        /// <summary>
        /// a_data is optional and defaults to null; it is typed object, so a receiver must know
        /// what a given strategy puts there.
        /// </summary>
        public ATCallCenterQueueStrategyChangedEventArgs(Guid a_queueID, Guid a_containerID, ATCallCenterQueueStrategy a_strategy, object a_data = null)
            : base(ATCallCenterQueueEventType.None, a_queueID, a_containerID)
        {
            Strategy = a_strategy;
            Data = a_data;
        }

        public ATCallCenterQueueStrategy Strategy { get; private set; }
        public object Data { get; private set; }
    }

    public class ATCallCenterQueueAddAgentsBehaviourChangedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        public ATCallCenterQueueAddAgentsBehaviourChangedEventArgs(Guid a_queueID, Guid a_containerID, bool a_addAgentsAutomatically)
            : base(ATCallCenterQueueEventType.None, a_queueID, a_containerID)
        {
            // The only payload is the flag; queue and container come from the base.
            AddAgentsAutomatically = a_addAgentsAutomatically;
        }

        public bool AddAgentsAutomatically { get; private set; }
    }

    public class ATCallCenterQueueKpiThresholdChangedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        /// <summary>
        /// The counts are uint, so negative thresholds cannot be expressed; the waiting-time
        /// threshold is a TimeSpan.
        /// </summary>
        public ATCallCenterQueueKpiThresholdChangedEventArgs(Guid a_queueID, Guid a_containerID, uint a_criticalAvailableAgentThreshold, uint a_criticalCallerCountThreshold, TimeSpan a_criticalCallerWaitingTimeThreshold)
            : base(ATCallCenterQueueEventType.None, a_queueID, a_containerID)
        {
            CriticalAvailableAgentThreshold = a_criticalAvailableAgentThreshold;
            CriticalCallerCountThreshold = a_criticalCallerCountThreshold;
            CriticalCallerWaitingTimeThreshold = a_criticalCallerWaitingTimeThreshold;
        }

        public uint CriticalAvailableAgentThreshold { get; private set; }
        public uint CriticalCallerCountThreshold { get; private set; }
        public TimeSpan CriticalCallerWaitingTimeThreshold { get; private set; }
    }

    public class ATCallCenterQueueScheduledWeekChangedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        /// <summary>
        /// Both weeks are plain object references, with no type constraint and no check that they
        /// differ.
        /// </summary>
        public ATCallCenterQueueScheduledWeekChangedEventArgs(Guid a_queueID, Guid a_containerID, object a_oldWeek, object a_newWeek)
            : base(ATCallCenterQueueEventType.None, a_queueID, a_containerID)
        {
            OldWeek = a_oldWeek;
            NewWeek = a_newWeek;
        }

        public object OldWeek { get; private set; }
        public object NewWeek { get; private set; }
    }

    public class ATCallCenterQueueCallingDataUpdateEventArgs : ATCallCenterQueueChangedEventArgs
    {
        /// <summary>
        /// Stores the list reference, so later changes to the sender's list appear here too; each
        /// entry is a pair of strings.
        /// </summary>
        public ATCallCenterQueueCallingDataUpdateEventArgs(Guid a_queueID, Guid a_containerID, List<Tuple<string, string>> a_callingData)
            : base(ATCallCenterQueueEventType.None, a_queueID, a_containerID)
        {
            CallingData = a_callingData;
        }

        public List<Tuple<string, string>> CallingData { get; private set; }
    }

    public class ATCallCenterQueueWaitingTimeDataChangedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        /// <summary>
        /// The only event with type CallerLongestWaitingTimeChanged; WaitingTime is a TimeSpan, so
        /// 90 seconds reads as 00:01:30.
        /// </summary>
        public ATCallCenterQueueWaitingTimeDataChangedEventArgs(Guid a_queueID, Guid a_containerID, TimeSpan a_waitingTime, bool a_isPreview, string a_calledAgentInfo)
            : base(ATCallCenterQueueEventType.CallerLongestWaitingTimeChanged, a_queueID, a_containerID)
        {
            WaitingTime = a_waitingTime;
            IsPreview = a_isPreview;
            // IsPreview and CalledAgentInfo are passed through unchecked; CalledAgentInfo may be
            // null.
            CalledAgentInfo = a_calledAgentInfo;
        }

        public TimeSpan WaitingTime { get; private set; }
        public bool IsPreview { get; private set; }
        public string CalledAgentInfo { get; private set; }
    }

    public class ATCallCenterQueueAgentAddedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        public ATCallCenterQueueAgentAddedEventArgs(Guid a_queueID, Guid a_containerID, ATCallCenterAgentDTO a_agent)
            : base(ATCallCenterQueueEventType.None, a_queueID, a_containerID)
        {
            Agent = a_agent;
        }

        public ATCallCenterAgentDTO Agent { get; private set; }
    }

    public class ATCallCenterQueueAgentRemovedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        public ATCallCenterQueueAgentRemovedEventArgs(Guid a_queueID, Guid a_containerID, ATCallCenterAgentDTO a_agent)
            : base(ATCallCenterQueueEventType.None, a_queueID, a_containerID)
        {
            Agent = a_agent;
        }

        public ATCallCenterAgentDTO Agent { get; private set; }
    }

    public class ATCallCenterQueueAgentsChangedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        /// <summary>
        /// Added and Changed carry full agent DTOs, while Removed and Ordered carry only addresses;
        /// none of the four arrays is checked, so any may be null or empty.
        /// </summary>
        public ATCallCenterQueueAgentsChangedEventArgs(Guid a_queueID, Guid a_containerID, ATCallCenterAgentDTO[] a_added, ATCallCenterAgentDTO[] a_changed, ATUri[] a_removed, ATUri[] a_ordered)
            : base(ATCallCenterQueueEventType.None, a_queueID, a_containerID)
        {
            Added = a_added;
            Changed = a_changed;
            Removed = a_removed;
            Ordered = a_ordered;
        }

        public ATCallCenterAgentDTO[] Added { get; private set; }
        public ATCallCenterAgentDTO[] Changed { get; private set; }
        public ATUri[] Removed { get; private set; }
        public ATUri[] Ordered { get; private set; }
    }

    /// <summary>
    /// Base of the caller events (name, number and call id of the caller).
    /// </summary>
    public abstract class ATCallCenterQueueCallerEventArgs : ATCallCenterQueueChangedEventArgs
    {
        /// <summary>
        /// Abstract, and every subclass reports CallerChanged, so Type cannot tell a caller joining
        /// from one leaving; only the class can.
        /// </summary>
        protected ATCallCenterQueueCallerEventArgs(Guid a_queueID, Guid a_containerID, string a_name, string a_number, string a_callID)
            : base(ATCallCenterQueueEventType.CallerChanged, a_queueID, a_containerID)
        {
            Name = a_name;
            Number = a_number;
            CallID = a_callID;
        }

        public string Name { get; private set; }
        public string Number { get; private set; }
        public string CallID { get; private set; }
    }

    public class ATCallCenterQueueMemberStartEventArgs : ATCallCenterQueueCallerEventArgs
    {
        public ATCallCenterQueueMemberStartEventArgs(Guid a_queueID, Guid a_containerID, string a_name, string a_number, string a_callID, DateTime a_joinedTime)
            : base(a_queueID, a_containerID, a_name, a_number, a_callID)
        {
            // The member-end event carries this joined time again, next to the leaving time.
            JoinedTime = a_joinedTime;
        }

        public DateTime JoinedTime { get; private set; }
    }

    public class ATCallCenterQueueMemberUpdateEventArgs : ATCallCenterQueueCallerEventArgs
    {
        /// <summary>
        /// Adds nothing to the caller base; only the class marks it as an update.
        /// </summary>
        public ATCallCenterQueueMemberUpdateEventArgs(Guid a_queueID, Guid a_containerID, string a_name, string a_number, string a_callID)
            : base(a_queueID, a_containerID, a_name, a_number, a_callID)
        {
        }
    }

    public class ATCallCenterQueueMemberEndEventArgs : ATCallCenterQueueCallerEventArgs
    {
        public ATCallCenterQueueMemberEndEventArgs(Guid a_queueID, Guid a_containerID, string a_name, string a_number, string a_callID, DateTime a_joinedTime, DateTime a_leavingTime)
            : base(a_queueID, a_containerID, a_name, a_number, a_callID)
        {
            // The two times are stored without an order check, so a LeavingTime earlier than
            // JoinedTime is accepted.
            JoinedTime = a_joinedTime;
            LeavingTime = a_leavingTime;
        }

        public DateTime JoinedTime { get; private set; }
        public DateTime LeavingTime { get; private set; }
    }

    public class ATCallCenterQueueMemberCountChangedEventArgs : ATCallCenterQueueChangedEventArgs
    {
        /// <summary>
        /// Shares the CallerChanged type with the caller events but derives straight from the queue
        /// base, so it has no name, number or call id.
        /// </summary>
        public ATCallCenterQueueMemberCountChangedEventArgs(Guid a_queueID, Guid a_containerID, int a_count)
            : base(ATCallCenterQueueEventType.CallerChanged, a_queueID, a_containerID)
        {
            Count = a_count;
        }

        public int Count { get; private set; }
    }

    public class ATCallCenterQueueAgentOfferingEventArgs : ATCallCenterQueueCallerEventArgs
    {
        public ATCallCenterQueueAgentOfferingEventArgs(Guid a_queueID, Guid a_containerID, ATUri a_agent, string a_name, string a_number, string a_callID)
            : base(a_queueID, a_containerID, a_name, a_number, a_callID)
        {
            // Adds the offered agent's address but no times, unlike the bridge events below.
            Agent = a_agent;
        }

        public ATUri Agent { get; private set; }
    }

    public class ATCallCenterQueueAgentBridgeStartEventArgs : ATCallCenterQueueCallerEventArgs
    {
        public ATCallCenterQueueAgentBridgeStartEventArgs(Guid a_queueID, Guid a_containerID, ATUri a_agent, string a_name, string a_number, string a_callID, DateTime a_agentCalledTime, DateTime a_agentAnsweredTime, DateTime a_joinedTime)
            : base(a_queueID, a_containerID, a_name, a_number, a_callID)
        {
            // Called, answered and joined times are stored independently; nothing here puts them
            // in order.
            Agent = a_agent;
            AgentCalledTime = a_agentCalledTime;
            AgentAnsweredTime = a_agentAnsweredTime;
            JoinedTime = a_joinedTime;
        }

        public ATUri Agent { get; private set; }
        public DateTime AgentCalledTime { get; private set; }
        public DateTime AgentAnsweredTime { get; private set; }
        public DateTime JoinedTime { get; private set; }
    }

    public class ATCallCenterQueueAgentBridgeEndEventArgs : ATCallCenterQueueCallerEventArgs
    {
        public ATCallCenterQueueAgentBridgeEndEventArgs(Guid a_queueID, Guid a_containerID, ATUri a_agent, string a_name, string a_number, string a_callID, string a_cause, DateTime a_agentCalledTime, DateTime a_agentAnsweredTime, DateTime a_agentEndCallTime, DateTime a_joinedTime)
            : base(a_queueID, a_containerID, a_name, a_number, a_callID)
        {
            // Adds a free-text cause and the end time to the fields of the bridge-start event.
            Agent = a_agent;
            Cause = a_cause;
            AgentCalledTime = a_agentCalledTime;
            AgentAnsweredTime = a_agentAnsweredTime;
            AgentEndCallTime = a_agentEndCallTime;
            JoinedTime = a_joinedTime;
        }

        public ATUri Agent { get; private set; }
        public string Cause { get; private set; }
        public DateTime AgentCalledTime { get; private set; }
        public DateTime AgentAnsweredTime { get; private set; }
        public DateTime AgentEndCallTime { get; private set; }
        public DateTime JoinedTime { get; private set; }
    }

    public class ATCallCenterQueueAgentBridgeFailEventArgs : ATCallCenterQueueCallerEventArgs
    {
        public ATCallCenterQueueAgentBridgeFailEventArgs(Guid a_queueID, Guid a_containerID, ATUri a_agent, string a_name, string a_number, string a_callID, string a_cause, DateTime a_agentCalledTime, DateTime a_agentAbortedTime, DateTime a_joinedTime)
            : base(a_queueID, a_containerID, a_name, a_number, a_callID)
        {
            // Has AgentAbortedTime where the bridge-start and bridge-end events have the answered
            // time, plus a free-text cause.
            Agent = a_agent;
            Cause = a_cause;
            AgentCalledTime = a_agentCalledTime;
            AgentAbortedTime = a_agentAbortedTime;
            JoinedTime = a_joinedTime;
        }

        public ATUri Agent { get; private set; }
        public string Cause { get; private set; }
        public DateTime AgentCalledTime { get; private set; }
        public DateTime AgentAbortedTime { get; private set; }
        public DateTime JoinedTime { get; private set; }
    }

    #endregion
}
