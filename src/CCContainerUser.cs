using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.Telephony;
using System;
using CALBEREL.Atlas.CallCenter.Info;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Roles of a user within a call-center context.
    /// </summary>
    [Flags]
    enum UserRole : byte
    {
        /// <summary>
        /// Unknown role (default).
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// SuperVisor role.
        /// </summary>
        SuperVisor = 1,

        /// <summary>
        /// ProspectiveAgent role. !For Call Center Agent Management!
        /// </summary>
        ProspectiveAgent = 4,

        /// <summary>
        /// Agent role.
        /// </summary>
        Agent = 2
    }

    /// <summary>
    /// Represents a user within a call-center context, 
    /// including roles (Agent, Supervisor).
    /// </summary>
    internal class CCContainerUser : CCBaseUserData
    {
        #region Constructor

        /// <summary>
        /// The role flags combine, so one user can hold several roles at once.
        /// </summary>
        public CCContainerUser(ATGuid a_xpUser, ATUri a_xmppAddress, string a_displayName, Action<EventArgs, SessionEventType> a_userAction, UserRole a_role = UserRole.Unknown)
            : base(a_xpUser, a_xmppAddress, a_displayName)
        {
            this.Agent = null;
            // The Agent flag is stripped because it must only be set together with a non-null
            // Agent through SetAgent; a role of Agent|SuperVisor (3) becomes SuperVisor (1).
            this.Role = a_role & (~UserRole.Agent);
            this.UserAction = a_userAction;
        }
        #endregion Constructor
        
        #region public DataMembers

        public CCAgent Agent { get; private set; }
        public UserRole Role { get; private set; }

        public Action<EventArgs, SessionEventType> UserAction { get; private set; }

        /// <summary>
        /// The user's key in the container and its queues.
        /// </summary>
        public ATUri ID
        {
            get { return XPhoneXmppAddress; }
        }

        public string Name
        {
            get { return XPhoneDisplayName; }
        }

        /// <summary>
        /// The queues of the user's agent; null while the user is no agent.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<Guid, Objects.CCQueueAgent> Queues
        {
            get { return Agent?.Queues; }
        }

        /// <summary>
        /// A user who may take the agent role is ready to be added to queues.
        /// </summary>
        public ATCallCenterAgentStatus LogInStatus
        {
            get { return IsProspectiveAgent ? ATCallCenterAgentStatus.Ready : default(ATCallCenterAgentStatus); }
        }
        #endregion public Members

        #region public Properties

        public void SetSuperVisor() { this.Role |= UserRole.SuperVisor; }
        public void RemoveSuperVisor() { this.Role &= (~UserRole.SuperVisor); }

        public void SetProspectiveAgent() { this.Role |= UserRole.ProspectiveAgent; }
        public void RemoveProspectiveAgent() { this.Role &= (~UserRole.ProspectiveAgent); }

        public void SetAgent(CCAgent a_agent)
        {
            this.Agent = a_agent ?? throw new ArgumentNullException(nameof(a_agent));
            // The agent counter is raised once per SetAgent call, so calling it twice without
            // RemoveAgent counts the agent twice.
            PerformanceCounterServices.Instance.IncCountOfAgents(this.Agent.User.XPhoneXmppAddress);
            this.Role |= UserRole.Agent;
        }

        public void RemoveAgent()
        {
            // Throws a NullReferenceException when no agent is set, so call only after SetAgent; a
            // second call without a new SetAgent fails the same way.
            PerformanceCounterServices.Instance.DecCountOfAgents(this.Agent.User.XPhoneXmppAddress);
            this.Agent = null;
            this.Role &= (~UserRole.Agent);
        }

        /// <summary>
        /// Is prospective agent yes or no?
        /// </summary>
        public bool IsProspectiveAgent
        {
            get { return (this.Role & UserRole.ProspectiveAgent) != 0; }
        }
        
        /// <summary>
        /// This User wanted to be a supervisor of the queue?
        /// </summary>
        public bool IsSuperVisor
        {
            get { return (this.Role & UserRole.SuperVisor) != 0; }
        }

        /// <summary>
        /// Is an Agent of the queue?
        /// </summary>
        public bool IsAgent
        {
            get { return (this.Role & UserRole.Agent) != 0; }
        }

        /// <summary>
        /// Is this User a member in Queue queueID?
        /// </summary>
        /// <param name="a_queueID"></param>
        /// <returns></returns>
        public bool IsAgentInQueue(Guid a_queueID)
        {
            // Is this User a Agent?
            if ((this.Role & UserRole.Agent) != 0)
            {
                // The Agent flag and the Agent reference are kept in step by SetAgent and
                // RemoveAgent; a mismatch is treated as a broken state, not as "not in queue".
                if (this.Agent == null)
                {
                    throw new ApplicationException($"{this} 'Role' is agent but 'Agent' is null!");
                }

                // An agent without any queue is also treated as a broken state instead of
                // returning false.
                if (this.Agent.Queues == null || this.Agent.Queues.Count == 0)
                {
                    throw new ApplicationException($"{this} User is agent, but 'Agent.Queues' is null or empty!");
                }

                // Yes, this user was added as Agent for the queue!
                return this.Agent.Queues.ContainsKey(a_queueID);
            }
            return false;
        }
        
        /// <summary>
        /// Is this user an agent and assigned to at least one queue?
        /// </summary>
        public bool IsQueueAgent
        {
            get
            {
                // Checks the Agent reference, not the Agent flag; both are changed together by
                // SetAgent and RemoveAgent.
                return Agent != null;
            }
        }

        #endregion public Methods

        #region public Methods

        /// <summary>
        /// Get the supervisor data of this user, or null if the user is no supervisor
        /// </summary>
        /// <returns></returns>
        public ATCallCenterSuperVisorDTO GetSuperVisorDTO()
        {
            // Only the SuperVisor flag decides this; a user may be supervisor and agent at the
            // same time.
            if (!this.IsSuperVisor)
                return null;

            return new ATCallCenterSuperVisorDTO()
            {
                XmppAddress   = this.XPhoneXmppAddress,
                DisplayName   = this.XPhoneDisplayName,
                UserGuid      = this.XPhoneUserGuid
            };
        }
        #endregion public Methods
    }
}
