/*
 * Holds a user's display name, XMPP address and user GUID for derived types; after construction,
 * only the display name can be changed.
 */
namespace CALBEREL.Atlas.CallCenter
{
    internal class CCBaseUserData
    {
        public string XPhoneDisplayName { get; private set; }
        public ATUri XPhoneXmppAddress { get; private set; }
        public ATGuid XPhoneUserGuid { get; private set; }

        protected CCBaseUserData(ATGuid a_xpUser, ATUri a_xmppAddress, string a_displayName)
        {
            XPhoneDisplayName = a_displayName;
            XPhoneXmppAddress = a_xmppAddress;
            XPhoneUserGuid = a_xpUser;
        }
        
        private CCBaseUserData()
        {
        }
        
        public void UpdateDisplayName(string a_name)
        {
            // A null name is stored as an empty string, so the display name is non-null after this
            // call.
            XPhoneDisplayName = a_name ?? string.Empty;
        }

        public override string ToString()
        {
            return "[" + XPhoneXmppAddress.Value + "]";
        }
    }
}
