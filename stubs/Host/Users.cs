// Stand-in for the host server's user identities, user manager, teams, presence, user-service telephone states
// and client configuration: not the host's code. In-memory state; change methods raise the host's events.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// An address (XMPP, SIP, ...). Two ATUris are equal when their values are equal ignoring case, whatever their kind:
    /// the module builds the same user's key with different kinds.
    /// </summary>
    public sealed class ATUri : IEquatable<ATUri>
    {
        public enum UriKind
        {
            User,
            XMPP,
            Absolute,
            SIP,
            DISPLAY_NAME
        }

        public static readonly ATUri Empty = new ATUri(string.Empty, UriKind.User);

        public ATUri(string a_uri, UriKind a_kind)
        {
            Value = a_uri ?? string.Empty;
            Kind = a_kind;
        }

        public string Value { get; private set; }

        public UriKind Kind { get; private set; }

        public string Address
        {
            get { return Value; }
        }

        public bool IsEmpty
        {
            get { return Value.Length == 0; }
        }

        public static bool IsUriValidAndNotEmpty(ATUri a_uri)
        {
            return !ReferenceEquals(a_uri, null) && !a_uri.IsEmpty;
        }

        public bool Equals(ATUri a_other)
        {
            return !ReferenceEquals(a_other, null) && string.Equals(Value, a_other.Value, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object a_other)
        {
            return Equals(a_other as ATUri);
        }

        public bool Equals(string a_value, StringComparison a_comparison)
        {
            return string.Equals(Value, a_value, a_comparison);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Value);
        }

        public override string ToString()
        {
            return Value;
        }

        public static bool operator ==(ATUri a_left, ATUri a_right)
        {
            return ReferenceEquals(a_left, null) ? ReferenceEquals(a_right, null) : a_left.Equals(a_right);
        }

        public static bool operator !=(ATUri a_left, ATUri a_right)
        {
            return !(a_left == a_right);
        }
    }
}

namespace CALBEREL.Atlas.User
{
    [Flags]
    public enum ATUserIncludeFlag
    {
        S_USER_INCLUDE_DEFAULT = 0,
        Contact = 0x1,
        Grants = 0x2,
        Settings = 0x4,
        Displayname = 0x8,
        Firstname = 0x10,
        Surname = 0x20,
        BusinessAddress = 0x40,
        PersonalAddress = 0x80,
        HomeAddress = 0x100
    }

    public enum ATUserRelationshipType
    {
        WorkingGroup
    }

    public class ATOnUserMasterdataChangedEventArgs : EventArgs
    {
        public enum EnChanged
        {
            __ENUM_USER_CHANGED_PHONE_NUMBER
        }

        public ATOnUserMasterdataChangedEventArgs(ATGuid a_user, EnChanged a_changed)
        {
            User = a_user;
            Changed = a_changed;
        }

        public ATGuid User { get; private set; }

        public EnChanged Changed { get; private set; }
    }

    /// <summary>A call-center pseudo-user (one per queue).</summary>
    public class ATCCUser
    {
        public string LastName { get; set; }
        public string[] Phone { get; set; }
        public string Categories { get; set; }
        public ATGuid ProviderObjectGuid { get; set; }
        public string ProviderDisplayName { get; set; }
    }

    public static class ATUserCltServices
    {
        public static string BuildUserName(string a_givenName, string a_surname)
        {
            return ((a_givenName ?? "") + " " + (a_surname ?? "")).Trim();
        }
    }

    public interface IATUserManager
    {
        event EventHandler<ATOnUserMasterdataChangedEventArgs> OnUserMasterdataChanged;
        string UserGetXmppAddress(ATGuid a_user, ATUserIncludeFlag a_flags = ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT, bool a_cached = false);
        string UserGetDisplayName(ATGuid a_user, ATUserIncludeFlag a_flags, bool a_cached = false);
        string UserGetOfficeNumber(ATGuid a_user);
        bool CCUserAddOrUpdate(ATGuid userUID, string photoUri, string photoETag, string lastName, string[] phone, string mail, string categories, ATGuid providerObjectGuid, string providerDisplayName);
        ATCCUser CCUserGet(ATGuid a_user);
        bool CCUserDelete(ATGuid a_user);
        ATUri CCUserFormatXmppAddress(ATGuid a_user);
        bool ClientDataUpdate(ATGuid a_user, Func<IDictionary<string, string>, bool> a_update);
    }

    public interface IATUserClientDataManager
    {
        /// <summary>A copy of the user's client data, or null for an unknown user.</summary>
        IDictionary<string, string> ClientDataGet(ATGuid a_user);
    }

    /// <summary>In-memory user manager: users, their client data and the call-center pseudo-users.</summary>
    public class ATUserManager : IATUserManager, IATUserClientDataManager
    {
        private sealed class UserEntry
        {
            public string DisplayName;
            public string XmppAddress;
            public string OfficeNumber;
            public Dictionary<string, string> ClientData = new Dictionary<string, string>();
        }

        private readonly ConcurrentDictionary<ATGuid, UserEntry> m_users = new ConcurrentDictionary<ATGuid, UserEntry>();
        private readonly ConcurrentDictionary<ATGuid, ATCCUser> m_ccUsers = new ConcurrentDictionary<ATGuid, ATCCUser>();

        public event EventHandler<ATOnUserMasterdataChangedEventArgs> OnUserMasterdataChanged;

        /// <summary>
        /// Adds a user or changes its master data (client data is kept). A changed office number of a known user
        /// raises OnUserMasterdataChanged (__ENUM_USER_CHANGED_PHONE_NUMBER).
        /// </summary>
        public void SetUser(ATGuid a_user, string a_displayName, string a_xmppAddress, string a_officeNumber = null)
        {
            bool existed = m_users.ContainsKey(a_user);
            UserEntry entry = m_users.GetOrAdd(a_user, g => new UserEntry());
            string oldNumber;
            lock (entry)
            {
                oldNumber = entry.OfficeNumber;
                entry.DisplayName = a_displayName;
                entry.XmppAddress = a_xmppAddress;
                entry.OfficeNumber = a_officeNumber;
            }
            if (existed && oldNumber != a_officeNumber)
            {
                OnUserMasterdataChanged?.Invoke(this, new ATOnUserMasterdataChangedEventArgs(a_user, ATOnUserMasterdataChangedEventArgs.EnChanged.__ENUM_USER_CHANGED_PHONE_NUMBER));
            }
        }

        private UserEntry Get(ATGuid a_user)
        {
            UserEntry entry;
            return a_user != null && m_users.TryGetValue(a_user, out entry) ? entry : null;
        }

        public string UserGetXmppAddress(ATGuid a_user, ATUserIncludeFlag a_flags = ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT, bool a_cached = false)
        {
            return Get(a_user)?.XmppAddress;
        }

        public string UserGetDisplayName(ATGuid a_user, ATUserIncludeFlag a_flags, bool a_cached = false)
        {
            return Get(a_user)?.DisplayName;
        }

        public string UserGetOfficeNumber(ATGuid a_user)
        {
            return Get(a_user)?.OfficeNumber;
        }

        /// <summary>Null provider values leave the stored ones unchanged.</summary>
        public bool CCUserAddOrUpdate(ATGuid userUID, string photoUri, string photoETag, string lastName, string[] phone, string mail, string categories, ATGuid providerObjectGuid, string providerDisplayName)
        {
            ATCCUser user = m_ccUsers.GetOrAdd(userUID, g => new ATCCUser());
            lock (user)
            {
                user.LastName = lastName;
                user.Phone = phone;
                user.Categories = categories;
                user.ProviderObjectGuid = providerObjectGuid ?? user.ProviderObjectGuid;
                user.ProviderDisplayName = providerDisplayName ?? user.ProviderDisplayName;
            }
            return true;
        }

        public ATCCUser CCUserGet(ATGuid a_user)
        {
            ATCCUser user;
            return m_ccUsers.TryGetValue(a_user, out user) ? user : null;
        }

        public bool CCUserDelete(ATGuid a_user)
        {
            return m_ccUsers.TryRemove(a_user, out _);
        }

        public ATUri CCUserFormatXmppAddress(ATGuid a_user)
        {
            return new ATUri("cc-" + a_user + "@callcenter", ATUri.UriKind.XMPP);
        }

        /// <summary>Calls the update on a copy of the user's client data and stores the copy if it returns true.</summary>
        public bool ClientDataUpdate(ATGuid a_user, Func<IDictionary<string, string>, bool> a_update)
        {
            UserEntry entry = m_users.GetOrAdd(a_user, g => new UserEntry());
            lock (entry)
            {
                Dictionary<string, string> data = new Dictionary<string, string>(entry.ClientData);
                if (!a_update(data))
                {
                    return false;
                }
                entry.ClientData = data;
                return true;
            }
        }

        public IDictionary<string, string> ClientDataGet(ATGuid a_user)
        {
            UserEntry entry = Get(a_user);
            if (entry == null)
            {
                return null;
            }
            lock (entry)
            {
                return new Dictionary<string, string>(entry.ClientData);
            }
        }
    }
}

namespace CALBEREL.Atlas.ContactList.Team
{
    public enum CLTeamType
    {
        WorkingGroupTeam
    }

    public enum CLTeamViewOption
    {
        WorkingGroup
    }

    public class CLTeamContainerSerial
    {
        public CLTeamContainerSerial(CLTeamType a_type)
        {
            ObjectGuid = ATGuid.NewGuid();
            TeamType = a_type;
            ObserverGroup = new List<ATGuid>();
        }

        public ATGuid ObjectGuid { get; private set; }
        public CLTeamType TeamType { get; private set; }
        public string Provider { get; set; }
        public Guid ProviderObjectGuid { get; set; }
        public CLTeamViewOption ViewOption { get; set; }
        public ATUserRelationshipType RoleFirst { get; set; }
        public string Name { get; set; }
        public List<ATGuid> ObserverGroup { get; set; }
    }

    public interface ICLTeamAdminManager
    {
        IEnumerable<CLTeamContainerSerial> GetAllTeams(string[] a_providers);
        CLTeamContainerSerial GetTeam(ATGuid a_team);
        CLTeamContainerSerial CreateNewTeam(CLTeamType a_type);
        void SaveOrUpdate(CLTeamContainerSerial a_team);
        bool RemoveTeam(ATGuid a_team);
    }

    /// <summary>In-memory team store; register it in ATObjectFactory.Instance.ServerObjectConfiguration.</summary>
    public class CLTeamAdminManager : ICLTeamAdminManager
    {
        private readonly ConcurrentDictionary<ATGuid, CLTeamContainerSerial> m_teams = new ConcurrentDictionary<ATGuid, CLTeamContainerSerial>();

        /// <summary>The saved teams of the given providers (all when null).</summary>
        public IEnumerable<CLTeamContainerSerial> GetAllTeams(string[] a_providers)
        {
            return m_teams.Values.Where(t => a_providers == null || a_providers.Contains(t.Provider)).ToList();
        }

        public CLTeamContainerSerial GetTeam(ATGuid a_team)
        {
            CLTeamContainerSerial team;
            return m_teams.TryGetValue(a_team, out team) ? team : null;
        }

        /// <summary>A new team, stored by SaveOrUpdate.</summary>
        public CLTeamContainerSerial CreateNewTeam(CLTeamType a_type)
        {
            return new CLTeamContainerSerial(a_type);
        }

        public void SaveOrUpdate(CLTeamContainerSerial a_team)
        {
            m_teams[a_team.ObjectGuid] = a_team;
        }

        public bool RemoveTeam(ATGuid a_team)
        {
            return m_teams.TryRemove(a_team, out _);
        }
    }
}

namespace CALBEREL.Atlas.UserPresence
{
    /// <summary>Presence profiles; the agent profiles set up are kept per user.</summary>
    public class AUPUserPresenceServices
    {
        private static readonly ConcurrentDictionary<ATGuid, string> m_agentProfiles = new ConcurrentDictionary<ATGuid, string>();

        /// <summary>User -> presence source of the agent profiles configured so far.</summary>
        public static IReadOnlyDictionary<ATGuid, string> AgentProfiles
        {
            get { return m_agentProfiles; }
        }

        public bool AutoConfigProfileAgentData(ATGuid a_user, string presenceSrcName, int? foreColor, int? backColor)
        {
            m_agentProfiles[a_user] = presenceSrcName;
            return true;
        }
    }
}

namespace CALBEREL.Atlas.UserService
{
    public enum USMDataType
    {
        TelephonyState
    }

    [Flags]
    public enum USMDataTelephoneState
    {
        Idle = 0,
        Busy0 = 0x1,
        RingingIn = 0x2
    }

    /// <summary>An observed user.</summary>
    public sealed class USMUser
    {
        private readonly ATGuid m_user;

        public USMUser(ATGuid a_user)
        {
            m_user = a_user;
        }

        public ATGuid ToUserGuid()
        {
            return m_user;
        }

        public override string ToString()
        {
            return m_user.ToString();
        }
    }

    public class USMSubscription
    {
        public USMSubscription(ATGuid a_observer, USMDataType[] a_types, ATGuid a_observed, bool a_once)
        {
            Observer = a_observer;
            Types = a_types;
            Observed = a_observed;
        }

        public ATGuid Observer { get; private set; }
        public USMDataType[] Types { get; private set; }
        public ATGuid Observed { get; private set; }
    }

    public class DataChangedEventArgs : EventArgs
    {
        public DataChangedEventArgs(USMUser a_observedUser)
        {
            ObservedUser = a_observedUser;
        }

        public USMUser ObservedUser { get; private set; }
    }

    public interface IUSMEventProxy : IDisposable
    {
        event EventHandler<DataChangedEventArgs> DataChanged;
        ulong Register(USMSubscription a_subscription);
        void Unregister(ulong a_subscription);
        /// <summary>The boxed data of the subscription (a USMDataTelephoneState), or null if there is none.</summary>
        object GetData(ulong a_subscription);
    }

    /// <summary>
    /// In-memory user service: holds each user's telephone state; register CreateEventProxy as the factory of
    /// ("UserService", "CreateUSMEventProxy").
    /// </summary>
    public class USMUserService
    {
        private sealed class Proxy : IUSMEventProxy
        {
            private readonly USMUserService m_service;
            public readonly ConcurrentDictionary<ulong, USMSubscription> Subscriptions = new ConcurrentDictionary<ulong, USMSubscription>();

            public Proxy(USMUserService a_service)
            {
                m_service = a_service;
            }

            public event EventHandler<DataChangedEventArgs> DataChanged;

            public ulong Register(USMSubscription a_subscription)
            {
                ulong id = (ulong)System.Threading.Interlocked.Increment(ref m_service.m_lastId);
                Subscriptions[id] = a_subscription;
                return id;
            }

            public void Unregister(ulong a_subscription)
            {
                Subscriptions.TryRemove(a_subscription, out _);
            }

            public object GetData(ulong a_subscription)
            {
                USMSubscription s;
                USMDataTelephoneState state;
                if (Subscriptions.TryGetValue(a_subscription, out s) && s.Types.Contains(USMDataType.TelephonyState)
                    && m_service.m_states.TryGetValue(s.Observed, out state))
                {
                    return state;
                }
                return null;
            }

            public void Raise(ATGuid a_user)
            {
                if (Subscriptions.Values.Any(s => s.Observed == a_user && s.Types.Contains(USMDataType.TelephonyState)))
                {
                    DataChanged?.Invoke(this, new DataChangedEventArgs(new USMUser(a_user)));
                }
            }

            public void Dispose()
            {
                Subscriptions.Clear();
                m_service.m_proxies.Remove(this);
            }
        }

        private readonly ConcurrentDictionary<ATGuid, USMDataTelephoneState> m_states = new ConcurrentDictionary<ATGuid, USMDataTelephoneState>();
        private readonly ATThreadSafeList<Proxy> m_proxies = new ATThreadSafeList<Proxy>();
        private long m_lastId;

        public IUSMEventProxy CreateEventProxy()
        {
            Proxy proxy = new Proxy(this);
            m_proxies.Add(proxy);
            return proxy;
        }

        /// <summary>Sets a user's telephone state (busy, ringing, idle) and raises DataChanged on the proxies that observe the user.</summary>
        public void SetTelephoneState(ATGuid a_user, USMDataTelephoneState a_state)
        {
            m_states[a_user] = a_state;
            foreach (Proxy proxy in m_proxies.ToList())
            {
                proxy.Raise(a_user);
            }
        }
    }
}

namespace CALBEREL.Atlas.ClientConfig
{
    [Flags]
    public enum CCServerSectionType
    {
        CallCenterSection = 0x1
    }

    public static class CCServerSectionClientData
    {
        public const bool CallCenterTelephoneBusyAutoBreakDefault = false;
    }

    public interface IATCCSrvManager
    {
        /// <summary>Raised with (user, changed sections).</summary>
        event EventHandler<ATEventArg<(ATGuid, CCServerSectionType)>> OnSectionChanged;

        /// <summary>The user's client template: (name, values such as "TeamDesk.TelephoneBusyAutoBreak").</summary>
        (string, IDictionary<string, string>) GetClientTemplateForUser(ATGuid a_user);
    }

    /// <summary>In-memory client configuration: one template of values per user.</summary>
    public class ATCCSrvManager : IATCCSrvManager
    {
        private readonly ConcurrentDictionary<ATGuid, Dictionary<string, string>> m_templates = new ConcurrentDictionary<ATGuid, Dictionary<string, string>>();

        public event EventHandler<ATEventArg<(ATGuid, CCServerSectionType)>> OnSectionChanged;

        public (string, IDictionary<string, string>) GetClientTemplateForUser(ATGuid a_user)
        {
            Dictionary<string, string> values;
            if (!m_templates.TryGetValue(a_user, out values))
            {
                return ("Default", new Dictionary<string, string>());
            }
            lock (values)
            {
                return ("User", new Dictionary<string, string>(values));
            }
        }

        /// <summary>Saves a user's section: merges the template values (if any) and raises OnSectionChanged.</summary>
        public void SaveSection(ATGuid a_user, CCServerSectionType a_sections, IDictionary<string, string> a_values = null)
        {
            if (a_values != null)
            {
                Dictionary<string, string> values = m_templates.GetOrAdd(a_user, g => new Dictionary<string, string>());
                lock (values)
                {
                    foreach (KeyValuePair<string, string> pair in a_values)
                    {
                        values[pair.Key] = pair.Value;
                    }
                }
            }
            OnSectionChanged?.Invoke(this, new ATEventArg<(ATGuid, CCServerSectionType)>((a_user, a_sections)));
        }
    }
}
