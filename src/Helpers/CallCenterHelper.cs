using System;
using CALBEREL.Atlas.CallCenter.API;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Extension conversions from the client contracts to the module's own values.
    /// </summary>
    internal static class CallCenterHelper
    {
        #region Methods

        /// <summary>
        /// Same mapping as CCHelper.ATCallCenterAgentSimpleStateToAgentState; NotReachable, which
        /// the agent cannot take calls in, is requested as OnBreak.
        /// </summary>
        internal static AgentState ATCallCenterAgentSimpleStateToAgentState(this ATCallCenterAgentSimpleState a_state)
        {
            if (a_state == ATCallCenterAgentSimpleState.NotReachable)
            {
                return AgentState.OnBreak;
            }

            return CCHelper.ATCallCenterAgentSimpleStateToAgentState(a_state);
        }

        /// <summary>
        /// Same mapping as CCHelper.ATCallCenterAgentChangeStateCauseToAgentChangeStateCause.
        /// </summary>
        internal static AgentChangeStateCause ATCallCenterAgentChangeStateCauseToAgentChangeStateCause(this ATCallCenterAgentChangeStateCause a_cause)
        {
            return CCHelper.ATCallCenterAgentChangeStateCauseToAgentChangeStateCause(a_cause);
        }

        /// <summary>
        /// A queue may switch strategy only when its capabilities include ChangeStrategy, and only
        /// to a defined strategy.
        /// </summary>
        internal static bool CanSetStrategy(this ATCallCenterQueueCaps a_caps, ATCallCenterQueueStrategy a_strategy)
        {
            return (a_caps & ATCallCenterQueueCaps.ChangeStrategy) != 0
                && Enum.IsDefined(typeof(ATCallCenterQueueStrategy), a_strategy);
        }

        #endregion
    }
}
