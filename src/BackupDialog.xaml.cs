/*
 * Drives the backup dialog window and defines the abstract base that each backup module item
 * derives from. The window creates a BackupViewModel as its DataContext, forwards button clicks to
 * its commands and closes itself by setting DialogResult. Dialog_Closing decides whether closing
 * may proceed while a backup or compression runs and saves the auto-backup setting. An interlocked
 * flag guards that step against re-entry. BackupModuleItem keeps each module's selection, state,
 * error text and counts as change-notifying properties, derives a progress percentage from the
 * counts and exposes a cancel flag that subclasses poll during ExecuteBackup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text;
using Elvidor.Backup;
using Elvidor.Backup.Internal;
using System.ComponentModel;
using System.Threading;

namespace Elvidor
{
    /// <summary>
    /// BackupDialog.xaml 的交互逻辑
    /// </summary>
    public partial class BackupDialog : Window
    {
        /// <summary>
        /// Stays null when the view model constructor throws, since that exception is only logged.
        /// </summary>
        BackupViewModel _viweModel;

        View.CancelBackupPormptWindow _cancelBackupPormptWindow;
        /// <summary>
        /// 0 while the window is open or after a cancelled close, 1 once Dialog_Closing has begun;
        /// read and changed only through Interlocked.
        /// </summary>
        Int64 _windowCloseFlag = 0;

        public BackupDialog()
        {
            InitializeComponent();

            try
            {
                // A failure here is logged and the window still opens, without a DataContext.
                _viweModel = new BackupViewModel();
                DataContext = _viweModel;
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger("DataBackup").Error("BackupDialog construct failed. Error " + ex.Message);
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(21001, 1, 0, "", "");
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // The view model is disposed when the window unloads.
            _viweModel.Dispose();
        }

        private void StartBackupButton_Click(object sender, RoutedEventArgs e)
        {
            _viweModel.CommandBackup();
        }

        private void CancelBackupButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog, which runs Dialog_Closing with its
            // prompts.
            DialogResult = false;
        }

        private void BackupCompleteButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        public void ChangeBackupLoaction_Click(object sender, RoutedEventArgs e)
        {
            var beforeWnd = new System.Windows.Interop.WindowInteropHelper(this);
            StringBuilder varBuffer = new StringBuilder(256);
            // Keeps the last path segment of the current location, leading backslash included, so
            // it can be moved under the newly chosen folder; for example C:\Backup\pkg gives \pkg,
            // and choosing D:\Data yields D:\Data\pkg.
            var endStr = _viweModel.BackupLocation.Substring(_viweModel.BackupLocation.LastIndexOf("\\"));

            // The folder dialog writes the chosen path into the 256-character buffer, and the
            // result is used only when the call returns true and the path is not blank.
            var ret = NativeMethods.WOOpenFolderDialog(varBuffer, null, true, beforeWnd.Handle);
            if (ret)
            {
                var path = varBuffer.ToString();
                if ((!(string.IsNullOrEmpty(path))) && (!(string.IsNullOrWhiteSpace(path))))
                {
                    var convertPath = path + endStr;
                    _viweModel.CommandChangeLocation(convertPath);
                }
            }
        }

        public void ViewBackupFile_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is closed first, then the backup location is shown in the file browser;
            // any exception is only logged.
            DialogResult = true;

            try
            {
                if (!string.IsNullOrEmpty(_viweModel.BackupLocation))
                {
                    NativeMethods.OpenFolderAndSelectFile(_viweModel.BackupLocation);
                }
                else
                {
                    log4net.LogManager.GetLogger("DataBackup").Error("(ViewBackupFile_Click) BackupLocation is null or empty. ");
                }
            }
            catch (Exception ex)
            {
                log4net.LogManager.GetLogger("DataBackup").Error("ViewBackupFile_Click failed. " + ex.Message);
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as CheckBox;
            // Only a check box tagged with a BackupPhoto that has just been checked opens the
            // photo selection dialog; the photo stays selected only if that dialog returns true.
            var photo = button.Tag as BackupPhoto;
            if (photo != null && button.IsChecked == true)
            {
                var dialog = new PhotoFileSelDialog(photo);
                dialog.Owner = this;
                if (dialog.ShowDialog() != true)
                {
                    photo.Selected = false;
                }
                else
                    photo.Selected = true;
            }
        }

        public void CloseWindow()
        {
            // Does nothing while a close is already under way, so a close requested during
            // Dialog_Closing does not start a second one.
            if (Interlocked.Read(ref _windowCloseFlag) == 1)
            {
                return;
            }

            Close();
        }

        private void Dialog_Closing(object sender, CancelEventArgs e)
        {
            // Moves the flag from 0 to 1; if it was already 1, this Closing is a re-entry and is
            // ignored.
            if (Interlocked.CompareExchange(ref _windowCloseFlag, 1, 0) == 1)
            {
                return;
            }

            // Closing is refused while the package is being compressed.
            if (_viweModel.CurrentState == BackupState.BS_DoingZipCompress)
            {
                CommonTipUI.ShowTip("正在压缩数据包，无法取消，请稍后重试");

                e.Cancel = true;
            }

            if (_viweModel.CurrentState == BackupState.BS_DoingBackup)
            {
                _cancelBackupPormptWindow = new Elvidor.View.CancelBackupPormptWindow("备份数据还未完成，您确定要取消操作吗？");
                _cancelBackupPormptWindow.Owner = this;

                // Confirming the prompt cancels the backup and lets the window close; declining
                // keeps it open.
                if (_cancelBackupPormptWindow.ShowDialog() == true)
                {
                    _viweModel.CommandCancel();
                }
                else
                {
                    e.Cancel = true;
                }

                _cancelBackupPormptWindow = null;
            }

            //设置最新的自动备份状态
            var userProfile = Config.ConfigService.UserProfile;
            // The auto-backup choice is saved on every close attempt, including one cancelled
            // above, and written only when it differs from the stored value.
            var isAutoBck = userProfile.GetIsAutoBackup();
            if (isAutoBck != AutoBackupCheckBox.IsChecked)
            {
                if (AutoBackupCheckBox.IsChecked == true)
                {
                    userProfile.SetIsAutoBackup(true);
                }
                else
                {
                    userProfile.SetIsAutoBackup(false);
                }
            }

            if (e.Cancel)
            {
                // A cancelled close resets the flag so a later close can run again.
                Interlocked.CompareExchange(ref _windowCloseFlag, 0, 1);
            }
        }

        //自动备份状态变化，弹出提示框
        private void AutoBackupCheckBox_Click(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null && checkBox.IsChecked == true)
            {
                var win = new AutoBackupPromptWnd();
                win.Owner = this;

                // The box is cleared before the prompt so it ends up checked only when the prompt
                // returns true; unchecking never prompts.
                checkBox.IsChecked = false;
                bool? errRet = win.ShowDialog();
                if (errRet == true)
                {
                    checkBox.IsChecked = true;
                }
                else
                {
                    checkBox.IsChecked = false;
                }
            }
        }

        private void appSelectBtn_Click(object sender, RoutedEventArgs e)
        {
            var dia = new BackupAppSelectedWnd() { Owner = this };
            var isOK = dia.ShowDialog();
            if (isOK == true)
            {
                // Module states are refreshed only when the app selection dialog is confirmed.
                _viweModel.UpdateAppModuleState();
            }
        }

    }
}

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// abstract backup module item
    /// </summary>
    internal abstract class BackupModuleItem : Elvidor.Business.ModelBase
    {
        private bool _selected;
        private bool _selectable;

        private BackupItemState _backupState;
        private string _errorMessage;
        private bool _hasError;
        private int _entitiesCount;

        private string _moduleName;
        private int _procceedCount;

        private int _progressPercent;

        /// <summary>
        /// Nonzero once Cancel has run; nothing sets it back to 0.
        /// </summary>
        private Int64 _cancelFlag = (0);

        public abstract System.Windows.Media.Imaging.BitmapImage ItemTypeImage { get; }
        public abstract Boolean ExecuteLoader();
        public abstract void UpdateSelectable();
        /// <summary>
        /// Subclasses poll IsCancelSetted during this call and may return early.
        /// </summary>
        public abstract Boolean ExecuteBackup(string directory);

        public BackupModuleItem(string moduleName)
        {
            _moduleName = moduleName;
        }

        /// <summary>
        /// 模块ID，用于判断模块是否备份/恢复过
        /// </summary>
        public virtual int ModuleId
        {
            // Default id; a subclass for another module overrides it.
            get { return (int)BackupRestoreModule.ContactsModule; }
        }

        public string ModuleName
        {
            get { return _moduleName; }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (value != _selected)
                {
                    _selected = value;
                    RaisePropertyChanged("Selected");
                    // Also raised because subclasses pick their icon from Selected.
                    RaisePropertyChanged("ItemTypeImage");
                }
            }
        }

        /// <summary>
        /// 是否是应用模块，应用要单独显示备份个数
        /// </summary>
        public virtual System.Windows.Visibility IsAppModule
        {
            get { return System.Windows.Visibility.Collapsed; }
        }

        public bool Selectable
        {
            get { return _selectable; }
            set
            {
                if (value != _selectable)
                {
                    _selectable = value;
                    RaisePropertyChanged("Selectable");
                }
            }
        }

        public bool HasError
        {
            get { return _hasError; }
            set
            {
                if (value != _hasError)
                {
                    _hasError = value;
                    RaisePropertyChanged("HasError");
                }
            }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set
            {
                if (value != _errorMessage)
                {
                    _errorMessage = value;
                    RaisePropertyChanged("ErrorMessage");

                    // Any nonempty message sets HasError, and null or empty clears it, so views
                    // can bind to HasError alone.
                    if (_errorMessage != null && _errorMessage != "")
                    {
                        HasError = true;
                    }
                    else
                    {
                        HasError = false;
                    }
                }
            }
        }

        public BackupItemState CurrentState
        {
            get { return _backupState; }
            set
            {
                if (value != _backupState)
                {
                    _backupState = value;
                    RaisePropertyChanged("CurrentState");
                }
            }
        }

        public int EntitiesCount
        {
            get { return _entitiesCount; }
            set
            {
                if (value != _entitiesCount)
                {
                    _entitiesCount = value;
                    RaisePropertyChanged("EntitiesCount");
                    // Changing either count recomputes ProgressPercent.
                    UpdateProgress();
                }
            }
        }

        public int ProceedCount
        {
            get { return _procceedCount; }
            set
            {
                if (value != _procceedCount)
                {
                    _procceedCount = value;
                    RaisePropertyChanged("ProceedCount");
                    UpdateProgress();
                }
            }
        }

        public int ProgressPercent
        {
            get { return _progressPercent; }
            private set
            {
                if (value != _progressPercent)
                {
                    _progressPercent = value;
                    RaisePropertyChanged("ProgressPercent");
                    // This call recomputes the value just stored, so the setter sees no change and
                    // the recursion stops.
                    UpdateProgress();
                }
            }
        }

        void UpdateProgress()
        {
            // The percentage is truncated, not rounded: 37 of 150 gives 24.67, stored as 24. With
            // zero entities it is set to 0, which also avoids a division by zero.
            if (_entitiesCount > 0)
            {
                double a = _entitiesCount;
                double b = _procceedCount;
                b = b / a * 100;
                ProgressPercent = (int)b;                
            }
            else
            {
                ProgressPercent = 0;
            }
        }

        public void Cancel()
        {
            // Only moves 0 to 1, so repeated calls have no further effect; the interlocked read
            // and write make a cancel from another thread visible to the polling code.
            Interlocked.CompareExchange(ref _cancelFlag, 1, 0);
        }

        public bool IsCancelSetted
        {
            get { return Interlocked.Read(ref _cancelFlag) != 0; }
        }
    }
}
