/*
 * Declares the contract for a lower-layer connection: a LowerState value, three events, and
 * commands that configure containers and queues and manage agents. Queues and agents are addressed
 * by name strings. Most commands report their outcome through an optional
 * Action<ResponseEventArgs> callback that defaults to null, while the agent methods at the end
 * return Task<ResponseEventArgs> instead.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Unknown is 0, so a LowerState field that is never assigned reads as Unknown.
    /// </summary>
    enum LowerState
    {
        Unknown = 0,
        Up = 1,
        Down = 2
    }

    interface ICallCenterLowerConnection
    {
        void Init();

        Guid XccSatelliteId { get; }

        LowerState State { get; }

        /// <summary>
        /// All three events use plain EventHandler, so subscribers receive EventArgs and must cast
        /// to the concrete payload type themselves.
        /// </summary>
        event EventHandler OnStatusEvent;

        event EventHandler OnAgentEvent;

        event EventHandler OnQueueEvent;

        void ConfigCleanUp(Action<ResponseEventArgs> a_action = null);

        // Remove container config
        void ContainerRemoveConfig(string a_containerName, Action<ResponseEventArgs> a_action = null);

        // queue stuff
        void QueueRemoveConfig(string a_queueName, Action<ResponseEventArgs> a_action = null);

        // add/update queue config
        void QueueAddOrUpdateParams(string a_queueName, Dictionary<string, string> a_params, Action<ResponseEventArgs> a_action = null);
      

        // Set queue sound config and fallback actions
        void QueueSetAvailabilityBase(string a_queueName, bool a_recordingEnabled, List<CCQueueSound> a_sounds, List<CCQueuePostAction> a_fallbackInBusiness, List<CCQueuePostAction> a_fallbackOutOfBusiness, Action<ResponseEventArgs> a_action = null);
        // Set availability state of a queue
        void QueueSetAvailabilityState(string a_queueName, bool a_setToAvailable, Guid a_exclusionSound, Action<ResponseEventArgs> a_action = null);

        // load a  queue
        void QueueLoad(string a_queueName, Action<ResponseEventArgs> a_action = null);
        
        // unload a  queue
        void QueueUnload(string a_queueName, Action<ResponseEventArgs> a_action = null);

        void QueueReload(string a_queueName, Action<ResponseEventArgs> a_action = null);

        /// <summary>
        /// When omitted, level and position both default to 1.
        /// </summary>
        void QueueAddAgent(string a_queueName, string a_agentName, Int32 a_level = 1, Int32 a_position = 1, Action<ResponseEventArgs> a_action = null);

        void QueueUpdateAgent(string a_queueName, string a_agentName, Int32 a_level = 1, Int32 a_position = 1, Action<ResponseEventArgs> a_action = null);

        /// <summary>
        /// By default the agent is removed from this queue only, since a_removeAgentComplete
        /// defaults to false.
        /// </summary>
        void QueueRemoveAgent(string a_queueName, string a_agentName, bool a_removeAgentComplete = false, Action<ResponseEventArgs> a_action = null);

        void AgentSetState(string a_agentName, AgentState a_state, AgentChangeStateCause a_stateCause, Action<ResponseEventArgs> a_action = null);

        /// <summary>
        /// The call timeout is passed as a string, not as a number.
        /// </summary>
        void AgentSetContact(string a_agentName, string a_contact, string a_callTimeout, Action<ResponseEventArgs> a_action = null);

        void AgentBreakCall(string a_agentName, string a_agentCallID, string a_memberCallID, AgentBreakCause a_cause, string a_newDestination, Action<ResponseEventArgs> a_action = null);

        void AgentSetParams(string a_agentName, Dictionary<string, string> a_params, Action<ResponseEventArgs> a_action = null);

        // queue agents, answered as tasks
        Task<ResponseEventArgs> AgentCreateAsync(QueueAgentDTO a_agent);

        /// <summary>
        /// Unlike QueueAddAgent, this variant has no level parameter and requires the position.
        /// </summary>
        Task<ResponseEventArgs> QueueAddAgentAsync(string a_queueName, string a_agentName, int a_position);

        Task<ResponseEventArgs> AgentLoginAsync(string a_agentName);

        /// <summary>
        /// Here a_removeAgentComplete has no default and must always be passed.
        /// </summary>
        Task<ResponseEventArgs> QueueRemoveAgentAsync(string a_queueName, string a_agentName, bool a_removeAgentComplete);

        Task<ResponseEventArgs> AgentDestroyAsync(string a_agentName);

        /// <summary>
        /// Changes only the position of an agent within a queue; there is no level parameter.
        /// </summary>
        Task<ResponseEventArgs> QueueChangeAgentPositionAsync(string a_queueName, string a_agentName, int a_position);

    }
}
