// Stand-in for the host server's call-center licence manager: not the host's code. It holds no licences.
using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.TeamDesk
{
    public class ATTeamDeskOnCheckLicenseEventArgs : EventArgs
    {
        public ATTeamDeskOnCheckLicenseEventArgs(List<ATGuid> a_users)
        {
            Users = a_users;
        }

        public List<ATGuid> Users { get; private set; }
    }

    public interface IATTeamDeskLicenseManager
    {
        event EventHandler<ATTeamDeskOnCheckLicenseEventArgs> OnCheckLicense;
        bool HasValidLicense(ATGuid a_user);
    }

    public class ATTeamDeskLicenseManager : IATTeamDeskLicenseManager
    {
        public event EventHandler<ATTeamDeskOnCheckLicenseEventArgs> OnCheckLicense;

        /// <summary>Always false: no licence is installed here.</summary>
        public bool HasValidLicense(ATGuid a_user)
        {
            return false;
        }

        /// <summary>Asks the module to check the licences of these users again, as the host does.</summary>
        public void RaiseCheckLicense(params ATGuid[] a_users)
        {
            OnCheckLicense?.Invoke(this, new ATTeamDeskOnCheckLicenseEventArgs(new List<ATGuid>(a_users)));
        }
    }
}
