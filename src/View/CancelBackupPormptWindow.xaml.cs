/*
 * A modal yes/no prompt. The first of three events sets DialogResult: the submit button, the
 * cancel button, or a connection loss reported by the phone connection manager. Any later event is
 * ignored. The window subscribes to the connection-loss event while it is loaded and unsubscribes
 * when it is unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Elvidor.Phone;
using System.Threading;

namespace Elvidor.View
{
    /// <summary>
    /// Interaction logic for CancelBackupPormptWindow.xaml
    /// </summary>
    public partial class CancelBackupPormptWindow : Window
    {
        /// <summary>
        /// Holds 0 until a result is claimed, then 1. The compare-exchange lets only one caller, a
        /// click or a loss callback, set DialogResult.
        /// </summary>
        long _windowCloseFlag = 0;

        public CancelBackupPormptWindow()
        {
            this.InitializeComponent();
        }

        public CancelBackupPormptWindow(string windowContent)
        {
            InitializeComponent();

            windowContentTextBlock.Text = windowContent;
        }

        private void submitBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Interlocked.CompareExchange(ref _windowCloseFlag, 1, 0) == 0)
            {
                this.DialogResult = true;
            }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Interlocked.CompareExchange(ref _windowCloseFlag, 1, 0) == 0)
            {
                this.DialogResult = false;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var connMgr = PhoneModuleInterface.ConnectionManager;
            // When no connection manager exists, nothing is subscribed and only the buttons can
            // close the prompt.
            if (connMgr != null)
            {
                connMgr.ConnectionLosed += OnConnectionLosed;
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            var connMgr = PhoneModuleInterface.ConnectionManager;
            if (connMgr != null)
            {
                connMgr.ConnectionLosed -= OnConnectionLosed;
            }
        }

        /// <summary>
        /// A connection loss counts as a cancel, so the caller receives false.
        /// </summary>
        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            if (Interlocked.CompareExchange(ref _windowCloseFlag, 1, 0) == 0)
            {
                // The result is set through the application dispatcher because the loss event can
                // arrive on a non-UI thread. Invoke blocks that thread until DialogResult is set.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { this.DialogResult = false; }));
            }
        }
    }
}
