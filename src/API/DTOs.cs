using System;
using System.Collections.Generic;
using CALBEREL.Atlas.CallCenter.Info;

namespace CALBEREL.Atlas.CallCenter.API
{
    #region DTOs

    /// <summary>
    /// An agent as clients see it.
    /// </summary>
    public class ATCallCenterAgentDTO
    {
        public string DisplayName { get; set; }
        public ATCallCenterAgentCaps Capabilities { get; set; }
        public ATCallCenterAgentCaps MaxCapabilities { get; set; }
        public ATCallCenterAgentSimpleState State { get; set; }
        public string Contact { get; set; }
        public ATUri XmppAddress { get; set; }
        public ATGuid UserGuid { get; set; }
        public ATCallCenterCallDTO Call { get; set; }
        public List<(Guid queueID, int Level, int Position)> QueueAgents { get; set; }

        /// <summary>
        /// Requested position in a queue; old clients do not send it (forced to 0).
        /// </summary>
        public int QueueAgentPosition { get; private set; }
    }

    /// <summary>
    /// A queue call as clients see it.
    /// </summary>
    public class ATCallCenterCallDTO
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public DateTime JoinedTime { get; set; }
        public bool Connected { get; set; }
    }

    /// <summary>
    /// Snapshot of a user's call-center view.
    /// </summary>
    public class ATCallCenterUserDTO
    {
        public string DisplayName { get; set; }
        public ATUri XmppAddress { get; set; }
        public List<ATCallCenterContainerDTO> Container { get; set; }
        public bool HasLicense { get; set; }
    }

    /// <summary>
    /// Agent and event lists sent compressed in a result.
    /// </summary>
    public class ATCallCenterDataListDTO
    {
        public string[] AgentList { get; set; }
        public string[] EventList { get; set; }
    }

    #endregion

    #region Queue member call info

    /// <summary>
    /// Handle of a queue call.
    /// </summary>
    public class ATCallCenterCallHandle
    {
        public ATCallCenterCallHandle(object a_reference, object a_owner)
        {
            Reference = a_reference;
            Owner = a_owner;
        }

        public object Reference { get; private set; }
        public object Owner { get; private set; }
    }

    /// <summary>
    /// Connection and talking state of a queue call.
    /// </summary>
    public class ATCallCenterQueueCallState
    {
        public object ConnectionState { get; set; }
        public ATCallCenterCallTalkingState TalkingState { get; set; }
    }

    /// <summary>
    /// Common part of the queue member call infos.
    /// </summary>
    public abstract class ATCallCenterQueueMemberInfo : EventArgs
    {
        public ATCallCenterCallHandle Handle { get; set; }
        public object State { get; set; }
        public string LowerUUID { get; set; }
        public object Timestamp { get; set; }
        public object QueueUserUuid { get; set; }
    }

    public class ATCallCenterQueueMemberAgentOfferingInfo : ATCallCenterQueueMemberInfo
    {
        public string AgentName { get; set; }
    }

    public class ATCallCenterQueueMemberAgentBridgeStartInfo : ATCallCenterQueueMemberInfo
    {
        public string AgentName { get; set; }
    }

    public class ATCallCenterQueueMemberAgentBridgeFailInfo : ATCallCenterQueueMemberInfo
    {
        public string AgentName { get; set; }
    }

    public class ATCallCenterQueueMemberAgentBridgeEndInfo : ATCallCenterQueueMemberInfo
    {
        public string AgentName { get; set; }
        public object Reason { get; set; }
    }

    public class ATCallCenterQueueMemberEndInfo : ATCallCenterQueueMemberInfo
    {
        public QueueEndCause Cause { get; set; }
        public object CallTime { get; set; }
        public string MemberName { get; set; }
        public string MemberNumber { get; set; }
        public object MemberLanguage { get; set; }
        public object MemberPriority { get; set; }
        public object QueueingTime { get; set; }
        public string XccMemberUuid { get; set; }
        public string XccMemberSessionUuid { get; set; }
    }

    #endregion
}
