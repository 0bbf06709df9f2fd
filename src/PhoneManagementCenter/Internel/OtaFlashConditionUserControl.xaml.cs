/*
 * Code-behind for a WPF user control whose content comes entirely from its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// OtaFlashConditionUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OtaFlashConditionUserControl : UserControl
    {
        public OtaFlashConditionUserControl()
        {
            // Creates the visual tree declared in the paired XAML.
            InitializeComponent();
        }
    }
}
