/*
 * Window code-behind for restoring from a .bkg backup file, with a RestoreViewModel as its
 * DataContext doing the work. Button handlers pick the file, start the restore or close the dialog
 * with a result, and the view model is disposed when the window unloads. Dialog_Closing and
 * CloseWindow share _windowCloseFlag through Interlocked calls, so a close that is already being
 * handled is not run twice. Closing is refused while a file is being parsed and needs confirmation
 * while a restore runs. Temporary files are removed on close in the parse and lost-connection
 * states.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using log4net;
using Elvidor.Backup;

namespace Elvidor.Backup.Internal
{
    using Directory = System.IO.Directory;
    /// <summary>
    /// RestoreDialog.xaml 的交互逻辑
    /// </summary>
    public partial class RestoreDialog : Window
    {
        RestoreViewModel _viewModel;
        private ILog _logger = LogManager.GetLogger("DataRestore");
        /// <summary>
        /// Set only while the cancel prompt is open, then cleared.
        /// </summary>
        private View.CancelBackupPormptWindow _cancelBackupPormptWindow = null;
        /// <summary>
        /// 0 when no close is in progress, 1 while Dialog_Closing is handling one.
        /// </summary>
        private Int64 _windowCloseFlag = 0;

        public RestoreDialog()
        {
            this.InitializeComponent();
            _viewModel = new RestoreViewModel();
            this.DataContext = _viewModel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(21005, 1, 0, "", "");
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            _viewModel.Dispose();
        }

        private void ChoiceRestoreFile_Click(object sender, RoutedEventArgs e)
        {
            String initDir = String.Empty;

            Config.UserProfile UserConfig = Config.ConfigService.UserProfile;
            if (null != UserConfig)
            {
                initDir = UserConfig.GetStoragePath();
                // Drops the last segment of the configured storage path, e.g. D:\Data\Store
                // becomes D:\Data; a path without a backslash becomes empty and falls through to
                // the user profile.
                initDir = initDir.Substring(0, Math.Max(0, initDir.LastIndexOf("\\")));
            }

            // 先获取电脑上的用户目录
            if (string.IsNullOrEmpty(initDir))
            {
                try
                {
                    initDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                }
                catch (Exception ex)
                {
                    initDir = "";
                    _logger.Error("(ChoiceRestoreFile_Click) Package backup path faile. Error :" + ex.Message);
                }
            }

            String defaultDir = null;
            // 拿不到用户目录时退化到桌面, 否则使用其下的备份目录
            if (string.IsNullOrEmpty(initDir))
            {
                if (string.IsNullOrEmpty(defaultDir))
                {
                    try
                    {
                        defaultDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("（ChoiceRestoreFile_Click）Package restore file path failed. Error : " + ex.Message);
                        defaultDir = "C:\\";
                    }
                }
            }
            else
            {
                String backupPath;
                // The fixed subfolder and its backup folder are created if missing so the file
                // dialog can open there; any failure falls back to C:\.
                try
                {
                    backupPath = initDir + "\\LANBETEC";

                    if (!Directory.Exists(backupPath))
                    {
                        Directory.CreateDirectory(backupPath);
                    }

                    defaultDir = backupPath + "\\backup";
                    if (!Directory.Exists(defaultDir))
                    {
                        Directory.CreateDirectory(defaultDir);
                    }
                }
                catch (Exception ex)
                {
                    defaultDir = "C:\\";
                    _logger.Error("（ChoiceRestoreFile_Click）Package restore file path failed. Error : " + ex.Message);
                }
            }

            OpenFileDialog fileDialog = new OpenFileDialog();
            // The filter lists three spellings of the extension.
            fileDialog.Filter = "Bkg文件(*.bkg)|*.BKG;*.bkg;*.Bkg";
            fileDialog.InitialDirectory = defaultDir;

            Nullable<bool> result = fileDialog.ShowDialog();
            // Only a confirmed choice is passed on; cancelling the file dialog makes no call to
            // the view model.
            if (result != null && result == true)
            {
                _viewModel.CommandChangeFile(fileDialog.FileName);
            }
        }

        private void CancelParsing_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, which still passes through Dialog_Closing.
            this.DialogResult = false;
        }

        private void StartRestoreBtn_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.CommandRestore();
        }

        private void CancelRestoring_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void CompleteRestore_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// 抛网络异常时，用户点击还原也的关闭按钮会调用父窗口DataRestoreControl里的关闭窗口方法，这时关闭窗口即可
        /// </summary>
        public void CloseWindow()
        {            
            // If Dialog_Closing is already running, this second close request is skipped.
            if (Interlocked.Read(ref _windowCloseFlag) == 1)
                return ;

            this.Close();
        }

        /// <summary>
        /// 做对话框关闭的动作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Dialog_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Claims the flag atomically; if it was already 1, another close is under way and this
            // one returns without any checks.
            if (Interlocked.CompareExchange(ref _windowCloseFlag, 1, 0) == 1)
                return ;

            //取消备份
            if (_viewModel.CurrentState == RestoreState.RS_DoingRestore)
            {
                _cancelBackupPormptWindow = new View.CancelBackupPormptWindow("数据还原还未完成，你确定要取消还原吗？");
                _cancelBackupPormptWindow.Owner = this;
                var res = _cancelBackupPormptWindow.ShowDialog();
                // Answering yes cancels the running restore and lets the window close; any other
                // answer keeps it open.
                if (res == true)
                {
                    _viewModel.CommandCancel();
                }
                else
                {
                    e.Cancel = true;
                }

                _cancelBackupPormptWindow = null;
            }

            //禁止关闭解析窗口
            if (_viewModel.CurrentState == RestoreState.RS_ParsingFile)
            {
                // Parsing cannot be interrupted, so the close is refused with a tip.
                CommonTipUI.ShowTip("正在解压数据包，无法取消，请稍后重试");
                e.Cancel = true;
            }

            //如果没有安装到本项目，则当前页面会遗留一个临时文件，需删除。
            if (_viewModel.CurrentState == RestoreState.RS_ParseFailed ||
                _viewModel.CurrentState == RestoreState.RS_ParseSucceed ||
                _viewModel.CurrentState == RestoreState.RS_ConnectionLosedIn1stView)
            {
                // These three states never overlap with a refused close above, so cleanup runs
                // only when the window really closes.
                _viewModel.CommandDeleteTempFileDirectiry();
            }

            if (e.Cancel)
            {
                // A refused close resets the flag to 0 so the next attempt runs through these
                // checks again.
                Interlocked.CompareExchange(ref _windowCloseFlag, 0, 1) ;
            }
        }
    }
}
