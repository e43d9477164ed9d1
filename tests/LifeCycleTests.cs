// Tests of the module's life cycle: stop and start, reconnect to XCC, the info service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.TeamDesk;
using FreeSwitch.EventSocket;
using Xunit;

namespace CALBEREL.Atlas.CallCenter.Tests
{
    /// <summary>
    /// The stop and start tests end with the module started again, so tests that run after them
    /// find it running.
    /// </summary>
    public class LifeCycleTests
    {
        public LifeCycleTests()
        {
            // Runs before every test, since xUnit builds a new instance of the class for each one.
            TestHost.Start();
        }

        [Fact]
        public void StopLeavesNoHandlerAndStartAgainGivesWorkingSessions()
        {
            TestContainer c = TestHost.NewContainer("Restart");
            Assert.NotNull(TestHost.WaitForXccTier(c.XccQueue, c.AgentXmpp));
            // Counts taken while the module runs. Getting the same numbers after Stop and Start
            // shows that Start subscribed each handler once, not twice.
            int[] handlers = Handlers();

            TestHost.Module.Stop();

            // After Stop, every one of the twelve counts must be zero, including the event
            // socket's observer list.
            Assert.All(Handlers(), a_count => Assert.Equal(0, a_count));
            // Stop also removes the container's queue from XCC. The removal may lag, hence
            // WaitUntil.
            Assert.True(TestHost.WaitUntil(() => !TestHost.Xcc.Queues.ContainsKey(c.XccQueue)));
            // While the module is stopped it refuses sessions, so Open returns null.
            Assert.Null(TestHost.Open(c.Agent, new RecordingCallback()));

            TestHost.Module.Start();

            Assert.Equal(handlers, Handlers());
            Assert.NotNull(TestHost.WaitForXccQueue(c.XccQueue));
            Assert.NotNull(TestHost.WaitForXccTier(c.XccQueue, c.AgentXmpp));
            RecordingCallback callback = new RecordingCallback();
            ATClientSession<ICCServiceContract> session = TestHost.Open(c.Agent, callback);
            Assert.NotNull(session);
            // The new session's snapshot must list the container made before the restart, so Start
            // rebuilt it from the configuration.
            Assert.Contains(callback.WaitFor<ATCallCenterInitializedEventArgs>().Snapshot.Container, a_dto => a_dto.ID == c.ID);
            session.Close();
            // A container added after the restart checks that the configuration handlers
            // subscribed again by Start still react.
            TestContainer later = TestHost.NewContainer("AfterRestart");
            Assert.NotNull(TestHost.WaitForXccTier(later.XccQueue, later.AgentXmpp));
        }

        [Fact]
        public void StartWithoutContainerLoadsGlobalSettingsForContainersAddedLater()
        {
            // Captured before Stop so that the finally block can add every container back.
            List<CCConfigurationContainer> containers = TestHost.Config.GetContainers2();
            TestHost.Module.Stop();
            // With no containers, Start has nothing to build, yet the global settings must still
            // reach a container added afterwards.
            containers.ForEach(a_container => TestHost.Config.RemoveContainer(a_container.ID));
            TestHost.Config.SetGlobalSetting("AgentRejectDelayTime", "14");
            try
            {
                // Starts with an empty configuration; the container is added only after Start.
                TestHost.Module.Start();
                TestContainer c = TestHost.NewContainer("EmptyStart");
                Assert.NotNull(TestHost.WaitForXccTier(c.XccQueue, c.AgentXmpp));
                TestHost.GetUser(c.Agent).SetLicense(true);
                RecordingCallback callback = new RecordingCallback();
                ATClientSession<ICCServiceContract> session = TestHost.Open(c.Agent, callback);

                session.Service.AgentChange(new ATCallCenterAgentActionChangeState(Guid.NewGuid(), c.ID, ATCallCenterAgentSimpleState.Available, ATCallCenterAgentChangeStateCause.ByUser));

                // Checked after the agent goes Available through its session. reject_delay_time
                // must carry the global value 14, and no_answer_delay_time, not set by the test,
                // comes out as 60.
                Assert.NotNull(TestHost.WaitForXccAgent(c.AgentXmpp, a_agent => a_agent.Params.GetValueOrDefault("reject_delay_time") == "14" && a_agent.Params.GetValueOrDefault("no_answer_delay_time") == "60"));
                session.Close();
            }
            finally
            {
                // Restores the shared host in order: stop, set AgentRejectDelayTime to 10, add the
                // captured containers, start. Later tests then see containers and a running module
                // even if an assertion above failed.
                TestHost.Module.Stop();
                TestHost.Config.SetGlobalSetting("AgentRejectDelayTime", "10");
                containers.ForEach(TestHost.Config.AddContainer);
                TestHost.Module.Start();
            }
        }

        [Fact]
        public void ReconnectCleansUpAndPushesConfigurationAgain()
        {
            TestContainer c = TestHost.NewContainer("Reconnect");
            Assert.NotNull(TestHost.WaitForXccTier(c.XccQueue, c.AgentXmpp));
            // Commands sent so far; only the ones after this index are checked for the reconnect.
            int sent = TestHost.Xcc.Commands.Count;

            TestHost.Xcc.Disconnect();
            TestHost.Xcc.Reconnect();

            // Among the commands after the index, skips ahead to the cleanup command and then
            // requires the queue's _IsAvailable global_setvar. The cleanup must therefore come
            // before the configuration is pushed again.
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Commands.Skip(sent).SkipWhile(a_cmd => !a_cmd.Contains("CALBEREL_CleanUpCallcenter")).Any(a_cmd => a_cmd.Contains("global_setvar " + c.XccQueue + "_IsAvailable"))));
            Assert.NotNull(TestHost.WaitForXccQueue(c.XccQueue));
            // Checked without waiting, once the queue is known to be back.
            Assert.True(TestHost.Xcc.Dialplans.ContainsKey(c.XccQueue));
            Assert.NotNull(TestHost.WaitForXccAgent(c.AgentXmpp));
            Assert.NotNull(TestHost.WaitForXccTier(c.XccQueue, c.AgentXmpp));
        }

        [Fact]
        public void InfoClientGetsSnapshotOfEveryContainerAndLaterEvents()
        {
            TestContainer c = TestHost.NewContainer("Info");
            Assert.True(TestHost.WaitUntil(() => TestHost.GetUser(c.Agent) != null));
            RecordingCallback callback = new RecordingCallback();
            // The info client is opened for the container's supervisor; its events arrive on
            // callback.
            ATClientSession<ICCInfoContract> info = ATConnectionHost.AddInfoClient(new ATConnectionClientControl(c.Supervisor, "Info client"), callback);

            // Connect comes before FireInfoSnapshot; the last test shows that the snapshot is
            // refused otherwise.
            info.Service.Connect();
            info.Service.FireInfoSnapshot();

            ATCallCenterConfigSnapshotInfoEventArgs snapshot = callback.WaitFor<ATCallCenterConfigSnapshotInfoEventArgs>();
            Assert.NotNull(snapshot);
            Assert.Contains(snapshot.Containers, a_dto => a_dto.ID == c.ID);
            // The snapshot also holds TestHost.StartContainer, a container this test did not
            // create.
            Assert.Contains(snapshot.Containers, a_dto => a_dto.ID == TestHost.StartContainer.ID);
            TestContainer later = TestHost.NewContainer("InfoLater");
            // While the client is connected, a container added to the configuration is announced
            // by a ContainerAdded event with its ID.
            Assert.NotNull(callback.WaitFor<ATCallCenterConfigContainerAddedInfoEventArgs>(a_evt => a_evt.ContainerID == later.ID));
            info.Close();
            TestContainer closed = TestHost.NewContainer("InfoClosed");
            // Waiting for the tier makes sure the module has built the container before the
            // negative check, so a missing event is not just an early look.
            Assert.NotNull(TestHost.WaitForXccTier(closed.XccQueue, closed.AgentXmpp));
            // After Close, the callback must get no announcement for this container.
            Assert.DoesNotContain(callback.OfType<ATCallCenterConfigContainerAddedInfoEventArgs>(), a_evt => a_evt.ContainerID == closed.ID);
        }

        [Fact]
        public void InfoSnapshotBeforeConnectIsRefused()
        {
            // A fresh info service, as the host's object factory hands out after loading the module.
            ICCInfoContract service = (ICCInfoContract)Activator.CreateInstance(typeof(CallCenterInfoService), true);

            // Without Connect, FireInfoSnapshot throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => service.FireInfoSnapshot());
            // After Connect the same call must return without an exception.
            service.Connect();
            service.FireInfoSnapshot();
        }

        /// <summary>Handlers on the host's configuration and licence managers and on the event socket.</summary>
        private static int[] Handlers()
        {
            // Eight configuration events, the licence and user masterdata events, the event
            // manager's EventReceived, and the size of the socket's private m_observers
            // collection. These are twelve numbers in a fixed order, so two calls can be compared
            // element by element.
            return new[] { "CallCenterConfigurationAdded", "CallCenterConfigurationUpdated", "CallCenterConfigurationRemoved", "SoundUpdated", "SoundRemoved", "ExclusionUpdated", "ExclusionRemoved", "CallCenterGlobalSettingsUpdated" }
                .Select(a_name => Count(TestHost.Config, a_name))
                .Append(Count(TestHost.License, "OnCheckLicense"))
                .Append(Count(TestHost.Users, "OnUserMasterdataChanged"))
                .Append(Count(EventManager.Instance, "EventReceived"))
                .Append(((System.Collections.ICollection)typeof(EventSocket).GetField("m_observers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(EventManager.Instance.Socket)).Count)
                .ToArray();
        }

        private static int Count(object a_source, string a_event)
        {
            // Reads the private field behind a field-like event. Null means no subscriber and
            // gives 0; otherwise the invocation list length counts every subscription, duplicates
            // included, so one handler added twice gives 2.
            Delegate handlers = (Delegate)a_source.GetType().GetField(a_event, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(a_source);
            return handlers == null ? 0 : handlers.GetInvocationList().Length;
        }
    }
}
