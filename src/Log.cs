/*
 * Provides two lazily created, shared loggers under the "CallCenter" name, one for module logging
 * and one for configuration logging. Each property has its own lock object, so creating one logger
 * never blocks callers of the other.
 */
using CALBEREL.Atlas.Log;

namespace CALBEREL.Atlas.CallCenter
{
    /// <summary>
    /// Logger class.
    /// </summary>
    internal sealed class Log
    {
        #region Private static members
        private static IATLoggingEx m_logCommon = null;
        private static object m_csCommon = new object();
        private static IATLoggingEx m_logConfig = null;
        private static object m_csConfig = new object();
        #endregion

        #region Public properties
        public static IATLoggingEx Module
        {
            get
            {
                // The unlocked check skips locking once the logger exists. The repeated check
                // inside the lock keeps a thread that waited on the lock from creating a second
                // instance.
                if (m_logCommon == null)
                {
                    lock (m_csCommon)
                    {
                        if (m_logCommon == null)
                        {
                            m_logCommon = new ATLoggingEx("CallCenter", "CallCenter.Module");
                        }
                    }
                }
                return m_logCommon;
            }
        }
        public static IATLoggingEx Config
        {
            get
            {
                // Same double-checked pattern as Module, guarded by m_csConfig.
                if (m_logConfig == null)
                {
                    lock (m_csConfig)
                    {
                        if (m_logConfig == null)
                        {
                            m_logConfig = new ATLoggingEx("CallCenter", "CallCenter.Config");
                        }
                    }
                }
                return m_logConfig;
            }
        }
        #endregion
    }
}
