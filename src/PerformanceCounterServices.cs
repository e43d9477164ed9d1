/*
 * Keeps Windows performance counters for call-center containers, queues, users, agents, available
 * agents, callers and connected callers, all through the single Instance. Init builds seven
 * CounterCreation descriptors. In setup mode it returns them as category-setup data without
 * opening anything. Otherwise each descriptor opens its PerformanceCounter and writes it by
 * reflection into the matching private field, which the Inc and Dec methods then update; a field
 * left null makes its methods do nothing. The two agent counters also record which agent objects
 * they have counted, so each agent is counted at most once. Deinit closes the counters and clears
 * those fields, while Reset zeroes the counters and leaves them open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;




namespace CALBEREL.Atlas.CallCenter
{
    public class PerformanceCounterServices
    {
        #region [ CLASS CounterCreation ]

        /// <summary>
        /// Describes one counter. The inherited CounterCreationData part supplies the name and type
        /// for category setup, and MemberName names the field of PerformanceCounterServices that
        /// receives the opened counter. InstanceName is never assigned, so it stays null and Create
        /// uses the constructor without an instance name.
        /// </summary>
        private class CounterCreation : CounterCreationData, IDisposable
        {
            private bool m_disposed;




            /// <summary>
            /// a_memberName must match a field declared on PerformanceCounterServices, such as
            /// "m_pcQueues", or the reflection in Create and Close cannot find it.
            /// </summary>
            internal CounterCreation(string a_memberName, string a_name, PerformanceCounterType a_type)
            {
                MemberName = a_memberName;
                CounterName = a_name;
                CounterType = a_type;
                Category = PerformanceCounterCategoryType.SingleInstance;
            }




            public PerformanceCounterCategoryType Category { get; private set; }

            /// <summary>
            /// Always the single-instance category constant, whatever Category holds.
            /// </summary>
            public string CategoryName
            {
                get
                {
                    return CategoryNameSingleInstance;
                }
            }

            public string MemberName { get; private set; }

            public string InstanceName { get; private set; }

            public PerformanceCounter Counter { get; private set; }




            /// <summary>
            /// Passes false, so the finalizer only sets the disposed flag and leaves the counter
            /// alone.
            /// </summary>
            ~CounterCreation()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
    
            protected virtual void Dispose(bool a_disposing)
            {
                // The flag is set before any work is done, so a second Dispose call does nothing.
                if (!m_disposed)
                {
                    m_disposed = true;

                    if (a_disposing)
                    {
                        if (Counter != null)
                        {
                            Counter.Dispose();
                        }
                    }
                }
            }

            /// <summary>
            /// Returns true at once if a counter is already open. Otherwise it opens the counter
            /// writable, publishes it to the field on Instance and zeroes it. Every exception is
            /// swallowed, and the result only reports whether Counter was assigned, so a failure in
            /// the reflection step or the zeroing after the counter opened still returns true.
            /// </summary>
            public bool Create()
            {
                try
                {
                    if (Counter != null)
                    {
                        return true;
                    }

                    if (InstanceName != null)
                    {
                        // readOnly false is needed because Increment, Decrement and RawValue all
                        // write to the counter.
                        Counter = new PerformanceCounter(CategoryName, CounterName, InstanceName, false);
                    }
                    else
                    {
                        Counter = new PerformanceCounter(CategoryName, CounterName, false);
                    }

                    if (MemberName != null)
                    {
                        // SetField with DeclaredOnly, Instance and NonPublic reaches the private
                        // m_pc fields of the singleton. A name with no such field makes
                        // InvokeMember throw, the catch below swallows it, and that field stays
                        // null.
                        typeof(PerformanceCounterServices).InvokeMember(MemberName, BindingFlags.SetField | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Instance, new object[] { Counter });
                    }

                    // Each newly opened counter starts at zero.
                    Counter.RawValue = 0;
                }
                catch (Exception) { }

                return Counter != null;
            }
    
            /// <summary>
            /// The field on Instance is cleared before the counter is closed, so the Inc and Dec
            /// methods see null and skip it. The separate try blocks mean a failure to clear the
            /// field does not keep the counter from being closed.
            /// </summary>
            public void Close()
            {
                try
                {
                    if (MemberName != null)
                    {
                        typeof(PerformanceCounterServices).InvokeMember(MemberName, BindingFlags.SetField | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Instance, new object[] { null });
                    }
                }
                catch (Exception) { }

                try
                {
                    if (Counter != null)
                    {
                        Counter.Close();
                    }

                    // Nulling Counter lets a later Create open a fresh counter instead of
                    // returning early.
                    Counter = null;
                }
                catch (Exception) { }
            }
    
            /// <summary>
            /// Zeroes the value only; the counter stays open and its field stays set.
            /// </summary>
            public void Reset()
            {
                try
                {
                    if (Counter != null)
                    {
                        Counter.RawValue = 0;
                    }
                }
                catch (Exception) { }
            }
        }

        #endregion


        #region [ Constants / Instance ]

        /// <summary>
        /// Bit flag for Init. With this bit set, Init returns setup data instead of opening
        /// counters. Any other nonzero mode opens the counters, and zero does nothing.
        /// </summary>
        public const int InitModeSetup              = 0x00010000;
        public const string CategoryNameSingleInstance  = "XPhone Server TeamDesk Call Center";
        public const string CategoryHelp                = "XPhone Server TeamDesk Call Center performance counters.";

        /// <summary>
        /// These fields are written only through reflection in CounterCreation.Create and Close;
        /// null means the counter is not open.
        /// </summary>
        private PerformanceCounter m_pcContainer;
        private PerformanceCounter m_pcQueues;
        private PerformanceCounter m_pcUser;
        private PerformanceCounter m_pcAgents;
        private PerformanceCounter m_pcAgentsAvailable;
        private PerformanceCounter m_pcCaller;
        private PerformanceCounter m_pcConnectedCaller;

        /// <summary>
        /// Holds the current descriptors. It also serves as the lock that guards IsInitialized and
        /// the list.
        /// </summary>
        private readonly List<CounterCreation> m_pclCounter = new List<CounterCreation>();
        /// <summary>
        /// Agent objects counted in m_pcAgents, compared by their Equals and GetHashCode, so
        /// repeated Inc or Dec calls for the same agent change the counter only once.
        /// </summary>
        private readonly HashSet<object> m_agents = new HashSet<object>();
        private readonly HashSet<object> m_availableAgents = new HashSet<object>();

        /// <summary>
        /// The object whose private fields CounterCreation writes by reflection.
        /// </summary>
        public static readonly PerformanceCounterServices Instance = new PerformanceCounterServices();

        #endregion


        #region [ Initialization ]

        private PerformanceCounterServices()
        {
        }

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Puts the single-instance descriptors into one tuple of category name, category type and
        /// creation data. CounterCreation derives from CounterCreationData, so the descriptors go
        /// into the collection directly. With an empty list the collection is empty.
        /// </summary>
        private List<Tuple<string, PerformanceCounterCategoryType, CounterCreationDataCollection>> CreateSetupData()
        {
            var pclSetup = new List<Tuple<string, PerformanceCounterCategoryType, CounterCreationDataCollection>>();
            pclSetup.Add(Tuple.Create(CategoryNameSingleInstance, PerformanceCounterCategoryType.SingleInstance, new CounterCreationDataCollection(m_pclCounter.Where(x => x.Category == PerformanceCounterCategoryType.SingleInstance).ToArray())));
            return pclSetup;
        }

        /// <summary>
        /// Traced: Init(0) returns null. Init(InitModeSetup) on a fresh object deinitializes, sets
        /// IsInitialized, builds seven descriptors and returns them without opening any counter. A
        /// repeat Init(InitModeSetup) returns data from the existing list without rebuilding it.
        /// Init(1) rebuilds the list, opens all counters and returns null.
        /// </summary>
        public List<Tuple<string, PerformanceCounterCategoryType, CounterCreationDataCollection>> Init(int a_mode)
        {
            try
            {
                if (a_mode == 0)
                {
                    return null;
                }

                lock (m_pclCounter)
                {
                    if (((a_mode & InitModeSetup) != 0) && IsInitialized)
                    {
                        return CreateSetupData();
                    }

                    // Deinit takes m_pclCounter again while this lock is held, which Monitor
                    // allows on the same thread. It empties the list, so descriptors are not added
                    // twice.
                    Deinit();

                    // Set before any counter opens, and also set in setup mode, where no counters
                    // are opened at all.
                    IsInitialized = true;

                    CounterCreation pclCounter = new CounterCreation("m_pcContainer"      , "TeamDesk CC Container"            , PerformanceCounterType.NumberOfItems32); m_pclCounter.Add(pclCounter);
                    pclCounter = new CounterCreation           ("m_pcQueues"               , "TeamDesk CC Queues"                 , PerformanceCounterType.NumberOfItems32); m_pclCounter.Add(pclCounter);
                    pclCounter = new CounterCreation           ("m_pcUser"                 , "TeamDesk CC User"                 , PerformanceCounterType.NumberOfItems32); m_pclCounter.Add(pclCounter);
                    pclCounter = new CounterCreation           ("m_pcAgents"               , "TeamDesk CC Agents"               , PerformanceCounterType.NumberOfItems32); m_pclCounter.Add(pclCounter);
                    pclCounter = new CounterCreation           ("m_pcAgentsAvailable"      , "TeamDesk CC Agents Available"     , PerformanceCounterType.NumberOfItems32); m_pclCounter.Add(pclCounter);
                    pclCounter = new CounterCreation           ("m_pcCaller"               , "TeamDesk CC Caller"               , PerformanceCounterType.NumberOfItems32); m_pclCounter.Add(pclCounter);
                    pclCounter = new CounterCreation           ("m_pcConnectedCaller"      , "TeamDesk CC Caller Connected"     , PerformanceCounterType.NumberOfItems32); m_pclCounter.Add(pclCounter);

                    if ((a_mode & InitModeSetup) != 0)
                    {
                        return CreateSetupData();
                    }

                    // Create's result is ignored. A counter that fails to open leaves only its own
                    // field null, and only its Inc and Dec methods become no-ops.
                    foreach (var pclCC in m_pclCounter)
                    {
                        pclCC.Create();
                    }
                }
            }
            catch (Exception) { }

            return null;
        }

        /// <summary>
        /// Clears the flag and takes the descriptors out of the list under the lock, then closes
        /// each one after the lock is released. Closing sets every published field back to null.
        /// </summary>
        public void Deinit()
        {
            try
            {
                List<CounterCreation> pclCounters = null;

                lock (m_pclCounter)
                {
                    IsInitialized = false;
                    pclCounters = new List<CounterCreation>(m_pclCounter);
                    m_pclCounter.Clear();
                }
                // The counted agents are forgotten with the counters, which start again at zero.
                lock (m_agents) { m_agents.Clear(); }
                lock (m_availableAgents) { m_availableAgents.Clear(); }

                foreach (var pclCC in pclCounters)
                {
                    pclCC.Close();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Zeroes every open counter from a copy of the list taken under the lock. The counters
        /// stay open and their fields stay set.
        /// </summary>
        public void Reset()
        {
            try
            {
                List<CounterCreation> pclCounters = null;

                lock (m_pclCounter)
                {
                    pclCounters = new List<CounterCreation>(m_pclCounter);
                }

                foreach (var pclCC in pclCounters)
                {
                    pclCC.Reset();
                }
                // The counted agents are forgotten with the counters, which start again at zero.
                lock (m_agents) { m_agents.Clear(); }
                lock (m_availableAgents) { m_availableAgents.Clear(); }
            }
            catch (Exception) { }
        }

        #endregion


        #region [ Methods ]

        /// <summary>
        /// The container, queue, user and caller counters keep no record of what they counted. Each
        /// call changes the value by exactly one, so matching increments and decrements is up to
        /// the callers.
        /// </summary>
        public void IncCountOfContainer()
        {
            try
            {
                if (m_pcContainer != null)
                {
                    m_pcContainer.Increment();
                }
            }
            catch (Exception) { }
        }

        public void DecCountOfContainer()
        {
            try
            {
                if (m_pcContainer != null)
                {
                    m_pcContainer.Decrement();
                }
            }
            catch (Exception) { }
        }

        public void IncCountOfQueues()
        {
            try
            {
                if (m_pcQueues != null)
                {
                    m_pcQueues.Increment();
                }
            }
            catch (Exception) { }
        }

        public void DecCountOfQueues()
        {
            try
            {
                if (m_pcQueues != null)
                {
                    m_pcQueues.Decrement();
                }
            }
            catch (Exception) { }
        }

        public void IncCountOfUser()
        {
            try
            {
                if (m_pcUser != null)
                {
                    m_pcUser.Increment();
                }
            }
            catch (Exception) { }
        }

        public void DecCountOfUser()
        {
            try
            {
                if (m_pcUser != null)
                {
                    m_pcUser.Decrement();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A null agent is ignored. An agent is added and counted only if it is not already in the
        /// set, so Inc(a), Inc(a), Dec(a) moves the counter 1, 1, 0. While m_pcAgents is null the
        /// agent is not recorded, so a later Dec for it does nothing.
        /// </summary>
        public void IncCountOfAgents(object a_agent)
        {
            try
            {
                if (a_agent == null)
                {
                    return;
                }

                lock (m_agents)
                {
                    if ((m_pcAgents != null) && (!m_agents.Contains(a_agent)))
                    {
                        m_agents.Add(a_agent);
                        m_pcAgents.Increment();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Decrements only for an agent that a previous Inc recorded, so the counter cannot drop
        /// for an agent that was never counted.
        /// </summary>
        public void DecCountOfAgents(object a_agent)
        {
            try
            {
                if (a_agent == null)
                {
                    return;
                }

                lock (m_agents)
                {
                    if ((m_pcAgents != null) && (m_agents.Contains(a_agent)))
                    {
                        m_agents.Remove(a_agent);
                        m_pcAgents.Decrement();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same pattern as the agent counter but with its own set, so one agent can be counted in
        /// both.
        /// </summary>
        public void IncCountOfAgentsAvailable(object a_agent)
        {
            try
            {
                if (a_agent == null)
                {
                    return;
                }

                lock (m_availableAgents)
                {
                    if ((m_pcAgentsAvailable != null) && (!m_availableAgents.Contains(a_agent)))
                    {
                        m_availableAgents.Add(a_agent);
                        m_pcAgentsAvailable.Increment();
                    }
                }
            }
            catch (Exception) { }
        }

        public void DecCountOfAgentsAvailable(object a_agent)
        {
            try
            {
                if (a_agent == null)
                {
                    return;
                }

                lock (m_availableAgents)
                {
                    if ((m_pcAgentsAvailable != null) && (m_availableAgents.Contains(a_agent)))
                    {
                        m_availableAgents.Remove(a_agent);
                        m_pcAgentsAvailable.Decrement();
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Untracked, like the container counter.
        /// </summary>
        public void IncCountOfCaller()
        {
            try
            {
                if (m_pcCaller != null)
                {
                    m_pcCaller.Increment();
                }
            }
            catch (Exception) { }
        }

        public void DecCountOfCaller()
        {
            try
            {
                if (m_pcCaller != null)
                {
                    m_pcCaller.Decrement();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Untracked, like the container counter.
        /// </summary>
        public void IncCountOfConnectedCaller()
        {
            try
            {
                if (m_pcConnectedCaller != null)
                {
                    m_pcConnectedCaller.Increment();
                }
            }
            catch (Exception) { }
        }

        public void DecCountOfConnectedCaller()
        {
            try
            {
                if (m_pcConnectedCaller != null)
                {
                    m_pcConnectedCaller.Decrement();
                }
            }
            catch (Exception) { }
        }

        #endregion
    }
}
