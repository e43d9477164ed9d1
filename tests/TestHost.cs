using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.ContactList.Team;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Satellite;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.Telephony.Config;
using CALBEREL.Atlas.User;
using CALBEREL.Atlas.UserService;
using FreeSwitch.EventSocket;
using Unity;

namespace CALBEREL.Atlas.CallCenter.Tests
{
    /// <summary>
    /// One container of a test: a supervisor and an agent (call-center users with a virtual line),
    /// one queue with the agent on it; fresh IDs each time.
    /// </summary>
    internal sealed class TestContainer
    {
        public CCConfigurationContainer Config { get; set; }
        public CCConfigurationQueue Queue { get; set; }
        public ATGuid Supervisor { get; set; }
        public ATGuid Agent { get; set; }
        public string SupervisorXmpp { get; set; }
        public string AgentXmpp { get; set; }

        public Guid ID
        {
            get { return Config.ID; }
        }

        /// <summary>The queue's name at XCC: "&lt;queue id&gt;@&lt;container id&gt;".</summary>
        public string XccQueue
        {
            get { return Queue.ID + "@" + Config.ID; }
        }
    }

    /// <summary>
    /// The host's part for the tests: the stand-in managers (registered once per process, the module
    /// caches them), the module (initialised and started once per process) and client sessions.
    /// </summary>
    internal static class TestHost
    {
        public const int Timeout = 5000;

        private static readonly object s_lock = new object();
        private static int s_userNo;
        private static bool s_registered;

        public static ATUserManager Users { get; } = new ATUserManager();
        public static CCConfigurationManager Config { get; } = new CCConfigurationManager();
        public static ATTeamDeskLicenseManager License { get; } = new ATTeamDeskLicenseManager();
        public static ATCCSrvManager ClientConfig { get; } = new ATCCSrvManager();
        public static USMUserService UserService { get; } = new USMUserService();
        public static CLTeamAdminManager Teams { get; } = new CLTeamAdminManager();

        /// <summary>Number service of the test queues (country 49, area 711).</summary>
        public static CnoServiceClass Numbers { get; } = new CnoServiceClass(Guid.NewGuid(), "49", "711");

        public static CallCenterModuleInfo Module { get; private set; }

        /// <summary>The container that was in the configuration when the module started.</summary>
        public static TestContainer StartContainer { get; private set; }

        public static XccStandIn Xcc
        {
            get { return XccStandIn.Instance; }
        }

        /// <summary>
        /// Registers the stand-in managers once per process; call it before anything touches the
        /// module's singletons (they cache the managers on first use).
        /// </summary>
        public static void Register()
        {
            lock (s_lock)
            {
                if (s_registered)
                {
                    return;
                }
                ATLoaderServices.Register(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, Users);
                ATLoaderServices.Register(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameTeamDeskCCConfigurationManager, Config);
                ATLoaderServices.Register(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameTeamDeskLicenseManager, License);
                ATLoaderServices.Register("ClientConfig", "ClientConfig.Manager", ClientConfig);
                ATLoaderServices.Register("UserService", "CreateUSMEventProxy", () => UserService.CreateEventProxy());
                ATLoaderServices.Register("SatelliteManagement", "SatelliteManagementManager", new SatelliteManager());
                ATObjectFactory.Instance.ServerObjectConfiguration.RegisterInstance<ICLTeamAdminManager>(Teams);
                ATTService.AddCnoService(Numbers);
                s_registered = true;
            }
        }

        /// <summary>
        /// Registers the managers, configures <see cref="StartContainer"/>, then inits and starts the
        /// module, once per process; the tests share it.
        /// </summary>
        public static void Start()
        {
            lock (s_lock)
            {
                if (Module != null)
                {
                    return;
                }
                Register();
                StartContainer = NewContainer("Start");
                CallCenterModuleInfo module = new CallCenterModuleInfo();
                if (module.Init() != ATModuleInitResult.OK)
                {
                    throw new InvalidOperationException("Module init failed");
                }
                module.Start();
                Module = module;
            }
        }

        /// <summary>A user with display name, XMPP address "userN@test.local" and a virtual line with number "2NNN".</summary>
        public static ATGuid NewUser(string a_displayName, out string a_xmpp)
        {
            int no = Interlocked.Increment(ref s_userNo);
            ATGuid user = ATGuid.NewGuid();
            a_xmpp = "user" + no + "@test.local";
            Users.SetUser(user, a_displayName, a_xmpp, (2000 + no).ToString());
            ATTPBXLineObjectSerial line = new ATTPBXLineObjectSerial { Guid = ATGuid.NewGuid(), LineAddress = (2000 + no).ToString() };
            ATTConfigManager.ChangePBXLine(line);
            ATTConfigManager.ChangeVirtualLine(new ATTVirtualLineObjectSerial { Guid = ATGuid.NewGuid(), ParentGuid = user, PrimaryLine = line.Guid, VirtualLineType = enumVirtualLineType.__ENUM_TYPE_VIRTUALLINE_INBOUND_DESTINATION_ });
            return user;
        }

        /// <summary>
        /// Builds a container with fresh IDs and, if <paramref name="a_add"/>, adds it to the
        /// configuration (once the module runs, the Added event makes it build the container).
        /// </summary>
        public static TestContainer NewContainer(string a_name = "Sales", bool a_add = true)
        {
            TestContainer c = new TestContainer();
            string xmpp;
            c.Supervisor = NewUser(a_name + " Supervisor", out xmpp);
            c.SupervisorXmpp = xmpp;
            c.Agent = NewUser(a_name + " Agent", out xmpp);
            c.AgentXmpp = xmpp;
            c.Config = new CCConfigurationContainer { ID = Guid.NewGuid(), Name = a_name, IsActiveCallCenter = true };
            c.Config.Users.Add(new CCConfigurationUser { ID = c.Supervisor.Guid, IsCallCenterUser = true, HasSupervisorRole = true });
            c.Config.Users.Add(new CCConfigurationUser { ID = c.Agent.Guid, IsCallCenterUser = true, CanBeAssignedAgentRole = true });
            c.Queue = new CCConfigurationQueue { ID = Guid.NewGuid(), ContainerID = c.Config.ID, Name = a_name + " Queue", CnoServiceGuid = new ATGuid(Numbers.Guid) };
            c.Queue.Agents.Add(new CCConfigurationAgent(c.Agent.Guid, c.Queue.ID, 1, 1));
            c.Config.Queues.Add(c.Queue);
            if (a_add)
            {
                Config.AddContainer(c.Config);
            }
            return c;
        }

        /// <summary>The module's user object (null if the user is in no container).</summary>
        public static CCUser GetUser(ATGuid a_user)
        {
            return CallCenterData.Instance.GetUser(a_user);
        }

        /// <summary>Opens a client session of the user (null if refused) and calls Connect if asked.</summary>
        public static ATClientSession<ICCServiceContract> Open(ATGuid a_user, RecordingCallback a_callback, bool a_connect = true)
        {
            ATClientSession<ICCServiceContract> session = ATConnectionHost.OpenSession(new ATConnectionClientControl(a_user, Users.UserGetDisplayName(a_user, ATUserIncludeFlag.Displayname)), a_callback);
            if (session != null && a_connect)
            {
                session.Service.Connect();
            }
            return session;
        }

        /// <summary>Polls until the condition holds; false after the timeout.</summary>
        public static T Field<T>(object a_owner, string a_name)
        {
            return (T)a_owner.GetType().GetField(a_name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(a_owner);
        }

        public static bool WaitUntil(Func<bool> a_condition, int a_timeoutMs = Timeout)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(a_timeoutMs);
            while (!a_condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>The XCC stand-in's agent once it exists (and matches); null after the timeout.</summary>
        public static XccStandInAgent WaitForXccAgent(string a_agent, Func<XccStandInAgent, bool> a_predicate = null, int a_timeoutMs = Timeout)
        {
            XccStandInAgent agent = null;
            WaitUntil(() => Xcc.Agents.TryGetValue(a_agent, out agent) && (a_predicate == null || a_predicate(agent)), a_timeoutMs);
            return agent != null && (a_predicate == null || a_predicate(agent)) ? agent : null;
        }

        /// <summary>The XCC stand-in's tier of agent and queue once it exists; null after the timeout.</summary>
        public static XccStandInTier WaitForXccTier(string a_queue, string a_agent, int a_timeoutMs = Timeout)
        {
            XccStandInTier tier = null;
            WaitUntil(() => (tier = Xcc.Tiers.FirstOrDefault(t => t.Queue == a_queue && t.Agent == a_agent)) != null, a_timeoutMs);
            return tier;
        }

        /// <summary>The XCC stand-in's configuration of the queue once it exists; null after the timeout.</summary>
        public static string WaitForXccQueue(string a_queue, int a_timeoutMs = Timeout)
        {
            string config = null;
            WaitUntil(() => Xcc.Queues.TryGetValue(a_queue, out config), a_timeoutMs);
            return config;
        }
    }

    /// <summary>
    /// Callback of a client session or an info client that keeps every argument it gets.
    /// </summary>
    internal sealed class RecordingCallback : ICCServiceCallbackContract, ICCInfoCallbackContract
    {
        private readonly List<EventArgs> m_events = new List<EventArgs>();

        /// <summary>A copy of all arguments so far, in order.</summary>
        public List<EventArgs> Events
        {
            get { lock (m_events) { return m_events.ToList(); } }
        }

        public List<T> OfType<T>()
        {
            return Events.OfType<T>().ToList();
        }

        public void Clear()
        {
            lock (m_events)
            {
                m_events.Clear();
            }
        }

        /// <summary>The first argument (so far or arriving within the timeout) of type T that matches; null after the timeout.</summary>
        public T WaitFor<T>(Func<T, bool> a_predicate = null, int a_timeoutMs = TestHost.Timeout) where T : EventArgs
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(a_timeoutMs);
            lock (m_events)
            {
                while (true)
                {
                    T found = m_events.OfType<T>().FirstOrDefault(e => a_predicate == null || a_predicate(e));
                    TimeSpan left = end - DateTime.UtcNow;
                    if (found != null || left <= TimeSpan.Zero)
                    {
                        return found;
                    }
                    Monitor.Wait(m_events, left);
                }
            }
        }

        private void Add(EventArgs a_evt)
        {
            lock (m_events)
            {
                m_events.Add(a_evt);
                Monitor.PulseAll(m_events);
            }
        }

        public void OnAgentChanged(ATCallCenterAgentChangedEventArgs a_evt) { Add(a_evt); }
        public void OnQueueChanged(ATCallCenterQueueChangedEventArgs a_evt) { Add(a_evt); }
        public void OnContainerChanged(ATCallCenterContainerChangedEventArgs a_evt) { Add(a_evt); }
        public void OnUserChanged(ATCallCenterUserEventArgs a_evt) { Add(a_evt); }
        public void OnChangeResult(ATCallCenterResultEventArgs a_evt) { Add(a_evt); }
        public void OnInitialized(ATCallCenterInitializedEventArgs a_evt) { Add(a_evt); }
        public void OnAgentInfo(ATCallCenterAgentInfoEventArgs a_evt) { Add(a_evt); }
        public void OnQueueInfo(ATCallCenterQueueInfoEventArgs a_evt) { Add(a_evt); }
        public void OnQueueCallInfo(ATCallCenterQueueCallInfoEventArgs a_evt) { Add(a_evt); }
        public void OnConfigChangedInfo(ATCallCenterConfigChangedInfoEventArgs a_evt) { Add(a_evt); }
    }
}
