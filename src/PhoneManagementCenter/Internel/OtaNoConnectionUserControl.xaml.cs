/*
 * Code-behind for a WPF user control with two click handlers, each opening a dialog through a
 * static call in Elvidor.Controls; neither handler is attached in this code.
 */
using System.Windows;
using System.Windows.Controls;
using Elvidor.Controls;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// OtaNoConnectionUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OtaNoConnectionUserControl : UserControl
    {
        public OtaNoConnectionUserControl()
        {
            InitializeComponent();
        }

        private void OpenUsbDebug_OnClick(object sender, RoutedEventArgs e)
        {
            UsbModelDialog.ShowWindow();
        }

        private void OpenHowConnect_OnClick(object sender, RoutedEventArgs e)
        {
            // Passes nothing from this control, so the dialog gets no context from it.
            Elvidor.Controls.ConnectFailedTipDialog.ShowAfter();
        }
    }
}
