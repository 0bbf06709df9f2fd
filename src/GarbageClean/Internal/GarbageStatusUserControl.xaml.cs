/*
 * Hosts a status view bound to the shared GarbageInfor singleton, which is set as DataContext
 * right after the XAML loads.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elvidor.GarbageClean.Internal
{
    /// <summary>
    /// GarbageStatusUserControl.xaml 的交互逻辑
    /// </summary>
    public partial class GarbageStatusUserControl : UserControl
    {
        public GarbageStatusUserControl()
        {
            InitializeComponent();
            this.DataContext = GarbageInfor.UniqueInstance;
        }
    }
}
