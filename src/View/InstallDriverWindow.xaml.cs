/*
 * A driver installation window. When it loads, it subscribes to the state-change event of the
 * shared InstallDriverModel and starts an install. Success closes the window. An install or
 * download failure shows a retry button and changes the status text and its colour. Retry resets
 * the display and starts the install again. The handler is removed on unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elvidor.Business.Model;
namespace Elvidor.View
{
    /// <summary>
    /// Interaction logic for InstallDriverWindow.xaml
    /// </summary>
    public partial class InstallDriverWindow : Window
    {
        public InstallDriverWindow()
        {
            InitializeComponent(); 
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            InstallDriverModel instance = InstallDriverModel.UniqueInstance;
            if (instance != null)
            {
                // The handler is attached before DoInstallDriver runs, so state changes raised
                // during the install are observed.
                instance.OnDriverStateChange += new InstallDriverModel.DriverStateChange(instance_OnDriverStateChange);
                instance.DoInstallDriver();
            }
        }

        /// <summary>
        /// States other than success and the two failures are ignored, and the window stays as it
        /// is. UI updates are posted with BeginInvoke so the handler can be called from any thread
        /// without blocking it.
        /// </summary>
        void instance_OnDriverStateChange(DriverInstallState state)
        {
            if (state == DriverInstallState.install_succeed)
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Close();
                }));
                
            }
            else if (state == DriverInstallState.install_failed || state == DriverInstallState.download_failed)
            {
                this.Dispatcher.BeginInvoke(new Action(() => 
                {
                    RetryBtn.Visibility = Visibility.Visible;
                    StateTextBlock.Text = "安装失败";
                    StateTextBlock.Foreground = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FFfd5151")));
                }));
                
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            InstallDriverModel instance = InstallDriverModel.UniqueInstance;
            if (instance != null)
            {
                // Removing the handler with a new delegate works because delegates to the same
                // method and target compare equal.
                instance.OnDriverStateChange -= new InstallDriverModel.DriverStateChange(instance_OnDriverStateChange);
            }
        }

        private void RetryBtn_Click(object sender, RoutedEventArgs e)
        {
            // The UI returns to its in-progress look before the install is restarted.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                RetryBtn.Visibility = Visibility.Collapsed;
                StateTextBlock.Foreground = new SolidColorBrush((Color)(ColorConverter.ConvertFromString("#FF00C38E")));
                StateTextBlock.Text = "安装中...";
                // If the shared instance is null, the display resets but no install starts, so no
                // further state change arrives.
                InstallDriverModel.UniqueInstance?.DoInstallDriver();
            }));
        }
    }
}
