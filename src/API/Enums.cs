using System;

namespace CALBEREL.Atlas.CallCenter.API
{
    /// <summary>
    /// Simple agent state as clients see it; 1:1 with the module's AgentState, plus NotReachable.
    /// </summary>
    public enum ATCallCenterAgentSimpleState
    {
        Unknown = 0,
        Available,
        AvailableWithWrapUp,
        LoggedOut,
        OnBreak,
        WrapUp,
        Receiving,
        InAQueueCall,
        NotReachable
    }

    /// <summary>
    /// Cause of an agent state change requested by a client or by the module.
    /// </summary>
    public enum ATCallCenterAgentChangeStateCause
    {
        Unknown = 0,
        Standard,
        AutoBreak,
        AutoBreakRollback,
        NoAnyDeviceLine,
        ByUser,
        LogoutUserViaSuperVisor,
        OutboundCall,
        __ENUM_ATCALLCENTER_AGENT_STATE_CHANGE_CAUSE_OFFICE
    }

    /// <summary>
    /// Kind of an agent action detail.
    /// </summary>
    public enum ATCallCenterAgentChangeAction
    {
        State,
        Contact,
        Params
    }

    /// <summary>
    /// Bits of ATCallCenterAgentActionDetail.Mask; each action detail sets exactly its own bit.
    /// </summary>
    [Flags]
    public enum ATCallCenterAgentActionType
    {
        ChangeState = 1,
        ChangeContact = 2,
        ChangeParams = 4
    }

    /// <summary>
    /// Value of ATCallCenterQueueActionDetail.Mask for the queue actions that carry one; 0 = none of these.
    /// </summary>
    public enum ATCallCenterQueueActionType
    {
        RemoveAgents = 1,
        UpdateAgents = 2
    }

    /// <summary>
    /// What an agent may do.
    /// </summary>
    [Flags]
    public enum ATCallCenterAgentCaps
    {
        None = 0,
        AssignQueueCall = 1,
        ChangeAgentState = 2,
        CollectAfterCallwork = 4,
        OutboundCall = 8,
        AcceptOutboundApprove = 16
    }

    /// <summary>
    /// What a queue offers to clients.
    /// </summary>
    [Flags]
    public enum ATCallCenterQueueCaps
    {
        ListCalls = 1,
        AddRemoveAgents = 2,
        ListAgents = 4,
        ChangeStrategy = 8,
        ReportKPIsPosition = 16,
        ReportKPIsWaitingTime = 32,
        ReportKPIsValue = 64
    }

    /// <summary>
    /// Roles of a user in a container.
    /// </summary>
    [Flags]
    public enum ATCallCenterContainerUserRole
    {
        Agent = 1,
        Supervisor = 2
    }

    public enum ATCallCenterAgentEventType
    {
        None = 0,
        StateChanged,
        CapabilitiesChanged
    }

    public enum ATCallCenterContainerEventType
    {
        None = 0,
        Added,
        QueueAdded,
        QueueRemoved
    }

    public enum ATCallCenterUserEventType
    {
        None = 0,
        Added
    }

    /// <summary>
    /// Type of a queue event; None for events without one of the listed types.
    /// </summary>
    public enum ATCallCenterQueueEventType
    {
        None = 0,
        CurrentUserWaitingChanged,
        CurrentAgentWaitingChanged,
        CurrentUserTalkingChanged,
        CurrentAgentTalkingChanged,
        StateChanged,
        CallerChanged,
        CallerLongestWaitingTimeChanged,
        TotalWarningThresholdChanged,
        TotalAlarmThresholdChanged,
        IntervalChanged,
        StartTimeChanged,
        IntervalSteppingLimitChanged,
        IntervalStepChanged,
        ReportMetricDisplayOptionsChanged
    }

    public enum ATCallCenterQueueState
    {
        None = 0,
        Enabled,
        Disabled,
        DisabledNoCalledNumberGiven,
        DisabledNoAgentsLoggedIn,
        DisabledAgentsNotAvailable,
        Closed
    }

    /// <summary>
    /// Call distribution strategy of a queue.
    /// </summary>
    public enum ATCallCenterQueueStrategy
    {
        AllAtTheSameTime,
        LongestAgentIdle,
        RoundRobin,
        TopDown,
        AgentWithLeastTalkTime,
        AgentWithFewestCalls,
        SequentiallyByAgentOrder,
        Random,
        RingProgressively,
        Task,
        Focus,
        enumSkillsRandom,
        enumSkillsOrdered
    }

    public enum ATCallCenterSoundUsage
    {
        EnterQueue,
        Waiting,
        Music,
        MaintenanceMessage,
        QueueMaintenance,
        QueueMaintenanceFallback,
        RecordingInfo
    }

    public enum ATCallCenterForwardingTargetType
    {
        Queue
    }

    public enum ATCallCenterForwardingTimeType
    {
        InsideBusiness,
        OutsideBusiness
    }
}
