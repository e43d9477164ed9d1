/*
 * Tracks one call-center agent of a user: its state, contact, current call and its per-queue
 * entries keyed by queue ID. Capabilities are derived from State by UpdateCaps, which runs in the
 * constructor and after every ChangeState, and are cut down to the fixed MaxCapabilities mask.
 * Queue entries live in the concurrent Queues dictionary and can be added, overwritten, updated or
 * removed; position and reason updates for queue IDs the agent doesn't hold are ignored.
 * GetAgentDto takes a snapshot of all of this for the outside, with each queue entry flattened
 * into an (ID, level, position) tuple.
 */
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.CallCenter.Objects;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;


namespace CALBEREL.Atlas.CallCenter
{
    internal class CCAgent
    {
        public CCAgent(CCContainerUser a_user,
                       ConcurrentDictionary <Guid, CCQueueAgent> a_queues = null,
                       AgentState a_state = AgentState.LoggedOut,
                       CCQueueCall a_call = null)
        {
            // A missing user is rejected here because Name, ToString and GetAgentDto all
            // dereference User without checking it.
            User = a_user ?? throw new ArgumentNullException("a_user");
            State = a_state;
            // A passed-in dictionary is kept by reference, so the caller and this agent see the
            // same queue entries; without one, the agent starts with an empty dictionary.
            Queues = a_queues ?? new ConcurrentDictionary<Guid, CCQueueAgent>();
            m_queues = new ConcurrentDictionary<string, List<string>>();
            Call = a_call;
            // Upper bound for Capabilities: any flag UpdateCaps grants outside this mask is
            // dropped.
            MaxCapabilities = ATCallCenterAgentCaps.CollectAfterCallwork|
                              ATCallCenterAgentCaps.AssignQueueCall |
                              ATCallCenterAgentCaps.OutboundCall |
                              ATCallCenterAgentCaps.ChangeAgentState |
                              ATCallCenterAgentCaps.AcceptOutboundApprove;

            // This must run after MaxCapabilities is set: the mask would still be zero before
            // that, and every capability would be dropped.
            UpdateCaps();
        }

        public ATCallCenterAgentCaps Capabilities { get; private set; }
        public ATCallCenterAgentCaps MaxCapabilities { get; private set; }
        public AgentState State { get; private set; }
        public string Contact { get; private set; }
        public CCQueueCall Call { get; private set; }
        public CCContainerUser User { get; private set; }

        internal ConcurrentDictionary<string, List<string>> m_queues; //queue guid, list of contacts

        public string Name
        {
            get { return User.XPhoneXmppAddress.Value; }
        }

        /// <summary>
        /// The agent's name on the lower layer.
        /// </summary>
        public string LowerName
        {
            get { return Name; }
        }

        /// <summary>
        /// A logged-in agent is ready for queue calls.
        /// </summary>
        public ATCallCenterAgentStatus Status
        {
            // LoggedOut maps to the enum's default (zero) value, and every other state, including
            // OnBreak and WrapUp, reports Ready.
            get { return State == AgentState.LoggedOut ? default(ATCallCenterAgentStatus) : ATCallCenterAgentStatus.Ready; }
        }

        internal enum ENTITY_TYPE
        {
            SIMPLE
        }

        /// <summary>
        /// Assigns the agent to the queue at the position and makes it the user's agent.
        /// </summary>
        public void SetQueueAssign(CCQueue a_queue, int a_position, LogOutReason a_reason)
        {
            // This overwrites any existing entry for the queue, so a repeated assignment replaces
            // the old position and reason; the first constructor argument is always 1 here.
            Queues[a_queue.ID] = new CCQueueAgent(1, a_position, a_queue) { Reason = a_reason };
            // SetAgent is called only when the user holds a different agent object, so a repeated
            // assignment doesn't register the agent again.
            if (User.Agent != this)
            {
                User.SetAgent(this);
            }
        }

        public void SetQueuePosition(Guid a_queueID, int a_position)
        {
            // An unknown queue ID is ignored silently, and no entry is created.
            if (Queues.TryGetValue(a_queueID, out CCQueueAgent queueAgent))
            {
                queueAgent.Position = a_position;
            }
        }

        public void SyncAgent(CCQueueAgentInfoDTO a_info)
        {
            // Position and reason from the DTO are applied only to a queue the agent already
            // holds; a DTO for any other queue is dropped.
            if (Queues.TryGetValue(a_info.QueueID, out CCQueueAgent queueAgent))
            {
                queueAgent.Position = a_info.Position;
                queueAgent.Reason = a_info.Reason;
            }
        }

        public ATCallCenterAgentDTO CreateExternalDTO(ENTITY_TYPE a_type)
        {
            // Every ENTITY_TYPE value yields the same full DTO.
            return GetAgentDto();
        }

        public QueueAgentDTO CreateLowerDTO()
        {
            return new QueueAgentDTO { AgentName = LowerName };
        }

        public List<CCQueueAgent> GetQueues()
        {
            // This returns a copy of the current values, so a caller can iterate over it while
            // other threads change the dictionary.
            return Queues.Values.ToList();
        }

        internal ConcurrentDictionary<Guid, CCQueueAgent> Queues { get; private set; } 
        public bool TryAddQueue(CCQueueAgent a_queue)
        {
            // Entries are keyed by the queue's own ID; on a duplicate this returns false and keeps
            // the existing entry, whereas SetQueueAssign overwrites it.
            return Queues.TryAdd(a_queue.Queue.ID, a_queue);           
        }

        public bool TryGetQueue(Guid a_queueID, out CCQueueAgent a_queue)
        {
            return Queues.TryGetValue(a_queueID, out a_queue);
        }

        public bool TryRemoveQueue(Guid a_queueID, out CCQueueAgent a_queue)
        {
            return Queues.TryRemove(a_queueID, out a_queue);
        }

        public void ChangeState(AgentState a_state)
        {
            State = a_state;
            // Capabilities are recomputed on each state change so that they never lag behind
            // State.
            UpdateCaps();
        }

        public void SetCall(CCQueueCall a_call)
        {
            // Only the call is stored here; Capabilities depend on State alone and stay unchanged.
            Call = a_call;
        }

        private void UpdateCaps()
        {
            // AssignQueueCall is granted in every state, and a state with no case below keeps only
            // this flag.
            ATCallCenterAgentCaps caps = ATCallCenterAgentCaps.AssignQueueCall;
            switch (State)
            {
                case AgentState.Available:
                    caps |= ATCallCenterAgentCaps.ChangeAgentState | ATCallCenterAgentCaps.CollectAfterCallwork | ATCallCenterAgentCaps.OutboundCall;
                    break;
                case AgentState.LoggedOut:
                    caps |= ATCallCenterAgentCaps.AcceptOutboundApprove | ATCallCenterAgentCaps.OutboundCall;
                    break;
                case AgentState.OnBreak:
                    caps |= ATCallCenterAgentCaps.AcceptOutboundApprove | ATCallCenterAgentCaps.CollectAfterCallwork;
                    break;
                case AgentState.WrapUp:
                    caps |= ATCallCenterAgentCaps.ChangeAgentState | ATCallCenterAgentCaps.CollectAfterCallwork | ATCallCenterAgentCaps.AcceptOutboundApprove;
                    break;
                case AgentState.Receiving:
                    caps |= ATCallCenterAgentCaps.CollectAfterCallwork | ATCallCenterAgentCaps.ChangeAgentState | ATCallCenterAgentCaps.OutboundCall;
                    break;
                // For example, InAQueueCall yields just AssignQueueCall and CollectAfterCallwork.
                case AgentState.InAQueueCall:
                    caps |= ATCallCenterAgentCaps.CollectAfterCallwork;
                    break;
            }

            // Example: Available yields AssignQueueCall, ChangeAgentState, CollectAfterCallwork
            // and OutboundCall; masking keeps them all.
            Capabilities = caps & MaxCapabilities;

        }

        public void ChangeContact(string a_contact)
        {
            Contact = a_contact;
        }

        public override string ToString()
        {
            return "[" + Name + "]";
        }

        internal ATCallCenterAgentDTO GetAgentDto()
        {
            List<(Guid queueID,
                  int Level,
                  int Position)> queueData = new List<(Guid queueID,
                                                       int Level,
                                                       int Position)>();
            // Each queue entry becomes an (ID, level, position) tuple, in the dictionary's
            // enumeration order, which is unspecified.
            foreach (var qPair in Queues)
            {
                queueData.Add((qPair.Key,
                              qPair.Value.Level,
                              qPair.Value.Position));
            }

            // The DTO's Call is null when the agent has no call, and State is translated by
            // CCHelper into the external simple state.
            return new ATCallCenterAgentDTO()
            {
                DisplayName = User.XPhoneDisplayName,
                Capabilities = Capabilities,
                MaxCapabilities = MaxCapabilities,
                State = CCHelper.AgentStateToATCallCenterAgentSimpleState(State),
                Contact = Contact,
                XmppAddress = new ATUri(Name, ATUri.UriKind.User),
                UserGuid = User.XPhoneUserGuid,
                Call = Call?.GetCallDto(),
                QueueAgents = queueData
            };
        }
    }
}
