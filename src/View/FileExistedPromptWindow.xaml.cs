/*
 * Asks the user what to do when a copy or move target already exists, and exposes the answer
 * through two properties that the caller reads after the window closes. Each button stores a
 * CopyOperation value and closes the window. The check box decides whether that choice should
 * repeat for later conflicts. Closing by any other means leaves the constructor defaults of
 * CancelCopy and repeat-enabled. On load, the button texts are switched to move wording when
 * needed, and replace is disabled when source and target share a directory.
 */
using System;
using System.Windows;
using System.Windows.Controls;



namespace Elvidor.View
{
    /// <summary>
    /// FileExistedPrompt.xaml 的交互逻辑
    /// </summary>
    public partial class FileExistedPromptWindow : Window
    {
        /// <summary>
        /// When true, the replace button is disabled on load.
        /// </summary>
        bool _isSameDirectory = false;

        /// <summary>
        /// MoveWindow swaps the button texts to move wording; any other value keeps the copy texts
        /// from the XAML.
        /// </summary>
        WindowType _windowType;

        /// <summary>
        /// The user's choice; it is only meaningful after the window has closed.
        /// </summary>
        public CopyOperation OperationIndex
        {
            get;
            private set;
        }

        /// <summary>
        /// When true, the caller may reuse OperationIndex for later conflicts without asking again.
        /// </summary>
        public bool IsExecuteSameOperation
        {
            get;
            private set;
        }


        /// <summary>
        /// 重载构造函数
        /// </summary>
        /// <param name="isSameDirectory">当获取的参数中有一样的目录时该字段为true，否则该字段为false</param>
        public FileExistedPromptWindow(bool isSameDirectory = false, WindowType windowType = WindowType.CopyWindow)
        {
            this.InitializeComponent();
            // These defaults stand if the window is closed without pressing a button: the copy is
            // cancelled and the choice repeats.
            this.IsExecuteSameOperation = true;
            this.OperationIndex = CopyOperation.CancelCopy;
            _isSameDirectory = isSameDirectory;
            _windowType = windowType;
        }

        /// <summary>
        /// 当点击覆盖且复制之后将复制命令设为Copy，关闭窗口
        /// </summary>
        /// <param name="sender">button1</param>
        /// <param name="e">button1触发的消息</param>
        private void CopyAndReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            this.OperationIndex = CopyOperation.CopyAndReplace;
            this.Close();
        }

        /// <summary>
        /// 当点击不复制之后将复制命令设为cancel，关闭窗口
        /// </summary>
        /// <param name="sender">button2</param>
        /// <param name="e">button2触发的消息</param>
        private void CancelCopyButton_Click(object sender, RoutedEventArgs e)
        {
            this.OperationIndex = CopyOperation.CancelCopy;
            this.Close();
        }

        /// <summary>
        /// 当点击复制但保留两个文件时，将复制目录设为remain，关闭窗口
        /// </summary>
        /// <param name="sender">button3</param>
        /// <param name="e">button3触发的消息</param>
        private void CopyAndRetaiTwoFileButton_Click(object sender, RoutedEventArgs e)
        {
            this.OperationIndex = CopyOperation.CopyAndRemainBoth;
            this.Close();

        }

        private void checkBox1_Checked(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// 进行文件保存的click事件
        /// </summary>
        /// <param name="sender">Checkbox</param>
        /// <param name="e">checkbox触发的消息</param>
        private void checkBox1_Click(object sender, RoutedEventArgs e)
        {
            CheckBox chkbox = sender as CheckBox;
            // A null IsChecked (indeterminate) matches neither test, so the previous value is
            // kept.
            if (chkbox.IsChecked == false)
            {
                this.IsExecuteSameOperation = false;
            }
            if (chkbox.IsChecked == true)
            {
                this.IsExecuteSameOperation = true;
            }

        }

        /// <summary>
        /// 当移动文件时将把界面信息更改
        /// </summary>
        /// <param name="sender">对应控件触发的事件</param>
        /// <param name="e">对应控件触发的消息</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs synchronously on the dispatcher, so the labels have changed before the handler
            // returns.
            if (_windowType == WindowType.MoveWindow)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Title = "移动文件";
                    CopyAndReplaceBtn.Content = "移动和替换";
                    CancelCopyButton.Content = "不要移动";
                    CopyAndRetaiTwoFileButton.Content = "移动但保留这两个文件";
                }));
            }

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (_isSameDirectory == true)
                {
                    // Presumably replacing a file with itself is not offered; the other two
                    // choices stay available.
                    CopyAndReplaceBtn.IsEnabled = false;
                }
            }));
        }
    }
}
