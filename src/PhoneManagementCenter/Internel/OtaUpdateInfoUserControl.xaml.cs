/*
 * Code-behind for a WPF user control whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// OtaUpdateInfoUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OtaUpdateInfoUserControl : UserControl
    {
        public OtaUpdateInfoUserControl()
        {
            InitializeComponent();
        }
    }
}
