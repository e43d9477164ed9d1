namespace CALBEREL.Atlas.CallCenter.Lower.XCC
{
    using System;

    /// <summary>
    /// Contains an 32bit int as int container for flags, which represents reasons for state
    /// changes of the agent itself.
    /// Additionally it holds precessing reasons for state changes to access this until
    /// the state really change. Parse this state to the state change cause to do this.
    /// </summary>
    internal class XCCAgentStateChangeCause
    {
        #region private static variables

        /// <summary>
        /// Available_On_Demand is a none physical state but important for the system
        /// to trigger the state change chain for unser the first login action.
        /// </summary>
        private static readonly InternalAgentChangeStateCause m_availableOnDemand = (InternalAgentChangeStateCause)(1 << 1);
        /// <summary>
        /// AutoBreak indicates an system timeout while the agent stays in the available state.
        /// One potential receiving state of the agent is ok until the agent goes in AutoBreak.
        /// </summary>
        private static readonly InternalAgentChangeStateCause m_autoBreak = (InternalAgentChangeStateCause)(1 << 2);
        /// <summary>
        /// Standard state = one of the next 5 states
        /// agent made a break on purpose
        /// agent logoff on xphone or end process xphone
        /// module start and default state of the agent is available (waiting state)
        /// agent made a login on xphone
        /// cancel a QueueCall and return in the waiting state
        /// 
        /// makes cancel of the wrapup state
        /// </summary>
        private static readonly InternalAgentChangeStateCause m_standard = (InternalAgentChangeStateCause)(1 << 3);

        #endregion

        #region private instance variables
        /// <summary>
        /// Holding the 32bit reason flags.
        /// </summary>
        private InternalAgentChangeStateCause m_cause;
        /// <summary>
        /// Holding the 32bit precess reason flags used in prereceiving state of the agent
        /// until a call setup or a state change cause.
        /// </summary>
        private InternalAgentChangeStateCause m_causePreRequest;
        #endregion

        #region constructors
        /// <summary>
        /// Creates a container without any causes.
        /// </summary>
        public XCCAgentStateChangeCause()
        {
            m_cause = InternalAgentChangeStateCause.None;
            m_causePreRequest = InternalAgentChangeStateCause.None;
        }
        #endregion

        #region private static methods

        /// <summary>
        /// Check if State is AvailableOnDemand
        /// </summary>
        /// <param name="a_state">Cause to check</param>
        /// <returns>True if requested state is available_on_demand otherwise false.</returns>
        private static bool IsAvailableOnDemand(InternalAgentChangeStateCause a_state)
        {
            return (a_state & m_availableOnDemand) != InternalAgentChangeStateCause.None;
        }

        /// <summary>
        /// Check if State is AutoBreak
        /// </summary>
        /// <param name="a_state">Cause to check</param>
        /// <returns>True if requested state is autobreak otherwise false.</returns>
        private static bool IsAutoBreak(InternalAgentChangeStateCause a_state)
        {
            return (a_state & m_autoBreak) != InternalAgentChangeStateCause.None;
        }

        /// <summary>
        /// Check if state is Standard
        /// </summary>
        /// <param name="a_state">Cause to check</param>
        /// <returns>True if requested state is standard otherwise false.</returns>
        private static bool IsStandard(InternalAgentChangeStateCause a_state)
        {
            return (a_state & m_standard) != InternalAgentChangeStateCause.None;
        }
        #endregion

        #region private methods
        /// <summary>
        /// Removes a cause.
        /// </summary>
        /// <param name="a_removeCause">Cause to remove.</param>
        private void RemoveCauseIntern(InternalAgentChangeStateCause a_removeCause)
        {
            RemoveCauseIntern(ref m_cause, a_removeCause);
        }

        /// <summary>
        /// Clears all causes.
        /// </summary>
        private void ClearCauseIntern()
        {
            ClearCauseIntern(ref m_cause);
        }

        #endregion

        #region public methods
        /// <summary>
        /// Removes a cause
        /// </summary>
        /// <param name="a_causeToRemove">Cause to remove</param>
        public void RemoveCause(InternalAgentChangeStateCause a_causeToRemove)
        {
            RemoveCauseIntern(a_causeToRemove);

            // Once the last flag is removed the container is reset to None explicitly.
            if (IsEmpty())
            {
                ClearCauseIntern();
            }
        }

        /// <summary>
        /// Clear all causes
        /// </summary>
        public void ClearCause()
        {
            ClearCauseIntern();
            ClearCauseIntern(ref m_causePreRequest);
        }

        /// <summary>
        /// Check if the agent went in break
        /// </summary>
        /// <returns>True if the agent is in break otherwise false.</returns>
        public bool IsAutobreak()
        {
            return IsAutoBreak(m_cause);
        }

        /// <summary>
        /// Check if the agent went in standard the usual method on each state change.
        /// </summary>
        /// <returns>True if the agent should be in standard otherwise false.</returns>
        public bool IsStandardCause()
        {
            // Only the standard bit is tested; other bits set alongside it do not change the
            // result.
            return !IsEmpty() && IsStandard(m_cause);
        }

        /// <summary>
        /// Getter wrapper for the pre-request state chage cause.
        /// </summary>
        /// <returns>The pre-request state chage cause.</returns>
        public InternalAgentChangeStateCause GetCausePreRequest()
        {
            return m_causePreRequest;
        }

        /// <summary>
        /// Check if state cause flags contain no reasons.
        /// </summary>
        /// <returns>True if this cause contains no reasons for state changes otherwise false.</returns>
        public bool IsEmpty()
        {
            return m_cause == InternalAgentChangeStateCause.None;
        }

        /// <summary>
        /// Remove a pre-request cause.
        /// </summary>
        public void RemovePreRequestCause()
        {
            ClearCauseIntern(ref m_causePreRequest);
        }

        /// <summary>
        /// Parse the pre-request state change cause to the state change cause.
        /// </summary>
        public void PreRequestCauseToCause()
        {
            if (m_causePreRequest == InternalAgentChangeStateCause.None)
            {
                return;
            }

            // The pending set replaces the active set instead of being merged into it.
            m_cause = m_causePreRequest;
            m_causePreRequest = InternalAgentChangeStateCause.None;
        }

        /// <summary>
        /// Returns pre-process state change cause to string
        /// </summary>
        /// <returns>Empty or available_on_demand, or standard, or autobreak</returns>
        public string PreRequestCauseToString()
        {
            return $"({XCCAgentStateChangeCause.CauseToString(m_causePreRequest)})";
        }

        /// <summary>
        /// Add internal agent state change cause.
        /// </summary>
        /// <param name="a_cause">Cause to add.</param>
        public void AddCause(InternalAgentChangeStateCause a_cause)
        {
            // None is skipped here; AddPreRequestCause has no such check, but ORing None changes
            // nothing.
            if (a_cause == InternalAgentChangeStateCause.None)
            {
                return;
            }
            AddCauseIntern(a_cause, ref m_cause);
        }

        /// <summary>
        /// Add internal pre-request state change cause
        /// </summary>
        /// <param name="a_cause">Cause to add.</param>
        public void AddPreRequestCause(InternalAgentChangeStateCause a_cause)
        {
            AddCauseIntern(a_cause, ref m_causePreRequest);
        }

        /// <summary>
        /// Returns state change cause as string
        /// </summary>
        /// <returns>Empty or available_on_demand, or standard, or autobreak</returns>
        public string CauseToString()
        {
            return CauseToString(m_cause);
        }

        #endregion

        #region internal static functions
        /// <summary>
        /// Converts external state change causes to internal state change causes.
        /// </summary>
        /// <param name="a_cause">The cause to convert.</param>
        /// <returns>The internal state change cause.</returns>
        internal static InternalAgentChangeStateCause ToInternal(AgentChangeStateCause a_cause)
        {
            switch (a_cause)
            {
                case AgentChangeStateCause.Standard:
                    return InternalAgentChangeStateCause.Standard;
                case AgentChangeStateCause.AutoBreak:
                    return InternalAgentChangeStateCause.AutoBreak;
                case AgentChangeStateCause.AutoBreakRollback:
                    return InternalAgentChangeStateCause.AutoBreakRollback;
                case AgentChangeStateCause.NoAnyDeviceLine:
                    return InternalAgentChangeStateCause.NoAnyDeviceLine;
                case AgentChangeStateCause.NoLicense:
                    return InternalAgentChangeStateCause.NoLicense;
            }

            return InternalAgentChangeStateCause.None;
        }
        #endregion

        #region internal static methods
        /// <summary>
        /// Removes a cause to a given cause container.
        /// </summary>
        /// <param name="a_causeContainer">Cause container where to remove the cause.</param>
        /// <param name="a_removeCause">The cause to remove.</param>
        internal static void RemoveCauseIntern(
            ref InternalAgentChangeStateCause a_causeContainer,
            InternalAgentChangeStateCause a_removeCause)
        {
            // Clears only the given bits; bits not set stay untouched.
            a_causeContainer &= ~a_removeCause;
        }

        /// <summary>
        /// Clears all causes from a given cause container.
        /// </summary>
        /// <param name="a_causeContainer">Container to clear the causes in.</param>
        internal static void ClearCauseIntern(ref InternalAgentChangeStateCause a_causeContainer)
        {
            a_causeContainer = InternalAgentChangeStateCause.None;
        }

        /// <summary>
        /// Convert the cause container to a string
        /// </summary>
        /// <param name="a_container">Cause container holding reason flags</param>
        /// <returns>Empty or available_on_demand, or standard, or autobreak</returns>
        internal static string CauseToString(InternalAgentChangeStateCause a_container)
        {
            string l_result = String.Empty;

            if (a_container == InternalAgentChangeStateCause.None)
            {
                return "empty";
            }

            // Standard takes precedence, so a container with standard and autobreak prints only
            // "standard".
            if (IsStandard(a_container))
            {
                l_result = "standard";
            }
            else
            {
                l_result = (IsAutoBreak(a_container)) ? "autobreak" : l_result;
            }

            // The on-demand flag is appended, e.g. standard plus on-demand gives "standard and
            // available_on_demand".
            l_result = (IsAvailableOnDemand(a_container)) ? (l_result = String.IsNullOrEmpty(l_result) ? "available_on_demand" : String.Concat(l_result, " and available_on_demand")) : l_result;
            return l_result;
        }

        #endregion
    }
}
