/*
 * Dialog shown when a target folder already exists, letting the user merge the folders or cancel.
 * A check box sets a flag that the caller reads after the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Elvidor.View
{
    /// <summary>
    /// FolderExistedPromptWindow.xaml 的交互逻辑
    /// </summary>
    public partial class FolderExistedPromptWindow : Window
    {
        public FolderCopyOperation OperationIndex { get; private set; }

        public bool IsExecuteSameOperation { get; private set; }

        /// <summary>
        /// Closing the window without pressing a button leaves CancelCopy as the result, and the
        /// check-box flag starts true.
        /// </summary>
        public FolderExistedPromptWindow(WindowType windowType = WindowType.CopyWindow)
        {
            this.InitializeComponent();

            IsExecuteSameOperation = true;
            OperationIndex = FolderCopyOperation.CancelCopy;
            _windowType = windowType;
        }

        private void CombineButton_Click(object sender, RoutedEventArgs e)
        {
            OperationIndex = FolderCopyOperation.CombineFolder;
            Close();
        }

        private void CancelCopyButton_Click(object sender, RoutedEventArgs e)
        {
            OperationIndex = FolderCopyOperation.CancelCopy;
            Close();
        }

        private void checkBox1_Click(object sender, RoutedEventArgs e)
        {
            var chk = sender as CheckBox;
            // IsChecked is nullable, so an indeterminate state matches neither test and leaves the
            // flag unchanged.
            if (chk.IsChecked == false)
            {
                IsExecuteSameOperation = false;
            }
            if (chk.IsChecked == true)
            {
                IsExecuteSameOperation = true;
            }
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // For a move, the title and the cancel button text are replaced with move wording once
            // the window has loaded.
            if (_windowType == WindowType.MoveWindow)
            {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    Title = "移动文件";
                    CancelCopyButton.Content = "不要移动";
                }));;
            }    
        }
        private WindowType _windowType;
    }
}
