/*
 * Runs a file operation view model inside a progress dialog and turns the model's completion into
 * the dialog's result. The operation starts only after the window has first rendered. When the
 * model raises ExecuteCompleted, the handler shows the warning panel, records completion and sets
 * DialogResult. OnClosing reads that recorded state under the same lock to decide whether a close
 * is allowed. Until completion, any close request, or a lost device connection, cancels the
 * operation and leaves the window open. If completion brought a warning, the first close is also
 * refused so that the warning stays visible until the user dismisses it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Elvidor.View;
using Elvidor.Phone;
using System.Threading;
using System.Windows.Threading;


namespace Elvidor.PhoneManagementCenter.Internal
{
    /// <summary>
    /// ProgressShowWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ProgressShowWindow : Window
    {
        /// <summary>
        /// Guards _isExecuteComplated and _warningTip, which the completion handler writes and
        /// OnClosing reads.
        /// </summary>
        private object _lcokIsComplete = new object();

        private FileOperationViewModelBase _fileExportViewModel;

        /// <summary>
        /// Stays false until ExecuteCompleted arrives; while false, every close attempt is turned
        /// into a cancel request.
        /// </summary>
        private bool _isExecuteComplated = false;

        /// <summary>
        /// A non-empty value makes OnClosing refuse exactly one close, so the warning panel stays
        /// on screen.
        /// </summary>
        private string _warningTip = "";


        public ProgressShowWindow(FileOperationViewModelBase modelBase)
        {
            InitializeComponent();

            _fileExportViewModel = modelBase;

            DataContext = _fileExportViewModel;

            // A null title becomes "", so the comparison below never sees null.
            Title = modelBase.WindowTitleText == null ? "" : modelBase.WindowTitleText;

            _fileExportViewModel.ExecuteCompleted += OnFileExportCompleted;

            // Only for this exact title, the two count text blocks are rebound to the model's size
            // properties, replacing whatever the XAML bound them to.
            if (Title == "文件删除")
            {
                totalCount.ClearValue(TextBlock.TextProperty);
                Binding binding = new Binding("TotalSize");
                totalCount.SetBinding(TextBlock.TextProperty, binding);

                proceedCount.ClearValue(TextBlock.TextProperty);
                Binding binding2 = new Binding("ProceedSize");
                proceedCount.SetBinding(TextBlock.TextProperty, binding2);
            }
        
        }

        private void OnFileExportCompleted(bool isExecuteComplated, string warningTip)
        {
            Thread.Sleep(100);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(_lcokIsComplete, ref lockTaken);

                // UI changes are queued on the application dispatcher, because this handler may
                // run off the UI thread; the state fields below are set at once and do not wait
                // for them.
                Action action = () =>
                {
                    CancelBtn.Visibility = Visibility.Hidden;
                    WarningTipStackPanel.Visibility = Visibility.Visible;
                    WarningTipTextBlock.Text = warningTip;
                    WarningTipTextBlock.ToolTip = warningTip;
                };

                App.Current.Dispatcher.BeginInvoke(action, null);

                _isExecuteComplated = true;
                _warningTip = warningTip;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_lcokIsComplete);
            }

            // Setting DialogResult closes the window and runs OnClosing, which now sees
            // _isExecuteComplated as true. With an empty warning the window closes; otherwise it
            // stays open on the warning.
            if (isExecuteComplated)
            {
                this.DialogResult = true;
            }
            else
            {
                this.DialogResult = false;
            }
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(_lcokIsComplete, ref lockTaken);

                // An early close only asks the model to cancel; the window stays until the
                // completion handler sets DialogResult.
                if (_isExecuteComplated == false)
                {
                    _fileExportViewModel.CancelExecute();

                    e.Cancel = true;
                }
                else if (string.IsNullOrWhiteSpace(_warningTip) == false)
                {
                    // Clearing the warning means the next close attempt (for example
                    // IKnowBtn_Click) goes through.
                    _warningTip = "";
                    e.Cancel = true;
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(_lcokIsComplete);
            }


            base.OnClosing(e);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The connection manager may not implement IConnectionManager; in that case no
            // disconnect handling is wired.
            var connectionManager = PhoneModuleInterface.ConnectionManager as IConnectionManager;
            if (connectionManager != null)
            {
                connectionManager.ConnectionLosed += OnConnectionLosed;
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            var connectionManager = PhoneModuleInterface.ConnectionManager as IConnectionManager;
            if (connectionManager != null)
            {
                connectionManager.ConnectionLosed -= OnConnectionLosed;
            }
            // Unhooks the model event that the constructor attached, so the model no longer calls
            // back into this window.
            _fileExportViewModel.ExecuteCompleted -= OnFileExportCompleted;
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            _fileExportViewModel.CancelExecute();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Starting here rather than in the constructor means the progress bindings are on
            // screen before work begins.
            _fileExportViewModel.Execute();
        }

        private void IKnowBtn_Click(object sender, RoutedEventArgs e)
        {
            // Goes through OnClosing; after a completion with a warning, this second close is the
            // one that succeeds.
            this.DialogResult = false;
        }
    }
}
