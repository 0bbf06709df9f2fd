using System.Windows;

namespace Elvidor.Backup.Internal
{
    /// <summary>
    /// 开启自动备份前的确认提示，确定时DialogResult为true
    /// </summary>
    public partial class AutoBackupPromptWnd : Window
    {
        public AutoBackupPromptWnd()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
