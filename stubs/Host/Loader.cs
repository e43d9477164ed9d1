// Stand-in for the host server's module loader, object registry and object factory: not the host's code.
using System;
using System.Collections.Concurrent;
using Unity;

namespace CALBEREL.Atlas
{
    /// <summary>
    /// The host's object factory: one Unity container for client-side and one for server-side objects.
    /// </summary>
    public sealed class ATObjectFactory
    {
        public static ATObjectFactory Instance { get; } = new ATObjectFactory();

        private ATObjectFactory()
        {
        }

        /// <summary>Contracts that clients connect to (the connection layer resolves them here).</summary>
        public IUnityContainer ClientObjectConfiguration { get; } = new UnityContainer();

        /// <summary>Server-side contracts (team manager, info service, ...).</summary>
        public IUnityContainer ServerObjectConfiguration { get; } = new UnityContainer();

        /// <summary>The server objects, resolved from <see cref="ServerObjectConfiguration"/>.</summary>
        public IUnityContainer ServerObjects
        {
            get { return ServerObjectConfiguration; }
        }
    }

    /// <summary>
    /// Performance counter modes of the host's modules.
    /// </summary>
    public static class PerformanceCounters
    {
        public static class CallCenter
        {
            /// <summary>Opens all counters (no setup flag).</summary>
            public const int AvailableCounters = 1;
        }
    }
}

namespace CALBEREL.Atlas.Loader
{
    public enum ATModuleInitResult
    {
        OK,
        Failed
    }

    public enum ATModuleState
    {
        Unloaded,
        Initialized,
        Failed,
        Stopped
    }

    /// <summary>
    /// Base class of a module; the host creates it and calls <see cref="Init"/>, <see cref="Start"/>, <see cref="Stop"/>.
    /// </summary>
    public abstract class ATModuleInfo
    {
        public abstract string ModuleId { get; }

        public abstract string ModuleName { get; }

        public ATModuleState State { get; private set; }

        protected abstract ATModuleInitResult InitInternal();

        protected virtual void StartInternal()
        {
        }

        protected virtual void StopInternal()
        {
        }

        /// <summary>Registers the module with the loader and initialises it.</summary>
        public ATModuleInitResult Init()
        {
            ATLoaderServices.AddModule(this);
            try
            {
                ATModuleInitResult result = InitInternal();
                State = result == ATModuleInitResult.OK ? ATModuleState.Initialized : ATModuleState.Failed;
                return result;
            }
            catch
            {
                State = ATModuleState.Failed;
                throw;
            }
        }

        public void Start()
        {
            StartInternal();
            // A started module runs again after a stop (Initialized is the running state).
            State = ATModuleState.Initialized;
        }

        public void Stop()
        {
            StopInternal();
            State = ATModuleState.Stopped;
        }
    }

    /// <summary>
    /// The host's registry of modules and named objects.
    /// </summary>
    public static class ATLoaderServices
    {
        public const string ModuleIdAtlas = "Atlas";
        public const string ObjectNameUserManager = "UserManager";
        public const string ObjectNameTeamDeskCCConfigurationManager = "TeamDesk.CCConfigurationManager";
        public const string ObjectNameTeamDeskLicenseManager = "TeamDesk.LicenseManager";

        private static readonly ConcurrentDictionary<string, Func<object>> m_objects = new ConcurrentDictionary<string, Func<object>>();
        private static readonly ConcurrentDictionary<string, ATModuleInfo> m_modules = new ConcurrentDictionary<string, ATModuleInfo>();

        /// <summary>Registers (or replaces) the object handed out under a module id and object name.</summary>
        public static void Register(string a_moduleId, string a_objectName, object a_object)
        {
            m_objects[a_moduleId + "/" + a_objectName] = () => a_object;
        }

        /// <summary>Registers a factory: each <see cref="GetObject"/> creates a new object (e.g. "CreateUSMEventProxy").</summary>
        public static void Register(string a_moduleId, string a_objectName, Func<object> a_factory)
        {
            m_objects[a_moduleId + "/" + a_objectName] = a_factory;
        }

        /// <summary>The registered object, or null.</summary>
        public static object GetObject(string a_moduleId, string a_objectName)
        {
            Func<object> factory;
            return m_objects.TryGetValue(a_moduleId + "/" + a_objectName, out factory) ? factory() : null;
        }

        public static ATModuleState GetModuleState(string a_moduleId)
        {
            ATModuleInfo module;
            return m_modules.TryGetValue(a_moduleId, out module) ? module.State : ATModuleState.Unloaded;
        }

        internal static void AddModule(ATModuleInfo a_module)
        {
            m_modules[a_module.ModuleId] = a_module;
        }
    }
}
