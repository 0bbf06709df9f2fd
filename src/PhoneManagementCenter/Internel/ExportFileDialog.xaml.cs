/*
 * Shows a modal progress dialog that exports phone files to a local folder. The constructor sums
 * the file sizes, binds a new ExportFileViewModel as DataContext and subscribes to the connection
 * manager's loss event. On load it checks the target drive for room, then runs the view model's
 * export on a worker thread and, when that returns, runs the optional callback and closes on the
 * UI thread. Cancel, window close and connection loss set flags that the view model's progress
 * callback checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Elvidor.Phone;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// ExportFileDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ExportFileDialog : Window
    {
        private string _localpath = "";
        private ExportFileViewModel _viewModel;
        private IEnumerable<BasePhoneFile> _filelistExp;
        private long _totalFileSize;
        private Action _action;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="event_id">导出文件事件id,为导出文件id</param>
        public ExportFileDialog(IEnumerable<BasePhoneFile> listFiles, string localPath, int event_id, Action action = null)
        {
            InitializeComponent();
            _viewModel = new ExportFileViewModel();
            _viewModel.EventId = event_id;
            DataContext = _viewModel;
            _filelistExp = listFiles;
            _localpath = localPath;
            long fileSize = 0;
            // Sums FileSize over all files, e.g. 100, 200 and 700 bytes give 1000, used for the
            // disk check and as the progress denominator.
            listFiles.ToList().ForEach(f=>fileSize+=f.FileSize);
            _totalFileSize = fileSize;
            _viewModel.TotalSize = fileSize;
            _action = action;

            var connMgr = PhoneModuleInterface.ConnectionManager;
            if (null != connMgr)
            {
                connMgr.ConnectionLosed += OnConnectionLosed;
            }
        }

        private bool AccquireContentSize()
        {
            var drvilter = _localpath;
            // Keeps the root up to the first backslash, e.g. "D:\Export\Pics" gives "D:\"; with no
            // backslash it is empty, no drive matches and free space stays 0.
            drvilter = drvilter.Substring(0,drvilter.IndexOf("\\")+1);
            DriveInfo[] allDrives = DriveInfo.GetDrives();

            //得到所有盘符
            long currentFreeDisc = 0;
            foreach (DriveInfo drive in allDrives)
            {
                if (!drive.IsReady)
                {
                    continue;
                }
                if (string.Compare(drive.Name, drvilter, true) ==0)
                {
                    currentFreeDisc = drive.AvailableFreeSpace;
                    break;
                }
            }
            // 预留1G的可用空间
            const long reservedSpace = (long)1024 * 1024 * 1024;
           // Needs more than total plus 1 GiB free, e.g. 5 GiB free allows just under 4 GiB; an
           // unmatched or unready drive fails.
           return (currentFreeDisc - reservedSpace) > _totalFileSize;
        }
        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            _viewModel.Conneted = false;
            // Closes through the dispatcher so the handler may be raised off the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Close();
            }),null);
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if(AccquireContentSize())
            {
                Action<IEnumerable<BasePhoneFile>, string, long> exportDelagate = _viewModel.ExportFileBusiness;
                // Runs ExportFileBusiness on a thread-pool thread so the dialog stays responsive.
                exportDelagate.BeginInvoke(_filelistExp, _localpath, _totalFileSize,
                    ar =>
                    {

                        // Rethrows here anything that escaped ExportFileBusiness, in which case
                        // the callback and Close are not queued.
                        exportDelagate.EndInvoke(ar);
                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (_action != null)
                            {
                                _action.Invoke();
                            }
                            Close();
                        }), null);
                    },
                    null);
            }
            else
            {
                MessageBoxUI.Show("PC磁盘空间不足，请清理后在操作。", "提示",
                    MessageBoxButton.OK);
                // Closes the dialog with a false result without starting the export.
                DialogResult = false;
            }

        }
        private  void CancelExportBtnClk(object sender, RoutedEventArgs e)
        {
            // The running pull sees this at its next progress callback.
            _viewModel.IsCancelClk = true;
            this.Close();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            var connMgr = PhoneModuleInterface.ConnectionManager;
            if (null != connMgr)
            {
                connMgr.ConnectionLosed -= OnConnectionLosed;
            }
        }

        private void CloseDialog(object sender, EventArgs e)
        {
            // Closing the window counts as a cancel so a running export stops.
            _viewModel.IsCancelClk = true;
            this.Close();

        }
    }
}
