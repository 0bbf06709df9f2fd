/*
 * Moves one installed app package to the SD card over the currently open phone connection. Execute
 * raises JobRunning when it enters the Moving state, stores the outcome in Succeed and the result
 * code in Status, and ends in MoveCompleted on every path shown. The elapsed time since the start
 * of Execute is reported together with "OK", "UnknowError" or "ConnectionLosed".
 */
using System;
using Elvidor.Phone;
using Elvidor.Statis;
using Yzf.Threading;

namespace Elvidor.JobCenter.Internal
{
    using PerformanceCounter = Elvidor.Statis.PerformanceCounter;
    class MoveSDCardJob : IMoveSDCardAppJob
    {
        public event MoveSDCardJobEventHandle JobRunning;
        public ScheduleFromType ScheduleFrom { get; set; }

        public string AppPackageName
        {
            get;
            private set;
        }

        private volatile MoveSDCardRunningState _runingState;
        public MoveSDCardRunningState RunningState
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

        public int Status { get; private set; } //移动的结果码
        public MoveSDCardJob(string packageName)
        {
            AppPackageName = packageName;
            RunningState = MoveSDCardRunningState.Pending;
            Succeed = false;
        }

        protected void OnJobRunning(IMoveSDCardAppJob job)
        {
            MoveSDCardJobEventHandle handle = JobRunning;
            if (handle != null)
            {
                handle(job);
            }
        }
        public void Execute()
        {
            // The counter is started here, so each reported duration covers the connection lookup
            // and the move.
            PerformanceCounter.Set();
            Succeed = false;
            RunningState = MoveSDCardRunningState.Moving;
            // JobRunning fires synchronously on the thread that calls Execute, before any phone
            // work begins.
            OnJobRunning(this);
            IPhoneConnection conn = PhoneModuleInterface.GetOpenedConnection();
            if (conn == null)
            {
                // Without an open connection the job completes with Succeed false and leaves
                // Status unchanged.
                RunningState = MoveSDCardRunningState.MoveCompleted;
                Elvidor.Statis.ModuleInterface.Action(
                    13008, 1,
                    PerformanceCounter.Get(), "ConnectionLosed", AppPackageName);
                return;
            }
            // The local Status shadows the property of the same name, so the out result is copied
            // to this.Status explicitly.
            int Status;
            Succeed = conn.PmMovePackageToSDCard(AppPackageName, out Status);
            this.Status = Status;
            
            RunningState = MoveSDCardRunningState.MoveCompleted;
            if (Succeed)
            {
                Elvidor.Statis.ModuleInterface.Action(
                    13008, 1,
                    PerformanceCounter.Get(), "OK", AppPackageName);
            }
            else
            {
                Elvidor.Statis.ModuleInterface.Action(
                   13008, 1,
                   PerformanceCounter.Get(), "UnknowError", AppPackageName);
            }
        }

        /// <summary>
        /// A shared instance with an empty package name.
        /// </summary>
        public static MoveSDCardJob Empty = new MoveSDCardJob("");
    }
}
