using System.Windows;

namespace Elvidor.Controls
{
    /// <summary>
    /// 首页“即插即用连接”按钮打开的说明窗口（非模态）
    /// </summary>
    public partial class PnpConnectTip : Window
    {
        public PnpConnectTip()
        {
            InitializeComponent();
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
