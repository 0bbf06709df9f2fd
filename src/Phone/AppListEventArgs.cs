using System;
using System.Collections.Generic;

namespace Elvidor.Phone
{
    public class AppListEventArgs : EventArgs
    {
        public AppListEventArgs(IList<InstalledApplication> applications,
            IList<InstalledApplication> userApplications, IList<InstalledApplication> systemApplications)
        {
            this.Applications = applications;
            this.UserApplications = userApplications;
            this.SystemApplications = systemApplications;
        }

        public IList<InstalledApplication> Applications { get; private set; }
        public IList<InstalledApplication> UserApplications { get; private set; }
        public IList<InstalledApplication> SystemApplications { get; private set; }
    }
}
