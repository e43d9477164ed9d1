/*
 * Gives the call-center code static access to shared server services: the user, call-center
 * configuration, team administration, TeamDesk licensing and client-configuration managers. Each
 * getter looks its object up on first use and keeps it in a static field for later calls. Most
 * lookups go through ATLoaderServices by module and object name, and the team manager comes
 * through a contract wrapper over the server objects. TraceUserName uses the user manager to turn
 * a user ID into a readable label.
 */
using CALBEREL.Atlas.ClientConfig;
using CALBEREL.Atlas.Connection;
using CALBEREL.Atlas.ContactList.Team;
using CALBEREL.Atlas.Loader;
using CALBEREL.Atlas.Telephony;
using CALBEREL.Atlas.TeamDesk;
using CALBEREL.Atlas.User;

namespace CALBEREL.Atlas.CallCenter
{
    #region [ Utility ]

    internal static class Services
    {
        private static IATUserManager m_userManager;
        private static ICCConfigurationManager m_ccConfigManager;
        private static ATContractWrapper<ICLTeamAdminManager> m_teamManager;
        private static IATTeamDeskLicenseManager m_teamDeskLicenseManager;
        private static IATCCSrvManager m_clientConfigSrvManager;

        /// <summary>
        /// The user data that the module asks the user manager for.
        /// </summary>
        internal const ATUserIncludeFlag ATUserIncludeFlags = ATUserIncludeFlag.S_USER_INCLUDE_DEFAULT;

        /// <summary>
        /// Caches the object only once the lookup and the as-cast give a non-null result; a null
        /// result is looked up again on the next access.
        /// </summary>
        public static IATUserManager UserManager
        {
            get
            {
                if (m_userManager == null)
                {
                    m_userManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameUserManager) as IATUserManager;
                }

                return m_userManager;
            }
        }

        public static ICCConfigurationManager CCConfigManager
        {
            get
            {
                if (m_ccConfigManager == null)
                {
                    m_ccConfigManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameTeamDeskCCConfigurationManager) as ICCConfigurationManager;
                }

                return m_ccConfigManager;
            }
        }

        /// <summary>
        /// The wrapper is created once and cached, and its Interface is read on every access rather
        /// than cached.
        /// </summary>
        public static ICLTeamAdminManager TeamManager
        {
            get
            {
                if (m_teamManager == null)
                {
                    m_teamManager = ATContractWrapper<ICLTeamAdminManager>.Create(ATObjectFactory.Instance.ServerObjects);
                }

                return m_teamManager.Interface;
            }
        }

        internal static IATTeamDeskLicenseManager TeamDeskLicenseManager
        {
            get
            {
                if (m_teamDeskLicenseManager == null)
                {
                    m_teamDeskLicenseManager = ATLoaderServices.GetObject(ATLoaderServices.ModuleIdAtlas, ATLoaderServices.ObjectNameTeamDeskLicenseManager) as IATTeamDeskLicenseManager;
                }

                return m_teamDeskLicenseManager;
            }
        }

        /// <summary>
        /// Looks the object up by literal module and object names rather than the ATLoaderServices
        /// constants the other getters use.
        /// </summary>
        internal static IATCCSrvManager ClientConfigSrvManager
        {
            get
            {
                if (m_clientConfigSrvManager == null)
                {
                    m_clientConfigSrvManager = ATLoaderServices.GetObject("ClientConfig", "ClientConfig.Manager") as IATCCSrvManager;
                }

                return m_clientConfigSrvManager;
            }
        }

        /// <summary>
        /// Returns the display name followed by the ID in parentheses. Any exception, including one
        /// from a null UserManager, is swallowed, and the bare ID is returned instead.
        /// </summary>
        internal static string TraceUserName(ATGuid a_user)
        {
            try
            {
                return $"{UserManager.UserGetDisplayName(a_user, ATUserIncludeFlag.Displayname | ATUserIncludeFlag.Firstname | ATUserIncludeFlag.Surname, true)} ({a_user})";
            }
            catch { }
            return a_user.ToString();
        }
    }

    #endregion
}
