using System.Windows;

namespace Elvidor.MainWindowImpl
{
    /// <summary>
    /// 退出程序时还有未完成的任务，提示用户确认；DialogResult为true表示仍然退出
    /// </summary>
    public partial class PromptWhenClientClosed : Window
    {
        private int _counter;

        public PromptWhenClientClosed()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 未完成的任务数
        /// </summary>
        public int Counter
        {
            get { return _counter; }
            set
            {
                _counter = value;
                this.PromptText.Text = string.Format("还有{0}个任务未完成，退出后这些任务将被中断。确定要退出吗？", value);
            }
        }

        private void ExitButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
