/*
 * Code-behind for a user control that sets its DataContext to the OtaViewModel held by
 * ModuleInterface, so its XAML bindings resolve against that object.
 */
using System.Windows;
using System.Windows.Controls;


namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// OtaStatusUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class OtaStatusUserControl : UserControl
    {
        public OtaStatusUserControl()
        {
            InitializeComponent();
            this.DataContext = ModuleInterface.OtaViewModel;
        }
    }
}
