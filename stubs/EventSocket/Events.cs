// Stand-in for the event types of the FreeSWITCH event-socket client library: not the library's code.
// Events are plain typed objects; a test or the example builds them with object initializers.
using System.Collections.Generic;

namespace FreeSwitch.EventSocket
{
    /// <summary>
    /// Event headers by name; a missing header reads as null.
    /// </summary>
    public class EventParameters : Dictionary<string, string>
    {
        public new string this[string a_name]
        {
            get { return TryGetValue(a_name, out string value) ? value : null; }
            set { base[a_name] = value; }
        }
    }

    /// <summary>
    /// Any event from the switch (a plain instance stands for a heartbeat).
    /// </summary>
    public class EventBase
    {
        public EventParameters AllParameters { get; } = new EventParameters();
    }

    public class CallerProfile
    {
        public string CallerIdNumber { get; set; }

        public string CalleeIdNumber { get; set; }

        public string RDNIS { get; set; }
    }

    /// <summary>
    /// A channel event with the call-center variables of its leg.
    /// </summary>
    public abstract class ChannelEvent : EventBase
    {
        public enum CallCenterLegSide
        {
            Inbound,
            Outbound
        }

        public bool IsAgentNameUuidMapEvent { get; set; }

        public string CallCenterQueue { get; set; }

        public string CallCenterAgent { get; set; }

        public string CallCenterAgentUuid { get; set; }

        public string CallCenterMemberSessionUuid { get; set; }

        public CallerProfile Caller { get; set; }
    }

    public class EventChannelProgress : ChannelEvent
    {
    }

    public class EventChannelAnswer : ChannelEvent
    {
    }

    /// <summary>
    /// CHANNEL_CREATE; a loopback leg has the header "Channel-Name" = "loopback/…".
    /// </summary>
    public class EventChannelCreate : ChannelEvent
    {
    }

    public class EventCallUpdate : ChannelEvent
    {
        public string UserAgentString { get; set; }

        /// <summary>"RECV" or "SEND".</summary>
        public string BridgedDirection { get; set; }

        public string UniqueId { get; set; }

        public CallCenterLegSide CallCenterCallSide { get; set; }

        public string PartnerNumber { get; set; }

        public string CallCenterMemberUuid { get; set; }

        public string SipProfileName { get; set; }

        public string CnoID { get; set; }
    }

    public class EventRecordStop : ChannelEvent
    {
        public string FilePath { get; set; }

        public string CalleeName { get; set; }

        public CallerProfile OtherLeg { get; set; }

        public long FileSizeBytes { get; set; }

        public long DurationMs { get; set; }
    }

    public class EventCalberelDevice : EventBase
    {
    }

    public enum LoopbackType
    {
        Other,
        Agent
    }

    public class LoopbackInfo
    {
        public LoopbackType Type { get; private set; }

        /// <summary>
        /// Null unless the channel is a loopback leg; a leg with a call-center agent is of type Agent.
        /// </summary>
        public static LoopbackInfo Parse(EventChannelCreate a_event)
        {
            string channel = a_event?.AllParameters["Channel-Name"];
            if (channel == null || !channel.StartsWith("loopback/"))
            {
                return null;
            }
            return new LoopbackInfo { Type = string.IsNullOrEmpty(a_event.CallCenterAgent) ? LoopbackType.Other : LoopbackType.Agent };
        }
    }
}

namespace FreeSwitch.EventSocket.General.CallCenter
{
    /// <summary>
    /// The CC-Action of a callcenter::info event (wire text with '-' as '_').
    /// </summary>
    public enum enumCcAction
    {
        agent_add,
        agent_status,
        agent_state,
        agent_contact,
        agent_offering,
        abandoned,
        tier_state_change,
        members_count,
        member_queue_start,
        member_queue_end,
        member_queue_out_of_working_hours,
        member_fallback_fwd,
        queue_modify,
        DTMF,
        bridge_agent_start,
        bridge_agent_end,
        bridge_agent_fail
    }

    /// <summary>
    /// OnBreak is the break the module sets; On_Break is the switch's automatic break.
    /// </summary>
    public enum enumCcAgentStatus
    {
        None,
        Logged_Out,
        Available,
        Available_On_Demand,
        OnBreak,
        On_Break
    }

    public enum enumCcAgentState
    {
        None,
        Waiting,
        Receiving,
        In_a_queue_call,
        Wrap_up
    }

    /// <summary>
    /// CUSTOM callcenter::info. Times are Unix seconds.
    /// </summary>
    public class EventCallcenterInfo : EventBase
    {
        public enumCcAction CcAction { get; set; }

        public string CcQueue { get; set; }

        public string CcAgent { get; set; }

        public enumCcAgentStatus CcAgentStatus { get; set; }

        public enumCcAgentState CcAgentState { get; set; }

        public string CcAgentContact { get; set; }

        public string CcAgentUuid { get; set; }

        public string AgentCalleeId { get; set; }

        public string CcMemberUuid { get; set; }

        public string CcMemberSessionUuid { get; set; }

        public string CcMemberCidName { get; set; }

        public string CcMemberCidNumber { get; set; }

        public string CcMemberFallbackFwdDest { get; set; }

        public string CalledQueueNumber { get; set; }

        public string SipProfileName { get; set; }

        public string CnoID { get; set; }

        public string CcCount { get; set; }

        public string CcCause { get; set; }

        public string CcHangupCause { get; set; }

        public string CcCancelReason { get; set; }

        public string TransferDestination { get; set; }

        public double CcMemberJoinedTime { get; set; }

        public double CcMemberLeavingTime { get; set; }

        public double CcAgentCalledTime { get; set; }

        public double CcAgentAnsweredTime { get; set; }

        public double CcBridgeTerminatedTime { get; set; }

        public double CcAgentAbortedTime { get; set; }
    }
}
