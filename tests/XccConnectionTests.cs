// Tests of the XCC lower layer (CallCenterXccConnection) against the in-process XCC stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FreeSwitch.EventSocket;
using FreeSwitch.EventSocket.General.CallCenter;
using Xunit;

namespace CALBEREL.Atlas.CallCenter.Tests
{
    /// <summary>
    /// Each test runs against one shared connection singleton, so state carries over between tests;
    /// every test therefore builds queues and agents with fresh random names, and the constructor
    /// and Dispose reattach and restore the link around it.
    /// </summary>
    public class XccConnectionTests : IDisposable
    {
        /// <summary>
        /// One deadline shared by Take, WaitUntil and Reply; a wait that runs past it fails the
        /// test with an assertion instead of hanging.
        /// </summary>
        private static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A singleton, so it outlives this test instance; handlers added here must be removed in
        /// Dispose or later tests would also record into this list.
        /// </summary>
        private readonly CallCenterXccConnection m_conn = CallCenterXccConnection.Instance;
        /// <summary>
        /// Every status, agent and queue event the connection raises, in arrival order; the list
        /// also serves as the monitor that Take waits on, so all access goes through lock
        /// (m_events).
        /// </summary>
        private readonly List<EventArgs> m_events = new List<EventArgs>();

        public XccConnectionTests()
        {
            // Handlers are attached before Init so that the Up status raised by Init is recorded
            // too.
            m_conn.OnStatusEvent += Record;
            m_conn.OnAgentEvent += Record;
            m_conn.OnQueueEvent += Record;
            // A previous test may have left the socket disconnected; reconnecting first gives Init
            // a subscribed socket to work with.
            if (EventManager.Instance.Socket.SocketState != SocketState.Subscribed)
            {
                XccStandIn.Instance.Reconnect();
            }
            m_conn.Init();
            // Polls rather than using Take, because only the final state matters here and no event
            // is consumed.
            WaitUntil(() => m_conn.State == LowerState.Up);
        }

        public void Dispose()
        {
            m_conn.OnStatusEvent -= Record;
            m_conn.OnAgentEvent -= Record;
            m_conn.OnQueueEvent -= Record;
            // Restores the connection if this test disconnected it and did not reconnect, as
            // Disconnect_GivesDown does.
            if (EventManager.Instance.Socket.SocketState != SocketState.Subscribed)
            {
                XccStandIn.Instance.Reconnect();
            }
        }

        #region Tests

        [Fact]
        public void Subscribed_CleansUpThenUp()
        {
            XccStandIn.Instance.Disconnect();
            Take<StatusEventArgs>(a_evt => a_evt.State == LowerState.Down);
            // Counted after Down is seen, so the baseline excludes nothing sent after the
            // reconnect; for example 3 before gives an expected 4 after.
            int cleanUps = CleanUps();

            XccStandIn.Instance.Reconnect();

            Take<StatusEventArgs>(a_evt => a_evt.State == LowerState.Up);
            Assert.Equal(LowerState.Up, m_conn.State);
            // Exactly one cleanup command per return to Up, not zero and not one per event.
            Assert.Equal(cleanUps + 1, CleanUps());
        }

        [Fact]
        public void Disconnect_GivesDown()
        {
            XccStandIn.Instance.Disconnect();

            Assert.Equal("XCC Connection is DOWN.", Take<StatusEventArgs>(a_evt => a_evt.State == LowerState.Down).Message);
            Assert.Equal(LowerState.Down, m_conn.State);
        }

        [Fact]
        public void AgentLife_RepliesAndAgentEvents()
        {
            string queue = NewQueue();
            string agent = LoggedOnAgent(queue);
            Assert.Contains(XccStandIn.Instance.Tiers, a_tier => a_tier.Queue == queue && a_tier.Agent == agent);

            // SetState blocks until the reply callback runs; the state change then arrives
            // separately as an agent event.
            Assert.True(SetState(agent, AgentState.OnBreak).Success);
            Assert.Equal(AgentState.OnBreak, TakeState(agent));
            Assert.True(SetState(agent, AgentState.Available).Success);
            // Requesting Available is reported back as AvailableWithWrapUp, the same state a
            // freshly logged-on agent shows.
            Assert.Equal(AgentState.AvailableWithWrapUp, TakeState(agent));
            Assert.True(SetState(agent, AgentState.LoggedOut).Success);
            Assert.Equal(AgentState.LoggedOut, TakeState(agent));
        }

        [Fact]
        public void QueueCall_RaisesQueueEvents()
        {
            string queue = NewQueue();
            string agent = LoggedOnAgent(queue);
            string member = Id();

            Raise(queue, enumCcAction.member_queue_start, null, member);
            Assert.Equal(QueueEventType.MemberStart, Take<CCQueueMemberStartEventArgs>(a_evt => a_evt.XccMemberSessionUuid == member).Type);
            Raise(queue, enumCcAction.agent_offering, agent, member);
            Assert.Equal(agent, Take<CCQueueMemberAgentOfferingEventArgs>(a_evt => a_evt.XccMemberSessionUuid == member).AgentName);
            Call(queue, agent, member);
            // The XCC fields arrive as text; the pair Terminated and NORMAL_CLEARING must map to
            // QueueEndCause.NormalClearing.
            Raise(queue, enumCcAction.member_queue_end, null, member, a_evt => { a_evt.CcCause = "Terminated"; a_evt.CcHangupCause = "NORMAL_CLEARING"; });
            Assert.Equal(QueueEndCause.NormalClearing, Take<CCQueueMemberEndEventArgs>(a_evt => a_evt.XccMemberSessionUuid == member).Cause);
        }

        [Fact]
        public void CountOutOfHoursFallback_ReachUpperLayer()
        {
            string queue = NewQueue();
            string member = Id();

            // The count travels as the string "3" and must reach the upper layer as the integer 3;
            // it is matched by queue name because count events are per queue.
            Raise(queue, enumCcAction.members_count, null, member, a_evt => a_evt.CcCount = "3");
            Assert.Equal(3, Take<CCQueueMemberCountEventArgs>(a_evt => a_evt.XCCQueueName == queue).Count);
            Raise(queue, enumCcAction.member_queue_out_of_working_hours, null, member);
            Take<CCQueueMemberOutOfWorkingHoursEventArgs>(a_evt => a_evt.XccMemberSessionUuid == member);
            Raise(queue, enumCcAction.member_fallback_fwd, null, member, a_evt => a_evt.CcMemberFallbackFwdDest = "0800");
            Assert.Equal("0800", Take<CCQueueMemberFallbackFwd>(a_evt => a_evt.XccMemberSessionUuid == member).FwdDestination);
        }

        [Fact]
        public void FailedBridges_UpToMissedCallLimit_PutAgentOnBreak()
        {
            // With a limit of 2, the first failed bridge must leave the agent untouched and the
            // second must put it on break.
            string queue = NewQueue(a_maxMissedCalls: 2);
            string agent = LoggedOnAgent(queue);

            FailBridge(queue, agent);
            // Waits until any command the module sent in answer to the first failure has been
            // handled, so the status read next is not stale.
            Drain(queue);
            Assert.Equal(enumCcAgentStatus.Available_On_Demand, XccStandIn.Instance.Agents[agent].Status);

            FailBridge(queue, agent);
            Assert.Equal(AgentState.OnBreak, TakeState(agent));
        }

        [Fact]
        public void WrapUp_TimedMode_EndsByItsTimer()
        {
            string queue = NewQueue("Seconds30");
            string agent = LoggedOnAgent(queue);
            string member = Id();

            Raise(queue, enumCcAction.agent_state, agent, member, a_evt => a_evt.CcAgentState = enumCcAgentState.Receiving);
            Raise(queue, enumCcAction.bridge_agent_start, agent, member);
            Raise(queue, enumCcAction.agent_state, agent, member, a_evt => a_evt.CcAgentState = enumCcAgentState.In_a_queue_call);
            Raise(queue, enumCcAction.bridge_agent_end, agent, member, a_evt => a_evt.CcHangupCause = "NORMAL_CLEARING");
            Raise(queue, enumCcAction.agent_state, agent, member, a_evt => a_evt.CcAgentState = enumCcAgentState.Wrap_up);
            // The five events are raised before any is taken; Take removes the earliest match each
            // time, so these three checks also prove the order.
            Assert.Equal(AgentState.Receiving, TakeState(agent));
            Assert.Equal(AgentState.InAQueueCall, TakeState(agent));
            Assert.Equal(AgentState.WrapUp, TakeState(agent));

            // The queue's 30 s timer is armed; let it run out now.
            var timers = TestHost.Field<ConcurrentDictionary<string, Timer>>(m_conn, "m_wrapupTimer");
            Assert.True(timers.TryGetValue(agent, out Timer timer));
            // Due time 0 with no period fires the callback once, straight away, instead of after
            // the queue's 30 seconds.
            timer.Change(0, Timeout.Infinite);

            Assert.Equal(AgentState.AvailableWithWrapUp, TakeState(agent));
        }

        [Fact]
        public void TransferredCall_BreaksAgentCall()
        {
            string queue = NewQueue();
            string agent = LoggedOnAgent(queue);
            string member = Id();

            Raise(queue, enumCcAction.member_queue_start, null, member);
            Raise(queue, enumCcAction.bridge_agent_start, agent, member, a_evt => { a_evt.AgentCalleeId = "1001"; a_evt.CcAgentUuid = Id(); });
            Raise(queue, enumCcAction.agent_state, agent, member, a_evt => a_evt.CcAgentState = enumCcAgentState.In_a_queue_call);
            Assert.Equal(AgentState.InAQueueCall, TakeState(agent));

            // A call update for the agent's inbound, received leg with callee number 0800; the
            // connection must treat it as a transfer of the member's call.
            XccStandIn.Instance.Raise(new EventCallUpdate
            {
                UserAgentString = "anynode", BridgedDirection = "RECV", CallCenterCallSide = ChannelEvent.CallCenterLegSide.Inbound,
                CallCenterAgent = agent, Caller = new CallerProfile { CalleeIdNumber = "0800" }
            });

            // Success is seen only in the member channel's variables on XccStandIn, so the test
            // polls them rather than waiting for an event.
            WaitUntil(() => XccStandIn.Instance.Channels.TryGetValue(member, out Dictionary<string, string> variables)
                            && variables.GetValueOrDefault("calberel_blind_transfer") == "true"
                            && variables.GetValueOrDefault("destination") == "0800");
        }

        [Fact]
        public void UnknownAgent_ErrReachesCallback()
        {
            // A fresh random name that was never added, so the module answers with an error that
            // must still reach the callback.
            ResponseEventArgs reply = Reply(a_cb => m_conn.AgentSetContact("a" + Id(), "1001", "30", a_cb));

            Assert.False(reply.Success);
            Assert.StartsWith("-ERR", reply.Message);
        }

        #endregion

        #region Helpers

        private static string Id()
        {
            // Format "N" gives 32 hex digits without hyphens, so names built from it contain only
            // letters, digits and the separators added by the callers.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Shared handler for all three event kinds; PulseAll wakes every Take blocked on the list
        /// so each can look for its own match.
        /// </summary>
        private void Record(object a_sender, EventArgs a_args)
        {
            lock (m_events)
            {
                m_events.Add(a_args);
                Monitor.PulseAll(m_events);
            }
        }

        /// <summary>
        /// Waits for the first recorded event that matches and removes it.
        /// </summary>
        private T Take<T>(Func<T, bool> a_match) where T : EventArgs
        {
            // A fixed deadline, so repeated wake-ups for events that do not match cannot stretch
            // the total wait past TIMEOUT.
            DateTime end = DateTime.UtcNow + TIMEOUT;
            lock (m_events)
            {
                while (true)
                {
                    // Filters by type first, so the predicate only ever sees events of type T.
                    T found = m_events.OfType<T>().FirstOrDefault(a_match);
                    if (found != null)
                    {
                        // Removing the match lets a later Take with the same predicate find the
                        // next such event instead of this one.
                        m_events.Remove(found);
                        return found;
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    // Once the deadline has passed the assertion throws, which also releases the
                    // lock on the way out.
                    Assert.True(left > TimeSpan.Zero, "No " + typeof(T).Name + " in time");
                    // Wait releases the lock so Record can add events, then retakes it after a
                    // pulse or when the remaining time runs out.
                    Monitor.Wait(m_events, left);
                }
            }
        }

        private AgentState TakeState(string a_agent)
        {
            return Take<CCAgentStateChangedEventArgs>(a_evt => a_evt.Name == a_agent).State;
        }

        private static void WaitUntil(Func<bool> a_condition)
        {
            // Sleeps 10 ms before each check, so the condition is polled about every 10 ms until
            // it holds or TIMEOUT expires.
            Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(10); return a_condition(); }, TIMEOUT), "Condition not met in time");
        }

        private static ResponseEventArgs Reply(Action<Action<ResponseEventArgs>> a_call)
        {
            // Continuations run asynchronously so completing the task never runs other code on the
            // connection's callback thread; TrySetResult ignores any later callback.
            var reply = new TaskCompletionSource<ResponseEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            a_call(a_args => reply.TrySetResult(a_args));
            Assert.True(reply.Task.Wait(TIMEOUT), "No reply in time");
            return reply.Task.Result;
        }

        private ResponseEventArgs SetState(string a_agent, AgentState a_state)
        {
            return Reply(a_cb => m_conn.AgentSetState(a_agent, a_state, AgentChangeStateCause.Standard, a_cb));
        }

        private int CleanUps()
        {
            // Counts exact command strings only, so a cleanup sent with extra arguments would not
            // be counted.
            return XccStandIn.Instance.Commands.Count(a_cmd => a_cmd == m_conn.XccCALBERELCommand + " CALBEREL_CleanUpCallcenter");
        }

        private string NewQueue(string a_wrapup = "None", int a_maxMissedCalls = 0)
        {
            // Two random parts give a name like q…@c…, unique to this test within the shared
            // module.
            string queue = "q" + Id() + "@c" + Id();
            // Defaults give no missed-call limit and wrap-up mode None; the callers pass other
            // values only where a test depends on them.
            var config = new Dictionary<string, string> { { "strategy", "ring-all" }, { "max-missed-calls", a_maxMissedCalls.ToString() }, { "wrapup-mode", a_wrapup } };
            Assert.True(Reply(a_cb => m_conn.QueueAddOrUpdateParams(queue, config, a_cb)).Success);
            return queue;
        }

        /// <summary>
        /// Adds the agent with a tier and logs it on through its contact.
        /// </summary>
        private string LoggedOnAgent(string a_queue)
        {
            string agent = "a" + Id();
            Assert.True(Reply(a_cb => m_conn.QueueAddAgent(a_queue, agent, 1, 1, a_cb)).Success);
            // The added agent is confirmed by its event before the contact is set, so the contact
            // event below belongs to this agent.
            Take<CCAgentAddedEventArgs>(a_evt => a_evt.Name == agent);
            Assert.True(Reply(a_cb => m_conn.AgentSetContact(agent, "1001", "30", a_cb)).Success);
            Assert.Equal("1001", Take<CCAgentContactChangedEventArgs>(a_evt => a_evt.Name == agent).Contact);
            // Setting the contact is what logs the agent on; the resulting state event is consumed
            // here so tests start with an empty queue of state changes for this agent.
            Assert.Equal(AgentState.AvailableWithWrapUp, TakeState(agent));
            return agent;
        }

        private static void Raise(string a_queue, enumCcAction a_action, string a_agent, string a_member, Action<EventCallcenterInfo> a_set = null)
        {
            // Member and session ids carry the same value, so tests can match queue events on
            // XccMemberSessionUuid using the id they passed in.
            var evt = new EventCallcenterInfo
            {
                CcAction = a_action, CcQueue = a_queue, CcAgent = a_agent, CcMemberUuid = a_member, CcMemberSessionUuid = a_member,
                CcMemberCidNumber = "0711", CalledQueueNumber = "100"
            };
            // Applied after the defaults so a test can override any field, including those set
            // above.
            a_set?.Invoke(evt);
            XccStandIn.Instance.Raise(evt);
        }

        /// <summary>
        /// Receiving, bridge start, in call, bridge end, wrap-up (mode None: straight back to waiting).
        /// </summary>
        private void Call(string a_queue, string a_agent, string a_member)
        {
            Raise(a_queue, enumCcAction.agent_state, a_agent, a_member, a_evt => a_evt.CcAgentState = enumCcAgentState.Receiving);
            Assert.Equal(AgentState.Receiving, TakeState(a_agent));
            Raise(a_queue, enumCcAction.bridge_agent_start, a_agent, a_member);
            // Each event in the sequence is consumed as it arrives, so a wrong event type or order
            // fails at the step where it happens.
            Assert.Equal(a_agent, Take<CCQueueMemberAgentBridgeStartEventArgs>(a_evt => a_evt.XccMemberSessionUuid == a_member).AgentName);
            Raise(a_queue, enumCcAction.agent_state, a_agent, a_member, a_evt => a_evt.CcAgentState = enumCcAgentState.In_a_queue_call);
            Assert.Equal(AgentState.InAQueueCall, TakeState(a_agent));
            Raise(a_queue, enumCcAction.bridge_agent_end, a_agent, a_member, a_evt => a_evt.CcHangupCause = "NORMAL_CLEARING");
            Assert.Equal(AgentEndCause.NormalClearing, Take<CCQueueMemberAgentBridgeEndEventArgs>(a_evt => a_evt.XccMemberSessionUuid == a_member).Cause);
            Raise(a_queue, enumCcAction.agent_state, a_agent, a_member, a_evt => a_evt.CcAgentState = enumCcAgentState.Wrap_up);
            Assert.Equal(AgentState.AvailableWithWrapUp, TakeState(a_agent));
        }

        private void FailBridge(string a_queue, string a_agent)
        {
            // A new member id for each failure, so Take cannot pick up the event of an earlier
            // failed bridge.
            string member = Id();
            // USER_BUSY must be classified as AgentEndCause.Rejected, the cause that counts toward
            // the missed-call limit in the test above.
            Raise(a_queue, enumCcAction.bridge_agent_fail, a_agent, member, a_evt => a_evt.CcHangupCause = "USER_BUSY");
            Assert.Equal(AgentEndCause.Rejected, Take<CCQueueMemberAgentBridgeFailEventArgs>(a_evt => a_evt.XccMemberSessionUuid == member).Cause);
        }

        /// <summary>
        /// Two round trips: whatever the module sent while handling earlier events has run.
        /// </summary>
        private void Drain(string a_queue)
        {
            for (int i = 0; i < 2; i++)
            {
                // The reply is awaited but not checked; only the completed round trip matters
                // here.
                Reply(a_cb => m_conn.QueueSetAvailabilityState(a_queue, true, Guid.Empty, a_cb));
            }
        }

        #endregion
    }
}
