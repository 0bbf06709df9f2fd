/*
 * Shows and applies the application's settings dialog. SettingDataContext loads the current
 * user-profile values when built; the dialog snapshots them, binds them and mirrors the device
 * prompt into a checkbox. Apply writes the checkbox back, reports any difference from the snapshot
 * through the statistics module, then saves each setting to the user profile and applies its side
 * effects on the download root, the desktop and My Computer icons and the APK association. Reset
 * saves two defaults at once without Apply, and Close ends the dialog with a false result.
 */
using Elvidor.Config;
using static Elvidor.Directory.ModuleInterface;
using Elvidor.Phone;
using Elvidor.Statis;
using Elvidor.Util;
using Elvidor.WinShell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Elvidor
{
    /// <summary>
    /// SettingDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SettingDialog : Window
    {
        /// <summary>
        /// Created per dialog, so each opening reads fresh values from the profile.
        /// </summary>
        SettingDataContext _dataContext;
        public SettingDialog()
        {
            InitializeComponent();
            _dataContext = new SettingDataContext();
            // Taken before binding so the later difference covers only changes made in this
            // dialog.
            _dataContext.TakeSnapshot();
            this.DataContext = _dataContext;

            // Both prompt modes count as enabled; any other value leaves IsChecked untouched.
            if (_dataContext.DevicePrompt == DevicePrompt.Prompt || _dataContext.DevicePrompt == DevicePrompt.PromptAfter7Days)
            {
                promptCheckbox.IsChecked = true;
            }
        }
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Kept because the next statement overwrites the context value, while the checks
            // further down still need the value from before this click.
            DevicePrompt originPromt = _dataContext.DevicePrompt;
            //勾选框的状态写回设置，统计时才能报告它的变化
            _dataContext.DevicePrompt = promptCheckbox.IsChecked != true ? DevicePrompt.None
                : (originPromt == DevicePrompt.PromptAfter7Days ? originPromt : DevicePrompt.Prompt);
            #region 统计建议和信息反馈
            // Empty when no tracked setting changed, so no statistics action is sent; ApkAssociate
            // has no snapshot and never appears here.
            string strSettingCangeInfo = _dataContext.GetDifferenceWithSnapshot();
            if (!string.IsNullOrEmpty(strSettingCangeInfo))
            {
                ModuleInterface.Action(10007, 1, 0, null, strSettingCangeInfo);
            }
            #endregion            

            UserProfile userProfile = ConfigService.UserProfile;
            // A null or empty path leaves both the managed root and the stored path unchanged.
            if (_dataContext.DownloadPath != null && _dataContext.DownloadPath != "")
            {
                DirectoryService.ChangeManagedRootPath(_dataContext.DownloadPath);
                userProfile.SetStoragePath(_dataContext.DownloadPath);
            }
            if (promptCheckbox.IsChecked == true)
            {
                // A checked box keeps a stored PromptAfter7Days as it is instead of replacing it
                // with Prompt.
                if (originPromt != DevicePrompt.PromptAfter7Days)
                {
                    userProfile.SetDevicePrompt(DevicePrompt.Prompt);
                }
            }
            else
            {
                userProfile.SetDevicePrompt(DevicePrompt.None);
                Statis.ModuleInterface.Action(11152, 1, 0, "", "");
            }
            userProfile.SetDirectlyClose(_dataContext.DirectlyClose);
            bool isIgnore = _dataContext.IgnoreUpdate;
            // Shortcut and icon work happens only when the ignore flag actually changes, not on
            // every Apply.
            if (isIgnore != userProfile.GetIgnoreUpdateRemind())
            {
                userProfile.SetIgnoreUpdateRemind(isIgnore);
                PhoneModuleInterface.PhoneAppViewModel.UpdatableTabContext.FlushViewUpdatableCounter();
                // Ignoring updates puts back the default desktop shortcut and My Computer icon;
                // otherwise the icons showing the update count are rebuilt below.
                if (isIgnore == true)
                {
                    ShortcutUtil.RestoreDesktopShortcut();
                    CommonUtil.UpdateMyComputerIcon(DirectoryService.GetDefaultMycomputerIcon());

                }
                else
                {
                    int updateCount = TabUpdatableViewModel.CounterToUpdateDesktopIcon;
                    // With no pending updates nothing is rebuilt; each built icon is applied only
                    // when its builder returned a non-empty path.
                    if (updateCount > 0)
                    {
                        string imagepath = IconBuilder.BuildLogo(updateCount);
                        if (!string.IsNullOrEmpty(imagepath))
                        {
                            ShortcutUtil.ChangeDesktopShortcut(imagepath, updateCount);
                        }
                        string mycomputerIcon = IconBuilder.BuildMyComputerLogo(updateCount);
                        if (!string.IsNullOrEmpty(mycomputerIcon))
                        {
                            CommonUtil.UpdateMyComputerIcon(mycomputerIcon);
                        }
                    }               
                }
            }
            // A false result means the association change failed; the context is flipped back to
            // the other value, so the value saved below is the one from before this attempt.
            if (!userProfile.SetApkAssociate(_dataContext.ApkAssociate))
            {
                if (_dataContext.ApkAssociate)
                {
                    MessageBoxUI.Show("关联APK失败，请关闭电脑防护软件再试。");
                    _dataContext.ApkAssociate = false;
                }
                else
                {
                    MessageBoxUI.Show("取消APK关联失败，请关闭电脑防护软件再试。");
                    _dataContext.ApkAssociate = true;
                }
            }
            userProfile.SetIsInterrelateApk(_dataContext.ApkAssociate);
            // Setting DialogResult closes a window opened with ShowDialog and hands true to its
            // caller.
            DialogResult = true;
        }
        private void OpenStorageButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the folder through the shell only when a path is set.
            if (_dataContext.DownloadPath != null && _dataContext.DownloadPath != "")
            {
                NativeMethods.ShellExecute(new IntPtr(0), "open", _dataContext.DownloadPath, null, null, NativeMethods.ShowCommands.SW_SHOWNORMAL);
            }
        }
       
        private void ChooseStorageButton_Click(object sender, RoutedEventArgs e)
        {
            WindowInteropHelper windowParent = new WindowInteropHelper(this);
            // The native folder dialog writes the chosen path into this builder, created with a
            // capacity of 256 characters.
            StringBuilder path = new StringBuilder(256);
            Boolean res = NativeMethods.WOOpenFolderDialog(path, null, true, windowParent.Handle);
            if (res == true)
            {
                string pathDesktopNew = path.ToString();
                if (!string.IsNullOrEmpty(pathDesktopNew) && !string.IsNullOrWhiteSpace(pathDesktopNew))
                {
                    string selPath = pathDesktopNew;
                    // A path that already contains the data folder segment is kept; otherwise the
                    // folder name is appended, adding a backslash only when the path does not end
                    // with one: D:\ gets just the name, D:\Data gets a backslash and then the
                    // name.
                    if (selPath.IndexOf("\\OPPO手机助手数据") == -1)
                    {
                        if (selPath.Substring(selPath.Length - 1, 1) == @"\")
                        {
                            selPath += "OPPO手机助手数据";
                        }
                        else
                        {
                            selPath += "\\OPPO手机助手数据";
                        }
                    }
                    // Only updates the bound context; nothing is saved until Apply.
                    _dataContext.DownloadPath = selPath;
                }
            }
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // These two defaults are written to the profile immediately and stay saved even if the
            // dialog is then closed without Apply.
            _dataContext.DevicePrompt = DevicePrompt.StartProcess;
            _dataContext.DirectlyClose = false;
            UserProfile userProfile = ConfigService.UserProfile;
            userProfile.SetDevicePrompt(_dataContext.DevicePrompt);
            userProfile.SetDirectlyClose(_dataContext.DirectlyClose);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
    /// <summary>
    /// Holds the editable setting values for binding; each setter raises a change only when the new
    /// value differs from the stored one.
    /// </summary>
    class SettingDataContext : Elvidor.Business.EntityModelBase
    {
        private Elvidor.Config.DevicePrompt _prompt;
        private string _downloadPath;
        private bool _directlyClose;
        private bool _ignoreUpdate;
        private bool _apkAssociate;
        public Elvidor.Config.DevicePrompt DevicePrompt
        {
            get { return _prompt; }
            set
            {
                if (value != _prompt)
                {
                    _prompt = value;
                    RaisePropertyChanged("DevicePrompt");
                }
            }
        }
        public string DownloadPath
        {
            get { return _downloadPath; }
            set 
            {
                if (value != _downloadPath)
                {
                    _downloadPath = value;
                    RaisePropertyChanged("DownloadPath");
                }
            }
        }
        public bool DirectlyClose
        {
            get { return _directlyClose; }
            set
            {
                if (value != _directlyClose)
                {
                    _directlyClose = value;
                    RaisePropertyChanged("DirectlyClose");
                }
            }
        }
        public bool IgnoreUpdate 
        {
            get { return _ignoreUpdate; }
            set
            {
                if (value != _ignoreUpdate)
                {
                    _ignoreUpdate = value;
                    RaisePropertyChanged("IgnoreUpdate");
                }
            }
        }
        public bool ApkAssociate //关联安装包
        {
            get { return _apkAssociate; }
            set 
            {
                if (value != _apkAssociate)
                {
                    _apkAssociate = value;
                    RaisePropertyChanged("ApkAssociate");
                }
            }
        }
        public SettingDataContext()
        {
            UserProfile userProfile = ConfigService.UserProfile;
            _prompt = userProfile.GetDevicePrompt();
            _downloadPath = userProfile.GetStoragePath();
            _directlyClose = userProfile.GetDirectlyClose();
            _ignoreUpdate = userProfile.GetIgnoreUpdateRemind();
            _apkAssociate = userProfile.GetIsInterrelateApk();
        }

        /// <summary>
        /// Snapshot copies of four settings, filled by TakeSnapshot; ApkAssociate has none.
        /// </summary>
        private Elvidor.Config.DevicePrompt _ssPrompt;
        private string _ssDownloadPath;
        private bool _ssDirectlyClose;
        private bool _ssIgnoreUpdate;

        public void TakeSnapshot()
        {
            _ssPrompt = _prompt;
            _ssDownloadPath = _downloadPath;
            _ssDirectlyClose = _directlyClose;
            _ssIgnoreUpdate = _ignoreUpdate;
        }
        /// <summary>
        /// Lists each changed setting as Name=value, all but the prompt with a leading comma: a
        /// changed prompt and path give DevicePrompt=Prompt,DownloadPath=D:\x, while a change of
        /// DirectlyClose alone gives ,DirectlyClose=True.
        /// </summary>
        public string GetDifferenceWithSnapshot()
        {
            StringBuilder builder = new StringBuilder();
            if (_ssPrompt != _prompt)
            {
                builder.Append("DevicePrompt=" + _prompt);
            }
            if (_ssDownloadPath != _downloadPath)
            {
                builder.Append(",DownloadPath=" + _downloadPath);
            }
            if (_ssDirectlyClose != _directlyClose)
            {
                builder.Append(",DirectlyClose=" + _directlyClose);
            }
            if (_ssIgnoreUpdate != _ignoreUpdate)
            {
                builder.Append(",IgnoreUpdate=" + _ignoreUpdate);
            }
            builder.Append(",");
            builder.Remove(builder.Length - 1, 1);

            return builder.ToString();
        }
    }
}
