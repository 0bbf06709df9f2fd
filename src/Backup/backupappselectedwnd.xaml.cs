/*
 * Dialog window that lets the user pick applications to back up, bound to the view model above.
 * Submit, cancel and a lost phone connection can each close it. A flag that Interlocked switches
 * once from 0 to 1 makes sure only the first of these sets DialogResult. The connection event is
 * subscribed when the window loads and removed when it unloads.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Elvidor.Business;
using Elvidor.Phone;
using Elvidor.Helper;
using Elvidor.Backup;
using System.Threading;

namespace Elvidor.Backup
{
    /// <summary>
    /// BackupAppSelectedWnd.xaml 的交互逻辑
    /// </summary>
    public partial class BackupAppSelectedWnd : Window
    {
        private long _windowCloseFlag = 0;
        private BackupAppSelectedWndViewModel _viewModel;

        public BackupAppSelectedWnd()
        {
            InitializeComponent();
            _viewModel = new BackupAppSelectedWndViewModel();
            this.DataContext = _viewModel;
        }

        private void submitBtn_Click(object sender, RoutedEventArgs e)
        {
            // CompareExchange returns the old value, so only the first caller sees 0 and later
            // clicks or events do nothing.
            if (System.Threading.Interlocked.CompareExchange(ref _windowCloseFlag, 1, 0) == 0)
            {
                DialogResult = true;
            }
        }

        private void cancelBtn_Click(object sender, RoutedEventArgs e)
        {
            if (System.Threading.Interlocked.CompareExchange(ref _windowCloseFlag, 1, 0) == 0)
            {
                // A false DialogResult tells the caller of ShowDialog that no selection was
                // confirmed.
                DialogResult = false;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            if (connectionManager != null)
            {
                // The subscription is paired with the removal in Window_Unloaded, so the handler
                // stops being called once the window is gone.
                connectionManager.ConnectionLosed += OnConnectionLosed;
            }

            _viewModel.UpdateAppLogo();
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            if (connectionManager != null)
            {
                connectionManager.ConnectionLosed -= OnConnectionLosed;
            }
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            if (System.Threading.Interlocked.CompareExchange(ref _windowCloseFlag, 1, 0) == 0)
            {
                // Invoke moves the work to the UI thread, because the event may be raised on
                // another thread and DialogResult must be set on the window's thread.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    DialogResult = false;
                }));
            }
        }

        private void selectAllAppCheckBox_Clicked(object sender, RoutedEventArgs e)
        {
            CheckBox checkbox = sender as CheckBox;
            // IsChecked is a bool?, so a null (indeterminate) state matches neither branch and
            // leaves the selection unchanged.
            if (checkbox.IsChecked == true && checkbox.IsChecked.HasValue)
            {
                _viewModel.SetFileInfoListViewSelected(true);
            }
            else if (checkbox.IsChecked == false && checkbox.IsChecked.HasValue)
            {
                _viewModel.SetFileInfoListViewSelected(false);
            }
        }
    }
}
