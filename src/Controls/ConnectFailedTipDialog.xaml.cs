using System;
using System.Windows;
using Elvidor.Phone;

namespace Elvidor.Controls
{
    /// <summary>
    /// 手机连接失败时的连接向导。主窗口以正常模式显示期间（SetupWindowService到UnloadWindowService），
    /// 连接失败会自动弹出；“连接向导”一类的按钮通过ShowAfter直接打开。同一时刻只有一个。
    /// </summary>
    public partial class ConnectFailedTipDialog : Window
    {
        private static ConnectFailedTipDialog _instance = null;
        private static IConnectionManager _connectionManager = null;

        private ConnectFailedTipDialog()
        {
            InitializeComponent();
        }

        public static void SetupWindowService()
        {
            if (_connectionManager == null)
            {
                _connectionManager = PhoneModuleInterface.ConnectionManager;
                if (_connectionManager != null)
                {
                    _connectionManager.ConnectFailed += OnConnectFailed;
                }
            }
        }

        public static void UnloadWindowService()
        {
            if (_connectionManager != null)
            {
                _connectionManager.ConnectFailed -= OnConnectFailed;
                _connectionManager = null;
            }

            if (_instance != null)
            {
                _instance.Close();
            }
        }

        /// <summary>
        /// 显示连接向导，已显示时把它激活
        /// </summary>
        public static void ShowAfter()
        {
            Application.Current.Dispatcher.VerifyAccess();

            if (_instance == null)
            {
                _instance = new ConnectFailedTipDialog();
                _instance.Owner = Application.Current.MainWindow;
                _instance.Show();
            }
            else
            {
                _instance.Activate();
            }
        }

        private static void OnConnectFailed(ConnectionDeviceAbstract device)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // 服务已卸载（主窗口关闭中）时不再弹出
                if (_connectionManager != null)
                {
                    ShowAfter();
                }
            }));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _instance = null;
        }
    }
}
