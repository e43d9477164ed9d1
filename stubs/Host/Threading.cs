// Stand-in for the host server's threading and collection helpers: not the host's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas
{
    /// <summary>A list whose operations take a lock.</summary>
    public class ATThreadSafeList<T>
    {
        private readonly List<T> m_list = new List<T>();

        public void Add(T a_item)
        {
            lock (m_list)
            {
                m_list.Add(a_item);
            }
        }

        public bool Remove(T a_item)
        {
            lock (m_list)
            {
                return m_list.Remove(a_item);
            }
        }

        /// <summary>A copy of the current items.</summary>
        public List<T> ToList()
        {
            lock (m_list)
            {
                return new List<T>(m_list);
            }
        }
    }

    /// <summary>Event arguments carrying one value.</summary>
    public class ATEventArg<T> : EventArgs
    {
        public ATEventArg(T a_data)
        {
            Data = a_data;
        }

        public T Data { get; private set; }
    }

    public static class ATEnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> a_items, Action<T> a_action)
        {
            foreach (T item in a_items)
            {
                a_action(item);
            }
        }
    }
}

namespace CALBEREL.Atlas.TPL
{
    /// <summary>Runs the queued actions one after another, in order, on the thread pool.</summary>
    public class ATTaskQueueEx
    {
        private readonly IATLoggingEx m_log;
        private readonly object m_sync = new object();
        private Task m_last = Task.CompletedTask;

        public ATTaskQueueEx(IATLoggingEx a_log)
        {
            m_log = a_log ?? new ATLoggingEx("Host", "ATTaskQueueEx");
        }

        public void EnqueueAction(Action a_action)
        {
            lock (m_sync)
            {
                m_last = m_last.ContinueWith(t =>
                {
                    try
                    {
                        a_action();
                    }
                    catch (Exception ex)
                    {
                        m_log.ERROR(ex);
                    }
                }, TaskScheduler.Default);
            }
        }
    }
}

namespace CALBEREL.Atlas.Log
{
    public static class ATCSServices
    {
        /// <summary>Disposes the object if not null; an exception is logged.</summary>
        public static void SafeDispose(this IDisposable a_object, IATLog a_log = null)
        {
            try
            {
                a_object?.Dispose();
            }
            catch (Exception ex)
            {
                a_log?.ERROR(ex);
            }
        }

        /// <summary>Calls each handler; a throwing handler does not stop the others.</summary>
        public static void SaveInvoke<T>(EventHandler<T> a_handler, object a_sender, T a_args)
        {
            if (a_handler == null)
            {
                return;
            }
            foreach (EventHandler<T> handler in a_handler.GetInvocationList())
            {
                try
                {
                    handler(a_sender, a_args);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("SaveInvoke: " + ex);
                }
            }
        }
    }
}

namespace CALBEREL.Atlas.Config
{
    /// <summary>Runs its action once, on the first Dispose.</summary>
    public class ATDisposeOnce : IDisposable
    {
        private Action<IDisposable> m_onDispose;

        public ATDisposeOnce(Action<IDisposable> a_onDispose, IATLog a_log)
        {
            m_onDispose = a_onDispose;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref m_onDispose, null)?.Invoke(this);
        }
    }
}

namespace MIHelper
{
    /// <summary>Logging on any object, tagged with the caller's type, member and line.</summary>
    public static class MIHelperExtensions
    {
        private static readonly IATLoggingEx m_log = new ATLoggingEx("Host", "MIHelper");

        private static string Text(object a_this, string a_message, string a_member, int a_line)
        {
            return a_this?.GetType().Name + "." + a_member + ":" + a_line + (a_message == null ? "" : " " + a_message);
        }

        public static void TRACE(this object a_this, string a_message = null, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0)
        {
            m_log.TRACE(Text(a_this, a_message, a_member, a_line));
        }

        public static void INFO(this object a_this, string a_message = null, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0)
        {
            m_log.INFO(Text(a_this, a_message, a_member, a_line));
        }

        public static void WARNING(this object a_this, string a_message = null, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0)
        {
            m_log.WARNING(Text(a_this, a_message, a_member, a_line));
        }

        public static void ERROR(this object a_this, string a_message = null, [CallerMemberName] string a_member = "", [CallerFilePath] string a_file = "", [CallerLineNumber] int a_line = 0)
        {
            m_log.ERROR(Text(a_this, a_message, a_member, a_line));
        }
    }
}
