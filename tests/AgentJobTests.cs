// Agent jobs end to end: client session or info service -> module -> XCC stand-in -> events back to the client.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Config;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.UserService;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.Commands.CallCenter;
using FreeSwitch.EventSocket.General.CallCenter;
using Xunit;

namespace CALBEREL.Atlas.CallCenter.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so the fields below
    /// belong to one test. TestHost.Start runs in every constructor. Dispose closes only the agent
    /// session that Setup opened; it is null when a test fails before Setup reaches the session,
    /// hence the null-conditional call.
    /// </summary>
    public class AgentJobTests : IDisposable
    {
        private TestContainer m_c;
        private RecordingCallback m_cb;
        private ATClientSession<ICCServiceContract> m_session;

        public AgentJobTests()
        {
            TestHost.Start();
        }

        public void Dispose()
        {
            m_session?.Close();
        }

        #region Jobs

        [Fact]
        public void AgentLogsOnGoesOnBreakWrapUpAndLogsOff()
        {
            Setup();
            string line = TestHost.GetUser(m_c.Agent).AgentLineAddressNo;

            Assert.True(Change(State(ATCallCenterAgentSimpleState.Available)).Success);
            WaitClientState(ATCallCenterAgentSimpleState.Available);
            // The Available event that follows log-on must grant the agent the capability to
            // change its own state again.
            Assert.True(m_cb.OfType<ATCallCenterAgentStateChangedEventArgs>().Last(e => e.State == ATCallCenterAgentSimpleState.Available).Capabilities.HasFlag(ATCallCenterAgentCaps.ChangeAgentState));
            XccStandInAgent agent = TestHost.WaitForXccAgent(m_c.AgentXmpp, a => a.Contact == line && a.State == enumCcAgentState.Waiting);
            Assert.NotNull(agent);
            Assert.Equal(enumCcAgentStatus.Available_On_Demand, agent.Status);
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Agents[m_c.AgentXmpp].Params.Keys.Count(k => k.EndsWith("_delay_time")) == 3));

            foreach ((ATCallCenterAgentSimpleState state, Func<XccStandInAgent, bool> atXcc) in new (ATCallCenterAgentSimpleState, Func<XccStandInAgent, bool>)[]
            {
                (ATCallCenterAgentSimpleState.OnBreak, a => a.Status == enumCcAgentStatus.OnBreak),
                (ATCallCenterAgentSimpleState.Available, a => a.Status == enumCcAgentStatus.Available_On_Demand && a.State == enumCcAgentState.Waiting),
                (ATCallCenterAgentSimpleState.WrapUp, a => a.State == enumCcAgentState.Wrap_up),
                (ATCallCenterAgentSimpleState.LoggedOut, a => a.Status == enumCcAgentStatus.Logged_Out),
            })
            {
                // The state name is the assertion message, so a failure names the step.
                Assert.True(Change(State(state)).Success, state.ToString());
                Assert.NotNull(TestHost.WaitForXccAgent(m_c.AgentXmpp, atXcc));
                WaitClientState(state);
            }
        }

        [Fact]
        public void AgentChangesContact()
        {
            Setup();
            LogOn();

            // The new contact must reach the XCC agent, and the client must get it back tagged
            // with this agent's XMPP address.
            Assert.True(Change(new ATCallCenterAgentActionChangeContact(Guid.NewGuid(), m_c.ID, "07115555")).Success);

            Assert.NotNull(TestHost.WaitForXccAgent(m_c.AgentXmpp, a => a.Contact == "07115555"));
            Assert.NotNull(m_cb.WaitFor<ATCallCenterAgentContactChangedEventArgs>(e => e.Contact == "07115555" && e.XmppAddress.Value == m_c.AgentXmpp));
        }

        [Fact]
        public void AgentSetsRingDelays()
        {
            Setup();

            // This runs without log-on. The checks below map 11 to reject, 12 to busy and 13 to
            // no_answer. The first value, "30", is not checked here.
            Assert.True(Change(new ATCallCenterAgentActionChangeParams(Guid.NewGuid(), m_c.ID, "30", "11", "12", "13")).Success);

            Assert.True(TestHost.WaitUntil(() =>
            {
                var p = TestHost.Xcc.Agents[m_c.AgentXmpp].Params;
                return p.GetValueOrDefault("reject_delay_time") == "11" && p.GetValueOrDefault("busy_delay_time") == "12" && p.GetValueOrDefault("no_answer_delay_time") == "13";
            }));
        }

        [Fact]
        public void InfoServiceSetsAndReadsAgentState()
        {
            Setup();
            LogOn();
            RecordingCallback info = new RecordingCallback();
            // A second client connects to the info contract as the supervisor. A state that client
            // sets must show up in four places: XCC, the agent's own session, the info client's
            // events and GetAgentState.
            ATClientSession<ICCInfoContract> infoSession = ATConnectionHost.AddInfoClient(new ATConnectionClientControl(m_c.Supervisor, "Info"), info);
            try
            {
                infoSession.Service.SetAgentState(m_c.Agent, ATCallCenterAgentSimpleState.OnBreak);

                Assert.NotNull(TestHost.WaitForXccAgent(m_c.AgentXmpp, a => a.Status == enumCcAgentStatus.OnBreak));
                WaitClientState(ATCallCenterAgentSimpleState.OnBreak);
                Assert.NotNull(info.WaitFor<ATCallCenterAgentInfoStateChangedEventArgs>(e => e.UserGuid == m_c.Agent && e.State == ATCallCenterAgentSimpleState.OnBreak));
                Assert.Equal(ATCallCenterAgentSimpleState.OnBreak, infoSession.Service.GetAgentState(m_c.Agent));
            }
            finally
            {
                // Dispose closes only m_session, so the info session is closed here.
                infoSession.Close();
            }
        }

        [Fact]
        public void XccAgentEventsReachClientsAndTimedWrapUpEndsInWaiting()
        {
            // A 30-second post-processing time makes the module arm a wrap-up timer, which the
            // second half of this test fires early.
            Setup(c => c.Queue.PostProcessingTime = PostProcessingTime.Seconds30);
            LogOn();
            // Clearing after log-on leaves only the events caused by the XCC events raised below.
            m_cb.Clear();

            // Three calls back to back: the client sees each state change in the order it was raised.
            for (int i = 0; i < 3; i++)
            {
                // Each call gets a fresh member id, so the three calls count as separate.
                string member = Guid.NewGuid().ToString("N");
                RaiseAgent(enumCcAction.agent_state, e => e.CcAgentState = enumCcAgentState.Receiving, member);
                RaiseAgent(enumCcAction.bridge_agent_start, e => { }, member);
                RaiseAgent(enumCcAction.agent_state, e => e.CcAgentState = enumCcAgentState.In_a_queue_call, member);
                RaiseAgent(enumCcAction.bridge_agent_end, e => e.CcHangupCause = "NORMAL_CLEARING", member);
                RaiseAgent(enumCcAction.agent_state, e => e.CcAgentState = enumCcAgentState.Wrap_up, member);
            }
            Func<ATCallCenterAgentSimpleState[]> states = () => m_cb.OfType<ATCallCenterAgentStateChangedEventArgs>().Where(e => e.XmppAddress.Value == m_c.AgentXmpp).Select(e => e.State).ToArray();
            // Five XCC events per call must give exactly three client states per call. The
            // equality check below fails on any extra state event, including one from the bridge
            // events, and on any reordering.
            Assert.True(TestHost.WaitUntil(() => states().Length >= 9));
            Assert.Equal(Enumerable.Repeat(new[] { ATCallCenterAgentSimpleState.Receiving, ATCallCenterAgentSimpleState.InAQueueCall, ATCallCenterAgentSimpleState.WrapUp }, 3).SelectMany(x => x), states());

            // The queue's 30 s wrap-up timer is armed; let it run out now.
            var timers = TestHost.Field<ConcurrentDictionary<string, Timer>>(CallCenterXccConnection.Instance, "m_wrapupTimer");
            Assert.True(timers.TryGetValue(m_c.AgentXmpp, out Timer timer));
            m_cb.Clear();
            // A due time of 0 runs the timer callback at once instead of after 30 s.
            // Timeout.Infinite stops it from repeating.
            timer.Change(0, Timeout.Infinite);

            Assert.NotNull(TestHost.WaitForXccAgent(m_c.AgentXmpp, a => a.State == enumCcAgentState.Waiting));
            WaitClientState(ATCallCenterAgentSimpleState.Available);
            // After the timed wrap-up, an XCC contact event must still reach the client.
            RaiseAgent(enumCcAction.agent_contact, e => e.CcAgentContact = "07116666");
            Assert.NotNull(m_cb.WaitFor<ATCallCenterAgentContactChangedEventArgs>(e => e.Contact == "07116666"));
        }

        [Fact]
        public void MissedCallLimitPutsAgentOnBreak()
        {
            // MaxMissedCalls = 2, so the two failed bridges below are exactly enough to trigger
            // the automatic break.
            Setup(c => { c.Queue.DistributionStrategy = ATCallCenterQueueStrategy.LongestAgentIdle; c.Queue.MaxMissedCalls = 2; });
            LogOn();

            for (int i = 0; i < 2; i++)
            {
                RaiseAgent(enumCcAction.bridge_agent_fail, e => e.CcHangupCause = "NO_ANSWER", Guid.NewGuid().ToString("N"));
            }

            Assert.NotNull(TestHost.WaitForXccAgent(m_c.AgentXmpp, a => a.Status == enumCcAgentStatus.OnBreak));
            WaitClientState(ATCallCenterAgentSimpleState.OnBreak);
        }

        [Fact]
        public void BusyTelephonePausesAgentAndIdleReturnsIt()
        {
            // ATConfigFile is static and shared by all tests. The delays are shortened to 100 ms
            // here and restored in finally.
            TimeSpan delay = ATConfigFile.CallCenterAutoBreakDelay, rollback = ATConfigFile.CallCenterAutoBreakRollbackDelay;
            ATConfigFile.CallCenterAutoBreakDelay = ATConfigFile.CallCenterAutoBreakRollbackDelay = TimeSpan.FromMilliseconds(100);
            try
            {
                // The host's client template enables it; the module copies it to the agent's client data.
                Setup(c => TestHost.ClientConfig.SaveSection(c.Agent, CCServerSectionType.CallCenterSection, new Dictionary<string, string> { ["TeamDesk.TelephoneBusyAutoBreak"] = "True" }));
                // Waits until the template value appears in the agent's client data under a
                // different key, "CallCenterTelephoneBusyAutoBreak"; log-on comes after that.
                Assert.True(TestHost.WaitUntil(() => TestHost.Users.ClientDataGet(m_c.Agent).TryGetValue("CallCenterTelephoneBusyAutoBreak", out string on) && on == "True"));
                LogOn();
                m_cb.Clear();

                TestHost.UserService.SetTelephoneState(m_c.Agent, USMDataTelephoneState.Busy0);
                // A busy telephone moves the XCC agent to Wrap_up, not OnBreak, and the client
                // sees WrapUp.
                Assert.NotNull(TestHost.WaitForXccAgent(m_c.AgentXmpp, a => a.State == enumCcAgentState.Wrap_up));
                WaitClientState(ATCallCenterAgentSimpleState.WrapUp);

                // Going back to Idle returns the agent to Waiting at XCC and to Available on the
                // client.
                TestHost.UserService.SetTelephoneState(m_c.Agent, USMDataTelephoneState.Idle);
                Assert.NotNull(TestHost.WaitForXccAgent(m_c.AgentXmpp, a => a.State == enumCcAgentState.Waiting));
                WaitClientState(ATCallCenterAgentSimpleState.Available);
            }
            finally
            {
                ATConfigFile.CallCenterAutoBreakDelay = delay;
                ATConfigFile.CallCenterAutoBreakRollbackDelay = rollback;
            }
        }

        [Fact]
        public void LicenceLossPutsAgentOnBreakAndRefusesChanges()
        {
            Setup();
            LogOn();

            // Triggers the licence check after Setup has granted the licence.
            TestHost.License.RaiseCheckLicense(m_c.Agent);

            ATCallCenterUserChangedLicenseEventArgs lost = m_cb.WaitFor<ATCallCenterUserChangedLicenseEventArgs>(e => !e.HasLicense);
            Assert.NotNull(lost);
            // The snapshot sent with the licence loss must show every queue of this container as
            // Closed.
            Assert.All(lost.Snapshot.Container.Single(x => x.ID == m_c.ID).Queues, q => Assert.Equal(ATCallCenterQueueState.Closed, q.State));
            Assert.NotNull(TestHost.WaitForXccAgent(m_c.AgentXmpp, a => a.Status == enumCcAgentStatus.OnBreak));
            WaitClientState(ATCallCenterAgentSimpleState.OnBreak);
            // Without a licence, AgentChange throws at once instead of answering with a failed
            // result.
            InvalidOperationException refused = Assert.Throws<InvalidOperationException>(() => m_session.Service.AgentChange(State(ATCallCenterAgentSimpleState.Available)));
            Assert.EndsWith("No license available!", refused.Message);
            // A logged-on agent without licence would make later global-setting updates throw (see report).
            TestHost.GetUser(m_c.Agent).SetLicense(true);
        }

        #endregion

        #region Error paths

        [Fact]
        public void StateChangeInQueueCallIsRefused()
        {
            Setup();
            LogOn();
            // The XCC agent is put in a queue call directly, without going through the module's
            // job path.
            RaiseAgent(enumCcAction.agent_state, e => e.CcAgentState = enumCcAgentState.In_a_queue_call, Guid.NewGuid().ToString("N"));
            WaitClientState(ATCallCenterAgentSimpleState.InAQueueCall);

            // Both routes must refuse a state change during a queue call: the client job, and the
            // direct CallCenterData call. The XCC agent must keep its state.
            Assert.False(Change(State(ATCallCenterAgentSimpleState.OnBreak)).Success);
            Assert.False(CallCenterData.Instance.SetAgentState(m_c.Agent, ATCallCenterAgentSimpleState.OnBreak));
            Assert.Equal(enumCcAgentState.In_a_queue_call, TestHost.Xcc.Agents[m_c.AgentXmpp].State);
        }

        [Fact]
        public void XccErrReachesClientAsFailedResult()
        {
            Setup();
            LogOn();
            // An operator removes the agent at the switch: the next contact change is answered -ERR.
            EventManager.Instance.Send(new DeleteCcAgent(m_c.AgentXmpp));
            Assert.True(TestHost.WaitUntil(() => !TestHost.Xcc.Agents.ContainsKey(m_c.AgentXmpp)));

            ATCallCenterResultEventArgs result = Change(new ATCallCenterAgentActionChangeContact(Guid.NewGuid(), m_c.ID, "07117777"));

            Assert.False(result.Success);
            // The XCC error text reaches the client unchanged as ErrorMsg.
            Assert.StartsWith("-ERR", result.ErrorMsg);
            // The same answer fails a change of the global call timeout or delays for this user.
            Assert.False(TestHost.GetUser(m_c.Agent).TryChangeAgentParameters("25", "10", "10", "10", AgentParameterChangeStatus.AgentCallTimeoutChanged));
            Assert.False(TestHost.GetUser(m_c.Agent).TryChangeAgentParameters("30", "11", "10", "10", AgentParameterChangeStatus.AgentRejectDelayTimeChanged));
        }

        [Fact]
        public void AgentWithoutDeviceLine_LogOnFailsAndRingDelaysAreRefused()
        {
            // Swaps the container's agent for a new user registered without an office number. Both
            // the user list entry and the queue's first agent now point to this user.
            Setup(c =>
            {
                c.Agent = ATGuid.NewGuid();
                c.AgentXmpp = "noline" + c.Agent.Guid.ToString("N") + "@test.local";
                TestHost.Users.SetUser(c.Agent, "No Line", c.AgentXmpp);
                c.Config.Users[1].ID = c.Agent.Guid;
                c.Queue.Agents[0] = new CCConfigurationAgent(c.Agent.Guid, c.Queue.ID, 1, 1);
            });

            // Log-on fails with a failed result, while a parameter change throws ATException at
            // once.
            Assert.False(Change(State(ATCallCenterAgentSimpleState.Available)).Success);
            Assert.Throws<ATException>(() => m_session.Service.AgentChange(new ATCallCenterAgentActionChangeParams(Guid.NewGuid(), m_c.ID, "30", "1", "2", "3")));
            // Neither job changed the XCC agent: it keeps empty parameters and an empty contact.
            // The agent still exists at XCC, because Setup waited for its tier.
            Assert.Empty(TestHost.Xcc.Agents[m_c.AgentXmpp].Params);
            Assert.Equal("", TestHost.Xcc.Agents[m_c.AgentXmpp].Contact);
        }

        #endregion

        #region Helpers

        /// <summary>A fresh container (set up further by the caller before it is added), its agent licensed, a connected session of the agent.</summary>
        private void Setup(Action<TestContainer> a_beforeAdd = null)
        {
            // a_beforeAdd runs before AddContainer, so changes to the configuration or queue take
            // effect when the container is created.
            m_c = TestHost.NewContainer("AgentJobs", false);
            a_beforeAdd?.Invoke(m_c);
            TestHost.Config.AddContainer(m_c.Config);
            // Waits for XCC to link the container's queue and agent. It then waits for the
            // module's user object before licensing it.
            Assert.NotNull(TestHost.WaitForXccTier(m_c.XccQueue, m_c.AgentXmpp));
            Assert.True(TestHost.WaitUntil(() => TestHost.GetUser(m_c.Agent) != null));
            TestHost.GetUser(m_c.Agent).SetLicense(true);
            m_cb = new RecordingCallback();
            m_session = TestHost.Open(m_c.Agent, m_cb);
            // Every test starts only after the client session reports that it is initialized.
            Assert.NotNull(m_cb.WaitFor<ATCallCenterInitializedEventArgs>());
        }

        private void LogOn()
        {
            // Logging on is the change to Available.
            Assert.True(Change(State(ATCallCenterAgentSimpleState.Available)).Success);
            WaitClientState(ATCallCenterAgentSimpleState.Available);
        }

        private ATCallCenterAgentActionChangeState State(ATCallCenterAgentSimpleState a_state)
        {
            // A fresh job id for each job lets Change find its result by JobId.
            return new ATCallCenterAgentActionChangeState(Guid.NewGuid(), m_c.ID, a_state, ATCallCenterAgentChangeStateCause.Standard);
        }

        /// <summary>Sends the job through the session and returns its result.</summary>
        private ATCallCenterResultEventArgs Change(ATCallCenterAgentActionDetail a_detail)
        {
            // Clears recorded events before sending. Later WaitFor and OfType calls then see only
            // events after this job, and earlier events are lost.
            m_cb.Clear();
            m_session.Service.AgentChange(a_detail);
            ATCallCenterResultEventArgs result = m_cb.WaitFor<ATCallCenterResultEventArgs>(r => r.JobId == a_detail.JobId);
            // WaitFor returns null when no matching result arrives, which fails the test here.
            Assert.NotNull(result);
            return result;
        }

        private void WaitClientState(ATCallCenterAgentSimpleState a_state)
        {
            // Matching on container ID and XMPP address as well keeps events of other containers
            // or agents from counting.
            Assert.True(null != m_cb.WaitFor<ATCallCenterAgentStateChangedEventArgs>(e => e.State == a_state && e.ContainerID == m_c.ID && e.XmppAddress.Value == m_c.AgentXmpp), "client never saw " + a_state);
        }

        private void RaiseAgent(enumCcAction a_action, Action<EventCallcenterInfo> a_set, string a_member = null)
        {
            EventCallcenterInfo evt = new EventCallcenterInfo { CcAction = a_action, CcAgent = m_c.AgentXmpp, CcQueue = m_c.XccQueue, CcMemberUuid = a_member, CcMemberSessionUuid = a_member };
            a_set(evt);
            TestHost.Xcc.Raise(evt);
        }

        #endregion
    }
}
