// The start: does the host's part (managers, one container, module load, client sessions) and prints what comes back.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas;
using CALBEREL.Atlas.CallCenter;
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
using FreeSwitch.EventSocket.General.CallCenter;
using Unity;

namespace Example
{
    /// <summary>
    /// Prints one line per callback of a client session and of an info client.
    /// </summary>
    internal class PrintingCallback : ICCServiceCallbackContract, ICCInfoCallbackContract
    {
        /// <summary>
        /// Formats each callback the same way: an arrow, the callback name, the runtime class of
        /// the event and a free-form detail, so different subclasses arriving through one callback
        /// can be told apart; a_evt must not be null, since GetType is called on it.
        /// </summary>
        private static void Print(string a_callback, object a_evt, string a_detail)
        {
            Console.WriteLine($"  <- {a_callback} {a_evt.GetType().Name} {a_detail}");
        }

        public void OnAgentChanged(ATCallCenterAgentChangedEventArgs a_evt)
        {
            // Only the state-change subclass adds its state; other agent events, such as a contact
            // change, print just the address. A state event with Available prints "<-
            // OnAgentChanged ATCallCenterAgentStateChangedEventArgs <address> state=Available".
            Print("OnAgentChanged", a_evt, a_evt.XmppAddress + (a_evt is ATCallCenterAgentStateChangedEventArgs s ? $" state={s.State}" : ""));
        }

        public void OnQueueChanged(ATCallCenterQueueChangedEventArgs a_evt)
        {
            // Every caller subclass (member start, update and end, offering, bridge start, end and
            // fail) adds name and number. The member-count event also has type CallerChanged but
            // is not a caller subclass, so it prints only the queue id.
            Print("OnQueueChanged", a_evt, $"queue={a_evt.ID}" + (a_evt is ATCallCenterQueueCallerEventArgs c ? $" caller={c.Name} {c.Number}" : ""));
        }

        public void OnContainerChanged(ATCallCenterContainerChangedEventArgs a_evt) { Print("OnContainerChanged", a_evt, $"container={a_evt.ContainerID}"); }
        /// <summary>
        /// Unlike OnAgentChanged, the address is turned into text with ToString, so a user event
        /// must carry a non-null address here.
        /// </summary>
        public void OnUserChanged(ATCallCenterUserEventArgs a_evt) { Print("OnUserChanged", a_evt, a_evt.XmppAddress.ToString()); }
        /// <summary>
        /// The two shorter result constructors leave ErrorMsg null, which interpolates as empty, so
        /// a plain success prints "success=True error=''".
        /// </summary>
        public void OnChangeResult(ATCallCenterResultEventArgs a_evt) { Print("OnChangeResult", a_evt, $"success={a_evt.Success} error='{a_evt.ErrorMsg}'"); }
        public void OnAgentInfo(ATCallCenterAgentInfoEventArgs a_evt) { Print("OnAgentInfo", a_evt, a_evt.UserGuid.ToString()); }
        public void OnQueueInfo(ATCallCenterQueueInfoEventArgs a_evt) { Print("OnQueueInfo", a_evt, $"queue={a_evt.QueueID}"); }
        public void OnConfigChangedInfo(ATCallCenterConfigChangedInfoEventArgs a_evt) { Print("OnConfigChangedInfo", a_evt, ""); }

        public void OnQueueCallInfo(ATCallCenterQueueCallInfoEventArgs a_evt)
        {
            Print("OnQueueCallInfo", a_evt, $"queue '{a_evt.QueueName}' caller={a_evt.CallerNumber} ({a_evt.CallerType}) end={a_evt.EndCause} flags={a_evt.Flags}");
        }

        public void OnInitialized(ATCallCenterInitializedEventArgs a_evt)
        {
            // The snapshot's Container list, each container's Queues and each queue's Agents are
            // iterated without a null check and must be filled; the supervisor and
            // prospective-agent lists use ?. and print an empty count when null.
            ATCallCenterUserDTO snap = a_evt.Snapshot;
            Print("OnInitialized", a_evt, $"{a_evt.XmppAddress} '{snap.DisplayName}' licence={snap.HasLicense}");
            foreach (ATCallCenterContainerDTO c in snap.Container)
            {
                Console.WriteLine($"       container '{c.Name}': supervisors={c.SuperVisors?.Count} prospective agents={c.ProspectiveAgents?.Count}");
                foreach (ATCallCenterQueueDTO q in c.Queues)
                {
                    Console.WriteLine($"       queue '{q.DisplayName}' {q.State}, agents: {string.Join(", ", q.Agents.Select(a => a.DisplayName + " " + a.State))}");
                }
            }
        }
    }

    /// <summary>
    /// Runs once, top to bottom: register the host objects, build users and configuration, start
    /// the module, open an info client and an agent session, feed two switch events, then close
    /// everything in the reverse order.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] a_args)
        {
            // The module logs to stderr; "-v" shows it.
            if (!a_args.Contains("-v"))
            {
                // Swaps the process-wide error writer for one that discards everything for the
                // rest of the run; Contains compares whole arguments, so only an exact "-v" keeps
                // stderr.
                Console.SetError(TextWriter.Null);
            }

            // The host's managers (stand-ins).
            ATUserManager users = new ATUserManager();
            CCConfigurationManager config = new CCConfigurationManager();
            USMUserService usm = new USMUserService();
            // users and config stay in locals because the setup below fills these same registered
            // objects afterwards.
            ATLoaderServices.Register(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager, users);
            ATLoaderServices.Register(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameTeamDeskCCConfigurationManager, config);
            ATLoaderServices.Register(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameTeamDeskLicenseManager, new ATTeamDeskLicenseManager());
            ATLoaderServices.Register("ClientConfig", "ClientConfig.Manager", new ATCCSrvManager());
            // This entry holds a delegate, not an object, so usm.CreateEventProxy runs each time
            // the delegate is invoked, always on the one usm.
            ATLoaderServices.Register("UserService", "CreateUSMEventProxy", () => usm.CreateEventProxy());
            ATLoaderServices.Register("SatelliteManagement", "SatelliteManagementManager", new SatelliteManager());
            ATObjectFactory.Instance.ServerObjectConfiguration.RegisterInstance<ICLTeamAdminManager>(new CLTeamAdminManager());

            // A supervisor and an agent with a virtual line each; one container with one queue, the agent on it.
            ATGuid supervisor = ATGuid.NewGuid(), agent = ATGuid.NewGuid();
            AddUser(users, supervisor, "Sam Supervisor", "sam@example.local", "201");
            AddUser(users, agent, "Alex Agent", "alex@example.local", "202");
            CnoServiceClass numbers = new CnoServiceClass(Guid.NewGuid(), "49", "711");
            ATTService.AddCnoService(numbers);
            CCConfigurationContainer container = new CCConfigurationContainer { ID = Guid.NewGuid(), Name = "Sales", IsActiveCallCenter = true };
            // Both users are call-center users. The supervisor gets the supervisor role and the
            // agent only the right to be assigned the agent role, and only the agent is put on the
            // queue.
            container.Users.Add(new CCConfigurationUser { ID = supervisor.Guid, IsCallCenterUser = true, HasSupervisorRole = true });
            container.Users.Add(new CCConfigurationUser { ID = agent.Guid, IsCallCenterUser = true, CanBeAssignedAgentRole = true });
            // The queue refers to the service registered above only through its Guid, wrapped in
            // an ATGuid.
            CCConfigurationQueue queue = new CCConfigurationQueue { ID = Guid.NewGuid(), ContainerID = container.ID, Name = "Hotline", CnoServiceGuid = new ATGuid(numbers.Guid) };
            queue.Agents.Add(new CCConfigurationAgent(agent.Guid, queue.ID, 1, 1));
            container.Queues.Add(queue);
            // config is the object registered above, and the container is added only after its
            // users and queue are in place.
            config.AddContainer(container);

            // Load, init and start the module.
            CallCenterModuleInfo module = new CallCenterModuleInfo();
            Console.WriteLine($"Init: {module.Init()}");
            module.Start();
            // A fixed pause rather than a wait on any signal; the same 300 ms pause follows each
            // raised event below.
            Thread.Sleep(300);
            XccStandIn xcc = XccStandIn.Instance;
            Console.WriteLine($"Started: XCC queues [{string.Join(", ", xcc.Queues.Keys)}], agents [{string.Join(", ", xcc.Agents.Keys)}], tiers [{string.Join(", ", xcc.Tiers.Select(t => t.Agent + " -> " + t.Queue))}]");

            PrintingCallback callback = new PrintingCallback();
            // One callback object serves both the info client, which gets a fresh random id, and
            // the agent session, so their lines interleave and differ only by callback name.
            ATClientSession<ICCInfoContract> info = ATConnectionHost.AddInfoClient(new ATConnectionClientControl(ATGuid.NewGuid(), "Journal"), callback);
            Console.WriteLine("Agent connects:");
            ATClientSession<ICCServiceContract> session = ATConnectionHost.OpenSession(new ATConnectionClientControl(agent, "Alex Agent"), callback);
            session.Service.Connect();

            Console.WriteLine("Agent asks to become available:");
            try
            {
                // A fresh job id per request. Only an exception thrown during the call reaches the
                // catch below; anything reported through a callback is printed by
                // PrintingCallback.
                session.Service.AgentChange(new ATCallCenterAgentActionChangeState(Guid.NewGuid(), container.ID, ATCallCenterAgentSimpleState.Available, ATCallCenterAgentChangeStateCause.ByUser));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  refused: {ex.GetType().Name}: {ex.Message}");
            }

            // The switch reports a caller entering the queue and, later, hanging up.
            string xccQueue = queue.ID + "@" + container.ID, member = Guid.NewGuid().ToString();
            // xccQueue joins the queue id and the container id with "@". Both raised events carry
            // this string and the same member id, which also serves as the member's session id.
            Console.WriteLine($"Caller enters and leaves the queue {xccQueue} (the unlicensed agent gets no caller events):");
            xcc.Raise(new EventCallcenterInfo { CcAction = enumCcAction.member_queue_start, CcQueue = xccQueue, CcMemberUuid = member, CcMemberSessionUuid = member, CcMemberCidName = "Carla Caller", CcMemberCidNumber = "0711555123" });
            Thread.Sleep(300);
            // Ends the member started above, with a cancel cause and reason instead of caller-id
            // fields.
            xcc.Raise(new EventCallcenterInfo { CcAction = enumCcAction.member_queue_end, CcQueue = xccQueue, CcMemberUuid = member, CcMemberSessionUuid = member, CcCause = "Cancel", CcCancelReason = "BREAK_OUT" });
            Thread.Sleep(300);

            session.Close();
            info.Close();
            module.Stop();
            Console.WriteLine($"Stopped: {module.State}");
        }

        /// <summary>
        /// Registers the user, then a PBX line addressed by the given number, then a virtual line
        /// owned by the user through ParentGuid with that PBX line as primary; the PBX line comes
        /// first because the virtual line needs its Guid.
        /// </summary>
        private static void AddUser(ATUserManager a_users, ATGuid a_user, string a_name, string a_xmpp, string a_number)
        {
            a_users.SetUser(a_user, a_name, a_xmpp, a_number);
            ATTPBXLineObjectSerial line = new ATTPBXLineObjectSerial { Guid = ATGuid.NewGuid(), LineAddress = a_number };
            ATTConfigManager.ChangePBXLine(line);
            ATTConfigManager.ChangeVirtualLine(new ATTVirtualLineObjectSerial { Guid = ATGuid.NewGuid(), ParentGuid = a_user, PrimaryLine = line.Guid, VirtualLineType = enumVirtualLineType.__ENUM_TYPE_VIRTUALLINE_INBOUND_DESTINATION_ });
        }
    }
}
