using System.Collections.Concurrent;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Holds Queue data.
    /// </summary>
    internal class XCCQueue
    {
        #region public instance variables

        /// <summary>
        /// Name of the queue.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Maximum of missed calls until the agent goes in not available state with reason Break.
        /// </summary>
        public int MaxMissedCalls { get; private set; }

        /// <summary>
        /// The wrapup mode. Wrapup time after a successfully incomming call.
        /// </summary>
        public WrapupMode Wrapup { get; private set; }

        #endregion

        /// <summary>
        /// Assigned agents.
        /// </summary>
        private readonly ConcurrentDictionary<string, XCCAgent> m_agents = new ConcurrentDictionary<string, XCCAgent>();

        /// <summary>
        /// Create and initialize a queue object.
        /// </summary>
        /// <param name="a_name">Name of the queue.</param>
        /// <param name="a_maxMissedCalls">Maximum of missed calls until the agent goes in not available state with 'Break' reson.</param>
        /// <param name="a_wrapup">The wrapup mode. Wrapup time after a successfully incomming call.</param>
        public XCCQueue(string a_name, int a_maxMissedCalls = 0, WrapupMode a_wrapup = WrapupMode.None)
        {
            Name = a_name;
            // Goes through the update methods so the constructor clamps the same way as later
            // updates.
            UpdateMaxMissedCalls(a_maxMissedCalls);
            UpdateWrapup(a_wrapup);
        }

        /// <summary>
        /// Configure the wrapup state.
        /// </summary>
        /// <param name="a_wrapup">The wrapup state to configure.</param>
        public void UpdateWrapup(WrapupMode a_wrapup)
        {
            Wrapup = a_wrapup;
        }

        /// <summary>
        /// Configure the maximum amount of missed calls .
        /// </summary>
        /// <param name="a_maxMissedCalls">The maximum amount to configure. If below 0 the value will be set to 0.</param>
        public void UpdateMaxMissedCalls(int a_maxMissedCalls)
        {
            // Negative maximums are stored as 0, which turns the missed-call limit off for the
            // queue.
            MaxMissedCalls = a_maxMissedCalls < 0 ? 0 : a_maxMissedCalls;
        }
    }
}
