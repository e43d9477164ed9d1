/*
 * Defines the info service contract, its callback contract and the event classes those callbacks
 * deliver. The events fall into three families, each with an abstract base: agent events carry a
 * user and a timestamp, queue events carry a container, a queue and a timestamp, and configuration
 * events carry no common fields. ATCallCenterQueueCallInfoEventArgs derives directly from
 * EventArgs and stands outside these families. Every property is set once, in its constructor,
 * through a private setter. Lists are stored as the caller passed them, so later changes made
 * through the caller's reference show through the event.
 */
using System;
using System.Collections.Generic;
using CALBEREL.Atlas.CallCenter.API;

namespace CALBEREL.Atlas.CallCenter.Info
{
    #region Contracts

    /// <summary>
    /// Info service: call-center state for other host components.
    /// </summary>
    public interface ICCInfoContract
    {
        void Connect();
        /// <summary>
        /// Returns nothing. The only snapshot event shown, ATCallCenterConfigSnapshotInfoEventArgs,
        /// is a configuration event, so it would reach clients through OnConfigChangedInfo.
        /// </summary>
        void FireInfoSnapshot();
        /// <summary>
        /// Keyed by user alone, with no container or queue, so the signature allows one simple
        /// state per user across all of that user's queues.
        /// </summary>
        ATCallCenterAgentSimpleState GetAgentState(ATGuid a_userGuid);
        /// <summary>
        /// The module converts this value with
        /// CallCenterHelper.ATCallCenterAgentSimpleStateToAgentState, which turns NotReachable into
        /// OnBreak. A state set as NotReachable therefore lands on the module's side as OnBreak.
        /// </summary>
        void SetAgentState(ATGuid a_userGuid, ATCallCenterAgentSimpleState a_state);
        /// <summary>
        /// The call is named by container, queue and call ID together, as in the queue call info
        /// event. The cause is a queue end cause, not an agent end cause, so values such as
        /// Redirected or Transferred can be passed. a_newDestination corresponds to the
        /// NewDestination of ATCallCenterQueueCallInfoEventArgs.
        /// </summary>
        void ForceAgentBreakOut(ATGuid a_userGuid, Guid a_containerID, Guid a_queueID, string a_callID, string a_newDestination, ATCallCenterQueueEndCause a_breakOutCause);
    }

    /// <summary>
    /// Callbacks of the info service.
    /// </summary>
    public interface ICCInfoCallbackContract
    {
        /// <summary>
        /// Typed as the abstract base, so an implementation must test for the concrete class:
        /// added, removed, state changed or originate.
        /// </summary>
        void OnAgentInfo(ATCallCenterAgentInfoEventArgs a_evt);
        /// <summary>
        /// The only concrete queue event shown is ATCallCenterQueueInfoStateChangedEventArgs.
        /// </summary>
        void OnQueueInfo(ATCallCenterQueueInfoEventArgs a_evt);
        /// <summary>
        /// Takes a concrete class, so no type test is needed here.
        /// </summary>
        void OnQueueCallInfo(ATCallCenterQueueCallInfoEventArgs a_evt);
        /// <summary>
        /// Receives a snapshot or one of the added, changed or removed events for containers,
        /// queues and users, and must test the type to tell them apart.
        /// </summary>
        void OnConfigChangedInfo(ATCallCenterConfigChangedInfoEventArgs a_evt);
    }

    #endregion

    #region Agent info

    /// <summary>
    /// Base of the agent info events (OnAgentInfo).
    /// </summary>
    public abstract class ATCallCenterAgentInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Protected, so only the four agent event classes below can build one.
        /// </summary>
        protected ATCallCenterAgentInfoEventArgs(ATGuid a_userGuid, DateTime a_timestamp)
        {
            UserGuid = a_userGuid;
            // Stored as given; nothing here converts the value to UTC or checks its Kind.
            Timestamp = a_timestamp;
        }

        public ATGuid UserGuid { get; private set; }
        public DateTime Timestamp { get; private set; }
    }

    public class ATCallCenterAgentInfoAddedEventArgs : ATCallCenterAgentInfoEventArgs
    {
        /// <summary>
        /// Links the user to one queue in one container. State is the simple state the event
        /// reports, and WasLoggedOut is a flag that travels alongside it.
        /// </summary>
        public ATCallCenterAgentInfoAddedEventArgs(ATGuid a_userGuid, DateTime a_timestamp, ATCallCenterAgentSimpleState a_state, Guid a_queueID, Guid a_containerID, bool a_wasLoggedOut)
            : base(a_userGuid, a_timestamp)
        {
            State = a_state;
            QueueID = a_queueID;
            ContainerID = a_containerID;
            WasLoggedOut = a_wasLoggedOut;
        }

        public ATCallCenterAgentSimpleState State { get; private set; }
        public Guid QueueID { get; private set; }
        public Guid ContainerID { get; private set; }
        public bool WasLoggedOut { get; private set; }
    }

    /// <summary>
    /// Names the queue and container but carries no state, since the agent is leaving that queue.
    /// </summary>
    public class ATCallCenterAgentInfoRemovedEventArgs : ATCallCenterAgentInfoEventArgs
    {
        public ATCallCenterAgentInfoRemovedEventArgs(ATGuid a_userGuid, DateTime a_timestamp, Guid a_queueID, Guid a_containerID)
            : base(a_userGuid, a_timestamp)
        {
            QueueID = a_queueID;
            ContainerID = a_containerID;
        }

        public Guid QueueID { get; private set; }
        public Guid ContainerID { get; private set; }
    }

    /// <summary>
    /// Has no queue or container, which matches GetAgentState being keyed by user alone.
    /// </summary>
    public class ATCallCenterAgentInfoStateChangedEventArgs : ATCallCenterAgentInfoEventArgs
    {
        public ATCallCenterAgentInfoStateChangedEventArgs(ATGuid a_userGuid, DateTime a_timestamp, ATCallCenterAgentSimpleState a_state)
            : base(a_userGuid, a_timestamp)
        {
            State = a_state;
        }

        public ATCallCenterAgentSimpleState State { get; private set; }
    }

    /// <summary>
    /// A queue call is offered to the agent.
    /// </summary>
    public class ATCallCenterAgentOriginateInfoEventArgs : ATCallCenterAgentInfoEventArgs
    {
        /// <summary>
        /// Carries names alongside IDs, so a receiver gets both without consulting a configuration
        /// snapshot.
        /// </summary>
        public ATCallCenterAgentOriginateInfoEventArgs(ATGuid a_userGuid, DateTime a_timestamp, string a_callID, Guid a_containerID, string a_containerName,
            Guid a_queueID, string a_queueName, string a_callerNumber, string a_calledQueueNumber, ATGuid a_cnoServiceGuid)
            : base(a_userGuid, a_timestamp)
        {
            CallID = a_callID;
            ContainerID = a_containerID;
            ContainerName = a_containerName;
            QueueID = a_queueID;
            QueueName = a_queueName;
            CallerNumber = a_callerNumber;
            CalledQueueNumber = a_calledQueueNumber;
            CnoServiceGuid = a_cnoServiceGuid;
        }

        public string CallID { get; private set; }
        public Guid ContainerID { get; private set; }
        public string ContainerName { get; private set; }
        public Guid QueueID { get; private set; }
        public string QueueName { get; private set; }
        public string CallerNumber { get; private set; }
        public string CalledQueueNumber { get; private set; }
        public ATGuid CnoServiceGuid { get; private set; }
    }

    #endregion

    #region Queue info

    /// <summary>
    /// Base of the queue info events (OnQueueInfo).
    /// </summary>
    public abstract class ATCallCenterQueueInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Protected, so only the concrete queue event classes can build one.
        /// </summary>
        protected ATCallCenterQueueInfoEventArgs(Guid a_containerID, Guid a_queueID, DateTime a_timestamp)
        {
            ContainerID = a_containerID;
            QueueID = a_queueID;
            Timestamp = a_timestamp;
        }

        public Guid ContainerID { get; private set; }
        public Guid QueueID { get; private set; }
        public DateTime Timestamp { get; private set; }
    }

    public class ATCallCenterQueueInfoStateChangedEventArgs : ATCallCenterQueueInfoEventArgs
    {
        public ATCallCenterQueueInfoStateChangedEventArgs(Guid a_containerID, Guid a_queueID, DateTime a_timestamp, ATCallCenterQueueState a_state)
            : base(a_containerID, a_queueID, a_timestamp)
        {
            State = a_state;
        }

        public ATCallCenterQueueState State { get; private set; }
    }

    /// <summary>
    /// Journal data of one queue call (OnQueueCallInfo). Not a queue info event: the dispatcher
    /// tests for those first, so deriving from them would send it to OnQueueInfo.
    /// </summary>
    public class ATCallCenterQueueCallInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Twenty positional parameters, several of the same type (string, Guid, DateTime), so
        /// swapped arguments compile without error. The constructor checks none of its values;
        /// nulls and empty lists are stored as passed.
        /// </summary>
        public ATCallCenterQueueCallInfoEventArgs(string a_callID, Guid a_containerID, Guid a_queueID, string a_queueName, string a_calledQueueNumber,
            ATGuid a_cnoServiceGuid, ATCallCenterQueueStrategy a_strategy, string a_callerNumber, ATCallCenterCallType a_callerType,
            DateTime a_start, DateTime a_end, ATCallCenterQueueEndCause a_endCause, List<ATCallCenterQueueCallToAgentInfoData> a_agents,
            bool a_agentConnected, ATCallCenterJournalInfoControl a_journalControlInfo, List<ATGuid> a_queueAgents,
            ATCallCenterInfoEventChangedFlags a_flags, string a_newDestination, ATCallCenterAftermathCause a_aftermathCause, List<string> a_fallbackDestinations)
        {
            CallID = a_callID;
            ContainerID = a_containerID;
            QueueID = a_queueID;
            QueueName = a_queueName;
            CalledQueueNumber = a_calledQueueNumber;
            CnoServiceGuid = a_cnoServiceGuid;
            Strategy = a_strategy;
            CallerNumber = a_callerNumber;
            CallerType = a_callerType;
            Start = a_start;
            End = a_end;
            EndCause = a_endCause;
            // One entry per agent leg, each with its own offering, connect, end and wrap-up times.
            // This list is not the same as QueueAgents.
            Agents = a_agents;
            AgentConnected = a_agentConnected;
            JournalControlInfo = a_journalControlInfo;
            // The queue's agents as user GUIDs, whether or not each one was offered this call.
            QueueAgents = a_queueAgents;
            // ATCallCenterInfoEventChangedFlags has no [Flags] attribute. A combined End | EndInfo
            // value of 3 still fits in it, but ToString shows it as "3".
            Flags = a_flags;
            NewDestination = a_newDestination;
            // UNDEFINED is 0, so a default value means no aftermath. FALLBACK pairs with
            // FallbackDestinations.
            AftermathCause = a_aftermathCause;
            FallbackDestinations = a_fallbackDestinations;
        }

        public string CallID { get; private set; }
        public Guid ContainerID { get; private set; }
        public Guid QueueID { get; private set; }
        public string QueueName { get; private set; }
        public string CalledQueueNumber { get; private set; }
        public ATGuid CnoServiceGuid { get; private set; }
        public ATCallCenterQueueStrategy Strategy { get; private set; }
        public string CallerNumber { get; private set; }
        public ATCallCenterCallType CallerType { get; private set; }
        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }
        /// <summary>
        /// Unlike the switch's QueueEndCause, this enum also has OutOfWorkingHours.
        /// </summary>
        public ATCallCenterQueueEndCause EndCause { get; private set; }
        public List<ATCallCenterQueueCallToAgentInfoData> Agents { get; private set; }
        public bool AgentConnected { get; private set; }
        public ATCallCenterJournalInfoControl JournalControlInfo { get; private set; }
        public List<ATGuid> QueueAgents { get; private set; }
        public ATCallCenterInfoEventChangedFlags Flags { get; private set; }
        public string NewDestination { get; private set; }
        public ATCallCenterAftermathCause AftermathCause { get; private set; }
        public List<string> FallbackDestinations { get; private set; }
    }

    #endregion

    #region Configuration info

    /// <summary>
    /// Base of the configuration info events (OnConfigChangedInfo).
    /// </summary>
    public abstract class ATCallCenterConfigChangedInfoEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Holds the complete configuration: every container with its supervisors, prospective agents
    /// and queues, and each queue with its agents and callers.
    /// </summary>
    public class ATCallCenterConfigSnapshotInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        public ATCallCenterConfigSnapshotInfoEventArgs(List<ATCallCenterContainerDTO> a_containers)
        {
            Containers = a_containers;
        }

        public List<ATCallCenterContainerDTO> Containers { get; private set; }
    }

    public class ATCallCenterConfigContainerAddedInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        /// <summary>
        /// The ID is passed separately from Container.ID, and nothing here checks that the two
        /// match.
        /// </summary>
        public ATCallCenterConfigContainerAddedInfoEventArgs(Guid a_containerID, ATCallCenterContainerDTO a_container)
        {
            ContainerID = a_containerID;
            Container = a_container;
        }

        public Guid ContainerID { get; private set; }
        public ATCallCenterContainerDTO Container { get; private set; }
    }

    public class ATCallCenterConfigContainerChangedInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        /// <summary>
        /// ATCallCenterContainerChanges defines only Name (1), so a rename is the only change that
        /// has a named value.
        /// </summary>
        public ATCallCenterConfigContainerChangedInfoEventArgs(Guid a_containerID, ATCallCenterContainerDTO a_container, ATCallCenterContainerChanges a_changes)
        {
            ContainerID = a_containerID;
            Container = a_container;
            Changes = a_changes;
        }

        public Guid ContainerID { get; private set; }
        public ATCallCenterContainerDTO Container { get; private set; }
        public ATCallCenterContainerChanges Changes { get; private set; }
    }

    /// <summary>
    /// Carries the ID alone, so a receiver must already know the container to act on it.
    /// </summary>
    public class ATCallCenterConfigContainerRemovedInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        public ATCallCenterConfigContainerRemovedInfoEventArgs(Guid a_containerID)
        {
            ContainerID = a_containerID;
        }

        public Guid ContainerID { get; private set; }
    }

    public class ATCallCenterConfigQueueAddedInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        /// <summary>
        /// QueueID is passed separately from Queue.ID, and nothing here checks that the two match.
        /// </summary>
        public ATCallCenterConfigQueueAddedInfoEventArgs(Guid a_queueID, Guid a_containerID, ATCallCenterQueueDTO a_queue)
        {
            QueueID = a_queueID;
            ContainerID = a_containerID;
            Queue = a_queue;
        }

        public Guid QueueID { get; private set; }
        public Guid ContainerID { get; private set; }
        public ATCallCenterQueueDTO Queue { get; private set; }
    }

    public class ATCallCenterConfigQueueChangedInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        /// <summary>
        /// Has no change mask, unlike the container changed event, so a receiver must compare the
        /// whole queue DTO to find what changed.
        /// </summary>
        public ATCallCenterConfigQueueChangedInfoEventArgs(Guid a_queueID, Guid a_containerID, ATCallCenterQueueDTO a_queue)
        {
            QueueID = a_queueID;
            ContainerID = a_containerID;
            Queue = a_queue;
        }

        public Guid QueueID { get; private set; }
        public Guid ContainerID { get; private set; }
        public ATCallCenterQueueDTO Queue { get; private set; }
    }

    public class ATCallCenterConfigQueueRemovedInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        public ATCallCenterConfigQueueRemovedInfoEventArgs(Guid a_queueID, Guid a_containerID)
        {
            QueueID = a_queueID;
            ContainerID = a_containerID;
        }

        public Guid QueueID { get; private set; }
        public Guid ContainerID { get; private set; }
    }

    public class ATCallCenterConfigUserAddedInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        /// <summary>
        /// Role tells which container list the user joins, such as supervisors or prospective
        /// agents.
        /// </summary>
        public ATCallCenterConfigUserAddedInfoEventArgs(Guid a_containerID, ATGuid a_userGuid, ATCallCenterContainerUserRole a_role)
        {
            ContainerID = a_containerID;
            UserGuid = a_userGuid;
            Role = a_role;
        }

        public Guid ContainerID { get; private set; }
        public ATGuid UserGuid { get; private set; }
        public ATCallCenterContainerUserRole Role { get; private set; }
    }

    public class ATCallCenterConfigUserChangedInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        /// <summary>
        /// Carries both roles, so a receiver can move the user between lists without looking up the
        /// old role.
        /// </summary>
        public ATCallCenterConfigUserChangedInfoEventArgs(Guid a_containerID, ATGuid a_userGuid, ATCallCenterContainerUserRole a_newRole, ATCallCenterContainerUserRole a_oldRole)
        {
            ContainerID = a_containerID;
            UserGuid = a_userGuid;
            NewRole = a_newRole;
            OldRole = a_oldRole;
        }

        public Guid ContainerID { get; private set; }
        public ATGuid UserGuid { get; private set; }
        public ATCallCenterContainerUserRole NewRole { get; private set; }
        public ATCallCenterContainerUserRole OldRole { get; private set; }
    }

    public class ATCallCenterConfigUserRemovedInfoEventArgs : ATCallCenterConfigChangedInfoEventArgs
    {
        /// <summary>
        /// Carries no role, so a receiver must find and remove the user in any list of that
        /// container.
        /// </summary>
        public ATCallCenterConfigUserRemovedInfoEventArgs(Guid a_containerID, ATGuid a_userGuid)
        {
            ContainerID = a_containerID;
            UserGuid = a_userGuid;
        }

        public Guid ContainerID { get; private set; }
        public ATGuid UserGuid { get; private set; }
    }

    #endregion
}
