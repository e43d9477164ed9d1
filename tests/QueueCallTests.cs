// Queue calls played through the XCC stand-in as the switch sends them: queue calls, caller identification,
// journal, waiting time, transfers, recordings, forced break-out.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.VDir;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.General.CallCenter;
using Xunit;

namespace CALBEREL.Atlas.CallCenter.Tests
{
    /// <summary>
    /// Each test gets a new instance, so every test runs on its own container, agent session, info
    /// client and recording directory, all torn down in Dispose. Calls are driven by raising switch
    /// events on TestHost.Xcc. Results are read back from the two recording callbacks and, by
    /// reflection, from the container's journal.
    /// </summary>
    public class QueueCallTests : IDisposable
    {
        /// <summary>
        /// Shared by all instances and raised with Interlocked, so numbers from NewNumber stay
        /// distinct across tests.
        /// </summary>
        private static int s_number = 5550000;

        private readonly TestContainer m_c;
        private readonly RecordingCallback m_agent = new RecordingCallback();
        private readonly RecordingCallback m_info = new RecordingCallback();
        private readonly ATClientSession<ICCServiceContract> m_session;
        private readonly ATClientSession<ICCInfoContract> m_infoSession;
        /// <summary>
        /// Unique per instance, so recordings from different tests never mix; it is deleted with
        /// its contents in Dispose.
        /// </summary>
        private readonly string m_target = Path.Combine(Path.GetTempPath(), "queuecalls-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Member and session UUID of the current call, used by Raise and every lookup helper. A
        /// test that needs a second call assigns a new value, and the helpers then refer to that
        /// call.
        /// </summary>
        private string m_member = Guid.NewGuid().ToString();

        /// <summary>A fresh container whose agent is licensed and has a session, and an info client.</summary>
        public QueueCallTests()
        {
            TestHost.Start();
            // The queue settings are changed before AddContainer, so the module builds the
            // container with them, including m_target as the recording target.
            m_c = TestHost.NewContainer("Calls", false);
            m_c.Queue.KPILongestWaitingCaller = 0;
            m_c.Queue.Extensions["AudioRecordingTargetPath"] = m_target;
            TestHost.Config.AddContainer(m_c.Config);
            Assert.NotNull(TestHost.WaitForXccTier(m_c.XccQueue, m_c.AgentXmpp));
            Assert.True(TestHost.WaitUntil(() => TestHost.GetUser(m_c.Agent) != null));
            // Licensed before the session opens; the first test checks that an unlicensed session
            // receives no caller events.
            TestHost.GetUser(m_c.Agent).SetLicense(true);
            m_session = TestHost.Open(m_c.Agent, m_agent);
            // The session counts as ready once its initialized event has arrived.
            Assert.NotNull(m_agent.WaitFor<ATCallCenterInitializedEventArgs>());
            // Info client for the supervisor; the journal events that the tests check arrive on
            // m_info.
            m_infoSession = ATConnectionHost.AddInfoClient(new ATConnectionClientControl(m_c.Supervisor, "Journal"), m_info);
        }

        public void Dispose()
        {
            m_session.Close();
            m_infoSession.Close();
            // The directory may be absent when no test put a file there.
            if (Directory.Exists(m_target))
            {
                Directory.Delete(m_target, true);
            }
        }

        #region Jobs

        [Fact]
        public void CallerIdentifiedOfferedConnectedAndHangsUp()
        {
            RecordingCallback unlicensed = new RecordingCallback();
            ATClientSession<ICCServiceContract> supervisor = TestHost.Open(m_c.Supervisor, unlicensed);
            string number = NewNumber();
            // Registered under the form produced by E164, while the switch reports the national
            // number; the name lookup has to join the two.
            VDServices.AddEntry(E164(number), "Carla", "Caller");

            Raise(enumCcAction.member_queue_start, a_evt => a_evt.CcMemberCidNumber = number);
            // The start event already carries the converted number, for example 07115550001 as
            // +497115550001.
            Assert.Equal(E164(number), Caller<ATCallCenterQueueMemberStartEventArgs>().Number);
            // The name arrives in a later update event, with first and last name joined by a
            // space.
            Assert.Equal("Carla Caller", Caller<ATCallCenterQueueMemberUpdateEventArgs>().Name);
            Raise(enumCcAction.agent_offering, null, m_c.AgentXmpp);
            Assert.Equal(m_c.AgentXmpp, Caller<ATCallCenterQueueAgentOfferingEventArgs>().Agent.Value);
            // The offering is journalled to the info client with the agent's user and the number
            // as the switch sent it, not the converted form.
            ATCallCenterAgentOriginateInfoEventArgs offered = m_info.WaitFor<ATCallCenterAgentOriginateInfoEventArgs>(a_evt => a_evt.CallID == m_member);
            Assert.Equal(m_c.Agent, offered.UserGuid);
            Assert.Equal(number, offered.CallerNumber);
            Raise(enumCcAction.bridge_agent_start, null, m_c.AgentXmpp);
            Caller<ATCallCenterQueueAgentBridgeStartEventArgs>();
            // After bridge start, a fresh session's snapshot marks the call connected.
            Assert.True(Snapshot().Caller.Single(a_call => a_call.ID == m_member).Connected);
            Raise(enumCcAction.bridge_agent_end, a_evt => a_evt.CcHangupCause = "NORMAL_CLEARING", m_c.AgentXmpp);
            // The switch's hangup cause text is mapped to the cause name NormalClearing.
            Assert.Equal("NormalClearing", Caller<ATCallCenterQueueAgentBridgeEndEventArgs>().Cause);
            Raise(enumCcAction.member_queue_end, a_evt => { a_evt.CcCause = "Terminated"; a_evt.CcHangupCause = "NORMAL_CLEARING"; });

            Assert.Equal("Carla Caller", Caller<ATCallCenterQueueMemberEndEventArgs>().Name);
            Assert.DoesNotContain(Snapshot().Caller, a_call => a_call.ID == m_member);
            // The supervisor session, opened without a licence, received no caller event during
            // the whole call.
            Assert.Empty(unlicensed.OfType<ATCallCenterQueueCallerEventArgs>());
            supervisor.Close();
        }

        [Fact]
        public void JournalFinishedOnceTheAgentHasWrappedUp()
        {
            Available();
            Connect();
            Raise(enumCcAction.agent_state, a_evt => a_evt.CcAgentState = enumCcAgentState.In_a_queue_call, m_c.AgentXmpp);
            Raise(enumCcAction.bridge_agent_end, a_evt => a_evt.CcHangupCause = "NORMAL_CLEARING", m_c.AgentXmpp);
            Raise(enumCcAction.member_queue_end, a_evt => { a_evt.CcCause = "Terminated"; a_evt.CcHangupCause = "NORMAL_CLEARING"; });
            // Ending the queue call sends EndInfo but not yet the final End event; the record
            // stays in the journal until the agent's wrap-up is over.
            ATCallCenterQueueCallInfoEventArgs ended = m_info.WaitFor<ATCallCenterQueueCallInfoEventArgs>(a_evt => a_evt.CallID == m_member);
            Assert.Equal(ATCallCenterInfoEventChangedFlags.EndInfo, ended.Flags);
            Assert.Equal(ATCallCenterQueueEndCause.NormalClearing, ended.EndCause);
            // Cleared so that only a state change after the Waiting event below can satisfy the
            // wait, not the one raised by Available().
            m_agent.Clear();
            Raise(enumCcAction.agent_state, a_evt => a_evt.CcAgentState = enumCcAgentState.Waiting, m_c.AgentXmpp);
            Assert.NotNull(m_agent.WaitFor<ATCallCenterAgentStateChangedEventArgs>(a_evt => a_evt.State == ATCallCenterAgentSimpleState.Available));

            // Moves the end three minutes back, so the next sweep treats the record as due.
            Backdate("End", TimeSpan.FromMinutes(3));
            Sweep();

            ATCallCenterQueueCallInfoEventArgs finished = Finished();
            Assert.True(finished.AgentConnected);
            Assert.NotEqual(DateTime.MinValue, finished.Agents.Single().EndWrapUp);
            // After finishing, the record is removed from the journal.
            Assert.True(TestHost.WaitUntil(() => !Journal().ContainsKey(m_member)));
        }

        [Fact]
        public void WaitingCallerGivesLongestWaitAndCriticalFlag()
        {
            Raise(enumCcAction.member_queue_start);
            // The member must be in the queue before the waiting-time timer runs.
            Caller<ATCallCenterQueueMemberStartEventArgs>();

            Timer("m_waitingTimeTimer");

            // Matched through CalledAgentInfo, which holds the waiting call's ID; the waiting time
            // must be positive and the event marked as preview.
            ATCallCenterQueueWaitingTimeDataChangedEventArgs waiting = m_agent.WaitFor<ATCallCenterQueueWaitingTimeDataChangedEventArgs>(a_evt => a_evt.CalledAgentInfo == m_member);
            Assert.True(waiting.WaitingTime > TimeSpan.Zero);
            Assert.True(waiting.IsPreview);
        }

        [Fact]
        public void TransferReleasesAgentAndLoopbackLegBlocksStateChange()
        {
            Available();
            // Sets the agent's callee number and the same leg UUID that Connect maps for the call.
            Connect(a_evt => { a_evt.AgentCalleeId = "2001"; a_evt.CcAgentUuid = "leg-" + m_member; });
            Raise(enumCcAction.agent_state, a_evt => a_evt.CcAgentState = enumCcAgentState.In_a_queue_call, m_c.AgentXmpp);
            Assert.NotNull(m_agent.WaitFor<ATCallCenterAgentStateChangedEventArgs>(a_evt => a_evt.State == ATCallCenterAgentSimpleState.InAQueueCall));

            // A call update from the agent side with another callee number. The module answers by
            // setting the destination and the blind transfer flag on the member's channel.
            TestHost.Xcc.Raise(new EventCallUpdate
            {
                UserAgentString = "anynode", BridgedDirection = "RECV", CallCenterCallSide = ChannelEvent.CallCenterLegSide.Inbound,
                CallCenterAgent = m_c.AgentXmpp, Caller = new CallerProfile { CalleeIdNumber = "0800" }
            });
            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Commands.Contains("uuid_setvar_multi " + m_member + " destination=0800;calberel_blind_transfer=true")));

            Raise(enumCcAction.agent_state, a_evt => a_evt.CcAgentState = enumCcAgentState.Waiting, m_c.AgentXmpp);
            // A loopback channel whose name starts with the agent's address. Once it has been
            // created, the agent's change to OnBreak below is refused.
            EventChannelCreate loopback = new EventChannelCreate { CallCenterAgent = m_c.AgentXmpp, CallCenterQueue = m_c.XccQueue };
            loopback.AllParameters["Channel-Name"] = "loopback/" + m_c.AgentXmpp + "-a";
            TestHost.Xcc.Raise(loopback);
            Raise(enumCcAction.members_count, a_evt => a_evt.CcCount = "7");
            Assert.NotNull(m_agent.WaitFor<ATCallCenterQueueMemberCountChangedEventArgs>(a_evt => a_evt.Count == 7));

            ATCallCenterAgentActionChangeState onBreak = new ATCallCenterAgentActionChangeState(Guid.NewGuid(), m_c.ID, ATCallCenterAgentSimpleState.OnBreak, ATCallCenterAgentChangeStateCause.Standard);
            m_session.Service.AgentChange(onBreak);
            // The job's result event reports failure, and XCC keeps the agent at
            // Available_On_Demand.
            Assert.False(m_agent.WaitFor<ATCallCenterResultEventArgs>(a_evt => a_evt.JobId == onBreak.JobId).Success);
            Assert.Equal(enumCcAgentStatus.Available_On_Demand, TestHost.Xcc.Agents[m_c.AgentXmpp].Status);
        }

        [Fact]
        public void RecordingAndItsCsvHandedToQueueTarget()
        {
            // The recording has to be in the module's temporary recordings directory.
            string recordings = CallCenterFileTransfer.Instance.GetTmpRecordingsDir();
            Directory.CreateDirectory(recordings);
            string file = "rec-" + m_member + ".wav";
            File.WriteAllBytes(Path.Combine(recordings, file), new byte[] { 1, 2, 3 });

            // The directory in FilePath differs from the temporary one; only the file name matches
            // the file written above.
            TestHost.Xcc.Raise(new EventRecordStop
            {
                CallCenterQueue = m_c.XccQueue, CallCenterAgent = m_c.AgentXmpp, FilePath = "/var/lib/freeswitch/recordings/" + file,
                DurationMs = 61500, CalleeName = "Secondo Rossi", Caller = new CallerProfile { CallerIdNumber = "0711555", CalleeIdNumber = "2001" },
                OtherLeg = new CallerProfile { RDNIS = "100" }
            });

            // The CSV takes the recording's name with the extension .csv.
            string csv = Path.Combine(m_target, Path.ChangeExtension(file, ".csv"));
            Assert.True(TestHost.WaitUntil(() => File.Exists(csv)));
            // The file is moved: the same bytes are in the target, and the file is gone from the
            // temporary directory.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(m_target, file)));
            Assert.False(File.Exists(Path.Combine(recordings, file)));
            string[] lines = File.ReadAllLines(csv);
            // A header line and one data line with the same number of ;-separated fields.
            Assert.Equal(2, lines.Length);
            Assert.Equal(lines[0].Split(';').Length, lines[1].Split(';').Length);
            // The last five fields: 61500 ms of duration as 00:01:01.500, the caller number, the
            // other leg's RDNIS, the callee number and the callee name.
            Assert.EndsWith(";00:01:01.500;0711555;100;2001;Secondo Rossi", lines[1]);
        }

        [Fact]
        public void InfoServiceForcesAgentOutOfCall()
        {
            Connect();

            // The forced break-out sets the redirecting flag and the destination 0800 on the
            // member's channel in XCC.
            m_infoSession.Service.ForceAgentBreakOut(m_c.Agent, m_c.ID, m_c.Queue.ID, m_member, "0800", ATCallCenterQueueEndCause.Redirected);

            Assert.True(TestHost.WaitUntil(() => TestHost.Xcc.Channels[m_member].GetValueOrDefault("calberel_redirecting") == "true"));
            Assert.Equal("0800", TestHost.Xcc.Channels[m_member]["destination"]);
        }

        #endregion

        #region Rules and error paths

        [Fact]
        public void FallbackForwardIsJournalledOnceItsTwoMinutesHavePassed()
        {
            Raise(enumCcAction.member_queue_start);
            Raise(enumCcAction.member_fallback_fwd, a_evt => a_evt.CcMemberFallbackFwdDest = "0800");
            Raise(enumCcAction.member_queue_end, a_evt => { a_evt.CcCause = "Cancel"; a_evt.CcCancelReason = "TIMEOUT"; });
            Assert.NotNull(m_info.WaitFor<ATCallCenterQueueCallInfoEventArgs>(a_evt => a_evt.CallID == m_member));
            // The record holds exactly one fallback destination, as a pair of destination and
            // time.
            Assert.NotNull(Record().m_fallbackDestinations.SingleOrDefault());
            Backdate("End", TimeSpan.FromMinutes(3));
            // The pair's time is also moved three minutes back, so its two minutes have passed
            // when the sweep runs.
            Record().m_fallbackDestinations[0] = Tuple.Create("0800", DateTime.UtcNow.AddMinutes(-3));

            Sweep();

            ATCallCenterQueueCallInfoEventArgs finished = Finished();
            // The finished record names FALLBACK as its aftermath and lists the single
            // destination.
            Assert.Equal(ATCallCenterAftermathCause.FALLBACK, finished.AftermathCause);
            Assert.Equal(new[] { "0800" }, finished.FallbackDestinations);
        }

        [Fact]
        public void SweepForcesOldUnfinishedRecordsOut()
        {
            Connect();
            // The call ends but is never finished; its End is then moved five hours back.
            Raise(enumCcAction.member_queue_end, a_evt => { a_evt.CcCause = "Terminated"; a_evt.CcHangupCause = "NORMAL_CLEARING"; });
            Assert.NotNull(m_info.WaitFor<ATCallCenterQueueCallInfoEventArgs>(a_evt => a_evt.CallID == m_member));
            Backdate("End", TimeSpan.FromHours(5));
            string ended = m_member;
            // A second call starts, has its Start moved seven hours back and never ends.
            m_member = Guid.NewGuid().ToString();
            Raise(enumCcAction.member_queue_start);
            Caller<ATCallCenterQueueMemberStartEventArgs>();
            Backdate("Start", TimeSpan.FromHours(7));

            Sweep();

            // The sweep drops both records, the unfinished ended call and the call that never
            // ended.
            Assert.True(TestHost.WaitUntil(() => !Journal().ContainsKey(ended) && !Journal().ContainsKey(m_member)));
            // The ended call is removed without an End event.
            Assert.DoesNotContain(m_info.OfType<ATCallCenterQueueCallInfoEventArgs>(), a_evt => a_evt.CallID == ended && a_evt.Flags == ATCallCenterInfoEventChangedFlags.End);
        }

        [Fact]
        public void UnknownQueueIsIgnored()
        {
            string unknown = m_member;
            // Same container ID after the @ but an unknown queue ID, raised for the first member
            // UUID.
            Raise(enumCcAction.member_queue_start, null, null, Guid.NewGuid() + "@" + m_c.ID);
            m_member = Guid.NewGuid().ToString();
            Raise(enumCcAction.member_queue_start);

            // The known call's start event is awaited before the unknown call is checked.
            Caller<ATCallCenterQueueMemberStartEventArgs>();
            // The unknown call reached neither the agent nor the journal.
            Assert.DoesNotContain(m_agent.OfType<ATCallCenterQueueCallerEventArgs>(), a_evt => a_evt.CallID == unknown);
            Assert.False(Journal().ContainsKey(unknown));
        }

        [Fact]
        public void BridgeFailureDoesNotEndTheCall()
        {
            Raise(enumCcAction.member_queue_start);
            Raise(enumCcAction.agent_offering, null, m_c.AgentXmpp);
            // USER_BUSY is reported to the agent as Rejected.
            Raise(enumCcAction.bridge_agent_fail, a_evt => a_evt.CcHangupCause = "USER_BUSY", m_c.AgentXmpp);

            Assert.Equal("Rejected", Caller<ATCallCenterQueueAgentBridgeFailEventArgs>().Cause);
            // The caller stays in the queue after the failed bridge and can be offered and
            // connected again.
            Assert.Contains(Snapshot().Caller, a_call => a_call.ID == m_member);
            Raise(enumCcAction.agent_offering, null, m_c.AgentXmpp);
            Raise(enumCcAction.bridge_agent_start, null, m_c.AgentXmpp);
            Caller<ATCallCenterQueueAgentBridgeStartEventArgs>();
        }

        #endregion

        #region Helpers

        private static string NewNumber()
        {
            // Increment returns the raised value, so the first call gives 07115550001.
            return "0711" + Interlocked.Increment(ref s_number);
        }

        private static string E164(string a_national)
        {
            // Drops the first digit and puts +49 in front, so 07115550001 becomes +497115550001.
            return "+49" + a_national.Substring(1);
        }

        private void Raise(enumCcAction a_action, Action<EventCallcenterInfo> a_set = null, string a_agent = null, string a_queue = null)
        {
            // Defaults are the current member as member and session UUID, the container's queue, a
            // caller name and number, and queue number 100. Member events leave CcAgent null.
            EventCallcenterInfo evt = new EventCallcenterInfo
            {
                CcAction = a_action, CcQueue = a_queue ?? m_c.XccQueue, CcAgent = a_agent, CcMemberUuid = m_member, CcMemberSessionUuid = m_member,
                CcMemberCidName = "C. Caller", CcMemberCidNumber = "0711", CalledQueueNumber = "100"
            };
            // Runs after the defaults are set, so anything it writes overrides them.
            a_set?.Invoke(evt);
            TestHost.Xcc.Raise(evt);
        }

        /// <summary>The switch reports the agent available and waiting.</summary>
        private void Available()
        {
            // Status first, then the Waiting state.
            Raise(enumCcAction.agent_status, a_evt => a_evt.CcAgentStatus = enumCcAgentStatus.Available_On_Demand, m_c.AgentXmpp);
            Raise(enumCcAction.agent_state, a_evt => a_evt.CcAgentState = enumCcAgentState.Waiting, m_c.AgentXmpp);
        }

        /// <summary>Caller enters, is offered to the agent and connected; the agent leg is mapped to the call.</summary>
        private void Connect(Action<EventCallcenterInfo> a_bridge = null)
        {
            Raise(enumCcAction.member_queue_start);
            Raise(enumCcAction.agent_offering, null, m_c.AgentXmpp);
            // Maps the agent leg, "leg-" plus the member UUID, to the member's session.
            TestHost.Xcc.Raise(new EventChannelAnswer
            {
                IsAgentNameUuidMapEvent = true, CallCenterQueue = m_c.XccQueue, CallCenterAgent = m_c.AgentXmpp,
                CallCenterAgentUuid = "leg-" + m_member, CallCenterMemberSessionUuid = m_member
            });
            Raise(enumCcAction.bridge_agent_start, a_bridge, m_c.AgentXmpp);
            // Returns once the agent has seen bridge start for this call.
            Caller<ATCallCenterQueueAgentBridgeStartEventArgs>();
        }

        /// <summary>The agent's first caller event of the type for the current call.</summary>
        private T Caller<T>() where T : ATCallCenterQueueCallerEventArgs
        {
            // Matched by CallID, so events of an earlier call in the same test are skipped.
            T evt = m_agent.WaitFor<T>(a_evt => a_evt.CallID == m_member);
            Assert.NotNull(evt);
            return evt;
        }

        private ATCallCenterQueueCallInfoEventArgs Finished()
        {
            // Only the event with the End flag counts, not the one with EndInfo.
            ATCallCenterQueueCallInfoEventArgs evt = m_info.WaitFor<ATCallCenterQueueCallInfoEventArgs>(a_evt => a_evt.CallID == m_member && a_evt.Flags == ATCallCenterInfoEventChangedFlags.End);
            Assert.NotNull(evt);
            return evt;
        }

        /// <summary>The queue as a new session of the agent sees it.</summary>
        private ATCallCenterQueueDTO Snapshot()
        {
            // Opens a throwaway session on each call, so the snapshot shows the state at that
            // moment.
            RecordingCallback callback = new RecordingCallback();
            ATClientSession<ICCServiceContract> session = TestHost.Open(m_c.Agent, callback);
            ATCallCenterInitializedEventArgs init = callback.WaitFor<ATCallCenterInitializedEventArgs>();
            session.Close();
            return init.Snapshot.Container.Single(a_container => a_container.ID == m_c.ID).Queues.Single();
        }

        private CCContainer Container()
        {
            // Read by reflection from the private container map of CallCenterData.Instance; the
            // indexer throws if the container is missing.
            return TestHost.Field<ConcurrentDictionary<Guid, CCContainer>>(CallCenterData.Instance, "m_containers")[m_c.ID];
        }

        private ConcurrentDictionary<string, CCCallerInfoData> Journal()
        {
            // The journal of call records, keyed by member UUID.
            return TestHost.Field<ConcurrentDictionary<string, CCCallerInfoData>>(Container(), "m_callInfo");
        }

        private CCCallerInfoData Record()
        {
            CCCallerInfoData record = null;
            // Waits because the record is added only as the module handles the events.
            Assert.True(TestHost.WaitUntil(() => Journal().TryGetValue(m_member, out record)));
            return record;
        }

        /// <summary>Moves a time of the current call's journal record into the past, as if that time had passed.</summary>
        private void Backdate(string a_property, TimeSpan a_ago)
        {
            // Sets the non-public property by reflection to UtcNow minus a_ago.
            typeof(CCCallerInfoData).GetProperty(a_property, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Record(), DateTime.UtcNow - a_ago);
        }

        /// <summary>Lets the container's timer run now, as its period would.</summary>
        private void Timer(string a_field)
        {
            // Change(0, Infinite) runs the callback once right away and leaves the timer without a
            // period.
            TestHost.Field<Timer>(Container(), a_field).Change(0, System.Threading.Timeout.Infinite);
        }

        private void Sweep()
        {
            // The container's call-info timer, which finishes due journal records and removes
            // them.
            Timer("m_callInfoTimer");
        }


        #endregion
    }
}
