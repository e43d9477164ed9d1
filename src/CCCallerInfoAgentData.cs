/*
 * Records the timeline of one queue call offered to one agent: when it was offered, bridged, ended
 * and when wrap-up ended, along with the end cause. DateTime.MinValue marks a step that hasn't
 * happened, which is what IsConnected and IsEndWrapUp test. SetBridged should come before SetEnd,
 * because the minimum-duration rule reads Connected. SetEnd should come before SetEndWrapUp,
 * because a MinValue wrap-up end copies End.
 */
using CALBEREL.Atlas.CallCenter.Info;
using System;

namespace CALBEREL.Atlas.CallCenter
{
    internal class CCCallerInfoAgentData 
    {
        public ATGuid Agent { get; private set; }
        public ATUri AgentXmppAddress { get; private set; }
        public DateTime Offering { get; private set; }
        public DateTime Connected { get; private set; }
        public Boolean IsConnected => Connected != DateTime.MinValue;
        public DateTime End { get; private set; }
        public DateTime EndWrapUp { get; private set; }
        public Boolean IsEndWrapUp => EndWrapUp != DateTime.MinValue;
        public ATCallCenterAgentEndCause EndCause { get; private set; }

        public CCCallerInfoAgentData(ATUri a_xmppAddress, ATGuid a_agent, DateTime a_offering)
        {
            AgentXmppAddress = a_xmppAddress;
            Agent = a_agent;
            Offering = a_offering;
        }

        internal void SetBridged(DateTime a_bridged)
        {
            Connected = a_bridged;
        }

        internal void SetEnd(DateTime a_end, ATCallCenterAgentEndCause a_cause)
        {
            EndCause = a_cause; // If cause is updated after agent is end
            // A bridged call gets at least one second of duration: Connected 10:00:00.4 and a_end
            // 10:00:00.9 differ by 0.5 s, so End becomes 10:00:01.9. An unbridged call keeps a_end
            // as given.
            if (Connected != DateTime.MinValue && a_end - Connected < TimeSpan.FromSeconds(1))
            {
                a_end = a_end.AddSeconds(1);
            }
            End = a_end;
        }

        internal void SetEndWrapUp(DateTime a_endWrapUp)
        {
            // MinValue means there is no separate wrap-up end, so wrap-up ends with the call; if
            // SetEnd hasn't run yet, End and thus EndWrapUp are still MinValue.
            if (a_endWrapUp == DateTime.MinValue)
            {
                EndWrapUp = End;
            }
            else
            {
                EndWrapUp = a_endWrapUp;
            }
        }

        internal ATCallCenterQueueCallToAgentInfoData GetAgentInfoEventArgs()
        {
            return new ATCallCenterQueueCallToAgentInfoData(Agent, Offering, Connected, End, EndWrapUp, EndCause);
        }

        public override string ToString()
        {
            // Offering and the cause are always written, while the other timestamps appear only
            // once they are set; any exception is caught and its message returned, so ToString
            // never throws.
            try
            {
                var res = new System.Text.StringBuilder();
                res.Append(Agent.ToString() + " offering:" + Offering.ToString("HH:mm:ss"));
                if (Connected != DateTime.MinValue)
                    res.Append(" bridged:" + Connected.ToString("HH:mm:ss"));
                if (End != DateTime.MinValue)
                    res.Append(" end:" + End.ToString("HH:mm:ss"));
                res.Append($" cause:{EndCause}");
                if (EndWrapUp != DateTime.MinValue)
                    res.Append(" endWrapUp:" + EndWrapUp.ToString("HH:mm:ss"));
                return res.ToString();
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

    }
}
