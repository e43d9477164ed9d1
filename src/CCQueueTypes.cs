/*
 * Defines the event-argument objects for call-center queue events (member join, end, out-of-hours,
 * caller-number update, fallback forward, agent offering and bridge start, end and fail, member
 * count, queue state and recording stop), plus the call, post-action and sound records used with
 * queues. Each event class passes its own QueueEventType up a chain of constructors to
 * CCQueueEventArgs, so the kind is fixed when the object is built and cannot change. Every event
 * property has a private setter, so an event is read-only once constructed. DateTime.MinValue
 * fills times an event does not know. CCQueueCall is the one mutable type here: its internal
 * methods update the caller and connection state in place.
 */
using System;
using System.Collections.Generic;

using CALBEREL.Atlas.CallCenter;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.TeamDesk;

namespace CALBEREL.Atlas.CallCenter {
    // -------------------------------------------------- xcc types

    class CCQueueEventArgs : EventArgs {
        /// <summary>
        /// Shared by every queue event. The constructor is protected, so only subclasses create
        /// one, and each subclass supplies its own event kind.
        /// </summary>
        public string Name { get; private set; }
        public string ContainerName { get; private set; }
        public QueueEventType Type { get; private set; }

        /// <summary>
        /// Built on each read, not stored. For example, Name "sales" and ContainerName "c1" give
        /// "sales@c1". Concatenation turns a null part into an empty string rather than throwing.
        /// </summary>
        public string XCCQueueName { get { return Name + "@" + ContainerName; } }

        protected CCQueueEventArgs(string a_name, string a_containerName, QueueEventType a_type) {
            Name = a_name;
            ContainerName = a_containerName;
            Type = a_type;
        }

        public override string ToString() {
            // GetType() prints the runtime type's full name, so the line names the concrete
            // subclass. Subclasses append their own details after this text.
            return string.Format("Queue:{0} {1}", Name, GetType());
        }
    }

    /// <summary>
    /// Ties a queue member's uuid to an agent's name and the uuid of that agent's call leg.
    /// </summary>
    class CCQueueMemberAgentUuidMapEventArgs : CCQueueEventArgs {
        public string XccMemberUuid { get; private set; }
        public string AgentName { get; private set; }
        public string AgentLegUuid { get; private set; }
        public CCQueueMemberAgentUuidMapEventArgs(string a_name, string a_containerName, string a_memberUuid, string a_agentName, string a_agentLegUuid)
            : base(a_name, a_containerName, QueueEventType.MemberAgentUuidMap) {
            XccMemberUuid = a_memberUuid;
            AgentName = a_agentName;
            AgentLegUuid = a_agentLegUuid;
        }
    }

    /// <summary>
    /// Reports a member count for the named queue. The value is stored exactly as passed, with no
    /// range check.
    /// </summary>
    class CCQueueMemberCountEventArgs : CCQueueEventArgs {
        public int Count { get; private set; }

        public CCQueueMemberCountEventArgs(string a_name, string a_containerName, int a_count)
            : base(a_name, a_containerName, QueueEventType.MemberCount) {
            Count = a_count;
        }

        public override string ToString() {
            return string.Format("{0} {1}", base.ToString(), Count);
        }
    }

    /// <summary>
    /// Reports the queue's new state, and ToString appends it to the base text.
    /// </summary>
    class CCQueueStateChangeEventArgs : CCQueueEventArgs {
        public ATCallCenterQueueState State { get; private set; }

        public CCQueueStateChangeEventArgs(string a_name, string a_containerName, ATCallCenterQueueState a_state)
            : base(a_name, a_containerName, QueueEventType.StateChanged) {
            State = a_state;
        }

        public override string ToString() {
            return string.Format("{0} {1}", base.ToString(), State);
        }
    }

    class CCQueueRecordStopEventArgs : CCQueueEventArgs {
        /// <summary>
        /// Each of these three properties is derived from the stored path on every read. For
        /// "rec/a.wav", FullFileName is "a.wav" and FileName is "a". FullPath resolves a relative
        /// path against the process's current directory.
        /// </summary>
        public string FullFileName { get { return System.IO.Path.GetFileName(m_filePath); } }
        public string FileName { get { return System.IO.Path.GetFileNameWithoutExtension(m_filePath); } }
        public string FullPath { get { return System.IO.Path.GetFullPath(m_filePath); } }
        /// <summary>
        /// Computed on each read, never stored: the start is the stop time minus the duration.
        /// Example: a stop at 10:00:30 with a 30 s duration gives a start of 10:00:00.
        /// </summary>
        public DateTime UtcStartTime { get { return UtcStopTime - RecordingDuration; } }
        public DateTime UtcStopTime { get; private set; }
        public TimeSpan RecordingDuration { get; private set; }

        public string CalledAgentNumber { get; private set; }
        public string CalledAgentId { get; private set; }
        public string CalledAgentName { get; private set; }
        public string CalledQueueNo { get; private set; }
        public string CallerNo { get; private set; }

        /// <summary>
        /// The empty initial value is always overwritten by the constructor with whatever path the
        /// caller supplies.
        /// </summary>
        string m_filePath = string.Empty;

        public CCQueueRecordStopEventArgs(string a_name, string a_containerName, string a_filePath,
            DateTime a_utcStopTime, TimeSpan a_duration, string a_calledAgentNumber, string a_calledAgentID,
            string a_calledAgentName, string a_calledQueueNo, string a_callerNo)
            : base(a_name, a_containerName, QueueEventType.RecordStop) {
            m_filePath = a_filePath;
            UtcStopTime = a_utcStopTime;
            RecordingDuration = a_duration;
            CalledAgentNumber = a_calledAgentNumber;
            CalledAgentId = a_calledAgentID;
            CalledAgentName = a_calledAgentName;
            CalledQueueNo = a_calledQueueNo;
            CallerNo = a_callerNo;
        }
    }

    /// <summary>
    /// Base for events about one caller waiting in a queue. The protected constructor lets each
    /// subclass pick the event kind and decide which of the join and leave times are real values
    /// and which are DateTime.MinValue.
    /// </summary>
    class CCQueueMemberEventArgs : CCQueueEventArgs {
        public string XccMemberUuid { get; private set; }
        public string XccMemberSessionUuid { get; private set; }
        public string MemberName { get; private set; }
        public string MemberNumber { get; private set; }
        public DateTime JoinedTime { get; private set; }
        public DateTime LeavingTime { get; private set; }
        public string CalledQueueNumber { get; private set; }

        protected CCQueueMemberEventArgs(string a_name, string a_containerName,
                string a_calledQueueNumber, string a_memberUuid, string a_memberSessionUuid,
                string a_memberName, string a_memberNumber, DateTime a_joinedTime, DateTime a_leavingTime,
                QueueEventType a_eventType)
            : base(a_name, a_containerName, a_eventType) {
            XccMemberUuid = a_memberUuid;
            XccMemberSessionUuid = a_memberSessionUuid;
            MemberName = a_memberName;
            MemberNumber = a_memberNumber;
            JoinedTime = a_joinedTime;
            LeavingTime = a_leavingTime;
            CalledQueueNumber = a_calledQueueNumber;
        }

        public override string ToString() {
            return base.ToString() + " Member:" + MemberName;
        }
    }

    /// <summary>
    /// For a member start, JoinedTime is taken from DateTime.UtcNow when the object is built, not
    /// from the caller, and LeavingTime is DateTime.MinValue.
    /// </summary>
    class CCQueueMemberStartEventArgs : CCQueueMemberEventArgs {
        public string SipProfileName { get; private set; }
        public string CnoID { get; private set; }

        public CCQueueMemberStartEventArgs(string a_name, string a_containerName,
                string a_calledQueueNumber, string a_sipProfileName, string a_cnoID, string a_memberUuid,
                string a_memberSessionUuid, string a_memberName, string a_memberNumber)
            : this(a_name, a_containerName, a_calledQueueNumber, a_sipProfileName, a_cnoID, a_memberUuid,
                a_memberSessionUuid, a_memberName, a_memberNumber, QueueEventType.MemberStart) { }

        /// <summary>
        /// This protected overload lets the out-of-working-hours event reuse the same fields and
        /// the UtcNow join stamp under a different event kind.
        /// </summary>
        protected CCQueueMemberStartEventArgs(string a_name, string a_containerName, string a_calledQueueNumber,
                string a_sipProfileName, string a_cnoID, string a_memberUuid, string a_memberSessionUuid,
                string a_memberName, string a_memberNumber, QueueEventType a_type)
            : base(a_name, a_containerName, a_calledQueueNumber, a_memberUuid, a_memberSessionUuid,
                a_memberName, a_memberNumber, DateTime.UtcNow, DateTime.MinValue, a_type) {
            SipProfileName = a_sipProfileName;
            CnoID = a_cnoID;
        }
    }

    /// <summary>
    /// Carries the same data as a member start but is tagged MemberOutOfWorkingHours, going through
    /// the protected constructor of CCQueueMemberStartEventArgs.
    /// </summary>
    class CCQueueMemberOutOfWorkingHoursEventArgs : CCQueueMemberStartEventArgs {
        public CCQueueMemberOutOfWorkingHoursEventArgs(string a_name, string a_containerName,
            string a_calledQueueNumber, string a_sipProfileName, string a_cnoID, string a_memberUuid,
            string a_memberSessionUuid, string a_memberName, string a_memberNumber, DateTime a_joinedTime)
            : base(a_name, a_containerName, a_calledQueueNumber, a_sipProfileName, a_cnoID, a_memberUuid,
                a_memberSessionUuid, a_memberName, a_memberNumber, QueueEventType.MemberOutOfWorkingHours) { }
    }

    /// <summary>
    /// Derives directly from CCQueueEventArgs, not from the member base, so it has no member name,
    /// join time or leave time. Only the member uuid and the new caller number identify the change.
    /// </summary>
    class CCQueueMemberCallerNoUpdateEventArgs : CCQueueEventArgs {
        public string XccMemberUuid { get; private set; }
        public string NewCallerNo { get; private set; }
        public string SipProfileName { get; private set; }
        public string CnoID { get; private set; }

        public CCQueueMemberCallerNoUpdateEventArgs(string a_name, string a_containerName, string a_memberUuid,
                                    string a_newCallerNo, string a_sipProfileName, string a_cnoID)
            : base(a_name, a_containerName, QueueEventType.MemberCallerNoUpdate) {
            // A null member uuid becomes an empty string, so readers can compare it without a null
            // check. The other strings are kept exactly as passed, including null.
            XccMemberUuid = a_memberUuid ?? string.Empty;
            NewCallerNo = a_newCallerNo;
            SipProfileName = a_sipProfileName;
            CnoID = a_cnoID;
        }
    }

    /// <summary>
    /// Only the session uuid and the forward destination are filled. The other member strings are
    /// empty and both times are DateTime.MinValue, so a consumer can match this event to a member
    /// by XccMemberSessionUuid alone.
    /// </summary>
    class CCQueueMemberFallbackFwd : CCQueueMemberEventArgs {
        public string FwdDestination { get; private set; }

        public CCQueueMemberFallbackFwd(string a_name, string a_containerName, string a_memberSessionUuid, string a_fwdDestination)
            : base(a_name, a_containerName, "", "", a_memberSessionUuid, "", "",
            DateTime.MinValue, DateTime.MinValue, QueueEventType.MemberFallbackFwd) {

            FwdDestination = a_fwdDestination;
        }
    }

    /// <summary>
    /// Records why a member left the queue. NewDestination defaults to an empty string when the
    /// caller does not pass one.
    /// </summary>
    class CCQueueMemberEndEventArgs : CCQueueMemberEventArgs {
        public QueueEndCause Cause { get; private set; }
        public string NewDestination { get; private set; }

        public CCQueueMemberEndEventArgs(string a_name, string a_containerName,
                string a_calledQueueNumber, string a_memberUuid, string a_memberSessionUuid,
                string a_memberName, string a_memberNumber, DateTime a_joinedTime, DateTime a_leavingTime,
                QueueEndCause a_cause, string a_newDestination = "")
            : base(a_name, a_containerName, a_calledQueueNumber, a_memberUuid, a_memberSessionUuid,
                a_memberName, a_memberNumber, a_joinedTime, a_leavingTime, QueueEventType.MemberEnd) {
            Cause = a_cause;
            NewDestination = a_newDestination;
        }

        public override string ToString() {
            return string.Format("{0} Cause:{1}", base.ToString(), Cause);
        }
    }

    /// <summary>
    /// Base for events that involve both a member and an agent; it adds the agent name and the time
    /// the agent was called. ToString chains through each level, giving text such as "Queue:sales
    /// &lt;type&gt; Member:Bob Agent:alice".
    /// </summary>
    class CCQueueMemberAgentEventArgs : CCQueueMemberEventArgs {
        public string AgentName { get; private set; }
        public DateTime AgentCalledTime { get; private set; }

        protected CCQueueMemberAgentEventArgs(string a_name, string a_containerName, string a_calledQueueNumber,
                string a_agentName, string a_memberUuid, string a_memberSessionUuid,
                string a_memberName, string a_memberNumber, DateTime a_agentCalledTime,
                DateTime a_memberJoinedTime, DateTime a_memberLeavingTime, QueueEventType a_eventType)
            : base(a_name, a_containerName, a_calledQueueNumber, a_memberUuid, a_memberSessionUuid,
                a_memberName, a_memberNumber, a_memberJoinedTime, a_memberLeavingTime, a_eventType) {
            AgentName = a_agentName;
            AgentCalledTime = a_agentCalledTime;
        }

        public override string ToString() {
            return base.ToString() + " Agent:" + AgentName;
        }

    }

    /// <summary>
    /// At offering time no times are known, so the agent-called, joined and leaving times are all
    /// DateTime.MinValue.
    /// </summary>
    class CCQueueMemberAgentOfferingEventArgs : CCQueueMemberAgentEventArgs {
        public CCQueueMemberAgentOfferingEventArgs(string a_name, string a_containerName, string a_calledQueueNumber,
                string a_agentName, string a_memberUuid, string a_memberSessionUuid,
                string a_memberName, string a_memberNumber)
            : base(a_name, a_containerName, a_calledQueueNumber, a_agentName,
                a_memberUuid, a_memberSessionUuid, a_memberName, a_memberNumber,
                DateTime.MinValue, DateTime.MinValue, DateTime.MinValue, QueueEventType.AgentOffering) {
        }
    }

    /// <summary>
    /// LeavingTime is DateTime.MinValue because the member is still on the call. The join and
    /// agent-called times are passed through unchanged.
    /// </summary>
    class CCQueueMemberAgentBridgeStartEventArgs : CCQueueMemberAgentEventArgs {
        public DateTime AgentAnsweredTime { get; private set; }
        public CCQueueMemberAgentBridgeStartEventArgs(string a_name, string a_containerName, string a_calledQueueNumber,
                string a_agentName, string a_memberUuid, string a_memberSessionUuid, string a_memberName,
                string a_memberNumber, DateTime a_agentCalledTime, DateTime a_agentAnsweredTime,
                DateTime a_memberJoinedTime)
            : base(a_name, a_containerName, a_calledQueueNumber, a_agentName, a_memberUuid, a_memberSessionUuid,
                a_memberName, a_memberNumber, a_agentCalledTime, a_memberJoinedTime,
                DateTime.MinValue, QueueEventType.AgentBridgeStart) {
            AgentAnsweredTime = a_agentAnsweredTime;
        }
    }

    /// <summary>
    /// Adds the answer time, the end time and the cause. As with bridge start, the member's
    /// LeavingTime stays DateTime.MinValue.
    /// </summary>
    class CCQueueMemberAgentBridgeEndEventArgs : CCQueueMemberAgentEventArgs {
        public DateTime AgentAnsweredTime { get; private set; }
        public DateTime AgentEndCallTime { get; private set; }
        public AgentEndCause Cause { get; private set; }

        public CCQueueMemberAgentBridgeEndEventArgs(string a_name, string a_containerName, string a_calledQueueNumber,
                string a_agentName, string a_memberUuid, string a_memberSessionUuid, string a_memberName,
                string a_memberNumber, AgentEndCause a_cause, DateTime a_agentCalledTime,
                DateTime a_agentAnsweredTime, DateTime a_agentEndCallTime, DateTime a_memberJoinedTime)
            : base(a_name, a_containerName, a_calledQueueNumber, a_agentName, a_memberUuid, a_memberSessionUuid,
                a_memberName, a_memberNumber, a_agentCalledTime, a_memberJoinedTime,
                DateTime.MinValue, QueueEventType.AgentBridgeEnd) {
            AgentAnsweredTime = a_agentAnsweredTime;
            AgentEndCallTime = a_agentEndCallTime;
            Cause = a_cause;
        }
    }

    /// <summary>
    /// Records when the attempt to reach the agent was aborted and why. The member's LeavingTime is
    /// DateTime.MinValue here too.
    /// </summary>
    class CCQueueMemberAgentBridgeFailEventArgs : CCQueueMemberAgentEventArgs {
        public DateTime AgentAbortedTime { get; private set; }
        public AgentEndCause Cause { get; private set; }

        public CCQueueMemberAgentBridgeFailEventArgs(string a_name, string a_containerName, string a_calledQueueNumber,
            string a_agentName, string a_memberUuid, string a_memberSessionUuid, string a_memberName,
            string a_memberNumber, AgentEndCause a_cause, DateTime a_agentCalledTime,
            DateTime a_agentAbortTime, DateTime a_memberJoinedTime)
            : base(a_name, a_containerName, a_calledQueueNumber, a_agentName, a_memberUuid, a_memberSessionUuid,
                a_memberName, a_memberNumber, a_agentCalledTime, a_memberJoinedTime,
                DateTime.MinValue, QueueEventType.AgentBridgeFail) {
            AgentAbortedTime = a_agentAbortTime;
            Cause = a_cause;
        }
    }

    /// <summary>
    /// Mutable snapshot of one caller in a queue. It starts not connected and with no agent
    /// connection id, and the internal methods change it in place.
    /// </summary>
    class CCQueueCall {
        public string ID { get; private set; }
        public string SessionID { get; private set; }
        public string Name { get; private set; }
        public string Number { get; private set; }

        public DateTime JoinedTime { get; private set; }
        public bool Connected { get; private set; }
        public string AgentConnectionID { get; private set; }

        public CCQueueCall(string a_id, string a_sessionID, string a_name, string a_number, DateTime a_joinedTime) {
            ID = a_id;
            SessionID = a_sessionID;
            Name = a_name;
            Number = a_number;

            JoinedTime = a_joinedTime;
            Connected = false;
        }

        /// <summary>
        /// Builds a new DTO on every call, so later changes to this call do not affect a DTO that
        /// was already returned.
        /// </summary>
        public ATCallCenterCallDTO GetCallDto() {
            return new ATCallCenterCallDTO() {
                ID = ID,
                Name = Name,
                Number = Number,
                JoinedTime = JoinedTime,
                Connected = Connected
            };
        }

        /// <summary>
        /// A null id is stored as an empty string. Any earlier id is replaced, not kept.
        /// </summary>
        internal void AddOrUpdateAgentConnectionID(string a_agentConnectionID) {
            AgentConnectionID = a_agentConnectionID ?? string.Empty;
        }

        /// <summary>
        /// One-way: no method here sets Connected back to false.
        /// </summary>
        internal void SetAsConnected() {
            Connected = true;
        }

        internal void UpdateCaller(string a_name, string a_number) {

            // A null or empty number drops the whole update, including the name. A name-only
            // change has to use SetName instead.
            if (string.IsNullOrEmpty(a_number)) {
                return;
            }

            // A null name is stored as an empty string, as SetName does too.
            Name = a_name ?? "";
            Number = a_number;
        }

        internal void SetName(string a_name) {
            Name = a_name ?? "";
        }
    }

    /// <summary>
    /// Describes where a call goes after leaving a queue: either another queue or a plain number.
    /// The constructor used decides which fields are set.
    /// </summary>
    class CCQueuePostAction {

        internal Guid QueueID { get; private set; }
        internal Guid ContainerID { get; private set; }
        internal TargetType Type { get; private set; }
        internal string Number { get; private set; }
        internal Guid Gateway { get; private set; }
        internal string GatewayName { get; private set; }
        internal int Timeout { get; private set; }

        internal CCQueuePostAction(Guid a_queueID, Guid a_containerID, string a_gatewayName, Guid a_gateway) {
            Type = TargetType.OtherQueue;
            QueueID = a_queueID;
            ContainerID = a_containerID;
            GatewayName = a_gatewayName;
            Gateway = a_gateway;
            // Timeout is 0 for queue targets; only the number constructor takes a timeout.
            Timeout = 0;
        }

        internal CCQueuePostAction(string a_number, string a_gatewayName, Guid a_gateway, int a_timeout) {
            Type = TargetType.Number;
            Number = a_number;
            Gateway = a_gateway;
            GatewayName = a_gatewayName;
            Timeout = a_timeout;
        }

        /// <summary>
        /// For a queue target it joins the two Guids with "@" in the default hyphenated Guid
        /// format. For a number target it returns Number as stored.
        /// </summary>
        internal string GetTarget() {
            switch (Type) {
                case TargetType.OtherQueue:
                    return string.Format("{0}@{1}", QueueID, ContainerID);
                case TargetType.Number:
                    return Number;
                default:
                    return "";
            }
        }
    }


    /// <summary>
    /// Links a sound, by id, to how the queue uses it. ID is fixed at construction, while Usage has
    /// a public setter and can be changed later.
    /// </summary>
    class CCQueueSound {

        public Guid ID { get; private set; }
        public ATCallCenterSoundUsage Usage { get; set; }

        internal CCQueueSound(Guid a_id, ATCallCenterSoundUsage a_usage) {
            ID = a_id;
            Usage = a_usage;
        }
    }
}
