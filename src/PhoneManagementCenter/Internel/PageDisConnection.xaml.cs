/*
 * Code-behind for the page shown when no phone is connected. Its load and unload handlers are
 * empty, and its two click handlers open the USB-debugging dialog and the connection-help tip
 * dialog.
 */
using System.Windows;
using System.Windows.Controls;
using Elvidor.Controls;
using Elvidor.Statis;

namespace Elvidor.PhoneManagementCenter.Internel
{
    public partial class PageDisConnection : Page
    {
        public PageDisConnection()
        {
            InitializeComponent();
        }

        private void PageDisConnection_OnLoaded(object sender, RoutedEventArgs e)
        {
            
        }


        private void PageDisConnection_OnUnloaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void OpenUsbDebug_OnClick(object sender, RoutedEventArgs e)
        {
            UsbModelDialog.ShowWindow();
        }

        private void OpenHowConnect_OnClick(object sender, RoutedEventArgs e)
        {
            ConnectFailedTipDialog.ShowAfter();
        }
    }
}
