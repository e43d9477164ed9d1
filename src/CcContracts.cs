using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// One bit per day so a set of days fits in one value, e.g. Monday | Friday = 0x22. There is no
    /// zero member, so an empty set is an unnamed 0. Inside this namespace this type takes
    /// precedence over System.DayOfWeek.
    /// </summary>
    [Flags]
    internal enum DayOfWeek
    {
        Sunday = 0x1,       // Sonntag
        Monday = 0x2,
        Tuesday = 0x4,
        Wednesday = 0x8,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40
    }

    public enum AgentState
    {
        Unknown = 0,
        Available = 1,
        AvailableWithWrapUp = 2,
        LoggedOut = 3,
        OnBreak = 4,
        WrapUp = 5,
        Receiving = 6,
        InAQueueCall = 7
    }

    // The reasons for setting a state

    enum AgentStateCause
    {
        Unknown = 0,
        Initial = 1,		// initial state after login
        Manual = 2,
        Automatic = 3,
        AutoBreak = 4,
        NoAnyDeviceLine = 5
    }

    // The reasons for change of user's availability state
    public enum AgentChangeStateCause
    {
        Standard = 0,                       // normal state change event
        AutoBreak = 1,                       // trigger for automatic break set through detection of unavailability and disruption of notification
        AutoBreakRollback = 2,               // trigger for automatic break set on nonavailability detection is taken back
        NoAnyDeviceLine = 3,                  // no line configured for no-answer 
        NoLicense = 4                        // Licensed users exhausted
    }

    /// <summary>
    /// The numbers here are shifted by one against AgentChangeStateCause because of XccAutoWrapup,
    /// e.g. AutoBreak is 2 here but 1 there. Convert between the two by name, never by numeric
    /// cast.
    /// </summary>
    enum InternalAgentChangeStateCause
    {
        Standard = 0,                       // normal state change event
        XccAutoWrapup = 1,                  // trigger for change state to available with wrapup
        AutoBreak = 2,                       // trigger for automatic break set through detection of unavailability and disruption of notification
        AutoBreakRollback = 3,               // trigger for automatic break set on nonavailability detection is taken back
        NoAnyDeviceLine = 4,                  // no line configured for no-answer 
        NoLicense = 5                         // Licensed users exhausted
    }

    internal enum AgentBreakCause
    {
        Unknown = 0,
        Redirected = 1,
        Transferred = 2
    }

    public enum AgentEventType
    {
        Unknown = 0,
        StateChanged = 1,
        ContactChanged = 2,
        Removed = 3,
        Added = 4
    }

    [Flags]
    internal enum AgentParameterChangeStatus
    {
        Unknown = 0x0,
        AgentCallTimeoutChanged = 0x1,
        AgentRejectDelayTimeChanged = 0x2,
        AgentBusyDelayTimeChanged = 0x4,
        AgentNoAnswerDelayTimeChanged = 0x8,
        /// <summary>
        /// Combines 0x2 | 0x4 | 0x8 = 0xE. Test it with (status &amp; AnyDelayTimeParameterChanged)
        /// != 0 to mean any of them, since HasFlag would require all three.
        /// </summary>
        AnyDelayTimeParameterChanged = AgentRejectDelayTimeChanged | AgentBusyDelayTimeChanged | AgentNoAnswerDelayTimeChanged
    }

    public enum QueueEndCause
    {
        None = 0,
        Error = 1,
        CanceledByCaller = 2,
        TimeoutNoAgent = 3,
        Timeout = 4,
        NormalClearing = 5,
        Redirected = 6,                 // Forwarded to an other queue or external party
        Transferred = 7                 // transferred to an agent
    }

    internal enum QueueEventType
    {
        Unknown = 0,
        StateChanged = 1,
        MemberStart = 2,
        MemberEnd = 3,
        MemberCount = 4,
        MemberOutOfWorkingHours = 5,
        MemberFallbackFwd = 6,
        AgentOffering = 7,
        AgentBridgeStart = 8,
        AgentBridgeEnd = 9,
        AgentBridgeFail = 10,
        AgentRemoved = 11,
        AgentAdded = 12,
        MemberAgentUuidMap = 13,
        RecordStop = 14,
        MemberCallerNoUpdate = 15
    }

    /// <summary>
    /// Discribes why the status has been changed to wrapup
    /// </summary>
    public enum AgentEndCause
    {
        None = 0,

        Error = 1,
        Rejected = 2,
        Timeout = 3,
        LoseRace = 4,
        Success = 5,
        OriginatorCancel = 6,
        NormalClearing = 7
    }

    public enum SessionEventType
    {
        Unknown = 0,
        Container = 1,
        Queue = 2,
        Agent = 3,
        User = 4,
        Result = 5
    }

    internal enum SoundUsage
    {
        Unknown = 0,
        Greeting = 1,
        Waiting = 2,
        Jingle = 3,
        Fallback = 4,
        Exit = 5,
        Exclusion = 6
    }

    /// <summary>
    /// Values from Seconds30 upward are durations in seconds, e.g. Minutes2 = 120. None (0) and
    /// Manual (1) are not durations and must be excluded before using a value as seconds.
    /// </summary>
    public enum WrapupMode
    {
        None = 0,
        Manual = 1,
        Seconds30 = 30,
        Minutes1 = 60,
        Seconds90 = 90,
        Minutes2 = 120,
        Minutes3 = 180,
        Minutes4 = 240,
        Minutes5 = 300,
        Minutes10 = 600,
        Minutes15 = 900,
        Minutes30 = 1800,
        Hours1 = 3600
    }

    /// <summary>
    /// Flags combine, e.g. ChangeState | StartTimer = 0x5.
    /// </summary>
    [Flags]
    internal enum WrapupTodo
    {
        // do not change state
        Nothing = 0x0,

        // user changed his availability state
        ChangeState = 0x1,

        // do not notify the application layer about the state change
        DoNotFireEvent = 0x2,

        // start a timer
        StartTimer = 0x4,

        // stop the current timer
        StopTimer = 0x8
    };

    /// <summary>
    /// Uses the same seconds encoding as WrapupMode but with fewer members. Casting
    /// WrapupMode.Seconds90 to this type gives 90, which has no name here.
    /// </summary>
    public enum PostProcessingTime
    {
        None = 0,
        Manual = 1,
        Seconds30 = 30,
        Minutes1 = 60,
        Minutes5 = 300,
        Minutes10 = 600,
        Minutes15 = 900,
        Minutes30 = 1800,
        Hours1 = 3600
    }

    enum QueueState
    {
        Unknown = 0,
        Loaded = 1,
        Unloaded = 2,
    }

    public enum PostActionType
    {
        Unknown = 0,
        InsideBusiness = 1,
        OutsideBusiness = 2
    }

    enum TargetType
    {
        Unknown = 0,
        OtherQueue = 1,
        Number = 2
    }

    internal enum QueueGwChangedEventType
    {
        CallingNumberRemoved = 0,
        CallingNumberUpdate = 1,
        GatewayRemoved = 2
    }

    enum ModuleEventType
    {
        State = 0,
    }

    [Flags]
    enum ModuleState
    {
        Unknown = 0x0,
        DbUp = 0x1,
        DbDown = 0x2,
        XccUp = 0x4,
        XccDown = 0x8,
        /// <summary>
        /// DbUp + XccUp equals DbUp | XccUp = 0x5 because the bits are distinct. Test it with
        /// (state &amp; CompleteUp) == CompleteUp.
        /// </summary>
        CompleteUp = DbUp + XccUp 
    }
}
