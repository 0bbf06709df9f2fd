/*
 * View model for a phone music page: it keeps an observable list of the phone's music items and a
 * count of checked items, and exposes commands to refresh, select, delete, export and import
 * music. Phone model events (summary loaded, music created or deleted, file deleted) and
 * connection events feed changes into the list, and every list mutation is queued onto the WPF
 * dispatcher. SelectedItemCount is maintained by increments and decrements spread across the
 * handlers and commands rather than recounted, so each path that changes an item's IsChecked must
 * adjust it too. The constructor subscribes to the current connection manager and phone model, and
 * ManualDispose or CancelSubscribes must be called to detach those handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows.Interop;
using Elvidor.Business;
using Elvidor.Phone;
using System.IO;

namespace Elvidor.PhoneManagementCenter
{
    class PageMusciViewModel : ModelBase
    {
        private ObservableCollection<PhoneMusic> _musicList;

        private bool _disposed;

        /// <summary>
        /// Subscriptions are made only if the module exposes a connection manager or phone model at
        /// construction time; if either is null now, this instance never receives those events.
        /// Connected starts true when a connection is already open, since ConnectionEstablished
        /// would not fire again for it.
        /// </summary>
        public PageMusciViewModel()
        {
            _musicList = new ObservableCollection<PhoneMusic>();

            IConnectionManager cm = PhoneModuleInterface.ConnectionManager;
            if (cm != null)
            {
                cm.ConnectionEstablished += OnConnectionEstablished;
                cm.ConnectionLosed += OnConnectionLosed;
            }

            if (PhoneModuleInterface.GetOpenedConnection() != null)
            {
                Connected = true;
            }


            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                phoneModel.MusicSummaryLoaded += OnMusicSummaryLoaded;
                phoneModel.MusicDeleted += OnMusicDeleted;
                phoneModel.MusicCreated += OnMusicCreated;
                phoneModel.PhoneFileDeleted += OnPhoneFileDeleted;
               
               
            }


        }

        /// <summary>
        /// A newly created item arrives checked and is counted at once, but it is added to the list
        /// later on the dispatcher, so SelectedItemCount can briefly exceed MusicList.Count.
        /// </summary>
        void OnMusicCreated(object sender, MusicEventArgs e)
        {
            e.Music.IsChecked = true;
            SelectedItemCount++;

            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _musicList.Add(e.Music);
            }));
        }

        /// <summary>
        /// The count drops only for items that were checked, which keeps SelectedItemCount equal to
        /// the number of checked items in the list; removal is queued to the dispatcher like the
        /// other list changes.
        /// </summary>
        void OnMusicDeleted(object sender, MusicEventArgs e)
        {
            if (e.Music.IsChecked)
            {
                SelectedItemCount--;
            }

            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

                _musicList.Remove(e.Music);
            }));
        }
        

        /// <summary>
        /// Refreshing is cleared even when e is null, which ends the refresh started by
        /// CommandRefresh. The list is replaced wholesale; SelectedItemCount is not touched here,
        /// because CommandRefresh has already reset it to zero.
        /// </summary>
        void OnMusicSummaryLoaded(object sender, MusicListEventArgs e)
        {
            Refreshing = false;

            if (null != e)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _musicList.Clear();
                    foreach (var item in e.Musics)
                    {
                        _musicList.Add(item);
                    }
                }));
            }
        }

        /// <summary>
        /// Only the first item whose FilePath matches is handled, and it is routed through
        /// OnMusicDeleted so the checked count is adjusted the same way as for a direct music
        /// deletion.
        /// </summary>
        void OnPhoneFileDeleted(object sender, PhoneFileEventArgs e)
        {
            PhoneMusic toDelete = _musicList.FirstOrDefault(f => f.FilePath == e.File.FilePath);
            if (toDelete != null)
            {
                this.OnMusicDeleted(null, new MusicEventArgs(toDelete));
            }
        }
       

        void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            Connected = true;
            
        }
        /// <summary>
        /// Losing the connection resets every status flag and the selection count, and empties the
        /// list, so a later connection starts from a blank page that must be refreshed.
        /// </summary>
        void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            Connected = false;
            
            SelectedItemCount = 0;
            IsAllChecked = false;
            Refreshing = false;
            IsDeleting = false;

            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                _musicList.Clear();
            }));

        }

        /// <summary>
        /// Follows the standard dispose pattern: it detaches handlers, then suppresses
        /// finalization.
        /// </summary>
        public void ManualDispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls harmless; handlers are removed only on the first
        /// call.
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

        /// <summary>
        /// Handlers are removed from whatever connection manager and phone model the module returns
        /// now, so this detaches them only if those are the same instances the constructor
        /// subscribed to.
        /// </summary>
        public override void CancelSubscribes()
        {
            IConnectionManager cm = PhoneModuleInterface.ConnectionManager;
            if (cm != null)
            {
                cm.ConnectionEstablished -= OnConnectionEstablished;
                cm.ConnectionLosed -= OnConnectionLosed;
            }

            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;
            if (phoneModel != null)
            {
                phoneModel.MusicSummaryLoaded -= OnMusicSummaryLoaded;
                phoneModel.MusicDeleted -= OnMusicDeleted;
                phoneModel.MusicCreated -= OnMusicCreated;
                phoneModel.PhoneFileDeleted -= OnPhoneFileDeleted;
            }
        }


      

        public ObservableCollection<PhoneMusic> MusicList
        {
            get
            {
                return _musicList;
            }
        }

        private bool _allchecked;
        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged, so bound controls
        /// are re-synchronised each time it is assigned.
        /// </summary>
        public bool IsAllChecked
        {
            get
            {
                return _allchecked;
            }
            set
            {
                if (value != _allchecked)
                {
                    _allchecked = value;
                    
                }
                RaisePropertyChanged("IsAllChecked");
            }
        }
        private int _itemCount;
        /// <summary>
        /// Unlike IsAllChecked, this raises PropertyChanged only when the value actually changes.
        /// </summary>
        public int SelectedItemCount
        {
            get
            {
                return _itemCount;
            }
            set
            {
                if (value != _itemCount)
                {
                    _itemCount = value;
                    RaisePropertyChanged("SelectedItemCount");
                }
                
            }
        }
        private bool _bConnected;
        public bool Connected
        {
            get
            {
                return _bConnected;
            }
            set
            {
                if (_bConnected != value)
                {
                    _bConnected = value;
                    RaisePropertyChanged("Connected");
                }
                
            }
        }
        private bool _bRef;
        public bool Refreshing
        {
            get
            {
                return _bRef;
            }
            set
            {
                if (_bRef != value)
                {
                    _bRef = value;
                    RaisePropertyChanged("Refreshing");
                }
            }
        }
        private bool _bDeleting;
        /// <summary>
        /// Like IsAllChecked, this raises PropertyChanged on every assignment, including unchanged
        /// values.
        /// </summary>
        public bool IsDeleting
        {
            get
            {
                return _bDeleting;
            }
            set
            {
                if (_bDeleting != value)
                {
                    _bDeleting = value;
                   
                }
                RaisePropertyChanged("IsDeleting");
            }
        }
        #region 命令绑定
        /// <summary>
        /// Checks or unchecks every item, then sets the count directly instead of incrementing it:
        /// with 7 items and bChecked true, SelectedItemCount becomes 7.
        /// </summary>
        public void CommandAllSelClk(bool bChecked)
        {
            foreach (var item in MusicList)
            {
                if (bChecked != item.IsChecked)
                {
                    item.IsChecked = bChecked;
                }
            }
            
            if (bChecked)
            {
                SelectedItemCount = MusicList.Count;
                IsAllChecked = true;
            }
            else
            {
                SelectedItemCount = 0;
                IsAllChecked = false;
            }

        }

        /// <summary>
        /// Expects the item's IsChecked to have already been toggled by the bound checkbox, and
        /// only updates the count from the new state. Example: 5 items with 4 checked; checking the
        /// fifth gives 5 == 5, so IsAllChecked becomes true.
        /// </summary>
        public void CommandCheckBoxClk(PhoneMusic musicItem)
        {
            if (musicItem.IsChecked)
            {
                SelectedItemCount++;
            }
            else
            {
                SelectedItemCount--;
            }
            if (MusicList.Count == SelectedItemCount)
            {
                IsAllChecked = true;
            }
            else
            {
                IsAllChecked = false;
            }

        }
        /// <summary>
        /// Unlike CommandCheckBoxClk, this toggles the item itself, so it must not be combined with
        /// a binding that also flips IsChecked, or the count would drift.
        /// </summary>
        public void CommandSelectItemChange(PhoneMusic musicItem)
        {
            if (musicItem.IsChecked)
            {
                SelectedItemCount--;
                musicItem.IsChecked = false;
            }
            else
            {
                SelectedItemCount++;
                musicItem.IsChecked = true;
            }
            if (MusicList.Count == SelectedItemCount)
            {
                IsAllChecked = true;
            }
            else
            {
                IsAllChecked = false;
            }
        }

        /// <summary>
        /// Resets the selection before the asynchronous reload. Refreshing stays true until
        /// OnMusicSummaryLoaded fires or the connection is lost.
        /// </summary>
        public void CommandRefresh()
        {
            SelectedItemCount = 0;
            Refreshing = true;
            IsAllChecked = false;
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;//获取物理设备
            if (phoneModel != null)
            {
                phoneModel.RefershMusicsAsync();
            }
        }

        /// <summary>
        /// Collects the checked items and hands them to the phone model. Nothing is removed here;
        /// the list shrinks only when the model raises MusicDeleted for each item. The statistics
        /// call runs only if a phone model exists.
        /// </summary>
        public void CommandDeleteSelectMusic(string commandType)
        {
            List<PhoneMusic> selectedList = new List<PhoneMusic>();

            foreach (var item in _musicList)
            {
                if (item.IsChecked)
                {
                    selectedList.Add(item);
                }
            }

            IPhoneModel phoneConnection = PhoneModuleInterface.PhoneModel;
            if (phoneConnection != null)
            {
                phoneConnection.DeleteMusicAsync(selectedList);
                Statis.ModuleInterface.Action(18006, 1, 0, commandType, "");
            }
        }

        /// <summary>
        /// As with bulk deletion, the list is updated later through the MusicDeleted event, not
        /// here.
        /// </summary>
        public void CommandDeleteSingleSelectMusic(PhoneMusic musicItem)
        {
            IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;//获取物理设备
            if (phoneModel != null)
            {
                phoneModel.DeleteMusicAsync(musicItem);
            }
            
            
        }

        /// <summary>
        /// Sums the sizes of the checked items, asks for a target folder, then checks that a
        /// connection is still open and that the target drive has room before showing the modal
        /// export progress dialog. If the space check fails, a message is shown and nothing is
        /// exported.
        /// </summary>
        public void CommandExportSelectMusic(string commandType)
        {
            List<PhoneMusic> selectedList = new List<PhoneMusic>();

            foreach (var item in _musicList)
            {
                if (item.IsChecked)
                {
                    selectedList.Add(item);
                }
            }

            long SumSize = 0;//所选文件的总大小

            foreach (var item in selectedList)
            {
                SumSize += item.FileSize;
            }

            // The main window handle is passed so the native folder dialog is owned by it; the
            // chosen path is written into the 256-character buffer.
            WindowInteropHelper winHelper = new WindowInteropHelper(Application.Current.MainWindow);
            System.Text.StringBuilder buffer = new StringBuilder(256);
            bool b = NativeMethods.WOOpenFolderDialog(buffer, null, true, winHelper.Handle);
            if (b)
            {
                Elvidor.Phone.IPhoneConnection phoneConnection = Elvidor.Phone.PhoneModuleInterface.GetOpenedConnection();
                if (phoneConnection == null)
                {
                    return;
                }
                if (!AccquireContentSize(SumSize, buffer.ToString()))
                {
                    MessageBoxUI.Show("你所选择的磁盘空间不足，请清理后再操作。", "提示", MessageBoxButton.OK);
                    return;
                }
                Elvidor.PhoneManagementCenter.Internel.ExportFileDialog progress = new Internel.ExportFileDialog(selectedList, buffer.ToString(), 18004);
                progress.Owner = Application.Current.MainWindow;
                progress.ShowDialog();
                Statis.ModuleInterface.Action(18006, 1, 0, commandType, "");
            }
        }

        /// <summary>
        /// Same flow as CommandExportSelectMusic, but for one item and without the statistics call.
        /// </summary>
        public void CommandExportSingelSelectMusic(PhoneMusic selMusic)
        {
            List<PhoneMusic> selectedList = new List<PhoneMusic>();
            selectedList.Add(selMusic);

            long SumSize = selMusic.FileSize;

            WindowInteropHelper winHelper = new WindowInteropHelper(Application.Current.MainWindow);
            System.Text.StringBuilder buffer = new StringBuilder(256);
            bool b = NativeMethods.WOOpenFolderDialog(buffer, null, true, winHelper.Handle);
            if (b)
            {
                Elvidor.Phone.IPhoneConnection phoneConnection = Elvidor.Phone.PhoneModuleInterface.GetOpenedConnection();
                if (phoneConnection == null)
                {
                    return;
                }
                if (!AccquireContentSize(SumSize, buffer.ToString()))
                {
                    MessageBoxUI.Show("你所选择的磁盘空间不足，请清理后再操作。", "提示", MessageBoxButton.OK);
                    return;
                }
                Elvidor.PhoneManagementCenter.Internel.ExportFileDialog progress = new Internel.ExportFileDialog(selectedList, buffer.ToString(), 18004);
                progress.Owner = Application.Current.MainWindow;
                progress.ShowDialog();
            }
        }

        //获取剩余磁盘空间是否足够所选文件
        private bool AccquireContentSize(long remainingContentSize, string targetpath)
        {
            string contentDriveLetter = targetpath;
            // Keeps everything up to and including the first backslash, so "D:\Music" becomes
            // "D:\", which matches the DriveInfo.Name format. A path with no backslash gives an
            // empty string, matches no drive, and leaves AvailableSize at 0.
            contentDriveLetter = contentDriveLetter.Substring(0, contentDriveLetter.IndexOf("\\") + 1);

            DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
            long AvailableSize = 0;
            foreach (var item in drives)
            {
                if (item.IsReady)
                {
                    if (string.Compare(item.Name, contentDriveLetter, true) == 0)
                    {
                        AvailableSize = item.AvailableFreeSpace;//可用空间

                        break;
                    }

                }
            }
            // Reserves 104,857,600 bytes. Example: 500 MB free and 300 MB selected gives 400 MB >
            // 300 MB, so the check passes. If no drive matched, the result is negative and the
            // check fails.
            AvailableSize = AvailableSize - 1024 * 1024 * 100;

            return AvailableSize > remainingContentSize;

        }

        /// <summary>
        /// Lets the user pick several local audio files, wraps each path in a BasePhoneFile, and
        /// imports them into the Music folder on the phone's SD card through a modal progress
        /// window. The list itself grows only as MusicCreated events arrive.
        /// </summary>
        public void CommandImportLocalMusic()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = true;
            dlg.Filter = "音频文件(*.mp3, *.wav, *.amr, *.awb, *.ogg, *.wma, *.aac, *.ape, *.flac, *.mac, *.midi)|*.mp3; *.wav; *.amr; *.awb; *.ogg; *.wma; *.aac; *.ape; *.flac; *.mac; *.midi";
            dlg.Title = "导入音乐";

            if (dlg.ShowDialog() == true)
            {
                List<BasePhoneFile> listFiles = new List<BasePhoneFile>();
                dlg.FileNames.ToList().ForEach(filePath => {
                    listFiles.Add(new BasePhoneFile(filePath));
                });

                string PhoneStorePath = "";
                IPhoneModel phoneModel = PhoneModuleInterface.PhoneModel;//获取物理设备

                // Import requires both a phone model and a mounted SD card; otherwise a failure
                // message is shown and nothing is imported.
                if (phoneModel != null && phoneModel.IsSdcardMounted)
                {
                    PhoneStorePath = phoneModel.SdcardMountedPath;
                    // Normalises the separator so both "/mnt/sdcard" and "/mnt/sdcard/" become
                    // "/mnt/sdcard/Music/".
                    if (!PhoneStorePath.EndsWith("/"))
                    {
                        PhoneStorePath += "/Music/";
                    }
                    else
                    {
                        PhoneStorePath += "Music/";
                    }
                }
                else
                {
                    MessageBoxUI.Show("导入失败：未检测到SD卡！");
                    return;
                }
                
                Elvidor.PhoneManagementCenter.Internal.ProgressShowWindow progress = new Internal.ProgressShowWindow(new Elvidor.PhoneManagementCenter.Internal.FileInportViewModel("导入音乐", "正在导入音乐...", listFiles, PhoneStorePath, 18003));
                progress.Owner = Application.Current.MainWindow;
                progress.ShowDialog();
                Statis.ModuleInterface.Action(18006, 1, 0, "TopImportBtn", "");
            }
        }

        /// <summary>
        /// A right-click only ever checks the item, never unchecks it, and counts it only if it was
        /// unchecked. Items are matched by reference, and the loop continues over the whole list.
        /// </summary>
        public void SelectCurrentItemRightBtnClk(PhoneMusic musicItem)
        {
            foreach (var item in MusicList)
            {
                if (item == musicItem)
                {
                    if (!item.IsChecked)
                    {
                        item.IsChecked = true;
                        this.SelectedItemCount++;

                        if (MusicList.Count == SelectedItemCount)
                        {
                            this.IsAllChecked = true;
                        }
                        else
                        {
                            this.IsAllChecked = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes IsAllChecked from the current count, for callers that change IsChecked
        /// without going through the commands above.
        /// </summary>
        public void ControlSelectedAllState()
        {
            if (this.SelectedItemCount == _musicList.Count)
            {
                IsAllChecked = true;
            }
            else
            {
                IsAllChecked = false;
            }

        }
        #endregion



    }
}
