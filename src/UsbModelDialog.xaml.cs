/*
 * Keeps at most one modeless UsbModelDialog open, owned by the main window. ShowWindow and
 * CloseWindow switch a shared static flag with Interlocked.CompareExchange, so only the caller
 * that wins each switch creates or closes the instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;

namespace Elvidor
{
    /// <summary>
    /// UsbModelDialog.xaml 的交互逻辑
    /// </summary>
    public partial class UsbModelDialog : Window
    {
        /// <summary>
        /// 0 means no dialog is shown and 1 means one is.
        /// </summary>
        private static long _hasInstanceFlag = 0;
        private static UsbModelDialog _instance = null;

        public static void ShowWindow()
        {
            if (0 == Interlocked.CompareExchange(ref _hasInstanceFlag, 1, 0))
            {
                _instance = new UsbModelDialog();
                _instance.Owner = Application.Current.MainWindow;
                _instance.Show();
            }
        }

        public static void CloseWindow()
        {
            // The flag is cleared before Close, so Window_Closed sees 0 and skips reactivating the
            // main window.
            if (1 == Interlocked.CompareExchange(ref _hasInstanceFlag, 0, 1))
            {
                _instance.Close();
                _instance = null;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Only runs its body when the window was closed without CloseWindow, such as by its
            // own close box.
            if (1 == Interlocked.CompareExchange(ref _hasInstanceFlag, 0, 1))
            {
                Application.Current.MainWindow.Activate();
                _instance = null;
            }
        }

		public UsbModelDialog()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            UsbModelDialog.CloseWindow();
        }
    }
}
