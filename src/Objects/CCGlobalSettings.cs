/*
 * Holds one process-wide set of call-center delay and timeout settings as strings; the private
 * constructor leaves the static Instance as the only object, and its fields start as null.
 */
namespace CALBEREL.Atlas.CallCenter.Objects
{
    internal class CCGlobalSettings
    {
        #region instance

        internal static readonly CCGlobalSettings Instance = new CCGlobalSettings();

        internal string AgentRejectDelayTime;

        internal string AgentBusyDelayTime;

        internal string AgentNoAnswerDelayTime;

        internal string AgentCallTimeout;

        private CCGlobalSettings()
        { }

        #endregion
    }
}
