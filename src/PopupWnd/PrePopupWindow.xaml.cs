using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using Elvidor.Phone;
using Elvidor.Statis;

namespace Elvidor.PopupWnd
{
    /// <summary>
    /// 屏幕右下角的提示窗口（存储或内存不足、N天未扫描、整理相册、应用升级、必备应用、充电、移动应用）。
    /// 点击按钮后主窗口切换到正常模式并执行对应操作；直接关闭时，若主窗口仍在静默模式则程序退出。
    /// 同一时刻只显示一个，显示前先调用NonSignalAndSet。
    /// </summary>
    public partial class PrePopupWindow : Window
    {
        private static long _signaled = 0;

        private readonly PopupFlag _flag;
        private int _closeStatisId;
        private int _actionStatisId;
        private bool _isActionClicked = false;

        public PrePopupWindow(PopupFlag flag)
        {
            InitializeComponent();
            _flag = flag;
        }

        /// <summary>
        /// 可用存储（或内存）的百分比
        /// </summary>
        public double AvailableStroagePercent { get; set; }

        public IList<InstalledApplication> UpdateApplicationList { get; set; }

        public IList<InstalledApplication> MoveApplicationList { get; set; }

        public int NonScanDays { get; set; }

        /// <summary>
        /// 没有提示窗口显示时占用显示权并返回true，否则返回false；窗口关闭时释放
        /// </summary>
        public static bool NonSignalAndSet()
        {
            return 0 == Interlocked.CompareExchange(ref _signaled, 1, 0);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string message;
            string action;
            int showStatisId;
            switch (_flag)
            {
                case PopupFlag.PF_STORGAGE_NOT_ENOUGH:
                    message = string.Format("手机存储空间仅剩{0:F0}%，清理一下手机垃圾吧。", this.AvailableStroagePercent);
                    action = "我要清理";
                    showStatisId = StatisService.EV_ACTION_POPUP_SPACE_NOT_ENOUGH_POPWND;
                    break;
                case PopupFlag.PF_MEMORY_NOT_ENOUGH:
                    message = string.Format("手机可用内存仅剩{0:F0}%，清理一下手机垃圾吧。", this.AvailableStroagePercent);
                    action = "我要清理";
                    showStatisId = StatisService.EV_ACTION_POPUP_SPACE_NOT_ENOUGH_POPWND;
                    break;
                case PopupFlag.PF_NDAY_NO_SCAN:
                    message = string.Format("您已经{0}天没有扫描手机垃圾了。", this.NonScanDays);
                    action = "我要扫描";
                    showStatisId = StatisService.EV_ACTION_POPUP_NDAY_NOSCAN_POPWND;
                    break;
                case PopupFlag.PF_MANAGE_PHOTOS:
                    message = string.Format("您已经{0}天没有整理手机相册了。", this.NonScanDays);
                    action = "我要整理";
                    showStatisId = StatisService.EV_ACTION_POPUP_MANAGE_PHOTOS_POPWND;
                    break;
                case PopupFlag.PF_UPDATE_APPS:
                    message = string.Format("您的手机有{0}个应用可以升级。", CountOf(this.UpdateApplicationList));
                    action = "我要升级";
                    showStatisId = StatisService.EV_ACTION_POPUP_UPDATABLE_POPWND;
                    break;
                case PopupFlag.PF_NECESSARY_APPS:
                    message = "为您推荐最新的装机必备应用。";
                    action = "去看看";
                    showStatisId = StatisService.EV_ACTION_POPUP_NECESSARY_APPS_POPWND;
                    break;
                case PopupFlag.PF_CHARGING:
                    message = "手机正在通过电脑充电，顺便整理一下手机里的文件吧。";
                    action = "我知道了";
                    showStatisId = StatisService.EV_ACTION_POPUP_CHARGING_POPWND;
                    break;
                case PopupFlag.PF_MOVE_APPS:
                    message = string.Format("有{0}个应用可以移动到SD卡，为手机腾出空间。", CountOf(this.MoveApplicationList));
                    action = "我要清理";
                    showStatisId = StatisService.EV_ACTION_POPUP_MOVE_APPS_POPWND;
                    break;
                default:
                    throw new InvalidOperationException("PrePopupWindow does not show " + _flag);
            }

            // 每类窗口的统计编号依次是：出现、关闭（+1）、点击按钮（+2）
            _closeStatisId = showStatisId + 1;
            _actionStatisId = showStatisId + 2;
            this.MessageText.Text = message;
            this.ActionButton.Content = action;

            // 按新的文字排版后，把窗口放在屏幕工作区的右下角
            this.UpdateLayout();
            Rect workArea = SystemParameters.WorkArea;
            this.Left = workArea.Right - this.ActualWidth;
            this.Top = workArea.Bottom - this.ActualHeight;

            Elvidor.Statis.ModuleInterface.Action(showStatisId, 1, 0, "", "");
        }

        private static int CountOf(IList<InstalledApplication> applications)
        {
            return applications == null ? 0 : applications.Count;
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            _isActionClicked = true;
            Elvidor.Statis.ModuleInterface.Action(_actionStatisId, 1, 0, "", "");

            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.SwitchToRegularModel(_flag);
            }
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Interlocked.Exchange(ref _signaled, 0);

            if (!_isActionClicked)
            {
                Elvidor.Statis.ModuleInterface.Action(_closeStatisId, 1, 0, "", "");

                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null && !mainWindow.IsRegularMode() && !mainWindow.IsClosing)
                {
                    mainWindow.Close();
                }
            }
        }
    }
}
