using System;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Base of the agent events that the XCC connection raises (FireAgentEvent).
    /// </summary>
    internal class CCAgentEventArgs : EventArgs
    {
        /// <summary>
        /// Only the concrete subclasses create events, and each fixes its own AgentEventType.
        /// </summary>
        protected CCAgentEventArgs(string a_name, AgentEventType a_type)
        {
            Name = a_name;
            Type = a_type;
        }

        /// <summary>
        /// The agent's name on the switch.
        /// </summary>
        public string Name { get; private set; }
        public AgentEventType Type { get; private set; }
    }

    /// <summary>
    /// Messages of the module.
    /// </summary>
    internal static class StringHelper
    {
        internal static string AgentHasNoAnyDeviceLineResourceString { get; } = "The agent has no AnyDevice line.";
    }

    /// <summary>
    /// Why an agent's queue assignment was given or taken.
    /// </summary>
    internal enum LogOutReason
    {
        NotSpecified
    }

    /// <summary>
    /// An agent's assignment to one queue, passed to CCAgent.SyncAgent.
    /// </summary>
    internal class CCQueueAgentInfoDTO
    {
        public Guid QueueID { get; set; }
        public int Position { get; set; }
        public bool AddAutomatically { get; set; }
        public LogOutReason Reason { get; set; }
    }

    /// <summary>
    /// An agent to create on the lower layer.
    /// </summary>
    internal class QueueAgentDTO
    {
        public string AgentName { get; set; }
    }
}
