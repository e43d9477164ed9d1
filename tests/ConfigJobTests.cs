// Configuration and telephony jobs: driven through the host stand-ins' change methods.
using System;
using System.IO;
using System.Linq;
using System.Text;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.ContactList.Team;
using CALBEREL.Atlas.ScheduleCollection;
using CALBEREL.Atlas.ScheduleCollection.Public;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.Telephony.Config;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.General.CallCenter;
using Xunit;

namespace CALBEREL.Atlas.CallCenter.Tests
{
    public class ConfigJobTests : IDisposable
    {
        /// <summary>
        /// Recorder for the info client. Every test reads info events from it, filtered by its own
        /// container, queue or user ID, because containers from other tests live in the same host.
        /// </summary>
        private readonly RecordingCallback m_info = new RecordingCallback();
        /// <summary>
        /// Kept so that Dispose can close this test's info client.
        /// </summary>
        private readonly ATClientSession<ICCInfoContract> m_infoClient;

        public ConfigJobTests()
        {
            // Start runs before the info client is added, so the client exists before the test
            // makes any change it later asserts on.
            TestHost.Start();
            // The info client gets a fresh ATGuid on every construction, so each test has its own
            // registration feeding m_info.
            m_infoClient = ATConnectionHost.AddInfoClient(new ATConnectionClientControl(ATGuid.NewGuid(), "Info"), m_info);
        }

        public void Dispose()
        {
            // Closing here ends the per-test info registration; sessions opened inside the tests
            // are closed by the tests themselves.
            m_infoClient.Close();
        }

        [Fact]
        public void ContainerAdded_BuildsXccConfigAndTellsSessionsAndInfoClients()
        {
            // Container a is fully built (its tier exists) before the session opens. Its agent is
            // then carried into b.
            TestContainer a = Built();
            RecordingCallback session = new RecordingCallback();
            // The session belongs to a.Agent, who is made a call-center user of b below. The test
            // expects this session to hear of b's addition even though it was opened for a.
            ATClientSession<ICCServiceContract> s = Open(a.Agent, session);
            // b is prepared here and only handed over by the AddContainer call below, so every
            // assertion that follows observes that one change.
            TestContainer b = TestHost.NewContainer("Later", false);
            b.Config.Users.Add(new CCConfigurationUser { ID = a.Agent.Guid, IsCallCenterUser = true, CanBeAssignedAgentRole = true });
            // The agent entry built with 2 and 2 is what the test expects to see as tier position
            // 2 for a's agent in b's queue.
            b.Queue.Agents.Add(new CCConfigurationAgent(a.Agent.Guid, b.Queue.ID, 2, 2));

            // This single call must produce all of the following: b's XCC queue and dialplan,
            // tiers for b's own agent and the carried-over agent, the queue's availability
            // variable, the session event and the info event.
            TestHost.Config.AddContainer(b.Config);

            Assert.NotNull(TestHost.WaitForXccQueue(b.XccQueue));
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Dialplans.ContainsKey(b.XccQueue)));
            Assert.NotNull(TestHost.WaitForXccTier(b.XccQueue, b.AgentXmpp));
            Assert.Equal(2, TestHost.WaitForXccTier(b.XccQueue, a.AgentXmpp).Position);
            // The availability variable is keyed by the XCC queue name plus "_IsAvailable". The
            // exclusion and gateway tests read its value.
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Variables.ContainsKey(b.XccQueue + "_IsAvailable")));
            Assert.NotNull(session.WaitFor<ATCallCenterContainerAddedEventArgs>(e => e.ContainerID == b.ID));
            Assert.NotNull(m_info.WaitFor<ATCallCenterConfigContainerAddedInfoEventArgs>(e => e.ContainerID == b.ID));
            s.Close();
        }

        [Fact]
        public void ContainerUpdated_RenameAndUsersReachXccSessionsAndInfoClients()
        {
            TestContainer c = Built();
            RecordingCallback session = new RecordingCallback();
            ATClientSession<ICCServiceContract> s = Open(c.Supervisor, session);
            string xmpp;
            // NewUser returns the user's ATGuid and hands back the XMPP address through the out
            // parameter. The session events below are matched by that address.
            ATGuid added = TestHost.NewUser("Added", out xmpp);
            c.Config.Name = "Sales Renamed";
            c.Config.Users.Add(new CCConfigurationUser { ID = added.Guid, IsCallCenterUser = true, CanBeAssignedAgentRole = true });
            // Taking away the agent role from the existing agent is expected to yield three
            // things: a role-changed session event with IsProspectiveAgent false, an info change
            // whose OldRole is Agent, and removal of that agent's XCC tier.
            c.Config.Users.Single(u => u.ID == c.Agent.Guid).CanBeAssignedAgentRole = false;

            // One update carries three changes at once: the rename, the new user and the role
            // loss. Each assertion below waits for its own event.
            TestHost.Config.UpdateContainer(c.Config);

            Assert.Equal("Sales Renamed", session.WaitFor<ATCallCenterContainerNameChangedEventArgs>(e => e.ContainerID == c.ID)?.Name);
            Assert.NotNull(m_info.WaitFor<ATCallCenterConfigContainerChangedInfoEventArgs>(e => e.ContainerID == c.ID && e.Container.Name == "Sales Renamed"));
            // The newly added user has CanBeAssignedAgentRole set, so it is reported as a
            // prospective agent and, on the info side, with the Agent role.
            Assert.True(session.WaitFor<ATCallCenterUserAddedEventArgs>(e => e.XmppAddress.Value == xmpp)?.IsProspectiveAgent);
            Assert.Equal(ATCallCenterContainerUserRole.Agent, m_info.WaitFor<ATCallCenterConfigUserAddedInfoEventArgs>(e => e.UserGuid == added)?.Role);
            Assert.False(session.WaitFor<ATCallCenterUserChangedRoleEventArgs>(e => e.XmppAddress.Value == c.AgentXmpp)?.IsProspectiveAgent);
            Assert.Equal(ATCallCenterContainerUserRole.Agent, m_info.WaitFor<ATCallCenterConfigUserChangedInfoEventArgs>(e => e.UserGuid == c.Agent)?.OldRole);
            Assert.True(TestHost.WaitUntil(() => !TestHost.Xcc.Tiers.Any(t => t.Queue == c.XccQueue && t.Agent == c.AgentXmpp)));

            // Removing the added user and pushing the same Config again must raise removal events.
            // It must also drop the user from the host, which GetUser then shows as null.
            c.Config.Users.RemoveAll(u => u.ID == added.Guid);
            TestHost.Config.UpdateContainer(c.Config);

            Assert.NotNull(session.WaitFor<ATCallCenterUserRemovedEventArgs>(e => e.XmppAddress.Value == xmpp));
            Assert.NotNull(m_info.WaitFor<ATCallCenterConfigUserRemovedInfoEventArgs>(e => e.UserGuid == added));
            Assert.Null(TestHost.GetUser(added));
            s.Close();
        }

        [Fact]
        public void ContainerUpdated_QueuesAddedChangedRemovedReachXccSessionsAndInfoClients()
        {
            TestContainer c = Built();
            RecordingCallback session = new RecordingCallback();
            ATClientSession<ICCServiceContract> s = Open(c.Supervisor, session);
            // CnoServiceGuid points at the host's number service, the same Guid the gateway helper
            // uses as DialParamGuid.
            CCConfigurationQueue added = new CCConfigurationQueue { ID = Guid.NewGuid(), ContainerID = c.ID, Name = "Added Queue", CnoServiceGuid = new ATGuid(TestHost.Numbers.Guid) };
            added.Agents.Add(new CCConfigurationAgent(c.Agent.Guid, added.ID, 1, 1));
            c.Config.Queues.Add(added);
            TestHost.Config.UpdateContainer(c.Config);

            // The XCC queue name is the queue ID, "@", then the container ID, for example
            // "<queue-guid>@<container-guid>".
            string addedXcc = added.ID + "@" + c.ID;
            Assert.NotNull(TestHost.WaitForXccQueue(addedXcc));
            Assert.NotNull(TestHost.WaitForXccTier(addedXcc, c.AgentXmpp));
            Assert.NotNull(session.WaitFor<ATCallCenterContainerQueueAddedEventArgs>(e => e.QueueID == added.ID));
            Assert.NotNull(m_info.WaitFor<ATCallCenterConfigQueueAddedInfoEventArgs>(e => e.QueueID == added.ID));

            string xmpp;
            ATGuid agent2 = TestHost.NewUser("Second Agent", out xmpp);
            c.Config.Users.Add(new CCConfigurationUser { ID = agent2.Guid, IsCallCenterUser = true, CanBeAssignedAgentRole = true });
            // The second update changes strategy, KPI caller count, announcement frequency and
            // agents of the added queue. It also removes the original queue, all in one
            // UpdateContainer.
            added.DistributionStrategy = ATCallCenterQueueStrategy.RoundRobin;
            added.KPIQueueCaller = 7;
            added.AnnouncementFrequency = 30;
            added.Agents.Add(new CCConfigurationAgent(agent2.Guid, added.ID, 1, 2));
            // The original agent leaves the added queue, so its tier there must disappear while
            // agent2's tier appears.
            added.Agents.RemoveAll(a => a.ID == c.Agent.Guid);
            c.Config.Queues.Remove(c.Queue);
            TestHost.Config.UpdateContainer(c.Config);

            // The strategy is written into the XCC queue text as "round-robin", the same text
            // StrategyToLowerString gives in the helper tests. The frequency 30 appears as the
            // announce-frequency value.
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Queues.TryGetValue(addedXcc, out string q) && q.Contains("round-robin") && q.Contains("announce-frequency\" value=\"30\"")));
            Assert.Equal(ATCallCenterQueueStrategy.RoundRobin, session.WaitFor<ATCallCenterQueueStrategyChangedEventArgs>(e => e.ID == added.ID)?.Strategy);
            Assert.NotNull(m_info.WaitFor<ATCallCenterConfigQueueChangedInfoEventArgs>(e => e.QueueID == added.ID && e.Queue.Strategy == ATCallCenterQueueStrategy.RoundRobin));
            Assert.NotNull(TestHost.WaitForXccTier(addedXcc, xmpp));
            Assert.True(TestHost.WaitUntil(() => !TestHost.Xcc.Tiers.Any(t => t.Queue == addedXcc && t.Agent == c.AgentXmpp)));
            // Filtering on Removed != null picks the event of this second update rather than any
            // earlier agents-changed event for the same queue.
            ATCallCenterQueueAgentsChangedEventArgs agents = session.WaitFor<ATCallCenterQueueAgentsChangedEventArgs>(e => e.ID == added.ID && e.Removed != null);
            // After the swap agent2 is both the only added agent and the only entry in the ordered
            // list.
            Assert.Equal(xmpp, agents.Added.Single().XmppAddress.Value);
            Assert.Equal(xmpp, agents.Ordered.Single().Value);
            // KPIQueueCaller 7 reaches the session as CriticalCallerCountThreshold 7u.
            Assert.Equal(7u, session.WaitFor<ATCallCenterQueueKpiThresholdChangedEventArgs>(e => e.ID == added.ID)?.CriticalCallerCountThreshold);
            Assert.NotNull(session.WaitFor<ATCallCenterContainerQueueRemovedEventArgs>(e => e.QueueID == c.Queue.ID));
            Assert.NotNull(m_info.WaitFor<ATCallCenterConfigQueueRemovedInfoEventArgs>(e => e.QueueID == c.Queue.ID));
            // Removing a queue from the container deletes its XCC queue and every tier that
            // referred to it.
            Assert.True(TestHost.WaitUntil(() => !TestHost.Xcc.Queues.ContainsKey(c.XccQueue) && !TestHost.Xcc.Tiers.Any(t => t.Queue == c.XccQueue)));
            s.Close();
        }

        [Fact]
        public void ContainerRemoved_DeletesXccConfigAndTellsSessionsAndInfoClients()
        {
            TestContainer c = Built();
            RecordingCallback session = new RecordingCallback();
            ATClientSession<ICCServiceContract> s = Open(c.Agent, session);

            // Removing the whole container must delete both the XCC queue and its dialplan,
            // besides telling the session and the info client.
            TestHost.Config.RemoveContainer(c.ID);

            Assert.True(TestHost.WaitUntil(() => !TestHost.Xcc.Queues.ContainsKey(c.XccQueue) && !TestHost.Xcc.Dialplans.ContainsKey(c.XccQueue)));
            Assert.NotNull(session.WaitFor<ATCallCenterContainerRemovedEventArgs>(e => e.ContainerID == c.ID));
            Assert.NotNull(m_info.WaitFor<ATCallCenterConfigContainerRemovedInfoEventArgs>(e => e.ContainerID == c.ID));
            s.Close();
        }

        [Fact]
        public void InactiveOrUserlessContainerIsSkippedUntilActivatedAndDeactivationRemovesIt()
        {
            // The first container is excluded through IsActiveCallCenter. The second through
            // IsCallCenterUser being false for all its users. Both are then added.
            TestContainer inactive = TestHost.NewContainer("Inactive", false);
            inactive.Config.IsActiveCallCenter = false;
            TestContainer userless = TestHost.NewContainer("Userless", false);
            userless.Config.Users.ForEach(u => u.IsCallCenterUser = false);

            TestHost.Config.AddContainer(inactive.Config);
            TestHost.Config.AddContainer(userless.Config);
            // Read at once, without waiting: the inactive container's agent is not known to the
            // host after AddContainer.
            Assert.Null(TestHost.GetUser(inactive.Agent));
            inactive.Config.IsActiveCallCenter = true;
            // Switching IsActiveCallCenter on and updating is what finally builds the inactive
            // container's tier.
            TestHost.Config.UpdateContainer(inactive.Config);

            Assert.NotNull(TestHost.WaitForXccTier(inactive.XccQueue, inactive.AgentXmpp));
            // These are plain reads made after the activated container's tier appeared. The
            // userless container must still have no user, no XCC queue and no container-added info
            // event.
            Assert.Null(TestHost.GetUser(userless.Agent));
            Assert.False(TestHost.Xcc.Queues.ContainsKey(userless.XccQueue));
            // OfType reads what has already been recorded without waiting, since this event must
            // never arrive.
            Assert.Null(m_info.OfType<ATCallCenterConfigContainerAddedInfoEventArgs>().FirstOrDefault(e => e.ContainerID == userless.ID));

            inactive.Config.IsActiveCallCenter = false;
            // Deactivation is handled like removal: a container-removed info event and the XCC
            // queue gone.
            TestHost.Config.UpdateContainer(inactive.Config);

            Assert.NotNull(m_info.WaitFor<ATCallCenterConfigContainerRemovedInfoEventArgs>(e => e.ContainerID == inactive.ID));
            Assert.True(TestHost.WaitUntil(() => !TestHost.Xcc.Queues.ContainsKey(inactive.XccQueue)));
        }

        [Fact]
        public void QueueSoundChanged_SavesFileToSoundFolderAndPushesDialplan()
        {
            TestContainer c = Built();
            byte[] wav = Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt new");
            CCConfigurationSound sound = new CCConfigurationSound { ID = Guid.NewGuid(), SoundUsage = ATCallCenterSoundUsage.EnterQueue, Content = wav };
            // The expected file path is the base directory, then XCC/sounds/callcenter, then the
            // sound ID with ".wav".
            string file = Path.Combine(AppContext.BaseDirectory, "XCC", "sounds", "callcenter", sound.ID + ".wav");
            CCConfigurationSound waiting = new CCConfigurationSound { ID = Guid.NewGuid(), SoundUsage = ATCallCenterSoundUsage.Waiting, Content = wav };

            // A Waiting sound is referenced from the XCC queue text as "callcenter/<id>.wav". The
            // EnterQueue sound added next is expected in the dialplan instead.
            TestHost.Config.AddOrUpdateSound(c.ID, c.Queue.ID, waiting);
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Queues[c.XccQueue].Contains("callcenter/" + waiting.ID + ".wav")));
            TestHost.Config.AddOrUpdateSound(c.ID, c.Queue.ID, sound);

            Assert.True(TestHost.WaitUntil(() => File.Exists(file)));
            // The file on disk must hold exactly the bytes given as Content.
            Assert.Equal(wav, File.ReadAllBytes(file));
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Dialplans[c.XccQueue].Contains(sound.ID + ".wav")));

            // Removing the sound takes its reference out of the dialplan again. The test does not
            // check the file on disk afterwards.
            TestHost.Config.RemoveSound(c.ID, c.Queue.ID, sound.ID);

            Assert.True(TestHost.WaitUntil(() => !TestHost.Xcc.Dialplans[c.XccQueue].Contains(sound.ID + ".wav")));
        }

        [Fact]
        public void ExclusionClosesAndReopensQueue_XccVariableAndStateEvents()
        {
            TestContainer c = Built();
            RecordingCallback session = new RecordingCallback();
            ATClientSession<ICCServiceContract> s = Open(c.Supervisor, session);
            // A dial-in gateway is added first. The gateway test shows the availability variable
            // turns "false" once the queue has no dial-in number, and here it must start as
            // "true".
            Gateway(c, "ExclusionGw");
            string available = c.XccQueue + "_IsAvailable";
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Variables.TryGetValue(available, out string v) && v == "true"));
            CCConfigurationSound sound = new CCConfigurationSound { ID = Guid.NewGuid(), Content = Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt closed") };

            // The exclusion window starts one second from now and lasts one second. Its sound is
            // what the variable names while the queue is closed.
            TestHost.Config.AddOrUpdateExclusion(c.ID, c.Queue.ID, new ATScheduledTime(Guid.NewGuid(), DateTime.Now.AddSeconds(1), DateTime.Now.AddSeconds(2)), sound);

            // While the exclusion is active the variable reads "false|" followed by the exclusion
            // sound's ID. The session and info client see the queue as Disabled.
            Assert.True(Reevaluated(() => TestHost.Xcc.Variables[available] == "false|" + sound.ID));
            Assert.NotNull(session.WaitFor<ATCallCenterQueueStateChangedEventArgs>(e => e.ID == c.Queue.ID && e.State == ATCallCenterQueueState.Disabled));
            Assert.NotNull(m_info.WaitFor<ATCallCenterQueueInfoStateChangedEventArgs>(e => e.QueueID == c.Queue.ID && e.State == ATCallCenterQueueState.Disabled));
            // Once the window has passed the variable returns to "true". With no agent signed in,
            // the info state becomes DisabledNoAgentsLoggedIn rather than an open state.
            Assert.True(Reevaluated(() => TestHost.Xcc.Variables[available] == "true"));
            Assert.NotNull(m_info.WaitFor<ATCallCenterQueueInfoStateChangedEventArgs>(e => e.QueueID == c.Queue.ID && e.State == ATCallCenterQueueState.DisabledNoAgentsLoggedIn));
            s.Close();
        }

        [Fact]
        public void GlobalAgentSettingsChanged_DelaysAndCallTimeoutSentToXcc()
        {
            TestContainer c = Built();
            RecordingCallback session = new RecordingCallback();
            ATClientSession<ICCServiceContract> s = Open(c.Agent, session);
            // The agent signs in as Available first, so the XCC agent has a contact the timeout
            // setting can be applied to.
            s.Service.AgentChange(new ATCallCenterAgentActionChangeState(Guid.NewGuid(), c.ID, ATCallCenterAgentSimpleState.Available, ATCallCenterAgentChangeStateCause.ByUser));
            Assert.NotNull(TestHost.WaitForXccAgent(c.AgentXmpp, a => a.Contact != ""));
            Assert.NotNull(session.WaitFor<ATCallCenterAgentContactChangedEventArgs>(e => e.Contact != ""));

            // Global settings map by name: AgentRejectDelayTime becomes the XCC agent parameter
            // reject_delay_time. AgentCallTimeout becomes part of a contact-configuration command
            // ending in the agent's address and the value.
            TestHost.Config.SetGlobalSetting("AgentRejectDelayTime", "11");
            TestHost.Config.SetGlobalSetting("AgentCallTimeout", "25");

            Assert.NotNull(TestHost.WaitForXccAgent(c.AgentXmpp, a => a.Params.TryGetValue("reject_delay_time", out string v) && v == "11"));
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Commands.Any(x => x.Contains("CALBEREL_ConfigureAgentContact") && x.Contains(c.AgentXmpp + " 25"))));
            s.Close();
            // The global settings are written back to 10 and 30 because they belong to the shared
            // host and would otherwise carry into later tests.
            TestHost.Config.SetGlobalSetting("AgentRejectDelayTime", "10");
            TestHost.Config.SetGlobalSetting("AgentCallTimeout", "30");
        }

        [Fact]
        public void GatewayDialInChangedOrRemoved_QueueNumbersStateAndFallbacksFollow()
        {
            TestContainer c = Built();
            RecordingCallback session = new RecordingCallback();
            ATClientSession<ICCServiceContract> s = Open(c.Supervisor, session);
            ATTConfigPBX.FreeSwitchGateway gw = Gateway(c, "DialInGw");

            // The queue's calling data holds one entry per permitted dial-in number. Item2 carries
            // the entry's name, "Hotline" from the gateway helper.
            Assert.Equal("Hotline", session.WaitFor<ATCallCenterQueueCallingDataUpdateEventArgs>(e => e.ID == c.Queue.ID && e.CallingData.Count == 1)?.CallingData[0].Item2);
            Assert.NotNull(session.WaitFor<ATCallCenterQueueStateChangedEventArgs>(e => e.ID == c.Queue.ID && e.State == ATCallCenterQueueState.DisabledNoAgentsLoggedIn));
            Assert.NotNull(m_info.WaitFor<ATCallCenterQueueInfoStateChangedEventArgs>(e => e.QueueID == c.Queue.ID && e.State == ATCallCenterQueueState.DisabledNoAgentsLoggedIn));
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Variables.TryGetValue(c.XccQueue + "_IsAvailable", out string v) && v == "true"));
            // Clearing the recorded events makes the following waits match only events caused by
            // the gateway changes.
            session.Clear();
            // Revoking IsCallCenterPermitted removes the dial-in number from the queue (zero
            // entries). Permitting it again restores one entry and availability.
            gw.IsCallCenterPermitted = false;
            ATTConfigManager.ChangeGateway(gw);
            Assert.NotNull(session.WaitFor<ATCallCenterQueueCallingDataUpdateEventArgs>(e => e.ID == c.Queue.ID && e.CallingData.Count == 0));
            gw.IsCallCenterPermitted = true;
            ATTConfigManager.ChangeGateway(gw);
            Assert.NotNull(session.WaitFor<ATCallCenterQueueCallingDataUpdateEventArgs>(e => e.ID == c.Queue.ID && e.CallingData.Count == 1));
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Variables[c.XccQueue + "_IsAvailable"] == "true"));
            c.Queue.ForwardingInsideBusinessActive = true;
            // An active forwarding whose TargetGateway is this gateway puts a "gateway0:|<name>"
            // dial string into the queue's dialplan.
            c.Queue.Forwardings.Add(new CCConfigurationForwarding { IsActive = true, TargetGateway = gw.Guid.Guid, TargetQueue = Guid.NewGuid(), TargetContainerID = c.ID });
            TestHost.Config.UpdateContainer(c.Config);
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Dialplans[c.XccQueue].Contains("gateway0:|DialInGw")));
            session.Clear();

            // Removing the gateway takes away the queue's only dial-in number. The state becomes
            // DisabledNoCalledNumberGiven, availability "false", and the forwarding dial string
            // leaves the dialplan.
            ATTConfigManager.RemoveGateway(gw.Guid);

            Assert.NotNull(session.WaitFor<ATCallCenterQueueStateChangedEventArgs>(e => e.ID == c.Queue.ID && e.State == ATCallCenterQueueState.DisabledNoCalledNumberGiven));
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Variables[c.XccQueue + "_IsAvailable"] == "false"));
            Assert.True(TestHost.WaitUntil(() => !TestHost.Xcc.Dialplans[c.XccQueue].Contains("DialInGw")));
            s.Close();
        }

        [Fact]
        public void VirtualLineChangedKeepsDeviceAndRemovedSignsAgentOut()
        {
            TestContainer c = Built();
            RecordingCallback session = new RecordingCallback();
            ATClientSession<ICCServiceContract> s = Open(c.Agent, session);
            s.Service.AgentChange(new ATCallCenterAgentActionChangeState(Guid.NewGuid(), c.ID, ATCallCenterAgentSimpleState.Available, ATCallCenterAgentChangeStateCause.ByUser));
            Assert.NotNull(TestHost.WaitForXccAgent(c.AgentXmpp, a => a.Status == enumCcAgentStatus.Available_On_Demand));
            // The agent's virtual line is looked up by its parent ID, the agent's ATGuid as a
            // string. The first result is used.
            ATTVirtualLineObjectSerial line = (ATTVirtualLineObjectSerial)new ATTConfigManager(false).VirtualLineManager.Query(ATTVirtualLineQueryParam.__ATTL_VIRTUAL_LINE_QUERY_PARAM_PARENT_ID_, c.Agent.ToString())[0];
            ATTPBXLineObjectSerial pbxLine = new ATTPBXLineObjectSerial { Guid = ATGuid.NewGuid(), LineAddress = "2999" };
            ATTConfigManager.ChangePBXLine(pbxLine);
            // A new PBX line is registered first so that the virtual line can point its
            // PrimaryLine at an existing line.
            line.PrimaryLine = pbxLine.Guid;

            // The same changed line is applied twice. Afterwards the agent must still be signed
            // in, which the parameter change below shows by reaching XCC.
            ATTConfigManager.ChangeVirtualLine(line);
            ATTConfigManager.ChangeVirtualLine(line);

            // The second of the four parameter strings is the reject delay, checked as
            // reject_delay_time "12" on the XCC agent.
            s.Service.AgentChange(new ATCallCenterAgentActionChangeParams(Guid.NewGuid(), c.ID, "30", "12", "60", "60"));
            Assert.NotNull(TestHost.WaitForXccAgent(c.AgentXmpp, a => a.Params.TryGetValue("reject_delay_time", out string v) && v == "12"));

            // Removing the agent's virtual line signs the agent out in XCC.
            ATTConfigManager.RemoveVirtualLine(line.Guid);

            Assert.NotNull(TestHost.WaitForXccAgent(c.AgentXmpp, a => a.Status == enumCcAgentStatus.Logged_Out));
            s.Close();
        }

        [Fact]
        public void ContainerMirroredToTeamQueueUserAndClientFlags()
        {
            TestContainer c = Built("Team");
            // The queue is mirrored as a user whose ATGuid is built from the queue's Guid.
            ATGuid queueUser = new ATGuid(c.Queue.ID);

            // These team and client-data checks are immediate reads, not waits. They expect the
            // mirroring to be done once Built has seen the tier.
            Assert.Contains(queueUser, Team(c).ObserverGroup);
            Assert.Contains(c.Agent, Team(c).ObserverGroup);
            Assert.Equal("Team Queue", TestHost.Users.CCUserGet(queueUser).LastName);
            // Client data flags are strings: CallCenterAgent is "True" only for the agent, while
            // CallCenterEnabled is "True" for the supervisor too.
            Assert.Equal("True", TestHost.Users.ClientDataGet(c.Agent)["CallCenterAgent"]);
            Assert.Equal("False", TestHost.Users.ClientDataGet(c.Supervisor)["CallCenterAgent"]);
            Assert.Equal("True", TestHost.Users.ClientDataGet(c.Supervisor)["CallCenterEnabled"]);
            Gateway(c, "TeamGw");
            // Once a dial-in gateway exists, the mirrored queue user gets exactly one phone
            // number.
            Assert.True(TestHost.WaitUntil(() => TestHost.Users.CCUserGet(queueUser).Phone?.Length == 1));
            c.Config.Name = "Team Renamed";
            TestHost.Config.UpdateContainer(c.Config);
            Assert.Equal("Team Renamed", Team(c).Name);
            // Deactivation removes the team and the queue user and sets CallCenterEnabled to
            // "False". Reactivation brings the agent back into the team's observer group.
            c.Config.IsActiveCallCenter = false;
            TestHost.Config.UpdateContainer(c.Config);
            Assert.Null(Team(c));
            Assert.Null(TestHost.Users.CCUserGet(queueUser));
            Assert.Equal("False", TestHost.Users.ClientDataGet(c.Agent)["CallCenterEnabled"]);
            c.Config.IsActiveCallCenter = true;
            TestHost.Config.UpdateContainer(c.Config);
            Assert.Contains(c.Agent, Team(c).ObserverGroup);

            // Removing the container has the same effects on the team mirror as deactivating it.
            TestHost.Config.RemoveContainer(c.ID);

            Assert.Null(Team(c));
            Assert.Null(TestHost.Users.CCUserGet(queueUser));
            Assert.Equal("False", TestHost.Users.ClientDataGet(c.Agent)["CallCenterEnabled"]);
        }

        private static TestContainer Built(string a_name = "Sales")
        {
            // NewContainer with only a name is the form whose queue and tier appear without an
            // explicit AddContainer. The wait ensures XCC holds the agent's tier before the test
            // acts.
            TestContainer c = TestHost.NewContainer(a_name);
            Assert.NotNull(TestHost.WaitForXccTier(c.XccQueue, c.AgentXmpp));
            return c;
        }

        /// <summary>Re-evaluates the schedule workers until the condition holds.</summary>
        private static bool Reevaluated(Func<bool> a_condition)
        {
            return TestHost.WaitUntil(() =>
            {
                // The re-evaluation runs inside the polled predicate, so every poll judges the
                // schedules at the current time. This lets the exclusion window be entered and
                // left while waiting.
                ATScheduledWeekConfigFactory.ReevaluateAll();
                return a_condition();
            });
        }

        private static CLTeamContainerSerial Team(TestContainer a_container)
        {
            // Teams are searched in the "CallCenter" group by ProviderObjectGuid. SingleOrDefault
            // gives null once the container's team is gone.
            return TestHost.Teams.GetAllTeams(new[] { "CallCenter" }).SingleOrDefault(t => t.ProviderObjectGuid == a_container.ID);
        }

        /// <summary>A licensed session of the user.</summary>
        private static ATClientSession<ICCServiceContract> Open(ATGuid a_user, RecordingCallback a_callback)
        {
            // GetUser must return the user here, so Open only works for users the host already
            // knows. The licence is set before the session opens.
            TestHost.GetUser(a_user).SetLicense(true);
            return TestHost.Open(a_user, a_callback);
        }

        /// <summary>A SIP gateway whose dial-in number "0711 4711" ("Hotline") leads to the container's queue.</summary>
        private static ATTConfigPBX.FreeSwitchGateway Gateway(TestContainer a_container, string a_name)
        {
            // The gateway is enabled, permitted for the call center, and bound to the host's
            // number service. All three are required by the tests that expect a dial-in number to
            // reach the queue.
            ATTConfigPBX.FreeSwitchGateway gw = new ATTConfigPBX.FreeSwitchGateway(new ATTPBXObjectSerial { Guid = ATGuid.NewGuid() }) { GatewayName = a_name, Enabled = true, IsCallCenterPermitted = true, DialParamGuid = new ATGuid(TestHost.Numbers.Guid) };
            gw.CallCenterDialInEntries.Add(new ATTConfigPBX.FreeSwitchGateway.CallCenterDialInEntry(a_container.Queue.ID, a_container.ID, "0711 4711", "Hotline"));
            // Callers keep the returned object, change its fields and call ChangeGateway again to
            // apply updates.
            ATTConfigManager.ChangeGateway(gw);
            return gw;
        }
    }
}
