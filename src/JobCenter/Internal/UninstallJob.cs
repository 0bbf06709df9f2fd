/*
 * Uninstalls one app package through the currently open phone connection. Execute moves
 * RunningState from Pending through Uninstalling to UninstallCompleted and stores the result in
 * Succeed. It reports the elapsed time with "OK", "UnknowError" or "ConnectionLosed".
 */
using System;
using Elvidor.Phone;
using Elvidor.Statis;
using Yzf.Threading;

namespace Elvidor.JobCenter.Internal
{
    using PerformanceCounter = Elvidor.Statis.PerformanceCounter;
    class UninstallJob : IUninstallAppJob
    {
        public ScheduleFromType ScheduleFrom { get; set; }

        public string AppPackageName
        {
            get;
            private set;
        }

        private volatile UninstallRunningState _runingState;
        public UninstallRunningState RunningState
        {
            get
            {
                return this._runingState;
            }
            set
            {
                this._runingState = value;
            }
        }

        public bool Succeed { get; private set; }

        public UninstallJob(string packageName)
        {
            AppPackageName = packageName;
            RunningState = UninstallRunningState.Pending;
            Succeed = false;
        }

        public void Execute()
        {
            // The counter starts when Execute begins, so the reported time covers the connection
            // lookup and the uninstall call.
            PerformanceCounter.Set();
            Succeed = false;
            RunningState = UninstallRunningState.Uninstalling;
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            if (conn == null)
            {
                // A missing connection still ends in UninstallCompleted, with Succeed left false,
                // so callers must check Succeed to tell failure from success.
                RunningState = UninstallRunningState.UninstallCompleted;
                Elvidor.Statis.ModuleInterface.Action(
                    13006, 1,
                    PerformanceCounter.Get(), "ConnectionLosed", AppPackageName);
                return;
            }
            Succeed = conn.PmUninstallPackage(AppPackageName);
            RunningState = UninstallRunningState.UninstallCompleted;
            if (Succeed)
            {
                Elvidor.Statis.ModuleInterface.Action(
                    13006, 1,
                    PerformanceCounter.Get(), "OK", AppPackageName);
            }
            else
            {
                Elvidor.Statis.ModuleInterface.Action(
                   13006, 1,
                   PerformanceCounter.Get(), "UnknowError", AppPackageName);
            }
        }

        /// <summary>
        /// A shared instance with an empty package name.
        /// </summary>
        public static UninstallJob Empty = new UninstallJob("");
    }
}
