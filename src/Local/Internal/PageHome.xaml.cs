/*
 * Code-behind for the home page. It binds the page to the shared PageHomeViewModel and routes each
 * tile click through a statistics call followed by a navigation request or a dialog. Navigation to
 * the phone-manage parts works through LocalModel2 route notifications. The USB, Wi-Fi, device,
 * driver and connect-guide buttons open their own windows. The screenshot handler asks for a PNG
 * path, remembers the chosen folder in the user profile, and lets the view model write the file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elvidor.Backup;
using Elvidor.Config;
using Elvidor.Controls;
using Elvidor.Log;
using Elvidor.Phone;
using Elvidor.Wifi;
using Elvidor.Business.Model;

namespace Elvidor.Local.Internal
{
    /// <summary>
    /// Interaction logic for PageHome.xaml
    /// </summary>
    public partial class PageHome : Page
    {
        public PageHome()
        {
            InitializeComponent();
            // Only the constructor sets this DataContext, and Page_Unloaded clears it.
            this.DataContext = PageHomeViewModel.UniqueInstance;
            var win = Application.Current.MainWindow;
            // These text blocks show the garbage totals. The hover handlers compare their Text
            // with "0KB" to decide whether to show a tip.
            tb_CleanMemory.DataContext = GarbageClean.Internal.GarbageInfor.UniqueInstance.ListRunPrograms;
            tb_CleanStorage.DataContext = GarbageClean.Internal.GarbageInfor.UniqueInstance.ListBigFiles;
        }
        // 加载该页面的时候，发送统计
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Each handler reports a fixed statistics action code through the same Action call.
            Statis.ModuleInterface.Action(11001, 1, 0, "", null);
        }
        // 离开页面时，清除一些状态
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // 清除映射数据
            this.DataContext = null;
        }

        // 弹开USB模式对话框
        private void OpenUsbBtnClick(object sender, RoutedEventArgs e)
        {
            UsbModelDialog.ShowWindow();
        }

        // 弹开WIFI连接窗口
        private void OpenWifiBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(23001, 1, 0, "", null);
            // The local IP is refreshed first. A null address means no usable network, so the user
            // is warned, a separate action is recorded, and no listening starts.
            IpHelper.Instance.Update();
            if (IpHelper.Instance.IPAddress == null)
            {
                Statis.ModuleInterface.Action(23003, 1, 0, "", null);
                MessageBoxUI.Show("请确认电脑和手机处于同一无线网络内");
                return;
            }
            // Listening starts before the modal Wi-Fi window opens, so the phone can connect while
            // the window is shown.
            Phone.Internal.WifiServicer.Instance.StartListen();
            WifiWindow wifiWinow = new WifiWindow();
            wifiWinow.Owner = Application.Current.MainWindow;
            bool? ret = wifiWinow.ShowDialog();
        }

        // 连接向导
        private void ConnectGuideBtnClick(object sender, RoutedEventArgs e)
        {
            ConnectFailedTipDialog.ShowAfter();
        }

        private void PnpConnectBtnClick(object sender, RoutedEventArgs e)
        {
            // This tip window is modeless (Show, not ShowDialog) and is owned by the main window.
            PnpConnectTip tipWindow = new PnpConnectTip();
            tipWindow.Owner = Application.Current.MainWindow;
            tipWindow.Show();
        }

        // 跳到手机管理页面
        private void ToAppManageBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11007, 1, 0, "", "");
            // The as-cast means navigation is skipped without error if LocalModel is not a
            // LocalModel2. The statistics action is still recorded. The route string names the
            // target part, and every "To…" handler below follows this same pattern.
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            if (localModel != null) localModel.RaiseToPhoneManageRouteNotify("MobileManagePart");
        }
        // 进入ROM升级
        private void ToOtaManageBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11021, 1, 0, "", "");
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            if (localModel != null) localModel.RaiseToPhoneManageRouteNotify("OtaManagePart");
        }
        // 垃圾清理
        private void ToGarbageManageBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11014, 1, 0, "", "");
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            if (localModel != null) localModel.RaiseToPhoneManageRouteNotify("GarbageManagePart");
        }
        // 进入文件管理
        private void ToFileManageBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11008, 1, 0, "", "");
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            if (localModel != null) localModel.RaiseToPhoneManageRouteNotify("FileManagePart");
        }
        // 进入图片管理
        private void ToPhotoManageBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11009, 1, 0, "", "");
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            if (localModel != null) localModel.RaiseToPhoneManageRouteNotify("PhotoManagePart");
        }
        // 进入视频管理
        private void ToVideoManageBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11010, 1, 0, "", "");
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            if (localModel != null) localModel.RaiseToPhoneManageRouteNotify("VideoManagePart");
        }
        // 进入音乐管理
        private void ToMusicManageBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11011, 1, 0, "", "");
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            if (localModel != null) localModel.RaiseToPhoneManageRouteNotify("MusicManagePart");
        }
        // 进入通讯录管理
        private void ToContactManageBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11015, 1, 0, "", "");
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            if (localModel != null) localModel.RaiseToPhoneManageRouteNotify("ContactManagePart");
        }
        // 进入短信管理
        private void ToSmsManageBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11016, 1, 0, "", "");
            var localModel = LocalModuleInterface.LocalModel as LocalModel2;
            if (localModel != null) localModel.RaiseToPhoneManageRouteNotify("SmsManagePart");
        }


        private void BackUpBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11012, 1, 0, "", "");
            // The clicked button is passed to the view model, which handles the rest of the backup
            // flow.
            PageHomeViewModel.UniqueInstance.OnBackUpClicked(BackupButton);
        }


        private void RestoreBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11013, 1, 0, "", "");
            PageHomeViewModel.UniqueInstance.OnRestoreClicked(RestoreButton);
        }

        // 截屏
        private void ScreenShotBtnClk(object sender, RoutedEventArgs e)
        {
            DateTime dt = DateTime.Now;
            // This format gives 14 digits, from the year down to the second on a 24-hour clock, so
            // names made in different seconds do not collide.
            String curDate = dt.ToString("yyyyMMddHHmmss");
            string str = "OPPO手机截屏" + curDate;
            //弹出选择对话框
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "PNG文件(*.png)|*.png";
            // The name contains no directory separator, so GetFileName returns it unchanged.
            dlg.FileName = Path.GetFileName(str);
            UserProfile profile = ConfigService.UserProfile;
            string lastPath = profile.GetLastScreenShotSavePath();
            // An empty remembered path means no folder has been saved yet, so the dialog opens on
            // the desktop instead.
            if (lastPath != "")
            {
                dlg.InitialDirectory = lastPath;
            }
            else
            {
                String desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                dlg.InitialDirectory = desktopDir;
            }
            if(dlg.ShowDialog() == true)
            {
                string path = dlg.FileName;
                // For a chosen file at C:\pics\a.png, LastIndexOf finds the final backslash, and
                // Substring(0, idx + 1) yields "C:\pics\", keeping the trailing backslash. The
                // profile is written only when this differs from the stored folder.
                int strFileNameRight = path.LastIndexOf("\\");
                String subPath = path;
                String real_path = subPath.Substring(0, strFileNameRight + 1);
                if(lastPath != real_path)
                    profile.SetCurScreenShotSavePath(real_path);
                
                // 保存当前截屏
                bool saveRet = PageHomeViewModel.UniqueInstance.SaveCurScreenShot(path);
                if (saveRet == true)
                {
                    CommonTipUI.ShowTip("截屏已保存", ScreenBtn);
                    Statis.ModuleInterface.Action(11004, 1, 0, "OK", "");
                }
                else
                {
                    CommonTipUI.ShowTip("截屏失败", ScreenBtn);
                    Statis.ModuleInterface.Action(11004, 1, 0, "FAILED", "");
                }
            }
        }

        //screenRefresh
        private void ScreenRefreshBtnClk(object sender, RoutedEventArgs e)
        {
            PageHomeViewModel.UniqueInstance.RefreshScreenData();
            Statis.ModuleInterface.Action(11005, 1, 0, "", "");
        }

        // 弹出设备配置
        private void DeviceBtnClick(object sender, RoutedEventArgs e)
        {
            Statis.ModuleInterface.Action(11017, 1, 0, "", "");
            // The device settings window is modal, so this handler waits until it closes.
            DeviceConfigWindow configWindow = new DeviceConfigWindow();
            configWindow.Owner = Application.Current.MainWindow;
            configWindow.ShowDialog();
        }

        //内存进度
        private void ProgressBar_MouseEnter(object sender, MouseEventArgs e)
        {
            // No tip is shown when the bound text reads exactly "0KB", meaning there is nothing to
            // clean. Any other format of zero would still show a tip.
            if (tb_CleanMemory.Text != "0KB")
            {
                CommonTipUI.ShowTip(string.Format("可清理内存 {0}", tb_CleanMemory.Text), pb_CleanMemory);
            }
        }
        //存储空间进度
        private void ProgressBar_MouseEnter_1(object sender, MouseEventArgs e)
        {
            if (tb_CleanStorage.Text != "0KB")
            {
                CommonTipUI.ShowTip(string.Format("可清理空间 {0}", tb_CleanStorage.Text), pb_CleanStorage);
            }
        }

        private void InstallDriverBtnClick(object sender, RoutedEventArgs e)
        {
            // The driver window is modal and bound to the shared InstallDriverModel instance.
            var window = new View.InstallDriverWindow();
            window.Owner = Application.Current.MainWindow;
            window.DataContext = InstallDriverModel.UniqueInstance;
            window.ShowDialog();
        }
    }
}
