/*
 * Agent event of type Added that carries only the agent name.
 */
namespace CALBEREL.Atlas.CallCenter
{
    internal class CCAgentAddedEventArgs : CCAgentEventArgs
    {
        public CCAgentAddedEventArgs(string a_name) : base(a_name, AgentEventType.Added)
        {
        }
    }
}
