// Stand-in for the host server's schedule collection (business hours, exclusions): not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.ScheduleCollection
{
    /// <summary>
    /// Keeps weekly business hours and exclusions under a lock and evaluates them against the local
    /// clock. An exclusion covering now closes the schedule; otherwise the day's half-open hour
    /// ranges decide, and a week with no hours is always open. A started worker records its first
    /// result and registers with the factory, whose shared timer is created on the first
    /// registration and calls ReevaluateAll every ten seconds. A worker raises its event only when
    /// the open state or the active exclusion's ID has changed since its last check, and it stops
    /// reacting after Dispose. The timer is never stopped once created.
    /// </summary>
    public enum ATScheduleEventType
    {
        ScheduleActive,
        ScheduleExpired
    }

    /// <summary>
    /// An exclusion: a period in which the schedule is closed, whatever the week says.
    /// </summary>
    public class ATScheduledTime
    {
        public ATScheduledTime(Guid a_id, DateTime a_start, DateTime a_end)
        {
            ID = a_id;
            Start = a_start;
            End = a_end;
        }

        public Guid ID { get; private set; }
        public DateTime Start { get; private set; }
        public DateTime End { get; private set; }
    }

    public class ATScheduledTimeChangedEventArgs : EventArgs
    {
        public ATScheduledTimeChangedEventArgs(object a_sender, ATScheduleEventType a_eventType)
        {
            Sender = a_sender;
            EventType = a_eventType;
        }

        /// <summary>The owner given to <c>CreateWorker</c>.</summary>
        public object Sender { get; private set; }
        public ATScheduleEventType EventType { get; private set; }
    }
}

namespace CALBEREL.Atlas.ScheduleCollection.Public
{
    /// <summary>
    /// A week of business hours plus exclusions. A week without any hours is open all the time.
    /// </summary>
    public interface IATScheduledWeekConfig
    {
        IATScheduledWeekWorker CreateWorker(object a_owner, string a_name);
        IATScheduledWeekConfig CreateReadonly();
        IATScheduledWeekConfig GetOldObjForClientCompability();
        void AddBusinessHours(DayOfWeek a_day, TimeSpan a_from, TimeSpan a_to);
        void AddOrUpdateExclusion(ATScheduledTime a_exclusion);
        bool RemoveExclusion(Guid a_exclusionId);
    }

    public interface IATScheduledWeekWorker : IDisposable
    {
        event EventHandler<ATScheduledTimeChangedEventArgs> OnScheduleTimeChanged;
        void Start();
        (bool, ATScheduledTime) GetIsItNowWithinBusinessHours();
    }

    /// <summary>
    /// Creates weeks and re-evaluates the started workers every 10 seconds (or now, on <see cref="ReevaluateAll"/>).
    /// </summary>
    public static class ATScheduledWeekConfigFactory
    {
        private static readonly HashSet<ATScheduledWeekWorker> m_workers = new HashSet<ATScheduledWeekWorker>();
        private static Timer m_timer;

        public static IATScheduledWeekConfig GetAnInstance(IATLoggingEx a_log = null)
        {
            return new ATScheduledWeekConfig();
        }

        /// <summary>Checks every started worker now and raises its event where a boundary has passed.</summary>
        public static void ReevaluateAll()
        {
            ATScheduledWeekWorker[] workers;
            lock (m_workers)
            {
                workers = m_workers.ToArray();
            }
            foreach (ATScheduledWeekWorker worker in workers)
            {
                worker.Reevaluate();
            }
        }

        internal static void Register(ATScheduledWeekWorker a_worker, bool a_add)
        {
            lock (m_workers)
            {
                if (a_add)
                {
                    m_workers.Add(a_worker);
                    m_timer ??= new Timer(_ => ReevaluateAll(), null, 10000, 10000);
                }
                else
                {
                    m_workers.Remove(a_worker);
                }
            }
        }
    }

    internal sealed class ATScheduledWeekConfig : IATScheduledWeekConfig
    {
        private readonly object m_syncRoot = new object();
        private List<(DayOfWeek day, TimeSpan from, TimeSpan to)> m_hours = new List<(DayOfWeek, TimeSpan, TimeSpan)>();
        private List<ATScheduledTime> m_exclusions = new List<ATScheduledTime>();

        public IATScheduledWeekWorker CreateWorker(object a_owner, string a_name)
        {
            return new ATScheduledWeekWorker(this, a_owner);
        }

        public IATScheduledWeekConfig CreateReadonly()
        {
            return Copy();
        }

        public IATScheduledWeekConfig GetOldObjForClientCompability()
        {
            return Copy();
        }

        public void AddBusinessHours(DayOfWeek a_day, TimeSpan a_from, TimeSpan a_to)
        {
            lock (m_syncRoot)
            {
                m_hours.Add((a_day, a_from, a_to));
            }
        }

        public void AddOrUpdateExclusion(ATScheduledTime a_exclusion)
        {
            lock (m_syncRoot)
            {
                m_exclusions.RemoveAll(x => x.ID == a_exclusion.ID);
                m_exclusions.Add(a_exclusion);
            }
        }

        public bool RemoveExclusion(Guid a_exclusionId)
        {
            lock (m_syncRoot)
            {
                return m_exclusions.RemoveAll(x => x.ID == a_exclusionId) > 0;
            }
        }

        internal ATScheduledWeekConfig Copy()
        {
            lock (m_syncRoot)
            {
                return new ATScheduledWeekConfig { m_hours = m_hours.ToList(), m_exclusions = m_exclusions.ToList() };
            }
        }

        /// <summary>Closed during an active exclusion; otherwise open within the hours of the day (or always, without hours).</summary>
        internal (bool, ATScheduledTime) Evaluate(DateTime a_now)
        {
            lock (m_syncRoot)
            {
                ATScheduledTime exclusion = m_exclusions.FirstOrDefault(x => x.Start <= a_now && a_now < x.End);
                if (exclusion != null)
                {
                    return (false, exclusion);
                }
                bool within = m_hours.Count == 0
                    || m_hours.Any(x => x.day == a_now.DayOfWeek && x.from <= a_now.TimeOfDay && a_now.TimeOfDay < x.to);
                return (within, null);
            }
        }
    }

    internal sealed class ATScheduledWeekWorker : IATScheduledWeekWorker
    {
        private readonly ATScheduledWeekConfig m_config;
        private readonly object m_owner;
        private readonly object m_syncRoot = new object();
        private (bool within, ATScheduledTime exclusion) m_last;
        private bool m_started;
        private bool m_disposed;

        internal ATScheduledWeekWorker(ATScheduledWeekConfig a_config, object a_owner)
        {
            m_config = a_config;
            m_owner = a_owner;
        }

        public event EventHandler<ATScheduledTimeChangedEventArgs> OnScheduleTimeChanged;

        public void Start()
        {
            lock (m_syncRoot)
            {
                if (m_started || m_disposed)
                {
                    return;
                }
                m_last = m_config.Evaluate(DateTime.Now);
                m_started = true;
            }
            ATScheduledWeekConfigFactory.Register(this, true);
        }

        public (bool, ATScheduledTime) GetIsItNowWithinBusinessHours()
        {
            return m_config.Evaluate(DateTime.Now);
        }

        /// <summary>Raises ScheduleActive / ScheduleExpired when the state or the active exclusion changed since the last check.</summary>
        internal void Reevaluate()
        {
            (bool within, ATScheduledTime exclusion) now;
            lock (m_syncRoot)
            {
                if (!m_started || m_disposed)
                {
                    return;
                }
                now = m_config.Evaluate(DateTime.Now);
                if (now.within == m_last.within && now.exclusion?.ID == m_last.exclusion?.ID)
                {
                    return;
                }
                m_last = now;
            }
            OnScheduleTimeChanged?.Invoke(this, new ATScheduledTimeChangedEventArgs(m_owner,
                now.within ? ATScheduleEventType.ScheduleActive : ATScheduleEventType.ScheduleExpired));
        }

        public void Dispose()
        {
            lock (m_syncRoot)
            {
                m_disposed = true;
            }
            ATScheduledWeekConfigFactory.Register(this, false);
        }
    }
}
