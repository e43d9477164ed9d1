/*
 * Checks that the module turns configured containers into call-center state. When the module
 * starts, and when a container is added to the configuration later, it pushes the queue, agent and
 * tier to XCC and registers the container's users. It opens sessions only for users in a
 * container, and their initialized snapshot lists the container's queue and agent. Each test's
 * constructor calls TestHost.Start before the test body runs.
 */
using System.Linq;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Connection;
using FreeSwitch.EventSocket;
using Xunit;

namespace CALBEREL.Atlas.CallCenter.Tests
{
    public class ModuleTests
    {
        public ModuleTests()
        {
            TestHost.Start();
        }

        [Fact]
        public void StartBuildsConfiguredContainerAndPushesQueueAgentAndTierToXcc()
        {
            // The container that was already in the configuration when TestHost started the
            // module.
            TestContainer c = TestHost.StartContainer;

            Assert.NotNull(TestHost.WaitForXccQueue(c.XccQueue));
            Assert.NotNull(TestHost.WaitForXccAgent(c.AgentXmpp));
            AssertTier(c);
            // Only the agent is registered with XCC; the supervisor, though a user of the
            // container, must not appear among the XCC agents.
            Assert.False(TestHost.Xcc.Agents.ContainsKey(c.SupervisorXmpp));
            Assert.NotNull(TestHost.GetUser(c.Agent));
            Assert.NotNull(TestHost.GetUser(c.Supervisor));
        }

        [Fact]
        public void ContainerAddedToConfigurationIsBuiltAndPushedToXcc()
        {
            // Added while the module is running, so it is built through the configuration change
            // rather than at start.
            TestContainer c = TestHost.NewContainer();

            Assert.NotNull(TestHost.WaitForXccQueue(c.XccQueue));
            Assert.NotNull(TestHost.WaitForXccAgent(c.AgentXmpp));
            AssertTier(c);
        }

        [Fact]
        public void SessionOfCallCenterUserGetsInitializedSnapshot()
        {
            TestContainer c = TestHost.NewContainer();
            // Waits until the module knows the agent user, so Open is not attempted before the
            // container is built.
            Assert.True(TestHost.WaitUntil(() => TestHost.GetUser(c.Agent) != null));
            RecordingCallback callback = new RecordingCallback();

            ATClientSession<ICCServiceContract> session = TestHost.Open(c.Agent, callback);

            Assert.NotNull(session);
            ATCallCenterInitializedEventArgs init = callback.WaitFor<ATCallCenterInitializedEventArgs>();
            Assert.NotNull(init);
            // The initialized event carries the session user's own XMPP address.
            Assert.Equal(c.AgentXmpp, init.XmppAddress.Value);
            ATCallCenterContainerDTO container = init.Snapshot.Container.Single(x => x.ID == c.ID);
            ATCallCenterQueueDTO queue = container.Queues.Single(q => q.ID == c.Queue.ID);
            // The queue has exactly one agent, the container's agent.
            Assert.Equal(c.AgentXmpp, queue.Agents.Single().XmppAddress.Value);
            session.Close();
        }

        [Fact]
        public void SessionOfUserInNoContainerIsRefused()
        {
            string xmpp;
            ATGuid user = TestHost.NewUser("Outsider", out xmpp);

            // The new user belongs to no container, so no session is opened and Open returns null.
            Assert.Null(TestHost.Open(user, new RecordingCallback()));
        }

        private static void AssertTier(TestContainer a_container)
        {
            XccStandInTier tier = TestHost.WaitForXccTier(a_container.XccQueue, a_container.AgentXmpp);
            Assert.NotNull(tier);
            // The tier that joins the agent and the queue is pushed at level 1.
            Assert.Equal(1, tier.Level);
        }
    }
}
