/*
 * Carries the result of a wrap-up check (what to do, the wrap-up mode and the agent's next state),
 * and ToString puts all three on one line.
 */
using FreeSwitch.EventSocket.General.CallCenter;

namespace CALBEREL.Atlas.CallCenter.Lower.XCC
{
    internal class CheckWrapupResultDto
    {
        internal WrapupTodo Todo;
        internal WrapupMode Wrapup;
        internal enumCcAgentState NewState;
        public override string ToString()
        {
            return $"Todo:{Todo}; Wrapup:{Wrapup}; NewState:{NewState};";
        }
    }
}
