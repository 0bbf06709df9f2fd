/*
 * Code-behind for a WPF user control whose constructor loads its XAML layout and does nothing
 * else.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Google.ProtocolBuffers;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// OtaUploadUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OtaUploadUserControl : UserControl
    {
        public OtaUploadUserControl()
        {
            // Creates the elements declared in the markup.
            InitializeComponent();
        }
    }
}
