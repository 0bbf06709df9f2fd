using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Elvidor.Business;
using Elvidor.JobCenter;
using Elvidor.Local;
using Elvidor.Phone.Internal;
using Elvidor.Statis;

namespace Elvidor.Phone
{
    public class TabUpdatableViewModel : ModelBase
    {
        public TabUpdatableViewModel(MobileModel mm)
        {
            _updatableApplicationList = new ObservableCollection<InstalledApplication>();

            IList<InstalledApplication> apps = mm.TakeInstalledUpdatableApplications();
            if (null != apps)
            {
                foreach (InstalledApplication app in apps)
                {
                    _updatableApplicationList.Add(app);
                }
            }

            mm.UpdateSummaryLoaded += this.OnUpdateSummaryLoaded;
            mm.AppSummaryRequesting += this.OnLoadAppBegin;

            PhoneModuleInterface.ConnectionManager.ConnectionLosed += this.OnConnectionLosed;
        }

        /// <summary>
        /// 最近一次刷新的待升级应用数，用于桌面图标上的角标
        /// </summary>
        public static int CounterToUpdateDesktopIcon
        {
            get { return s_counterToUpdateDesktopIcon; }
        }

        /// <summary>
        /// 尚未升级完成的应用数
        /// </summary>
        public int UpdatableCounter
        {
            get { return _updatableApplicationList.Count(app => app.OperationState != InstalledPackageState.UJ_Installed); }
        }

        public ObservableCollection<InstalledApplication> UpdatableApplicationList
        {
            get { return _updatableApplicationList; }
        }

        public void FlushViewUpdatableCounter()
        {
            s_counterToUpdateDesktopIcon = UpdatableCounter;
            RaisePropertyChanged("UpdatableCounter");
        }

        /// <summary>
        /// 下载新版本并安装到手机
        /// </summary>
        public void CommandUpdate(InstalledApplication app)
        {
            IJobModel jobModel = JobModuleInterface.JobSubject;
            ILocalModel localModel = LocalModuleInterface.LocalModel;
            if (null == jobModel || null == localModel || null == app)
            {
                return;
            }

            // 任务下载完成后要更新这条应用包记录，所以先建立它
            IAppPackage pkg = localModel.CreateOrUpdateAppPackage(app.PackageName, app.DisplayName, app.UpdateAppVersionCode,
                app.UpdateAppFileSize, null, app.Icon, app.UpdateAppUrl, null);
            if (null == pkg)
            {
                return;
            }

            jobModel.ScheduleAppJob(StatisSource.MobileAppUpgrade, pkg.FileUrl, pkg.FilePath, pkg.PackageName,
                pkg.VersionCode, pkg.DisplayName, app.Icon, pkg.FileSize);

            IAppJob job = jobModel.FindAppJobByPackageName(app.PackageName);
            if (null != job)
            {
                app.AttachMobileJob(job);
            }
        }

        public void CommandSelectAll(bool isAll)
        {
            foreach (InstalledApplication app in _updatableApplicationList)
            {
                app.Checked = isAll;
            }
        }

        /// <summary>
        /// 升级选中的、尚未开始升级的应用
        /// </summary>
        public void CommandUpdateSelected()
        {
            foreach (InstalledApplication app in _updatableApplicationList.Where(app => app.Checked
                && (app.OperationState == InstalledPackageState.UJ_Ready || app.OperationState == InstalledPackageState.UJ_InstallFailed)).ToList())
            {
                CommandUpdate(app);
            }
        }

        /// <summary>
        /// 取消升级：删除任务，回到可升级状态
        /// </summary>
        public void CommandCancelUpdate(InstalledApplication app)
        {
            IJobModel jobModel = JobModuleInterface.JobSubject;
            if (null == jobModel || null == app)
            {
                return;
            }

            IAppJob job = jobModel.FindAppJobByPackageName(app.PackageName);
            if (null != job)
            {
                jobModel.DeleteSingleJob(job);
            }
            app.DetachMobileJob();
            app.OperationState = InstalledPackageState.UJ_Ready;
        }

        /// <summary>
        /// 重试失败的升级；任务已不在时重新升级
        /// </summary>
        public void CommandRetryUpdate(InstalledApplication app)
        {
            IJobModel jobModel = JobModuleInterface.JobSubject;
            if (null == jobModel || null == app)
            {
                return;
            }

            IAppJob job = jobModel.FindAppJobByPackageName(app.PackageName);
            if (null != job && jobModel.RetrySingleJob(job))
            {
                return;
            }
            CommandUpdate(app);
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
                pm.UpdateSummaryLoaded -= this.OnUpdateSummaryLoaded;
                pm.AppSummaryRequesting -= this.OnLoadAppBegin;
            }

            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            if (null != connMgr)
            {
                connMgr.ConnectionLosed -= this.OnConnectionLosed;
            }
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            ClearList();
        }

        private void OnLoadAppBegin(object sender, EventArgs e)
        {
            ClearList();
        }

        private void ClearList()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                    {
                        _updatableApplicationList.Clear();
                        RaisePropertyChanged("UpdatableCounter");
                    }),
                null
                );
        }

        private void OnUpdateSummaryLoaded(object sender, EventArgs e)
        {
            IList<InstalledApplication> apps = ((IPhoneModel)sender).TakeInstalledUpdatableApplications();
            if (null == apps)
            {
                return;
            }

            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                    {
                        _updatableApplicationList.Clear();
                        foreach (InstalledApplication app in apps)
                        {
                            _updatableApplicationList.Add(app);
                        }
                        FlushViewUpdatableCounter();
                    }),
                null
                );
        }

        private static int s_counterToUpdateDesktopIcon = 0;

        private ObservableCollection<InstalledApplication> _updatableApplicationList;
        private bool _disposed = false;
    }
}
