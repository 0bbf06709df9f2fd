/*
 * Binds the page to the shared GarbageInfor instance. When loaded, the page registers itself with
 * the phone management center and starts a pending garbage operation if a phone connection is
 * open.
 */
using System.Windows;
using System.Windows.Controls;

using Elvidor.PhoneManagementCenter;
using Elvidor.Phone;

namespace Elvidor.GarbageClean.Internal
{
    public partial class PageGarbage : Page
    {
        public PageGarbage()
        {
            this.InitializeComponent();
            this.DataContext = GarbageInfor.UniqueInstance;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            PagePhoneManagermentCenter.pageGabage = this;
            IPhoneConnection conntion = PhoneModuleInterface.GetOpenedConnection();
            // The start flag is cleared before the operation runs, so a later Loaded event does
            // not repeat it. Without an open connection the flag stays set for a later load.
            if (TopInitialStatus2._isStartGarbage && conntion != null)
            {
                TopInitialStatus2._isStartGarbage = false;
                GarbageInfor garbage = this.DataContext as GarbageInfor;
                garbage.OperateGarbage(false);
            }
        }
    }
}
