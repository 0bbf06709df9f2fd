/*
 * Builds the list of installed user applications offered for backup, ticks each one and adds its
 * file size to TotalSize. Each item's Checked changes are watched, and the handler posts
 * UpdateState to the WPF dispatcher. UpdateState recounts the ticked items and sets
 * IsSelectedAllAppItem to true only when every item is checked. SetFileInfoListViewSelected ticks
 * or unticks all items at once, and each change feeds back into that recount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elvidor.Phone;
using System.Collections.ObjectModel;
using Elvidor.Helper;
using Elvidor.Business;
using System.ComponentModel;
using System.Windows;

namespace Elvidor.Backup
{
    class BackupAppSelectedWndViewModel : ModelBase
    {
        private ObservableCollection<InstalledApplication> _appList;
        private ulong _totalSize;
        private int _appCount;
        private bool _isSelectedAllAppItem;

        private RelayCommand SelectedAllAppCommand { get; set; }

        public BackupAppSelectedWndViewModel()
        {
            // The collection is created before the phone check so AppList is never null; with no
            // phone model the list stays empty, AppCount stays 0 and IsSelectedAllAppItem stays
            // false.
            _appList = new ObservableCollection<InstalledApplication>();
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel == null)
            {
                return;
            }
            IList<InstalledApplication> appList = phoneModel.TakeInstalledUserApplications();
            if (appList != null)
            {
                foreach (InstalledApplication app in appList)
                {
                    // The handler is attached before Checked is set, so later ticks made in the
                    // list are tracked.
                    app.PropertyChanged += item_PropertyChanged;
                    app.Checked = true;
                    _appList.Add(app);
                    // TotalSize covers every listed app and is not reduced when an item is later
                    // unticked; for example, apps of 10 and 20 bytes give 30.
                    TotalSize += (ulong)app.FileSize;
                }
            }
            // If the phone returns an empty list, 0 checked equals 0 items, so
            // IsSelectedAllAppItem becomes true.
            UpdateState();
            AppCount = _appList.Count;
        }

        public ulong TotalSize
        {
            get { return _totalSize; }
            set
            {
                if (_totalSize != value)
                {
                    _totalSize = value;
                    RaisePropertyChanged("TotalSize");
                }
            }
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

        public bool IsSelectedAllAppItem
        {
            get { return _isSelectedAllAppItem; }
            set
            {
                if (_isSelectedAllAppItem != value)
                {
                    _isSelectedAllAppItem = value;
                    RaisePropertyChanged("IsSelectedAllAppItem");
                }
            }
        }

        public ObservableCollection<InstalledApplication> AppList
        {
            get { return _appList; }
        }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Checked")
            {
                // BeginInvoke queues the recount on the UI thread, because UpdateState does
                // nothing when it runs on any other thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdateState();
                }));
            }
        }

        private void UpdateState()
        {
            try
            {
                // VerifyAccess throws off the dispatcher's thread, and the catch turns that into a
                // silent return.
                Application.Current.Dispatcher.VerifyAccess();
            }
            catch
            {
                return;
            }


            int selectCount = 0;
            foreach (InstalledApplication app in _appList)
            {
                if (app.Checked)
                {
                    selectCount++;
                }
            }
            // For example, 2 of 3 apps checked gives false, and all 3 checked gives true.
            IsSelectedAllAppItem = selectCount == _appList.Count;
        }

        public void SetFileInfoListViewSelected(bool isSelected)
        {
            lock (_appList)
            {
                // ToList walks a copy of the items, and each Checked assignment can queue another
                // UpdateState.
                _appList.ToList().ForEach(app =>
                {
                    app.Checked = isSelected;
                });
            }
        }

        public void UpdateAppLogo()
        {
        }
    }
}
