/*
 * Code-behind for a WPF user control that adds no behaviour beyond its markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// OtaDownloadFinishUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OtaDownloadFinishUserControl : UserControl
    {
        public OtaDownloadFinishUserControl()
        {
            // Builds the control's element tree from its paired XAML.
            InitializeComponent();
        }
    }
}
