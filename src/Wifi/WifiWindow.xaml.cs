using System;
using System.Windows;

namespace Elvidor.Wifi
{
    /// <summary>
    /// 首页“WIFI连接”打开的窗口：显示手机扫码连接的网页（WifiWindowViewModel.WebAddress带着电脑的地址和端口）；
    /// 手机开始连接或点关闭时关闭
    /// </summary>
    public partial class WifiWindow : Window
    {
        private WifiWindowViewModel _viewModel;

        public WifiWindow()
        {
            InitializeComponent();
            _viewModel = new WifiWindowViewModel(Close);
            this.DataContext = _viewModel;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WifiBrowser.Navigate(new Uri(_viewModel.WebAddress));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _viewModel.Dispose();
        }
    }
}
