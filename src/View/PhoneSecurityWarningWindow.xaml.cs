using System.Windows;

namespace Elvidor.View
{
    /// <summary>
    /// Interaction logic for PhoneSecurityWarningWindow.xaml
    /// </summary>
    public partial class PhoneSecurityWarningWindow : Window
    {
        public PhoneSecurityWarningWindow()
        {
            InitializeComponent();
        }
    }
}
