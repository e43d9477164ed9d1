/*
 * Agent event of type ContactChanged that carries the new contact; ToString writes it after the
 * name and the runtime type name.
 */
namespace CALBEREL.Atlas.CallCenter
{
    internal class CCAgentContactChangedEventArgs : CCAgentEventArgs  
    {
        public string Contact { get; private set; }

        public CCAgentContactChangedEventArgs(string a_name, string a_contact) : base(a_name, AgentEventType.ContactChanged)
        {
            Contact = a_contact;
        }

        public override string ToString()
        {
            return string.Format("Agent:{0} {1} {2}", Name, GetType(), Contact);
        }
    }
}
