/*
 * Runs supervisor queue requests through a licensed client session against the shared call-center
 * module and checks their effects at XCC, in the stored configuration and in the events clients
 * receive. The constructor builds a container with two agents and a third user who is on no queue,
 * waits until the module holds both agents, then opens the supervisor's session. Each test sends a
 * request through Change, which waits for the result whose JobId matches. The session's
 * RecordingCallback collects results and events, and the tests then assert against what it holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.TeamDesk;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.General.CallCenter;
using Xunit;

namespace CALBEREL.Atlas.CallCenter.Tests
{
    /// <summary>
    /// Supervisor queue jobs through a supervisor's client session.
    /// </summary>
    public class QueueJobTests
    {
        /// <summary>
        /// Container of this test instance; the module is shared, so fresh IDs keep the tests'
        /// queues apart.
        /// </summary>
        private readonly TestContainer m_c;
        private readonly ATGuid m_extra;
        private readonly string m_extraXmpp;
        private readonly ATGuid m_second;
        private readonly string m_secondXmpp;
        /// <summary>
        /// Collects every result and event of the supervisor's session; Change and the event
        /// asserts read from it.
        /// </summary>
        private readonly RecordingCallback m_callback = new RecordingCallback();
        /// <summary>
        /// Opened last in the constructor, after both agents are in the module's queue; Change
        /// sends every request through it.
        /// </summary>
        private readonly ATClientSession<ICCServiceContract> m_session;

        /// <summary>
        /// A fresh container whose queue holds the agent (1) and a second agent (2), with a user
        /// who may be an agent but is on no queue, and an open (licensed) session of its
        /// supervisor once the container is pushed to XCC.
        /// </summary>
        public QueueJobTests()
        {
            TestHost.Start();
            m_c = TestHost.NewContainer("Queue", false);
            m_extra = TestHost.NewUser("Queue Extra", out m_extraXmpp);
            m_second = TestHost.NewUser("Queue Second", out m_secondXmpp);
            m_c.Config.Users.Add(new CCConfigurationUser { ID = m_extra.Guid, IsCallCenterUser = true, CanBeAssignedAgentRole = true });
            m_c.Config.Users.Add(new CCConfigurationUser { ID = m_second.Guid, IsCallCenterUser = true, CanBeAssignedAgentRole = true });
            // The second agent is added to the queue before the container enters the
            // configuration, so the module builds the queue with both agents at once.
            m_c.Queue.Agents.Add(new CCConfigurationAgent(m_second.Guid, m_c.Queue.ID, 1, 2));
            TestHost.Config.AddContainer(m_c.Config);
            // Waits for the second agent's tier at XCC; a null tier after the timeout fails
            // construction.
            Assert.NotNull(TestHost.WaitForXccTier(m_c.XccQueue, m_secondXmpp));
            // The tiers reach XCC before the module has taken both agents into its queue.
            Assert.True(TestHost.WaitUntil(() => ModelAgents() == 2));
            // Licensed first, since the session is opened for the supervisor right after.
            TestHost.GetUser(m_c.Supervisor).SetLicense(true);
            m_session = TestHost.Open(m_c.Supervisor, m_callback);
            // Requests are only sent once the session has reported its initial state.
            Assert.NotNull(m_callback.WaitFor<ATCallCenterInitializedEventArgs>());
        }

        private int ModelAgents()
        {
            // Reads the private m_containers field of CallCenterData by name through reflection,
            // so renaming that field breaks this helper.
            var containers = TestHost.Field<System.Collections.Concurrent.ConcurrentDictionary<Guid, CCContainer>>(CallCenterData.Instance, "m_containers");
            // Gives 0 while the module has not built the container; Single throws if the container
            // has more or fewer than one queue.
            return containers.TryGetValue(m_c.ID, out CCContainer container) ? container.Queues.Single().Agents.Count : 0;
        }

        [Fact]
        public void AddAgentsAutomatically_OnAddsReadyUsersAndStoresIt_OffStoresIt()
        {
            // The switch is held a moment, so the new agent's agent_add reaches the module only
            // after its login has been started, as on a busy switch.
            EventManager.Instance.Post(() => System.Threading.Thread.Sleep(500));
            ATCallCenterResultEventArgs result = Change(new ATCallCenterQueueActionAddAgentsBehaviour(Guid.NewGuid(), m_c.ID, m_c.Queue.ID, true));

            Assert.True(result.Success);
            Assert.NotNull(TestHost.WaitForXccTier(m_c.XccQueue, m_extraXmpp));
            Assert.NotNull(TestHost.WaitForXccAgent(m_extraXmpp, a => a.Status != enumCcAgentStatus.Logged_Out));
            ATCallCenterQueueAgentsChangedEventArgs evt = m_callback.WaitFor<ATCallCenterQueueAgentsChangedEventArgs>(e => e.Added?.Any(a => a.XmppAddress.Value == m_extraXmpp) == true);
            // Three agents: the original agent, the second agent and the newly added user.
            Assert.Equal(3, evt.Ordered.Length);
            // The switch is stored as ContainerUserAsAgent, and the added user is kept as a
            // configured agent.
            Assert.True(StoredQueue().ContainerUserAsAgent);
            Assert.Contains(StoredQueue().Agents, a => a.ID == m_extra.Guid);

            // Turning the switch off must store false and send an event with
            // AddAgentsAutomatically false.
            result = Change(new ATCallCenterQueueActionAddAgentsBehaviour(Guid.NewGuid(), m_c.ID, m_c.Queue.ID, false));

            Assert.True(result.Success);
            Assert.NotNull(m_callback.WaitFor<ATCallCenterQueueAddAgentsBehaviourChangedEventArgs>(e => !e.AddAgentsAutomatically));
            Assert.False(StoredQueue().ContainerUserAsAgent);
        }

        [Fact]
        public void AddAgents_CreatesAgentAndTierStoresPositionAndTellsClients()
        {
            ATCallCenterResultEventArgs result = Change(new ATCallCenterQueueActionAddAgents(Guid.NewGuid(), m_c.ID, m_c.Queue.ID, new List<ATCallCenterAgentDTO> { Dto(m_extra, m_extraXmpp, 3) }));

            Assert.True(result.Success);
            // The tier takes position 3 from the DTO's QueueAgentPosition.
            Assert.Equal(3, TestHost.WaitForXccTier(m_c.XccQueue, m_extraXmpp)?.Position);
            ATCallCenterQueueAgentsChangedEventArgs evt = m_callback.WaitFor<ATCallCenterQueueAgentsChangedEventArgs>(e => e.Added?.Any(a => a.XmppAddress.Value == m_extraXmpp) == true);
            Assert.Equal(m_extraXmpp, evt.Added.Single().XmppAddress.Value);
            // Ordered lists the existing agents in their order, then the new one at the end.
            Assert.Equal(new[] { m_c.AgentXmpp, m_secondXmpp, m_extraXmpp }, evt.Ordered.Select(u => u.Value));
            Assert.Contains(StoredQueue().Agents, a => a.ID == m_extra.Guid && a.AgentPriority == 3);
        }

        [Fact]
        public void UpdateAgents_RemovesAddsMovesAndOrdersInOneRequest()
        {
            // One request removes the agent, adds the extra user, updates the second agent, and
            // gives the final order: extra user first, then second agent.
            ATCallCenterResultEventArgs result = Change(new ATCallCenterQueueActionUpdateAgents(Guid.NewGuid(), m_c.ID, m_c.Queue.ID,
                new List<ATUri> { Uri(m_c.AgentXmpp) },
                new List<ATCallCenterAgentDTO> { Dto(m_extra, m_extraXmpp, 2), Dto(m_second, m_secondXmpp, 1) },
                new List<ATUri> { Uri(m_extraXmpp), Uri(m_secondXmpp) }));

            // The error text is the assertion message, so a refused request shows why.
            Assert.True(result.Success, result.ErrorMsg);
            // The final order sets the positions and overrides the DTOs: the extra user's DTO says
            // 2 and the second agent's says 1, yet the tiers end as extra user 1 and second agent
            // 2.
            Assert.Equal(new[] { (m_extraXmpp, 1), (m_secondXmpp, 2) }, TestHost.Xcc.Tiers.Where(t => t.Queue == m_c.XccQueue).OrderBy(t => t.Position).Select(t => (t.Agent, t.Position)));
            // One event reports the removal, the addition and the new order together.
            ATCallCenterQueueAgentsChangedEventArgs evt = m_callback.WaitFor<ATCallCenterQueueAgentsChangedEventArgs>(e => e.Removed?.Length > 0);
            Assert.Equal(m_extraXmpp, evt.Added.Single().XmppAddress.Value);
            Assert.Equal(m_c.AgentXmpp, evt.Removed.Single().Value);
            Assert.Equal(new[] { m_extraXmpp, m_secondXmpp }, evt.Ordered.Select(u => u.Value));
            Assert.Equal(new[] { (m_extra.Guid, 1), (m_second.Guid, 2) }, StoredQueue().Agents.OrderBy(a => a.AgentPriority).Select(a => (a.ID, a.AgentPriority)));
        }

        [Fact]
        public void RemoveAgents_DeletesAgentFromXccAndConfiguration()
        {
            ATCallCenterResultEventArgs result = Change(new ATCallCenterQueueActionRemoveAgents(Guid.NewGuid(), m_c.ID, m_c.Queue.ID, new List<ATUri> { Uri(m_c.AgentXmpp) }));

            Assert.True(result.Success);
            // The removed agent is deleted as an XCC agent as well as losing its tier.
            Assert.False(TestHost.Xcc.Agents.ContainsKey(m_c.AgentXmpp));
            Assert.Equal(new[] { m_secondXmpp }, TestHost.Xcc.Tiers.Where(t => t.Queue == m_c.XccQueue).Select(t => t.Agent));
            ATCallCenterQueueAgentsChangedEventArgs evt = m_callback.WaitFor<ATCallCenterQueueAgentsChangedEventArgs>(e => e.Removed?.Length > 0);
            Assert.Equal(m_c.AgentXmpp, evt.Removed.Single().Value);
            Assert.Equal(new[] { m_secondXmpp }, evt.Ordered.Select(u => u.Value));
            // The second agent moves from priority 2 to 1 once the agent ahead of it is gone.
            Assert.Equal(new[] { (m_second.Guid, 1) }, StoredQueue().Agents.Select(a => (a.ID, a.AgentPriority)));
        }

        [Fact]
        public void ChangeStrategy_PushesQueueToXccStoresItAndTellsClients_SameStrategyIsNothingToDo()
        {
            RecordingCallback info = new RecordingCallback();
            // An info client also receives the configuration change that the session's client does
            // not.
            ATClientSession<ICCInfoContract> infoClient = ATConnectionHost.AddInfoClient(new ATConnectionClientControl(ATGuid.NewGuid(), "Info"), info);
            ATCallCenterResultEventArgs result = Change(new ATCallCenterQueueActionChangeStrategy(Guid.NewGuid(), m_c.ID, m_c.Queue.ID, ATCallCenterQueueStrategy.TopDown));

            Assert.True(result.Success);
            // The XCC queue configuration is text that must now contain "top-down".
            Assert.Contains("top-down", TestHost.Xcc.Queues[m_c.XccQueue]);
            Assert.NotNull(m_callback.WaitFor<ATCallCenterQueueStrategyChangedEventArgs>(e => e.Strategy == ATCallCenterQueueStrategy.TopDown));
            Assert.Equal(ATCallCenterQueueStrategy.TopDown, StoredQueue().DistributionStrategy);
            Assert.NotNull(info.WaitFor<ATCallCenterConfigQueueChangedInfoEventArgs>(e => e.QueueID == m_c.Queue.ID));
            // Closed before the repeat request, so it only sees the first change.
            infoClient.Close();

            result = Change(new ATCallCenterQueueActionChangeStrategy(Guid.NewGuid(), m_c.ID, m_c.Queue.ID, ATCallCenterQueueStrategy.TopDown));

            Assert.True(result.Success);
            // Asking for the current strategy still succeeds, but ErrorMsg says nothing was done.
            Assert.Equal("Nothing to do!", result.ErrorMsg);
        }

        [Fact]
        public void RequestOfUserWhoIsNoSupervisorIsRefused()
        {
            // The agent is licensed so that its session opens, which leaves its missing supervisor
            // role as the only reason for refusal.
            TestHost.GetUser(m_c.Agent).SetLicense(true);
            ATClientSession<ICCServiceContract> agentSession = TestHost.Open(m_c.Agent, new RecordingCallback());

            Assert.NotNull(agentSession);
            // The refusal is thrown by the QueueChange call itself, not sent as a failed result.
            Assert.Throws<ApplicationException>(() => agentSession.Service.QueueChange(new ATCallCenterQueueActionRemoveAgents(Guid.NewGuid(), m_c.ID, m_c.Queue.ID, new List<ATUri> { Uri(m_c.AgentXmpp) })));
            // The agent's tier still exists; 200 ms is enough because the tier was already there.
            Assert.NotNull(TestHost.WaitForXccTier(m_c.XccQueue, m_c.AgentXmpp, 200));
            agentSession.Close();
        }

        [Fact]
        public void AddingAgentsWhileAddAutomaticallyIsOnIsRefused()
        {
            Assert.True(Change(new ATCallCenterQueueActionAddAgentsBehaviour(Guid.NewGuid(), m_c.ID, m_c.Queue.ID, true)).Success);

            // With automatic adding on, a manual AddAgents is refused by a thrown exception.
            Assert.Throws<ApplicationException>(() => m_session.Service.QueueChange(new ATCallCenterQueueActionAddAgents(Guid.NewGuid(), m_c.ID, m_c.Queue.ID, new List<ATCallCenterAgentDTO> { Dto(m_extra, m_extraXmpp, 3) })));
        }

        #region Helpers

        /// <summary>Sends the change through the session and returns its result (null after the timeout).</summary>
        private ATCallCenterResultEventArgs Change(ATCallCenterQueueActionDetail a_detail)
        {
            m_session.Service.QueueChange(a_detail);
            // Results of other jobs are skipped by JobId; after the timeout this returns null, and
            // the caller's result.Success then throws NullReferenceException.
            return m_callback.WaitFor<ATCallCenterResultEventArgs>(r => r.JobId == a_detail.JobId);
        }

        /// <summary>The configuration stand-in's stored queue of the test container.</summary>
        private CCConfigurationQueue StoredQueue()
        {
            // Reads the container back from the configuration manager, so the asserts see what the
            // module stored; Single throws if the container has more or fewer than one queue.
            return TestHost.Config.GetContainers2().Single(x => x.ID == m_c.ID).Queues.Single();
        }

        private static ATUri Uri(string a_xmpp)
        {
            // Agents are addressed by user-kind URIs built from their XMPP addresses.
            return new ATUri(a_xmpp, ATUri.UriKind.User);
        }

        private static ATCallCenterAgentDTO Dto(ATGuid a_user, string a_xmpp, int a_position)
        {
            ATCallCenterAgentDTO dto = new ATCallCenterAgentDTO { XmppAddress = Uri(a_xmpp), UserGuid = a_user };
            // QueueAgentPosition is set through reflection; if the property were renamed,
            // GetProperty would return null and this line would throw.
            typeof(ATCallCenterAgentDTO).GetProperty(nameof(ATCallCenterAgentDTO.QueueAgentPosition)).SetValue(dto, a_position);
            return dto;
        }

        #endregion
    }
}
