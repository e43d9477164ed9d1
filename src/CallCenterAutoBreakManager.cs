/*
 * Keeps an automatic break running for call-center agents while their telephone is busy or ringing
 * in. Each added agent whose auto-break client setting is on gets a UserData that holds a
 * telephony-state subscription from the user service. While the phone is busy, that UserData also
 * holds the handle returned by the callback given to Init. Telephony events and call-center config
 * changes update the stored entries, and disposing a UserData ends its break and unregisters its
 * subscription. Init must run before agents can be added; Deinit detaches the events and disposes
 * every entry.
 */
using CALBEREL.Atlas.Log;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.UserService;

namespace CALBEREL.Atlas.CallCenter
{
    internal sealed class CallCenterAutoBreakManager
    {
        /// <summary>
        /// Owns one subscription id and at most one break handle; after disposal, any handle
        /// assigned to it is disposed at once instead of being kept.
        /// </summary>
        private sealed class UserData: IDisposable
        {
            private readonly string m_description;
            private IDisposable m_activeBreak;
            /// <summary>
            /// 0 while live, 1 once disposed; it is flipped only through CompareExchange, so the
            /// body of Dispose runs at most once.
            /// </summary>
            private int m_disposed = 0;
            public string Description => m_description;
            public UserData(string a_description, UInt64 a_subscription)
            {
                m_description = a_description ?? "<null>";
                Subscription = a_subscription;
            }
            public ulong Subscription { get; }
            /// <summary>
            /// Assigning a different handle disposes the one it replaces, and assigning null ends
            /// the current break.
            /// </summary>
            public IDisposable ActiveBreak
            {
                get => m_activeBreak;
                set
                {
                    if (m_disposed != 0)
                    {
                        value.SafeDispose();
                        return;
                    }
                    // The atomic swap makes each concurrent setter dispose exactly the handle it
                    // displaced, so no handle is lost or disposed twice by setters.
                    var v = Interlocked.Exchange(ref m_activeBreak, value);
                    if (!ReferenceEquals(v, value))
                    {
                        v.SafeDispose();
                        Log.Module.TRACE(() => $"AutoBreak changed: {this}");
                    }
                    // A Dispose that ran meanwhile may have missed the handle just stored; it is
                    // taken back and ended here.
                    if (m_disposed != 0)
                    {
                        Interlocked.Exchange(ref m_activeBreak, null).SafeDispose();
                    }
                }
            }
            public void Dispose()
            {
                // Only the first caller moves the flag from 0 to 1; repeated calls do nothing, so
                // the subscription is released once.
                if (0 == Interlocked.CompareExchange(ref m_disposed, 1, 0))
                {
                    var v = Interlocked.Exchange(ref m_activeBreak, null);
                    if (v != null)
                    {
                        v.SafeDispose();
                        Log.Module.TRACE(() => $"AutoBreak changed: {this}");
                    }
                    Instance.Unregister(this);
                }
            }
            public override string ToString() =>
                $"UserData({m_description}):subscription={Subscription}, activeBreak={ActiveBreak != null}";
        }
        /// <summary>
        /// Single shared instance; the constructor is private and UserData.Dispose reaches the
        /// manager through this field.
        /// </summary>
        public static readonly CallCenterAutoBreakManager Instance = new CallCenterAutoBreakManager();
        /// <summary>
        /// Only telephony state is subscribed, which is why NeedsBreak can cast the returned data
        /// to USMDataTelephoneState.
        /// </summary>
        private static readonly USMDataType[] RegisteredDataTypes = new USMDataType[]{ USMDataType.TelephonyState };
        /// <summary>
        /// A key with a null value marks an agent that was added while auto-break was disabled: it
        /// is known, but it has no subscription and no break.
        /// </summary>
        private readonly ConcurrentDictionary<ATGuid, UserData> m_activeAgents = new ConcurrentDictionary<ATGuid, UserData>();
        private IUSMEventProxy m_userService;
        /// <summary>
        /// Starts a break for the given user and returns a handle whose disposal ends that break.
        /// </summary>
        private Func<ATGuid, IDisposable> m_setAutoBreak;

        private CallCenterAutoBreakManager() {}

        public void Init(Func<ATGuid, IDisposable> a_setAutoBreak)
        {
            // Throws before any event is attached, so a failed Init leaves no handlers registered.
            m_setAutoBreak = a_setAutoBreak ?? throw new ArgumentNullException(nameof(a_setAutoBreak));
            Services.ClientConfigSrvManager.OnSectionChanged += ClientConfigSrvManagerSectionChanged;

            m_userService = ATLoaderServices.GetObject("UserService", "CreateUSMEventProxy") as IUSMEventProxy;
            m_userService.DataChanged += UserServiceDataChanged;
        }

        /// <summary>
        /// The callback is cleared first so SetAutoBreak yields null from then on. Because
        /// m_userService is already null when the entries are disposed, their Dispose makes no
        /// Unregister call.
        /// </summary>
        public void Deinit()
        {
            m_setAutoBreak = null;
            Services.ClientConfigSrvManager.OnSectionChanged -= ClientConfigSrvManagerSectionChanged;

            var userService = m_userService;
            m_userService = null;
            if (userService != null)
            {
                userService.DataChanged -= UserServiceDataChanged;
                userService.SafeDispose();
            }

            // Entries are copied and the map cleared before disposal, so handlers that still run
            // see no agents.
            var ds = m_activeAgents.Values.ToList();
            m_activeAgents.Clear();
            ds.ForEach(ud => ud.SafeDispose());
        }

        /// <summary>
        /// Returns false before Init or after Deinit, and when an exception occurs; it returns true
        /// even when the break is disabled and a null entry is stored.
        /// </summary>
        public bool AddActiveAgent(ATGuid a_userGuid)
        {
            if (m_setAutoBreak == null)
                return false;

            try
            {
                // Set only if this call's add factory ran; the update factory uses it to tell a
                // lost insert race from an agent that already existed.
                UserData udAdd = null;
                m_activeAgents.AddOrUpdate(a_userGuid,
                    g =>
                    {
                        // Returning null stores a null entry for the agent rather than leaving the
                        // key absent.
                        if (!IsBreakEnabled(g))
                            return null;
                        udAdd = new UserData(Services.UserManager.UserGetXmppAddress(a_userGuid,
                            ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT, true), m_userService.Register(
                            new USMSubscription(g, RegisteredDataTypes, g, false)));
                        var needsBreak = NeedsBreak(udAdd);
                        if (needsBreak)
                            udAdd.ActiveBreak = SetAutoBreak(g);

                        Log.Module.TRACE(() => $"[{udAdd.Description}][AutoBreak] Registered Agent, Break active: {needsBreak}");
                        return udAdd;
                    },
                    (g, ud) =>
                    {
                        // Without udAdd the existing value is returned unchanged, so re-adding an
                        // agent, even one stored as null, changes nothing.
                        if (udAdd != null)
                        {
                            if (ud == null)
                                return udAdd;
                            
                            // The duplicate built by the losing call is disposed, which
                            // unregisters its subscription; the winning entry is then checked
                            // again for a needed break.
                            udAdd.SafeDispose();
                            var needsBreak = NeedsBreak(ud);
                            if (needsBreak)
                                ud.ActiveBreak = SetAutoBreak(g);
                            Log.Module.TRACE(() => $"[{udAdd.Description}][AutoBreak] Break active: {needsBreak}");
                        }

                        return ud;
                    });
                return true;
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"[{Services.UserManager.UserGetXmppAddress(a_userGuid, ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT, true)}][AutoBreak] Adding user failed: {ex}");
            }
            return false;
        }

        /// <summary>
        /// A stored null entry is removed as well, which is why the trace is guarded.
        /// </summary>
        public void RemoveActiveAgent(ATGuid a_userGuid)
        {
            if (m_activeAgents.TryRemove(a_userGuid, out var ud))
            {
                ud.SafeDispose();
                if (ud != null)
                    Log.Module.TRACE(() => $"[{ud}][AutoBreak] Unregistered Agent");
            }
        }

        /// <summary>
        /// Acts only on changes that include the CallCenter section for an agent already in the
        /// map. Disabling disposes the entry and stores null; enabling builds an entry only where
        /// null was stored.
        /// </summary>
        private void ClientConfigSrvManagerSectionChanged(object a_sender, ATEventArg<(ATGuid, CCServerSectionType)> a_change)
        {
            if (a_change == null)
                return;

            var debugException = false;
            try
            {
                if ((CCServerSectionType.CallCenterSection & a_change.Data.Item2) == 0)
                    return;
                
                if (!m_activeAgents.ContainsKey(a_change.Data.Item1))
                    return;
                    
                // The key may be removed between the check and this call; the add factory then
                // throws instead of re-adding, and debugException lowers that log to TRACE.
                m_activeAgents.AddOrUpdate(a_change.Data.Item1,
                    g =>
                    {
                        var u = Services.UserManager.UserGetXmppAddress(g, ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT, true);
                        debugException = true;
                        throw new ApplicationException($@"[{u}][AutoBreak] Unregistered Agent");
                    },
                    (g, ud) =>
                    {
                        if (!IsBreakEnabled(g))
                        {
                            ud.SafeDispose();
                            if (ud != null)
                                Log.Module.TRACE(() => $"[{ud.Description}][AutoBreak] Unregistered Agent");
                            return null;
                        }

                        if (ud == null)
                        {
                            ud = new UserData(Services.UserManager.UserGetXmppAddress(g,
                                ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT, true), m_userService.Register(
                                new USMSubscription(g, RegisteredDataTypes, g, false)));
                            var needsBreak = NeedsBreak(ud);
                            if (needsBreak)
                                ud.ActiveBreak = SetAutoBreak(g);
                            Log.Module.TRACE(() => $"[{ud.Description}][AutoBreak] Registered agent, Break active: {needsBreak}");
                        }
                        return ud;
                    });
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(
                    () =>
                        $"[{Services.UserManager.UserGetXmppAddress(a_change.Data.Item1, ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT, true)}][AutoBreak] Adding user failed: {ex}",
                    debugException ? ATLogLevel.TRACE : ATLogLevel.ERROR);
            }
        }

        /// <summary>
        /// A busy agent gets a break only if none is held yet; otherwise the break is ended through
        /// the setter. A null from SetAutoBreak leaves nothing stored, so the next busy event tries
        /// again.
        /// </summary>
        private void UserServiceDataChanged(object a_sender, DataChangedEventArgs a_change)
        {
            if (a_change == null)
                return;
            try
            {
                var userGuid = a_change.ObservedUser.ToUserGuid();
                if (m_activeAgents.TryGetValue(userGuid, out var ud) && ud != null)
                {
                    if (NeedsBreak(ud))
                        ud.ActiveBreak ??= SetAutoBreak(userGuid);
                    else
                        ud.ActiveBreak = null;
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"Updating user '{a_change.ObservedUser}' failed: {ex}");
            }
        }
        /// <summary>
        /// True only when the telephony flags include Busy0 or RingingIn; for example, a state
        /// carrying just RingingIn gives a nonzero AND. Missing data, a missing service or an
        /// exception gives false.
        /// </summary>
        private bool NeedsBreak(UserData a_ud)
        {
            if (a_ud == null)
                return false;
            try
            {
                var v = m_userService?.GetData(a_ud.Subscription);
                if (v != null)
                {
                    var ts = (USMDataTelephoneState) v;
                    return 0 != (ts & (USMDataTelephoneState.Busy0 | USMDataTelephoneState.RingingIn));
                }
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"Failed {a_ud}: {ex}");
            }
            return false;
        }

        /// <summary>
        /// The client-data value must parse as a bool, for example "true" or "False". A missing or
        /// unparsable value falls back to the section default, while missing client data or an
        /// exception means disabled.
        /// </summary>
        private bool IsBreakEnabled(ATGuid a_userGuid)
        {
            try
            {
                var userData = ((IATUserClientDataManager)Services.UserManager).ClientDataGet(a_userGuid);
                if (userData == null)
                    return false;
                if (userData.TryGetValue("CallCenterTelephoneBusyAutoBreak", out var v) &&
                    bool.TryParse(v, out var breakEnabled))
                    return breakEnabled;
                return CCServerSectionClientData.CallCenterTelephoneBusyAutoBreakDefault;
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() =>
                    $"Failed {Services.UserManager.UserGetXmppAddress(a_userGuid, ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT, true)}: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Yields null after Deinit or when the callback throws; callers store that null as having
        /// no break.
        /// </summary>
        private IDisposable SetAutoBreak(ATGuid a_userGuid)
        {
            try
            {
                return m_setAutoBreak?.Invoke(a_userGuid);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() =>
                    $"Failed {Services.UserManager.UserGetXmppAddress(a_userGuid, ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT, true)}: {ex}");
            }
            return null;
        }

        private void Unregister(UserData a_ud)
        {
            // A subscription id of 0 is treated as having no subscription.
            if (a_ud == null || 0 == a_ud.Subscription)
                return;

            try
            {
                m_userService?.Unregister(a_ud.Subscription);
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(() => $"Failed {a_ud}: {ex}");
            }
        }
    }
}
