// Stand-in for the switch's call-center module "XCC" behind the event socket: not the switch's code.
// Keeps agents, tiers, queue configuration and channels in memory, answers each command once and raises the
// agent events the switch raises; calls are not simulated (a test or the example raises those events).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FreeSwitch.EventSocket.Commands;
using FreeSwitch.EventSocket.Commands.CallCenter;
using FreeSwitch.EventSocket.General.CallCenter;

namespace FreeSwitch.EventSocket
{
    public class XccStandInAgent
    {
        public enumCcAgentStatus Status { get; internal set; } = enumCcAgentStatus.Logged_Out;

        public enumCcAgentState State { get; internal set; }

        public string Contact { get; internal set; } = "";

        /// <summary>
        /// Values set with "agent set &lt;key&gt; &lt;agent&gt; &lt;value&gt;".
        /// </summary>
        public Dictionary<string, string> Params { get; } = new Dictionary<string, string>();
    }

    public class XccStandInTier
    {
        public string Queue { get; internal set; }

        public string Agent { get; internal set; }

        public int Level { get; internal set; }

        public int Position { get; internal set; }
    }

    /// <summary>
    /// The switch behind EventManager.Instance. Commands run on the manager's queue.
    /// </summary>
    public class XccStandIn
    {
        private const string INVALID_AGENT = "-ERR Invalid Agent!";
        private const string INVALID_TIER = "-ERR Invalid Tier!";
        private static readonly Regex m_nameAttribute = new Regex("name=\"([^\"]+)\"");

        private readonly object m_lock = new object();
        private readonly Dictionary<string, XccStandInAgent> m_agents = new Dictionary<string, XccStandInAgent>();
        private readonly List<XccStandInTier> m_tiers = new List<XccStandInTier>();
        private readonly Dictionary<string, string> m_queues = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_dialplans = new Dictionary<string, string>();
        private readonly Dictionary<string, string> m_variables = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, string>> m_channels = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<string> m_commands = new List<string>();

        public static XccStandIn Instance { get; } = new XccStandIn();

        #region Inspection

        public IReadOnlyDictionary<string, XccStandInAgent> Agents
        {
            get { return Copy(m_agents); }
        }

        public IReadOnlyList<XccStandInTier> Tiers
        {
            get { lock (m_lock) { return m_tiers.ToList(); } }
        }

        /// <summary>
        /// Queue "q@c" to the last queue configuration XML.
        /// </summary>
        public IReadOnlyDictionary<string, string> Queues
        {
            get { return Copy(m_queues); }
        }

        /// <summary>
        /// Queue "q@c" to the last dialplan XML.
        /// </summary>
        public IReadOnlyDictionary<string, string> Dialplans
        {
            get { return Copy(m_dialplans); }
        }

        /// <summary>
        /// Global variables (e.g. "q@c_IsAvailable").
        /// </summary>
        public IReadOnlyDictionary<string, string> Variables
        {
            get { return Copy(m_variables); }
        }

        /// <summary>
        /// Member channels (from raised events) to the variables set on them.
        /// </summary>
        public IReadOnlyDictionary<string, Dictionary<string, string>> Channels
        {
            get { return Copy(m_channels); }
        }

        /// <summary>
        /// Every command run, as "&lt;command&gt; &lt;arguments&gt;".
        /// </summary>
        public IReadOnlyList<string> Commands
        {
            get { lock (m_lock) { return m_commands.ToList(); } }
        }

        #endregion

        #region Driving

        /// <summary>
        /// Delivers an event as the switch would (after anything already queued); agent events
        /// and member start/end also update the stand-in's state.
        /// </summary>
        public void Raise(EventBase a_event)
        {
            if (EventManager.Instance.Socket.SocketState != SocketState.Subscribed)
            {
                return;
            }
            EventManager.Instance.Post(() =>
            {
                if (a_event is EventCallcenterInfo info)
                {
                    Absorb(info);
                }
                EventManager.Instance.Deliver(a_event);
            });
        }

        public void Disconnect()
        {
            EventManager.Instance.Socket.SetState(SocketState.Disconnected);
        }

        /// <summary>
        /// Connected, Subscribed, then a heartbeat event (the module re-subscribes on the next event).
        /// </summary>
        public void Reconnect()
        {
            EventManager.Instance.Socket.SetState(SocketState.Connected);
            EventManager.Instance.Socket.SetState(SocketState.Subscribed);
            Raise(new EventBase());
        }

        #endregion

        #region Commands

        internal CommandReply Execute(CmdBase a_cmd, string a_jobUuid, List<EventBase> a_events)
        {
            lock (m_lock)
            {
                m_commands.Add(a_cmd.Command + " " + a_cmd.Arguments);
                string error;
                try
                {
                    error = Run(a_cmd.Command, a_cmd.Arguments ?? "", a_events);
                }
                catch (Exception)
                {
                    error = "-ERR Usage!";
                }
                return new CommandReply(error == null, error ?? "", a_jobUuid);
            }
        }

        /// <summary>
        /// Null for "+OK", else the "-ERR" text.
        /// </summary>
        private string Run(string a_command, string a_args, List<EventBase> a_events)
        {
            string[] words = a_args.Split(' ');
            switch (a_command)
            {
                case EventManager.XCC_COMMAND:
                    return RunXcc(words, a_args, a_events);
                case "callcenter_config":
                    return RunConfig(words, a_args, a_events);
                case "global_setvar":
                    int equals = a_args.IndexOf('=');
                    m_variables[a_args.Substring(0, equals)] = a_args.Substring(equals + 1);
                    return null;
                case "uuid_setvar_multi":
                    // Only member sessions named in raised callcenter::info events count as
                    // channels here, so any other uuid gets "-ERR No such channel!"; the real
                    // switch sets variables on any live channel.
                    if (!m_channels.TryGetValue(words[0], out Dictionary<string, string> variables))
                    {
                        return "-ERR No such channel!";
                    }
                    foreach (string pair in a_args.Substring(words[0].Length).Trim().Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        variables[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
                    }
                    return null;
                // Every API command other than these four is answered as unknown in this stub,
                // whereas a real FreeSWITCH switch runs its whole command set.
                default:
                    return "-ERR " + a_command + " Command not found!";
            }
        }

        private string RunXcc(string[] a_words, string a_args, List<EventBase> a_events)
        {
            switch (a_words[0])
            {
                case "CALBEREL_CleanUpCallcenter":
                    m_agents.Clear();
                    m_tiers.Clear();
                    m_queues.Clear();
                    m_dialplans.Clear();
                    return null;
                case "CALBEREL_SetConfigXml":
                    // "<set|delete>][<kind>][<xml>"
                    string[] parts = a_args.Substring(a_words[0].Length + 1).Split("][", 3);
                    List<string> names = m_nameAttribute.Matches(parts[2]).Select(a_match => a_match.Groups[1].Value).ToList();
                    switch (parts[0] + " " + parts[1])
                    {
                        case "set callcenterSetQueue":
                            names.Where(a_name => a_name.Contains('@')).ToList().ForEach(a_name => m_queues[a_name] = parts[2]);
                            return null;
                        case "set callcenterSetDialplan":
                            names.Where(a_name => a_name.Contains('@')).ToList().ForEach(a_name => m_dialplans[a_name] = parts[2]);
                            return null;
                        case "delete callcenterCleanQueueData":
                            RemoveQueues(names.Contains);
                            return null;
                        case "delete callcenterCleanContainer":
                            RemoveQueues(a_queue => a_queue.EndsWith("@" + names[0]));
                            return null;
                    }
                    return "-ERR Invalid config!";
                case "CALBEREL_ConfigureAgentContact":
                    // "<contact> <agent|remove> <timeout>"; a logged-out agent is logged on.
                    if (a_words[2] == "remove")
                    {
                        foreach (KeyValuePair<string, XccStandInAgent> pair in m_agents.Where(a_pair => a_pair.Value.Contact == a_words[1]).ToList())
                        {
                            SetContact(pair.Key, pair.Value, "", a_events);
                        }
                        return null;
                    }
                    if (!m_agents.TryGetValue(a_words[2], out XccStandInAgent agent))
                    {
                        return INVALID_AGENT;
                    }
                    SetContact(a_words[2], agent, a_words[1], a_events);
                    if (agent.Status == enumCcAgentStatus.Logged_Out)
                    {
                        SetStatus(a_words[2], agent, enumCcAgentStatus.Available_On_Demand, a_events);
                    }
                    return null;
            }
            return "-ERR " + a_words[0] + " Command not found!";
        }

        private string RunConfig(string[] a_words, string a_args, List<EventBase> a_events)
        {
            XccStandInAgent agent;
            XccStandInTier tier;
            switch (a_words[0] + " " + a_words[1])
            {
                case "agent add":
                    if (!m_agents.ContainsKey(a_words[2]))
                    {
                        // The agent type word after the name is ignored here, while mod_callcenter
                        // keeps an agent's type, such as callback, with the agent.
                        m_agents[a_words[2]] = new XccStandInAgent();
                        a_events.Add(new EventCallcenterInfo { CcAction = enumCcAction.agent_add, CcAgent = a_words[2] });
                    }
                    return null;
                case "agent del":
                    if (!m_agents.Remove(a_words[2]))
                    {
                        return INVALID_AGENT;
                    }
                    m_tiers.RemoveAll(a_tier => a_tier.Agent == a_words[2]);
                    return null;
                case "agent set":
                    if (!m_agents.TryGetValue(a_words[3], out agent))
                    {
                        return INVALID_AGENT;
                    }
                    string value = a_args.Split(' ', 5)[4].Trim('\'');
                    switch (a_words[2])
                    {
                        case "status":
                            return CcText.TryParse(value, out enumCcAgentStatus status) && status != enumCcAgentStatus.None
                                ? SetStatus(a_words[3], agent, status, a_events) : "-ERR Invalid Status!";
                        case "state":
                            return CcText.TryParse(value, out enumCcAgentState state) && state != enumCcAgentState.None
                                ? SetState(a_words[3], agent, state, a_events) : "-ERR Invalid State!";
                        default:
                            agent.Params[a_words[2]] = value;
                            return null;
                    }
                case "tier add":
                    // "tier add <queue> <agent> <level> <position>"; a repeated add updates the tier.
                    if (!m_agents.ContainsKey(a_words[3]))
                    {
                        return INVALID_AGENT;
                    }
                    tier = FindTier(a_words[2], a_words[3]);
                    if (tier == null)
                    {
                        tier = new XccStandInTier { Queue = a_words[2], Agent = a_words[3] };
                        m_tiers.Add(tier);
                    }
                    tier.Level = int.Parse(a_words[4]);
                    tier.Position = int.Parse(a_words[5]);
                    return null;
                case "tier del":
                    return m_tiers.Remove(FindTier(a_words[2], a_words[3])) ? null : INVALID_TIER;
                case "tier set":
                    // "tier set position <queue> <agent> <position>"
                    tier = FindTier(a_words[3], a_words[4]);
                    if (a_words[2] != "position" || tier == null)
                    {
                        return INVALID_TIER;
                    }
                    tier.Position = int.Parse(a_words[5]);
                    return null;
            }
            return "-ERR Unknown Command!";
        }

        #endregion

        #region State

        /// <summary>
        /// Logged_Out and OnBreak clear the state; becoming available from no state gives Waiting.
        /// </summary>
        private string SetStatus(string a_name, XccStandInAgent a_agent, enumCcAgentStatus a_status, List<EventBase> a_events)
        {
            if (a_agent.Status != a_status)
            {
                a_agent.Status = a_status;
                a_events.Add(new EventCallcenterInfo { CcAction = enumCcAction.agent_status, CcAgent = a_name, CcAgentStatus = a_status });
            }
            if (ClearsState(a_status))
            {
                a_agent.State = enumCcAgentState.None;
            }
            else if ((a_status == enumCcAgentStatus.Available || a_status == enumCcAgentStatus.Available_On_Demand) && a_agent.State == enumCcAgentState.None)
            {
                SetState(a_name, a_agent, enumCcAgentState.Waiting, a_events);
            }
            return null;
        }

        private string SetState(string a_name, XccStandInAgent a_agent, enumCcAgentState a_state, List<EventBase> a_events)
        {
            if (a_agent.State != a_state)
            {
                a_agent.State = a_state;
                a_events.Add(new EventCallcenterInfo { CcAction = enumCcAction.agent_state, CcAgent = a_name, CcAgentState = a_state });
            }
            return null;
        }

        private void SetContact(string a_name, XccStandInAgent a_agent, string a_contact, List<EventBase> a_events)
        {
            a_agent.Contact = a_contact;
            a_events.Add(new EventCallcenterInfo { CcAction = enumCcAction.agent_contact, CcAgent = a_name, CcAgentContact = a_contact });
        }

        private static bool ClearsState(enumCcAgentStatus a_status)
        {
            return a_status == enumCcAgentStatus.Logged_Out || a_status == enumCcAgentStatus.OnBreak;
        }

        /// <summary>
        /// Takes over what a raised event says about an agent or a member channel.
        /// </summary>
        private void Absorb(EventCallcenterInfo a_info)
        {
            lock (m_lock)
            {
                m_agents.TryGetValue(a_info.CcAgent ?? "", out XccStandInAgent agent);
                switch (a_info.CcAction)
                {
                    case enumCcAction.agent_status when agent != null:
                        agent.Status = a_info.CcAgentStatus;
                        if (ClearsState(a_info.CcAgentStatus))
                        {
                            agent.State = enumCcAgentState.None;
                        }
                        break;
                    case enumCcAction.agent_state when agent != null:
                        agent.State = a_info.CcAgentState;
                        break;
                    case enumCcAction.agent_contact when agent != null:
                        agent.Contact = a_info.CcAgentContact;
                        break;
                }
                if (!string.IsNullOrEmpty(a_info.CcMemberSessionUuid))
                {
                    if (a_info.CcAction == enumCcAction.member_queue_end)
                    {
                        m_channels.Remove(a_info.CcMemberSessionUuid);
                    }
                    else if (!m_channels.ContainsKey(a_info.CcMemberSessionUuid))
                    {
                        m_channels[a_info.CcMemberSessionUuid] = new Dictionary<string, string>();
                    }
                }
            }
        }

        private XccStandInTier FindTier(string a_queue, string a_agent)
        {
            return m_tiers.FirstOrDefault(a_tier => a_tier.Queue == a_queue && a_tier.Agent == a_agent);
        }

        private void RemoveQueues(Func<string, bool> a_match)
        {
            foreach (string queue in m_queues.Keys.Where(a_match).ToList())
            {
                m_queues.Remove(queue);
            }
            foreach (string queue in m_dialplans.Keys.Where(a_match).ToList())
            {
                m_dialplans.Remove(queue);
            }
            m_tiers.RemoveAll(a_tier => a_match(a_tier.Queue));
        }

        private Dictionary<TKey, TValue> Copy<TKey, TValue>(Dictionary<TKey, TValue> a_source)
        {
            lock (m_lock)
            {
                return new Dictionary<TKey, TValue>(a_source);
            }
        }

        #endregion
    }
}
