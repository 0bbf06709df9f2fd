using System.Collections.Generic;
using System.Linq;
using Elvidor.Business;
using Elvidor.JobCenter;
using Elvidor.Phone.Internal;

namespace Elvidor.Phone
{
    public class TabUserViewModel : ModelBase
    {
        public TabUserViewModel(MobileModel mm)
        {
            _phoneModel = mm;

            IJobModel jobModel = JobModuleInterface.JobSubject;
            if (null != jobModel)
            {
                jobModel.MoveSDCardJobRunning += this.OnMoveSDCardJobRunning;
                jobModel.MoveSDCardJobCompleted += this.OnMoveSDCardJobCompleted;
            }
        }

        /// <summary>
        /// 把应用移动到SD卡（交给JobCenter排队执行）
        /// </summary>
        public void CommandMoveSDCard(InstalledApplication app)
        {
            IJobModel jobModel = JobModuleInterface.JobSubject;
            if (null == jobModel || null == app)
            {
                return;
            }

            app.OperationState = InstalledPackageState.MJ_WaitMove;
            jobModel.ScheduleMoveSDCardJob(app.PackageName);
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            CancelSubscribes();

            _disposed = true;
        }

        public override void CancelSubscribes()
        {
            IJobModel jobModel = JobModuleInterface.JobSubject;
            if (null != jobModel)
            {
                jobModel.MoveSDCardJobRunning -= this.OnMoveSDCardJobRunning;
                jobModel.MoveSDCardJobCompleted -= this.OnMoveSDCardJobCompleted;
            }
        }

        private void OnMoveSDCardJobRunning(IMoveSDCardAppJob job)
        {
            InstalledApplication app = FindUserApplication(job.AppPackageName);
            if (null != app)
            {
                app.OperationState = InstalledPackageState.MJ_Moving;
            }
        }

        private void OnMoveSDCardJobCompleted(IMoveSDCardAppJob job)
        {
            InstalledApplication app = FindUserApplication(job.AppPackageName);
            if (null == app)
            {
                return;
            }

            if (job.Succeed)
            {
                app.InstalledStorage = PackageStorage.SdCard;
                app.OperationState = InstalledPackageState.MJ_Moved;
            }
            else if (job.Status == (int)SocketPackageMoveError.SPME_SPACE_INSUFFICIENT)
            {
                app.OperationState = InstalledPackageState.MJ_MOVE_FailedNotEnoughSpace;
            }
            else
            {
                app.OperationState = InstalledPackageState.MJ_MOVE_Failed;
            }
        }

        private InstalledApplication FindUserApplication(string packageName)
        {
            IList<InstalledApplication> apps = _phoneModel.TakeInstalledUserApplications();
            if (null == apps)
            {
                return null;
            }
            return apps.FirstOrDefault(app => app.PackageName == packageName);
        }

        private readonly MobileModel _phoneModel;
        private bool _disposed = false;
    }
}
