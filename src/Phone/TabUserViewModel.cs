using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Elvidor.Business;
using Elvidor.Converters;
using Elvidor.JobCenter;
using Elvidor.Phone.Internal;

namespace Elvidor.Phone
{
    public class TabUserViewModel : ModelBase
    {
        public TabUserViewModel(MobileModel mm)
        {
            _phoneModel = mm;
            _userApplicationList = new ObservableCollection<InstalledApplication>();

            IList<InstalledApplication> apps = mm.TakeInstalledUserApplications();
            if (null != apps)
            {
                foreach (InstalledApplication app in apps)
                {
                    _userApplicationList.Add(app);
                }
            }
            _appCount = _userApplicationList.Count;

            mm.AppSummaryLoaded += this.OnLoadAppComplete;
            mm.AppSummaryRequesting += this.OnLoadAppBegin;

            IJobModel jobModel = JobModuleInterface.JobSubject;
            if (null != jobModel)
            {
                jobModel.MoveSDCardJobRunning += this.OnMoveSDCardJobRunning;
                jobModel.MoveSDCardJobCompleted += this.OnMoveSDCardJobCompleted;
                jobModel.UninstallJobScheduled += this.OnUninstallJobScheduled;
                jobModel.UninstallJobCompleted += this.OnUninstallJobCompleted;
            }

            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            if (null != connMgr)
            {
                connMgr.ConnectionLosed += this.OnConnectionLosed;
            }
        }

        public ObservableCollection<InstalledApplication> UserApplicationList
        {
            get { return _userApplicationList; }
        }

        public int AppCount
        {
            get { return _appCount; }
            set
            {
                if (_appCount != value)
                {
                    _appCount = value;
                    RaisePropertyChanged("AppCount");
                }
            }
        }

        public void CommandSelectAll(bool isAll)
        {
            foreach (InstalledApplication app in _userApplicationList)
            {
                app.Checked = isAll;
            }
        }

        /// <summary>
        /// 卸载应用（交给JobCenter排队执行）
        /// </summary>
        public void CommandUninstall(InstalledApplication app)
        {
            IJobModel jobModel = JobModuleInterface.JobSubject;
            if (null == jobModel || null == app)
            {
                return;
            }

            app.OperationState = InstalledPackageState.RJ_WaitUninstall;
            jobModel.ScheduleUninstallJob(app.PackageName);
        }

        public void CommandUninstallSelected()
        {
            foreach (InstalledApplication app in _userApplicationList.Where(app => app.Checked).ToList())
            {
                CommandUninstall(app);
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

        /// <summary>
        /// 移动选中的、可以移动的应用
        /// </summary>
        public void CommandMoveSelected()
        {
            IsInstalledAppMoveable testCanMove = new IsInstalledAppMoveable();
            foreach (InstalledApplication app in _userApplicationList.Where(app => app.Checked
                && (bool)testCanMove.Convert(new object[] { app.IsCanRemove, app.OperationState }, typeof(bool), null, null)).ToList())
            {
                CommandMoveSDCard(app);
            }
        }

        /// <summary>
        /// 取消尚在排队的移动
        /// </summary>
        public void CommandCancelMoveSDCard(InstalledApplication app)
        {
            IJobModel jobModel = JobModuleInterface.JobSubject;
            if (null == jobModel || null == app)
            {
                return;
            }

            jobModel.ScheduleCancelMoveSDCardJob(app.PackageName);
            app.OperationState = InstalledPackageState.None;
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
            IPhoneModel pm = PhoneModuleInterface.PhoneModel;
            if (null != pm)
            {
                pm.AppSummaryLoaded -= this.OnLoadAppComplete;
                pm.AppSummaryRequesting -= this.OnLoadAppBegin;
            }

            IJobModel jobModel = JobModuleInterface.JobSubject;
            if (null != jobModel)
            {
                jobModel.MoveSDCardJobRunning -= this.OnMoveSDCardJobRunning;
                jobModel.MoveSDCardJobCompleted -= this.OnMoveSDCardJobCompleted;
                jobModel.UninstallJobScheduled -= this.OnUninstallJobScheduled;
                jobModel.UninstallJobCompleted -= this.OnUninstallJobCompleted;
            }

            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            if (null != connMgr)
            {
                connMgr.ConnectionLosed -= this.OnConnectionLosed;
            }
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            SetList(null);
        }

        private void OnLoadAppBegin(object sender, EventArgs e)
        {
            SetList(null);
        }

        private void OnLoadAppComplete(object sender, AppListEventArgs e)
        {
            if (null != e && null != e.UserApplications)
            {
                SetList(e.UserApplications);
            }
        }

        private void SetList(IList<InstalledApplication> apps)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                    {
                        _userApplicationList.Clear();
                        if (null != apps)
                        {
                            foreach (InstalledApplication app in apps)
                            {
                                _userApplicationList.Add(app);
                            }
                        }
                        AppCount = _userApplicationList.Count;
                    }),
                null
                );
        }

        private void OnUninstallJobScheduled(IUninstallAppJob job)
        {
            InstalledApplication app = FindUserApplication(job.AppPackageName);
            if (null != app)
            {
                app.OperationState = InstalledPackageState.RJ_Uninstalling;
            }
        }

        private void OnUninstallJobCompleted(IUninstallAppJob job)
        {
            InstalledApplication app = FindUserApplication(job.AppPackageName);
            if (null == app)
            {
                return;
            }

            if (!job.Succeed)
            {
                app.OperationState = InstalledPackageState.RJ_Uninstall_Failed;
                return;
            }

            app.OperationState = InstalledPackageState.RJ_Uninstalled;
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                    {
                        _userApplicationList.Remove(app);
                        AppCount = _userApplicationList.Count;
                    }),
                null
                );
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
        private ObservableCollection<InstalledApplication> _userApplicationList;
        private int _appCount = 0;
        private bool _disposed = false;
    }
}
