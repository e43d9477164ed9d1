// Stand-in for the FreeSWITCH event-socket client library (FreeSwitch.EventSocket): not the library's code.
// In process: commands go to XccStandIn, replies and events come back on one ordered background queue.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FreeSwitch.EventSocket.Commands;

namespace FreeSwitch.EventSocket
{
    public enum SocketState
    {
        Connected,
        Disconnected,
        Subscribed
    }

    /// <summary>
    /// The connection to the switch. Replies and events are delivered in order on a background
    /// queue (never inside Send), reply first, then the events the command caused.
    /// </summary>
    public class EventManager
    {
        internal const string XCC_COMMAND = "xcc_cmd";

        private readonly object m_queueLock = new object();
        private Task m_tail = Task.CompletedTask;

        public static EventManager Instance { get; } = new EventManager();

        public bool IsInitialized
        {
            get { return true; }
        }

        /// <summary>
        /// No satellite: sounds and recordings stay local.
        /// </summary>
        public Guid SatelliteId
        {
            get { return Guid.Empty; }
        }

        public string XccCALBERELCommand
        {
            get { return XCC_COMMAND; }
        }

        public EventSocket Socket { get; } = new EventSocket();

        public event Action<EventBase> EventReceived;

        /// <summary>
        /// "api": the reply comes through a_cmd.ReplyReceived.
        /// </summary>
        public void Send(CmdBase a_cmd)
        {
            Post(a_cmd, null, null);
        }

        /// <summary>
        /// "bgapi": the job result comes through a_cmd.ReplyReceived, with a JobUUID.
        /// </summary>
        public void SendBg(CmdBase a_cmd)
        {
            Post(a_cmd, Guid.NewGuid().ToString(), null);
        }

        /// <summary>
        /// "bgapi" awaited: the task completes with the job result.
        /// </summary>
        public Task<CommandReply> SendAsyncJobAsync(CmdBase a_cmd)
        {
            TaskCompletionSource<CommandReply> job = new TaskCompletionSource<CommandReply>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(a_cmd, Guid.NewGuid().ToString(), job);
            return job.Task;
        }

        /// <summary>
        /// Runs a_action after everything posted before it, on a pool thread.
        /// </summary>
        internal void Post(Action a_action)
        {
            lock (m_queueLock)
            {
                m_tail = m_tail.ContinueWith(a_task => a_action(), TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Delivers an event to the subscribers (on the queue thread).
        /// </summary>
        internal void Deliver(EventBase a_event)
        {
            EventReceived?.Invoke(a_event);
        }

        /// <summary>
        /// A command sent while the socket is not subscribed fails without reaching the switch.
        /// </summary>
        private void Post(CmdBase a_cmd, string a_jobUuid, TaskCompletionSource<CommandReply> a_job)
        {
            bool subscribed = Socket.SocketState == SocketState.Subscribed;
            Post(() => Run(a_cmd, a_jobUuid, a_job, subscribed));
        }

        private void Run(CmdBase a_cmd, string a_jobUuid, TaskCompletionSource<CommandReply> a_job, bool a_subscribed)
        {
            List<EventBase> events = new List<EventBase>();
            CommandReply reply = a_subscribed
                ? XccStandIn.Instance.Execute(a_cmd, a_jobUuid, events)
                : new CommandReply(false, "-ERR Socket is not connected!", a_jobUuid);
            try
            {
                if (a_job != null)
                {
                    a_job.SetResult(reply);
                }
                else
                {
                    a_cmd.OnReply(reply);
                }
            }
            finally
            {
                foreach (EventBase evt in events)
                {
                    Deliver(evt);
                }
            }
        }
    }

    /// <summary>
    /// The socket's state, as a property and as an observable that replays the current state to
    /// each new subscriber. Notifications run on the manager's queue.
    /// </summary>
    public class EventSocket : IObservable<SocketState>
    {
        private readonly List<IObserver<SocketState>> m_observers = new List<IObserver<SocketState>>();
        private SocketState m_state = SocketState.Subscribed;

        public SocketState SocketState
        {
            get { return m_state; }
        }

        public IObservable<SocketState> SocketStateObservable
        {
            get { return this; }
        }

        public IDisposable Subscribe(IObserver<SocketState> a_observer)
        {
            lock (m_observers)
            {
                m_observers.Add(a_observer);
                Notify(new[] { a_observer }, m_state);
            }
            return new Subscription(this, a_observer);
        }

        internal void SetState(SocketState a_state)
        {
            lock (m_observers)
            {
                m_state = a_state;
                Notify(m_observers.ToArray(), a_state);
            }
        }

        private void Notify(IObserver<SocketState>[] a_observers, SocketState a_state)
        {
            EventManager.Instance.Post(() =>
            {
                foreach (IObserver<SocketState> observer in a_observers)
                {
                    bool subscribed;
                    lock (m_observers)
                    {
                        subscribed = m_observers.Contains(observer);
                    }
                    if (subscribed)
                    {
                        observer.OnNext(a_state);
                    }
                }
            });
        }

        private sealed class Subscription : IDisposable
        {
            private readonly EventSocket m_socket;
            private readonly IObserver<SocketState> m_observer;

            public Subscription(EventSocket a_socket, IObserver<SocketState> a_observer)
            {
                m_socket = a_socket;
                m_observer = a_observer;
            }

            public void Dispose()
            {
                lock (m_socket.m_observers)
                {
                    m_socket.m_observers.Remove(m_observer);
                }
            }
        }
    }

    public class SocketStateObserver : IObserver<SocketState>
    {
        private readonly Action<SocketState> m_onNext;

        public SocketStateObserver(Action<SocketState> a_onNext)
        {
            m_onNext = a_onNext;
        }

        public void OnNext(SocketState a_value)
        {
            m_onNext?.Invoke(a_value);
        }

        public void OnError(Exception a_error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}

namespace FreeSwitch.EventSocket.Commands
{
    public delegate void ReplyReceivedHandler(CmdBase a_command, CommandReply a_reply);

    /// <summary>
    /// A command: the API command name and its argument text.
    /// </summary>
    public abstract class CmdBase
    {
        protected CmdBase(string a_command, string a_arguments)
        {
            Command = a_command;
            Arguments = a_arguments;
        }

        public string Command { get; private set; }

        public string Arguments { get; private set; }

        public event ReplyReceivedHandler ReplyReceived;

        internal void OnReply(CommandReply a_reply)
        {
            ReplyReceived?.Invoke(this, a_reply);
        }
    }

    /// <summary>
    /// "+OK" gives Success with an empty ErrorMessage; otherwise ErrorMessage holds the "-ERR …" text.
    /// </summary>
    public class CommandReply
    {
        internal CommandReply(bool a_success, string a_errorMessage, string a_jobUuid)
        {
            Success = a_success;
            ErrorMessage = a_errorMessage;
            JobUUID = a_jobUuid;
        }

        public bool Success { get; private set; }

        public string ErrorMessage { get; private set; }

        public string JobUUID { get; private set; }
    }

    public class AnyCommand : CmdBase
    {
        public AnyCommand(string a_command, string a_arguments)
            : base(a_command, a_arguments)
        {
        }
    }
}

namespace FreeSwitch.EventSocket.Commands.CallCenter
{
    using FreeSwitch.EventSocket.General.CallCenter;

    public class AddCcAgent : CmdBase
    {
        public AddCcAgent(string a_agent, string a_type)
            : base("callcenter_config", $"agent add {a_agent} {a_type}")
        {
        }
    }

    public class DeleteCcAgent : CmdBase
    {
        public DeleteCcAgent(string a_agent)
            : base("callcenter_config", $"agent del {a_agent}")
        {
        }
    }

    /// <summary>
    /// Takes (agent, queue); the wire text puts the queue first.
    /// </summary>
    public class AddCcTier : CmdBase
    {
        public AddCcTier(string a_agent, string a_queue, int a_level, int a_position)
            : base("callcenter_config", $"tier add {a_queue} {a_agent} {a_level} {a_position}")
        {
        }
    }

    public class DeleteCcTier : CmdBase
    {
        public DeleteCcTier(string a_agent, string a_queue)
            : base("callcenter_config", $"tier del {a_queue} {a_agent}")
        {
        }
    }

    public class SetCcAgent : CmdBase
    {
        public SetCcAgent(string a_agent, enumCcAgentStatus a_status)
            : base("callcenter_config", $"agent set status {a_agent} '{CcText.Of(a_status)}'")
        {
        }

        public SetCcAgent(string a_agent, enumCcAgentState a_state)
            : base("callcenter_config", $"agent set state {a_agent} '{CcText.Of(a_state)}'")
        {
        }
    }

    /// <summary>
    /// Wire text of agent statuses and states ("Available (On Demand)", "In a queue call").
    /// </summary>
    internal static class CcText
    {
        internal static string Of(Enum a_value)
        {
            string name = a_value.ToString();
            switch (name)
            {
                case nameof(enumCcAgentStatus.Available_On_Demand):
                    return "Available (On Demand)";
                case nameof(enumCcAgentStatus.OnBreak):
                    return "On Break";
                case nameof(enumCcAgentStatus.On_Break):
                    return name;
                default:
                    return name.Replace('_', ' ');
            }
        }

        internal static bool TryParse<T>(string a_text, out T a_value) where T : struct, Enum
        {
            foreach (T value in Enum.GetValues<T>())
            {
                if (Of(value) == a_text)
                {
                    a_value = value;
                    return true;
                }
            }
            a_value = default(T);
            return false;
        }
    }
}
