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

    #endregion
}
