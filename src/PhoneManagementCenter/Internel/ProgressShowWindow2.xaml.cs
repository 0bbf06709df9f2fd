/*
 * Shows a modal progress dialog for a file operation view model: it starts the operation once the
 * window has rendered, cancels it if the user tries to close early or the phone connection is
 * lost, and closes itself with a result when the model reports completion. The completion handler
 * and the closing override share a lock and two fields, the completion flag and the warning text.
 * A non-empty warning keeps the window open once so the warning panel can be read before the user
 * dismisses it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Threading;
using Elvidor.Phone;

namespace Elvidor.PhoneManagementCenter.Internel
{
	/// <summary>
	/// ProgressShowWindow2.xaml 的交互逻辑
	/// </summary>
	public partial class ProgressShowWindow2 : Window
	{
		/// <summary>
		/// Supplies the data context and the title, and is the source of the completion event
		/// subscribed in the constructor and removed on unload.
		/// </summary>
		FileOperationViewModelBase _fileExportViewModel;

		/// <summary>
		/// 记录操作是否已执行完成
		/// </summary>
		bool _isExecuteComplated = false;
		/// <summary>
		/// Guards the completion flag and the warning text, which are written by the completion
		/// handler and read by OnClosing.
		/// </summary>
		private object _lcokIsComplete = new object();

		private string _warningTip = "";

		public ProgressShowWindow2(FileOperationViewModelBase modelBase)
		{
			InitializeComponent();
			_fileExportViewModel = modelBase;
			this.DataContext = _fileExportViewModel;
			this.Title = modelBase.WindowTitleText == null ? "" : modelBase.WindowTitleText;
			_fileExportViewModel.ExecuteCompleted += OnFileExportCompleted;

		}

		/// <summary>
		/// Waits 100 ms, records the outcome under the lock, queues the UI changes on the
		/// dispatcher, then sets DialogResult, which triggers OnClosing.
		/// </summary>
		private void OnFileExportCompleted(bool isExecuteComplated, string warningTip)
		{
			Thread.Sleep(100);

			bool lockTaken = false;
			try
			{
				Monitor.Enter(_lcokIsComplete, ref lockTaken);
				// BeginInvoke only queues the work, so the panel may appear after the flag below
				// is already set.
				Application.Current.Dispatcher.BeginInvoke(new Action(() =>
				{
					CancelBtn.Visibility = Visibility.Hidden;
					WarningTipStackPanel.Visibility = Visibility.Visible;
					WarningTipTextBlock.Text = warningTip;
					WarningTipTextBlock.ToolTip = warningTip;
				}), null);

				_isExecuteComplated = true;
				_warningTip = warningTip;
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(_lcokIsComplete);
			}

			if (isExecuteComplated)
			{
				// With a non-empty warning, OnClosing cancels this first close attempt and clears
				// the warning, leaving the dialog open until a later close.
				this.DialogResult = true;
			}
			else
			{
				this.DialogResult = false;
				return;
			}
		}

		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Before completion, a close request cancels the operation and keeps the window open;
		/// completion later closes it through DialogResult.
		/// </summary>
		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(_lcokIsComplete, ref lockTaken);

				if (!_isExecuteComplated)
				{
					_fileExportViewModel.CancelExecute();
					e.Cancel = true;
				}
				else if (!string.IsNullOrWhiteSpace(_warningTip))
				{
					_warningTip = "";
					e.Cancel = true;
				}
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(_lcokIsComplete);
			}
			base.OnClosing(e);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			var connectionManager = PhoneModuleInterface.ConnectionManager;
			if (connectionManager != null)
			{
				connectionManager.ConnectionLosed += OnConnectionLosed;
			}
		}

		private void Window_Unloaded(object sender, RoutedEventArgs e)
		{
			var connectionManager = PhoneModuleInterface.ConnectionManager;
			if (connectionManager != null)
			{
				connectionManager.ConnectionLosed -= OnConnectionLosed;
			}

			_fileExportViewModel.ExecuteCompleted -= OnFileExportCompleted;
		}

		private void OnConnectionLosed(ConnectionDeviceAbstract device)
		{
			_fileExportViewModel.CancelExecute();
		}

		private void Window_ContentRendered(object sender, EventArgs e)
		{
				_fileExportViewModel.Execute();
		}

		private void IKnowBtn_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
