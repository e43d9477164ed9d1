using System;
using System.Collections.Generic;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.ScheduleCollection.Public;

namespace CALBEREL.Atlas.CallCenter.Info
{
    /// <summary>
    /// A user of a container as clients see it.
    /// </summary>
    public class ATCallCenterBaseUserDTO
    {
        public ATUri XmppAddress { get; set; }
        public ATGuid UserGuid { get; set; }
    }

    /// <summary>
    /// A supervisor of a container.
    /// </summary>
    public class ATCallCenterSuperVisorDTO : ATCallCenterBaseUserDTO
    {
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A container with its supervisors, prospective agents and queues.
    /// </summary>
    public class ATCallCenterContainerDTO
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        public List<ATCallCenterSuperVisorDTO> SuperVisors { get; set; }
        public List<ATCallCenterBaseUserDTO> ProspectiveAgents { get; set; }
        public List<ATCallCenterQueueDTO> Queues { get; set; }
    }

    /// <summary>
    /// A queue as clients see it.
    /// </summary>
    public class ATCallCenterQueueDTO
    {
        public string DisplayName { get; set; }
        public Guid ID { get; set; }
        public ATUri XmppAddress { get; set; }
        public List<Tuple<string, string>> CallingNumberData { get; set; }
        public List<ATCallCenterAgentDTO> Agents { get; set; }
        public bool AddAgentsAutomatically { get; set; }
        public ATCallCenterQueueState State { get; set; }
        public ATCallCenterQueueStrategy Strategy { get; set; }
        public ATCallCenterQueueCaps MaxCapabilities { get; set; }
        public IATScheduledWeekConfig ScheduledWeekReadonly { get; set; }

        /// <summary>
        /// The schedule in the wrapper that old clients expect.
        /// </summary>
        public IATScheduledWeekConfig ScheduledWeek { get; set; }
        public List<ATCallCenterCallDTO> Caller { get; set; }
        public uint CriticalAvailableAgentThreshold { get; set; }
        public TimeSpan CriticalCallerWaitingTimeThreshold { get; set; }
        public uint CriticalCallerCountThreshold { get; set; }
    }

    /// <summary>
    /// One agent leg of a queue call, for the call journal.
    /// </summary>
    public class ATCallCenterQueueCallToAgentInfoData
    {
        public ATCallCenterQueueCallToAgentInfoData(ATGuid a_agent, DateTime a_offering, DateTime a_connected, DateTime a_end, DateTime a_endWrapUp, ATCallCenterAgentEndCause a_endCause)
        {
            Agent = a_agent;
            Offering = a_offering;
            Connected = a_connected;
            End = a_end;
            EndWrapUp = a_endWrapUp;
            EndCause = a_endCause;
        }

        public ATGuid Agent { get; private set; }
        public DateTime Offering { get; private set; }
        public DateTime Connected { get; private set; }
        public DateTime End { get; private set; }
        public DateTime EndWrapUp { get; private set; }
        public ATCallCenterAgentEndCause EndCause { get; private set; }
    }
}
