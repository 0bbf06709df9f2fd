/*
 * Hosts the OTA page. Its DataContext is ModuleInterface.OtaViewModel, and Loaded stores the page
 * in the static PagePhoneManagermentCenter.pageOta field. The backup button logs a statistic and
 * then passes the button to the home view model's backup handler.
 */
namespace Elvidor.PhoneManagementCenter.Internel
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// PageOtaManager.xaml 的交互逻辑
    /// </summary>
    public partial class PageOtaManager : Page
    {
        public PageOtaManager()
        {
            InitializeComponent();
            this.DataContext = ModuleInterface.OtaViewModel;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            PagePhoneManagermentCenter.pageOta = this;
        }

        private void BackupBtnClick(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(11012, 1, 0, "", "");
            Elvidor.Local.Internal.PageHomeViewModel.UniqueInstance.OnBackUpClicked(BackupBtn);
        }
    }
}
