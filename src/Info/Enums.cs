using System;

namespace CALBEREL.Atlas.CallCenter.Info
{
    /// <summary>
    /// What happened to a queue call after it left the queue.
    /// </summary>
    public enum ATCallCenterAftermathCause
    {
        UNDEFINED = 0,
        FALLBACK
    }

    /// <summary>
    /// Why an agent leg of a queue call ended; same names and order as AgentEndCause.
    /// </summary>
    public enum ATCallCenterAgentEndCause
    {
        None = 0,
        Error,
        Rejected,
        Timeout,
        LoseRace,
        Success,
        OriginatorCancel,
        NormalClearing
    }

    /// <summary>
    /// Log-in status of an agent; Ready is not 0, so an unset status is not ready.
    /// </summary>
    public enum ATCallCenterAgentStatus
    {
        Ready = 1
    }

    /// <summary>
    /// Kind of caller of a queue call.
    /// </summary>
    public enum ATCallCenterCallType
    {
        PHONE = 0,
        InternalCall,
        ExternalCall,
        Error
    }

    /// <summary>
    /// What changed on a container.
    /// </summary>
    public enum ATCallCenterContainerChanges
    {
        Name = 1
    }

    /// <summary>
    /// Why a queue call info event is sent.
    /// </summary>
    public enum ATCallCenterInfoEventChangedFlags
    {
        End = 1,
        EndInfo = 2
    }

    /// <summary>
    /// Journal entries configured for a queue.
    /// </summary>
    [Flags]
    public enum ATCallCenterJournalDetails
    {
        StateChanged = 0x1,
        NewConnection = 0x2,
        MissedConnectionsStatus = 0x4
    }

    /// <summary>
    /// Journal entries a queue call info asks the client to write; built from ATCallCenterJournalDetails.
    /// </summary>
    [Flags]
    public enum ATCallCenterJournalInfoControl
    {
        None = 0x0,
        StateChangeEvent = 0x1,
        NewConnectionEvent = 0x2,
        MissedConnectionsOverview = 0x4
    }

    /// <summary>
    /// Kind of a queue action detail (ATCallCenterQueueActionDetail.ActionType).
    /// </summary>
    public enum ATCallCenterQueueChangeAction
    {
        AddAgentsAutomatically = 1,
        AddAgents,
        UpdateAgent,
        RemoveAgent,
        ChangeStrategy
    }

    /// <summary>
    /// Why a queue call ended; QueueEndCause's names and order, plus OutOfWorkingHours.
    /// </summary>
    public enum ATCallCenterQueueEndCause
    {
        None = 0,
        Error,
        CanceledByCaller,
        TimeoutNoAgent,
        Timeout,
        NormalClearing,
        Redirected,
        Transferred,
        OutOfWorkingHours
    }
}

namespace CALBEREL.Atlas.CallCenter.Srv
{
    /// <summary>
    /// A single day of the week as clients see it (the module's own DayOfWeek is a set of days).
    /// </summary>
    public enum DayOfWeek
    {
        Sunday,
        Monday,
        Tuesday,
        Wednesday,
        Thursday,
        Friday,
        Saturday
    }
}
