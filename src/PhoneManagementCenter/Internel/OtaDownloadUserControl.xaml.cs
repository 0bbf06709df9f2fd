/*
 * Code-behind for a WPF user control with no logic of its own beyond loading its XAML layout in
 * the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// OtaDownloadUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OtaDownloadUserControl : UserControl
    {
        public OtaDownloadUserControl()
        {
            InitializeComponent();
        }


    }
}
