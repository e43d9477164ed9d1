/*
 * Agent event of type StateChanged that carries the new state; ToString writes it after the name
 * and the runtime type name.
 */
namespace CALBEREL.Atlas.CallCenter
{
    internal class CCAgentStateChangedEventArgs : CCAgentEventArgs  
    {
        public AgentState State { get; private set; }

        public CCAgentStateChangedEventArgs(string a_name, AgentState a_state) : base(a_name, AgentEventType.StateChanged)
        {
            State = a_state;
        }

        public override string ToString()
        {
            return string.Format("Agent:{0} {1} {2}", Name, GetType(), State);
        }
    }
}
