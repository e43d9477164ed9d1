/*
 * Agent event of type Removed that carries only the agent name.
 */
namespace CALBEREL.Atlas.CallCenter
{
    internal class CCAgentRemovedEventArgs : CCAgentEventArgs  
    {
        public CCAgentRemovedEventArgs(string a_name) : base(a_name, AgentEventType.Removed)
        {
        }
    }
}
