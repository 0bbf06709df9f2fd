using System;
using System.Windows;
using Elvidor.Statis;

namespace Elvidor.PopupWnd
{
    /// <summary>
    /// 安装完成后的欢迎窗口：手机已连上时（PF_FIRST_SETUP_CLEAN_GARBAGE）请用户清理手机垃圾，
    /// 否则（PF_FIRST_SETUP）请用户体验手机助手。点击按钮后主窗口切换到正常模式；
    /// 直接关闭时，若主窗口仍在静默模式则程序退出。
    /// </summary>
    public partial class PrePopupGarbageCleanWindow : Window
    {
        private readonly PopupFlag _flag;
        private bool _isActionClicked = false;

        public PrePopupGarbageCleanWindow(PopupFlag flag)
        {
            InitializeComponent();
            _flag = flag;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (_flag == PopupFlag.PF_FIRST_SETUP_CLEAN_GARBAGE)
            {
                this.MessageText.Text = "手机已连接，马上扫描并清理手机里的垃圾文件，让手机更流畅。";
                this.ActionButton.Content = "清理手机";
            }
            else
            {
                this.MessageText.Text = "用数据线连接手机，即可管理手机应用、照片、音乐和文件。";
                this.ActionButton.Content = "立即体验";
            }
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            _isActionClicked = true;
            Elvidor.Statis.ModuleInterface.Action(
                _flag == PopupFlag.PF_FIRST_SETUP_CLEAN_GARBAGE
                    ? StatisService.EV_ACTION_SETUP_CLEAN_BTN_CLICK
                    : StatisService.EV_ACTION_SETUP_EXPERIMENT_BTN_CLICK,
                1, 0, "", "");

            MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
            if (mainWindow != null)
            {
                mainWindow.SwitchToRegularModel(_flag);
            }
            this.Close();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            lock (PopupModuleInterface.setupObj)
            {
                PopupModuleInterface.window = null;
            }

            if (!_isActionClicked)
            {
                Elvidor.Statis.ModuleInterface.Action(StatisService.EV_ACTION_SETUP_CloseTimes, 1, 0, "", "");

                MainWindow mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null && !mainWindow.IsRegularMode() && !mainWindow.IsClosing)
                {
                    mainWindow.Close();
                }
            }
        }
    }
}
