// Unit tests of the rules jobs rest on: state, cause and strategy mappings (CCHelper, CallCenterHelper),
// the packed extension strings, and the call journal record (CCCallerInfoData). No module start needed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;
using FreeSwitch.EventSocket.General.CallCenter;
using Xunit;

namespace CALBEREL.Atlas.CallCenter.Tests
{
    /// <summary>
    /// These tests call the mapping helpers, a freshly built XCCAgent and CCCallerInfoData objects
    /// directly. Theories give one row per case, and the journal tests trace one call's record step
    /// by step.
    /// </summary>
    public class HelperRuleTests
    {
        #region State, cause and strategy mappings

        /// <summary>
        /// Each state a client (DoAgentChange), the module (licence loss, auto-break, container update) asks
        /// for maps, with its cause, to a change the XCC agent accepts and turns into an XCC status/state.
        /// </summary>
        [Theory]
        [InlineData(ATCallCenterAgentSimpleState.Available, ATCallCenterAgentChangeStateCause.Standard, false, AgentState.Available, AgentChangeStateCause.Standard, enumCcAgentStatus.Available_On_Demand, enumCcAgentState.Waiting)]
        [InlineData(ATCallCenterAgentSimpleState.AvailableWithWrapUp, ATCallCenterAgentChangeStateCause.AutoBreakRollback, false, AgentState.AvailableWithWrapUp, AgentChangeStateCause.AutoBreakRollback, enumCcAgentStatus.Available_On_Demand, enumCcAgentState.Waiting)]
        [InlineData(ATCallCenterAgentSimpleState.WrapUp, ATCallCenterAgentChangeStateCause.AutoBreak, true, AgentState.WrapUp, AgentChangeStateCause.AutoBreak, enumCcAgentStatus.Available_On_Demand, enumCcAgentState.Wrap_up)]
        [InlineData(ATCallCenterAgentSimpleState.OnBreak, ATCallCenterAgentChangeStateCause.Unknown, false, AgentState.OnBreak, AgentChangeStateCause.Standard, enumCcAgentStatus.OnBreak, enumCcAgentState.None)]
        [InlineData(ATCallCenterAgentSimpleState.NotReachable, ATCallCenterAgentChangeStateCause.NoAnyDeviceLine, false, AgentState.OnBreak, AgentChangeStateCause.NoAnyDeviceLine, enumCcAgentStatus.OnBreak, enumCcAgentState.None)]
        [InlineData(ATCallCenterAgentSimpleState.LoggedOut, ATCallCenterAgentChangeStateCause.ByUser, true, AgentState.LoggedOut, AgentChangeStateCause.Standard, enumCcAgentStatus.Logged_Out, enumCcAgentState.None)]
        public void RequestedStateMapsToAChangeXccAccepts(ATCallCenterAgentSimpleState a_requested, ATCallCenterAgentChangeStateCause a_cause, bool a_fromBreak,
            AgentState a_state, AgentChangeStateCause a_internalCause, enumCcAgentStatus a_status, enumCcAgentState a_xccState)
        {
            // The extension form is checked on every row, including NotReachable, which maps to
            // OnBreak.
            AgentState state = a_requested.ATCallCenterAgentSimpleStateToAgentState();
            Assert.Equal(a_state, state);
            // The plain mapper is compared on every row except NotReachable, which is only checked
            // through the extension form.
            if (a_requested != ATCallCenterAgentSimpleState.NotReachable)
            {
                // CallCenterData and CCContainerConfig call the plain mapper.
                Assert.Equal(a_state, CCHelper.ATCallCenterAgentSimpleStateToAgentState(a_requested));
            }
            // The cause passes two mappings, public to module and module to internal XCC, and is
            // compared by name since the enums differ. Unknown and ByUser become Standard, while
            // AutoBreak, AutoBreakRollback and NoAnyDeviceLine keep their names.
            InternalAgentChangeStateCause cause = XCCHelper.AgentChangeStateCauseToInternalAgentChangeStateCause(a_cause.ATCallCenterAgentChangeStateCauseToAgentChangeStateCause());
            Assert.Equal(a_internalCause.ToString(), cause.ToString());

            // A new XCC agent is logged out; the rows that ask for a state reached from a break start on break.
            XCCAgent agent = new XCCAgent("rules-" + Guid.NewGuid());
            if (a_fromBreak)
            {
                // Only the new status matters here; the out value of the update is discarded.
                agent.UpdateStatusAndFireToUpper(enumCcAgentStatus.OnBreak, out _);
            }
            // TryVerifyChangeState must accept the change, not mark it ignored and report success.
            // For example, WrapUp from a break gives Available_On_Demand/Wrap_up, and LoggedOut
            // gives Logged_Out/None.
            Assert.True(agent.TryVerifyChangeState(state, cause, out enumCcAgentStatus status, out enumCcAgentState xccState,
                out bool ignore, out bool _, out bool success));
            Assert.False(ignore);
            Assert.True(success);
            Assert.Equal(a_status, status);
            Assert.Equal(a_xccState, xccState);
        }

        /// <summary>
        /// The state reported to clients maps back to the same module state; only NotReachable is one-way (OnBreak).
        /// </summary>
        [Fact]
        public void StateMappingRoundTrips()
        {
            // Every module state except Unknown must map to a non-Unknown client state that maps
            // straight back.
            foreach (AgentState state in Enum.GetValues(typeof(AgentState)).Cast<AgentState>().Where(x => x != AgentState.Unknown))
            {
                ATCallCenterAgentSimpleState simple = CCHelper.AgentStateToATCallCenterAgentSimpleState(state);
                Assert.NotEqual(ATCallCenterAgentSimpleState.Unknown, simple);
                Assert.Equal(state, simple.ATCallCenterAgentSimpleStateToAgentState());
            }
            // The reverse round trip skips NotReachable, since it comes back as OnBreak, and
            // Unknown.
            foreach (ATCallCenterAgentSimpleState simple in Enum.GetValues(typeof(ATCallCenterAgentSimpleState)).Cast<ATCallCenterAgentSimpleState>()
                .Where(x => x != ATCallCenterAgentSimpleState.Unknown && x != ATCallCenterAgentSimpleState.NotReachable))
            {
                Assert.Equal(simple, CCHelper.AgentStateToATCallCenterAgentSimpleState(CCHelper.ATCallCenterAgentSimpleStateToAgentState(simple)));
            }
            // Unknown is kept as Unknown rather than turned into a real state.
            Assert.Equal(AgentState.Unknown, CCHelper.ATCallCenterAgentSimpleStateToAgentState(ATCallCenterAgentSimpleState.Unknown));
        }

        /// <summary>
        /// Every strategy with an XCC counterpart gets its own XCC text (so the text names the strategy); the
        /// module-only strategies are sent as round-robin.
        /// </summary>
        [Fact]
        public void StrategyMapsToDistinctXccText()
        {
            // Nine strategies have their own XCC text. Any other value, such as Focus, is expected
            // as "round-robin".
            Dictionary<ATCallCenterQueueStrategy, string> table = new Dictionary<ATCallCenterQueueStrategy, string>
            {
                { ATCallCenterQueueStrategy.AllAtTheSameTime, "ring-all" },
                { ATCallCenterQueueStrategy.LongestAgentIdle, "longest-idle-agent" },
                { ATCallCenterQueueStrategy.RoundRobin, "round-robin" },
                { ATCallCenterQueueStrategy.TopDown, "top-down" },
                { ATCallCenterQueueStrategy.AgentWithLeastTalkTime, "agent-with-least-talk-time" },
                { ATCallCenterQueueStrategy.AgentWithFewestCalls, "agent-with-fewest-calls" },
                { ATCallCenterQueueStrategy.SequentiallyByAgentOrder, "sequentially-by-agent-order" },
                { ATCallCenterQueueStrategy.Random, "random" },
                { ATCallCenterQueueStrategy.RingProgressively, "ring-progressively" },
            };
            foreach (ATCallCenterQueueStrategy strategy in Enum.GetValues(typeof(ATCallCenterQueueStrategy)))
            {
                string text = CCHelper.StrategyToLowerString(strategy);
                Assert.Equal(table.TryGetValue(strategy, out string expected) ? expected : "round-robin", text);
            }
            // Distinct texts for all nine keys show that no two table strategies share a text.
            // Only the fallback reuses "round-robin".
            Assert.Equal(table.Count, table.Keys.Select(x => CCHelper.StrategyToLowerString(x)).Distinct().Count());
        }

        /// <summary>
        /// Both conditions are needed: the first row has ChangeStrategy and a defined strategy; the
        /// second lacks the capability; the third has it but uses the undefined value 99.
        /// </summary>
        [Theory]
        [InlineData(ATCallCenterQueueCaps.ChangeStrategy | ATCallCenterQueueCaps.ListCalls, ATCallCenterQueueStrategy.Focus, true)]
        [InlineData(ATCallCenterQueueCaps.ListCalls | ATCallCenterQueueCaps.ListAgents, ATCallCenterQueueStrategy.RoundRobin, false)]
        [InlineData(ATCallCenterQueueCaps.ChangeStrategy, (ATCallCenterQueueStrategy)99, false)]
        public void CanSetStrategyNeedsCapabilityAndDefinedStrategy(ATCallCenterQueueCaps a_caps, ATCallCenterQueueStrategy a_strategy, bool a_expected)
        {
            Assert.Equal(a_expected, a_caps.CanSetStrategy(a_strategy));
        }

        /// <summary>A failed bridge that XCC ends with normal clearing is journalled as rejected.</summary>
        [Theory]
        [InlineData(AgentEndCause.NormalClearing, true, ATCallCenterAgentEndCause.Rejected)]
        [InlineData(AgentEndCause.NormalClearing, false, ATCallCenterAgentEndCause.NormalClearing)]
        [InlineData(AgentEndCause.Timeout, true, ATCallCenterAgentEndCause.Timeout)]
        public void AgentEndCauseOfFailedBridge(AgentEndCause a_cause, bool a_failed, ATCallCenterAgentEndCause a_expected)
        {
            // Only the pairing of NormalClearing with a failed bridge is turned into Rejected.
            // Timeout stays Timeout even when the bridge failed.
            Assert.Equal(a_expected, CCHelper.AgentEndCauseToATCallCenterAgentEndCause(a_cause, a_failed));
        }

        #endregion

        #region Extension strings

        [Fact]
        public void DBExtensionRoundTripsSeparatorsAndOverwrites()
        {
            // Starting from null builds a fresh string. Values may contain ";" and "=" and still
            // read back unchanged.
            string ext = CCHelper.AddDBExtension(null, "path", "a;b=c");
            ext = CCHelper.AddDBExtension(ext, "flag", "=;");
            // Adding an existing key overwrites it, so the parsed result has two keys (path and
            // flag), not three.
            ext = CCHelper.AddDBExtension(ext, "path", "x=1;y=2");
            // A blank key leaves the string exactly as it was.
            Assert.Equal(ext, CCHelper.AddDBExtension(ext, " ", "ignored"));

            Assert.True(CCHelper.TryGetDictionaryFromString(ext, out ConcurrentDictionary<string, string> parsed, out _));
            Assert.Equal(2, parsed.Count);
            Assert.Equal("x=1;y=2", CCHelper.GetDBExtension("path", ext));
            Assert.Equal("=;", CCHelper.GetDBExtension("flag", ext));
            // An absent key yields an empty string, not null.
            Assert.Equal("", CCHelper.GetDBExtension("missing", ext));
            // Malformed stored text throws InvalidOperationException both when reading and when
            // adding: a second "=" in one entry, or an entry without "=".
            Assert.Throws<InvalidOperationException>(() => CCHelper.GetDBExtension("path", "path=a=b"));
            Assert.Throws<InvalidOperationException>(() => CCHelper.AddDBExtension("path", "k", "v"));
        }

        /// <summary>
        /// Null, empty, an entry without "=", an entry with two "=", and a repeated key are each
        /// refused with a non-empty error.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("a=1;b")]
        [InlineData("a=b=c")]
        [InlineData("a=1;a=2")]
        public void MalformedKeyValueStringIsRefused(string a_text)
        {
            Assert.False(CCHelper.TryGetDictionaryFromString(a_text, out _, out string error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void KeyValueStringRoundTripsAndEmptyDictionaryIsRefused()
        {
            ConcurrentDictionary<string, string> values = new ConcurrentDictionary<string, string>();
            // Null and empty dictionaries are refused with an error. An empty value such as b=""
            // is kept.
            Assert.False(CCHelper.TryGetStringFromDictionary(null, out _, out string error));
            Assert.NotEmpty(error);
            Assert.False(CCHelper.TryGetStringFromDictionary(values, out _, out error));
            values["a"] = "1";
            values["b"] = "";
            Assert.True(CCHelper.TryGetStringFromDictionary(values, out string text, out _));
            // A trailing ";" is accepted when parsing. Both sides are sorted because
            // ConcurrentDictionary enumeration order is not defined.
            Assert.True(CCHelper.TryGetDictionaryFromString(text + ";", out ConcurrentDictionary<string, string> back, out _));
            Assert.Equal(values.OrderBy(x => x.Key), back.OrderBy(x => x.Key));
        }

        #endregion

        #region Call journal record

        private static readonly Guid s_queue = Guid.NewGuid();

        private static CCCallerInfoData NewCall(params ATGuid[] a_queueAgents)
        {
            // The queue agents given are stored as a list. Calling with none gives a call that no
            // agent could be offered.
            return new CCCallerInfoData("call-" + Guid.NewGuid(), "session", Guid.NewGuid(), s_queue, "Q", s_queue + "@container",
                ATGuid.NewGuid(), ATCallCenterQueueStrategy.AllAtTheSameTime, "0711123", DateTime.UtcNow, a_queueAgents.ToList(),
                ATCallCenterJournalInfoControl.NewConnectionEvent);
        }

        private static CCCallerInfoAgentData Offer(ATGuid a_agent)
        {
            // Each offer carries an XMPP address built as "<agent>@xmpp" and is stamped with the
            // current time.
            return new CCCallerInfoAgentData(new ATUri(a_agent + "@xmpp", ATUri.UriKind.XMPP), a_agent, DateTime.UtcNow);
        }

        /// <summary>
        /// Answered call (ring-all, one agent re-offered): the record stays open until the caller left and the
        /// answering agent's wrap-up ended; updates hit the agent's latest offer.
        /// </summary>
        [Fact]
        public void AnsweredCallFinishesAfterWrapUp()
        {
            ATGuid a = ATGuid.NewGuid(), b = ATGuid.NewGuid();
            CCCallerInfoData call = NewCall(a, b);
            Assert.False(call.AgentsCalled);
            call.AddAgent(Offer(a));
            call.AddAgent(Offer(b));
            // Agent a times out and is offered again, so a now has two offer entries. Bridge and
            // end updates for a must land on the second one.
            call.UpdateAgentEnd(a, DateTime.UtcNow, ATCallCenterAgentEndCause.Timeout);
            call.AddAgent(Offer(a));
            DateTime bridged = DateTime.UtcNow;
            call.UpdateAgentBridged(a, bridged);
            call.UpdateAgentEnd(b, DateTime.UtcNow, CCHelper.AgentEndCauseToATCallCenterAgentEndCause(AgentEndCause.LoseRace));
            // AgentsCalled, false before any offer, is true after the offers, and AgentConnected
            // after the bridge.
            Assert.True(call.AgentsCalled);
            Assert.True(call.AgentConnected);

            // The agent's end alone does not finish the record. The caller's end via SetEndInfo
            // and the wrap-up end are both still needed.
            call.UpdateAgentEnd(a, bridged.AddMilliseconds(500), CCHelper.AgentEndCauseToATCallCenterAgentEndCause(AgentEndCause.NormalClearing));
            Assert.False(call.IsFinished);
            call.SetEndInfo(CCHelper.QueueEndCauseToATCallCenterQueueEndCause(QueueEndCause.NormalClearing), DateTime.UtcNow, null);
            Assert.False(call.IsFinished);
            call.UpdateAgentEndWrapup(a, DateTime.MinValue);
            Assert.True(call.IsFinished);

            ATCallCenterQueueCallInfoEventArgs args = call.GetInfoEventArgs(ATCallCenterInfoEventChangedFlags.End);
            Assert.Equal(string.Empty, args.CalledQueueNumber);
            Assert.Equal(ATCallCenterQueueEndCause.NormalClearing, args.EndCause);
            Assert.Equal("", args.NewDestination);
            Assert.True(args.AgentConnected);
            Assert.Equal(ATCallCenterAftermathCause.UNDEFINED, args.AftermathCause);
            Assert.Null(args.FallbackDestinations);
            // Entries keep offer order: a's first offer Timeout, b LoseRace, a's second offer
            // NormalClearing.
            Assert.Equal(new[] { ATCallCenterAgentEndCause.Timeout, ATCallCenterAgentEndCause.LoseRace, ATCallCenterAgentEndCause.NormalClearing },
                args.Agents.Select(x => x.EndCause));
            CCCallerInfoAgentData answered = call.AgentData.Last();
            // The stored End is 1500 ms after bridging although UpdateAgentEnd received bridged +
            // 500 ms. Wrap-up ended with DateTime.MinValue sets EndWrapUp equal to that End.
            Assert.Equal(bridged.AddMilliseconds(1500), answered.End);
            Assert.Equal(answered.End, answered.EndWrapUp);
            // The first offer to a never connected, so its Connected stays DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, call.AgentData[0].Connected);
        }

        /// <summary>
        /// Unanswered call forwarded to a fallback: open for 2 minutes after the forward, then finished; the
        /// info names the fallback. The caller's end closes the last offered agent as rejected.
        /// </summary>
        [Fact]
        public void FallbackCallFinishesTwoMinutesAfterForward()
        {
            ATGuid a = ATGuid.NewGuid();
            CCCallerInfoData call = NewCall(a);
            call.AddAgent(Offer(a));
            // An empty destination is not recorded. Only the real number shows up in
            // FallbackDestinations below.
            call.SetFallbackFwdInfo("");
            call.SetFallbackFwdInfo("0711999");
            // The Redirected end closes the still-open offer to a as Rejected. The record stays
            // unfinished right after the forward.
            call.SetEndInfo(ATCallCenterQueueEndCause.Redirected, DateTime.UtcNow, "0711999");
            Assert.Equal(ATCallCenterAgentEndCause.Rejected, call.AgentData[0].EndCause);
            Assert.False(call.AgentConnected);
            Assert.False(call.IsFinished);

            // Writing the field directly backdates the forward by three minutes, past the
            // two-minute hold, so IsFinished turns true without waiting.
            call.m_fallbackDestinations[0] = Tuple.Create("0711999", DateTime.UtcNow - TimeSpan.FromMinutes(3));
            Assert.True(call.IsFinished);
            ATCallCenterQueueCallInfoEventArgs args = call.GetInfoEventArgs(ATCallCenterInfoEventChangedFlags.End);
            // A forwarded call reports FALLBACK as aftermath, and NewDestination is the forwarded
            // number.
            Assert.Equal(ATCallCenterAftermathCause.FALLBACK, args.AftermathCause);
            Assert.Equal(new[] { "0711999" }, args.FallbackDestinations);
            Assert.Equal("0711999", args.NewDestination);
            Assert.False(args.AgentConnected);
        }

        /// <summary>
        /// No End, no finish; a call that reached no agent finishes with its End; an earlier offer still
        /// ringing keeps the record open until ForceToFinish closes everything.
        /// </summary>
        [Fact]
        public void OpenOffersKeepTheRecordUntilForced()
        {
            CCCallerInfoData outOfHours = NewCall();
            Assert.False(outOfHours.IsFinished);
            // A call that reached no agent finishes as soon as it has an End, here out of working
            // hours.
            outOfHours.SetEndInfo(ATCallCenterQueueEndCause.OutOfWorkingHours, DateTime.UtcNow);
            Assert.True(outOfHours.IsFinished);

            ATGuid a = ATGuid.NewGuid(), b = ATGuid.NewGuid();
            CCCallerInfoData call = NewCall(a, b);
            call.AddAgent(Offer(a));
            call.AddAgent(Offer(b));
            DateTime end = DateTime.UtcNow;
            // The caller's cancel closes the last offer (b) but leaves the earlier offer to a with
            // no End, which keeps the record open.
            call.SetEndInfo(ATCallCenterQueueEndCause.CanceledByCaller, end);
            Assert.Equal(DateTime.MinValue, call.AgentData[0].End);
            Assert.False(call.IsFinished);

            // ForceToFinish keeps the End already set, resets EndCause to None, and closes every
            // offer as Rejected with EndWrapUp equal to End.
            call.ForceToFinish();
            Assert.True(call.IsFinished);
            Assert.Equal(end, call.End);
            Assert.Equal(ATCallCenterQueueEndCause.None, call.EndCause);
            Assert.All(call.AgentData, x =>
            {
                Assert.Equal(ATCallCenterAgentEndCause.Rejected, x.EndCause);
                Assert.Equal(x.End, x.EndWrapUp);
            });

            // A bridged call with no End is also closed by ForceToFinish: it gets a real End and
            // the agent's wrap-up is marked ended.
            CCCallerInfoData stale = NewCall(a);
            stale.AddAgent(Offer(a));
            stale.UpdateAgentBridged(a, DateTime.UtcNow);
            stale.ForceToFinish();
            Assert.True(stale.IsFinished);
            Assert.NotEqual(DateTime.MinValue, stale.End);
            Assert.True(stale.AgentData[0].IsEndWrapUp);
        }

        #endregion
    }
}
