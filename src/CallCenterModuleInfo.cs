/*
 * Sets up the CallCenter module for the host loader. Init starts performance counters and maps the
 * call-center service contract to a client session type that gets this module injected as its
 * Root. It also registers one shared info-service instance and initializes the config manager.
 * Start resets counters before the base start and call-center init, and stop undoes this in
 * reverse order. Lock-guarded lists track sessions and info services.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CALBEREL.Atlas;
using CALBEREL.Atlas.Log;
using CALBEREL.Atlas.VDir;
using CALBEREL.Atlas.Loader;
using Unity;
using Unity.Injection;
using CALBEREL.Atlas.CallCenter.API;
using CALBEREL.Atlas.CallCenter.Info;

namespace CALBEREL.Atlas.CallCenter
{
    public class CallCenterModuleInfo : ATModuleInfo
    {
        /// <summary>
        /// Each list is locked on itself, so concurrent adds and removals stay consistent.
        /// Duplicates are kept, and Remove drops only the first matching entry.
        /// </summary>
        private readonly List<ClientWcfSession> m_services = new List<ClientWcfSession>();
        private readonly List<CallCenterInfoService> m_infoServices = new List<CallCenterInfoService>();

        public override string ModuleId
        {
            get { return "CallCenter"; }
        }
        public override string ModuleName
        {
            get { return "TeamDesk"; }
        }

        public CallCenterModuleInfo()
        {
        }

        protected override ATModuleInitResult InitInternal()
        {
            PerformanceCounterServices.Instance.Init(PerformanceCounters.CallCenter.AvailableCounters);

            // CC Service
            ATObjectFactory.Instance.ClientObjectConfiguration.RegisterType(typeof (ICCServiceContract),
                                                                            typeof (ClientWcfSession),
                                                                            new InjectionProperty("Root", this));
            // CC Infoservice
            ATObjectFactory.Instance.ServerObjectConfiguration.RegisterInstance<ICCInfoContract>(
                CallCenterInfoService.Instance);
            // The same singleton goes to both the server and client configurations, so both sides
            // resolve one shared instance.
            ATObjectFactory.Instance.ClientObjectConfiguration.RegisterInstance<ICCInfoContract>(
                CallCenterInfoService.Instance);

            Services.CCConfigManager.Init();

            return ATModuleInitResult.OK;
        }

        internal void AddService(ClientWcfSession a_service)
        {
            lock (m_services)
            {
                m_services.Add(a_service);
            }
        }

        internal void RemoveService(ClientWcfSession a_service)
        {
            lock (m_services)
            {
                m_services.Remove(a_service);
            }
        }

        internal void AddInfoService(CallCenterInfoService a_infoService)
        {
            lock (m_infoServices)
            {
                m_infoServices.Add(a_infoService);
            }
        }

        internal void RemoveInfoService(CallCenterInfoService a_infoService)
        {
            lock (m_infoServices)
            {
                m_infoServices.Remove(a_infoService);
            }
        }

        protected override void StartInternal()
        {
            try
            {
                // Counters are reset on each start, so values from a previous run don't carry
                // over.
                PerformanceCounterServices.Instance.Reset();

                base.StartInternal();

                CallCenter.Instance.Init();
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller sees start return normally
                // even if it failed partway.
                Log.Module.ERROR(ex);
            }
        }

        protected override void StopInternal()
        {
            try
            {
                // The call center is deinitialized before the base stop, the reverse of the start
                // order.
                CallCenter.Instance.Deinit();

                base.StopInternal();
            }
            catch (Exception ex)
            {
                Log.Module.ERROR(ex);
            }
        }
    }
}
