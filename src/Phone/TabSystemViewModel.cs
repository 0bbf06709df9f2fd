/*
 * Keeps an observable list of the phone's system applications for a tab, with a header title and a
 * count. It seeds the list from the model, clears it when a load begins, replaces it when a load
 * completes and clears everything when the connection is lost. Each change is posted to the WPF
 * dispatcher with BeginInvoke, so the collection is changed on the UI thread. Dispose only
 * detaches the event handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Elvidor.Business;
using Elvidor.Util;
using Elvidor.Phone.Internal;
using Elvidor.ViewModel;

namespace Elvidor.Phone
{
    public class TabSystemViewModel : ModelBase
    {
        public TabSystemViewModel(MobileModel mm)
        {
            _systemApplicationList = new ObservableCollection<InstalledApplication>();

            // Seeds from the model's current result, so a tab created after a load shows data at
            // once. A null result leaves the list empty.
            IList<InstalledApplication> apps = mm.TakeInstalledSystemApplications();
            if (null != apps)
            {
                foreach (InstalledApplication app in apps)
                {
                    _systemApplicationList.Add(app);
                }
            }

            // The list count fills the title placeholder. AppCount is not set here and starts at 0
            // even when the list is seeded.
            _tabHeaderTitle = string.Format("系统软件({0})", _systemApplicationList.Count); ;

            mm.AppSummaryLoaded += this.OnLoadAppComplete;
            mm.AppSummaryRequesting += this.OnLoadAppBegin;

            // Requires PhoneModuleInterface to be initialized, because the connection manager is
            // used without a null check.
            PhoneModuleInterface.ConnectionManager.ConnectionLosed += this.OnConnectionLosed;
        }

        /// <summary>
        /// Only cancels subscriptions, and the _disposed guard makes a second call a no-op; the
        /// list itself is left as it is.
        /// </summary>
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

            IConnectionManager connMgr = PhoneModuleInterface.ConnectionManager;
            if (null != connMgr)
            {
                connMgr.ConnectionLosed -= this.OnConnectionLosed;
            }
        }

        /// <summary>
        /// Resets the list, the title and the count together on the UI thread.
        /// </summary>
        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(
                new Action(() =>
                    {
                        _systemApplicationList.Clear();
                        TabHeaderTitle = "系统软件(0)";
                        AppCount = 0;
                    }),
                null
                );
        }

        /// <summary>
        /// Clears the list and the count but keeps the title, so the header shows the previous
        /// count until the load completes.
        /// </summary>
        private void OnLoadAppBegin(object sender, EventArgs e)
        {
            IPhoneModel mm = PhoneModuleInterface.PhoneModel;
            if (null != mm)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                        {
                            _systemApplicationList.Clear();
                            AppCount = 0;
                        }),
                    null
                    );
            }
        }

        /// <summary>
        /// A null argument or a null system list is ignored, so after a failed load the list stays
        /// empty from OnLoadAppBegin.
        /// </summary>
        private void OnLoadAppComplete(object sender, AppListEventArgs e)
        {
            if (null != e && null != e.SystemApplications)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    new Action(() =>
                        {
                            // Clearing first makes the new result replace the list instead of
                            // adding to it.
                            _systemApplicationList.Clear();
                            foreach (InstalledApplication app in e.SystemApplications)
                            {
                                _systemApplicationList.Add(app);
                            }
                            TabHeaderTitle = string.Format("系统软件({0})", _systemApplicationList.Count);
                            AppCount = _systemApplicationList.Count;
                            
                        }),
                    null
                    );
            }
        }

        public string TabHeaderTitle
        {
            get { return _tabHeaderTitle; }
            private set { if (_tabHeaderTitle != value) { _tabHeaderTitle = value; RaisePropertyChanged("TabHeaderTitle"); } }
        }

        /// <summary>
        /// Unlike TabHeaderTitle, this setter is public; it raises AppCount only when the value
        /// changes.
        /// </summary>
        public int AppCount
        {
            get { return _appCount; }
            set
            {
                if (_appCount != value )
                {
                    _appCount = value;
                    RaisePropertyChanged("AppCount");
                }
            }
        }

        public ObservableCollection<InstalledApplication> SystemApplicationList
        {
            get { return _systemApplicationList; }
        }

        private string _tabHeaderTitle;
        private ObservableCollection<InstalledApplication> _systemApplicationList;
        private bool _disposed = false;

        private int _appCount = 0;
    }
}
