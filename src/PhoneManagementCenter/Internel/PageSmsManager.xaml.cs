/*
 * Backs the SMS management page: the constructor binds it to the SMS manager view model and logs a
 * statistic as soon as the page is constructed. A DocumentClicked event runs the view model's
 * DeleteSingleSmsCommand, and a helper searches the visual tree for a contact's list row.
 */
namespace Elvidor.PhoneManagementCenter.Internel
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Elvidor.Backup;

    /// <summary>
    /// SmsMangerControl 的交互页面
    /// </summary>
    public partial class PageSmsManager : Page
    {
        /// <summary>
        /// 功能模块：手机短信管理
        /// </summary>
        public PageSmsManager()
        {
            InitializeComponent();

            DataContext = PhoneManagementCenter.ModuleInterface.GetSmsManagerViewModelUniqueInstance();

            Elvidor.Statis.ModuleInterface.Action(25001, 1, 0, "", "");
        }

        /// <summary>
        /// 短信内容中点击了删除按钮：删除这条短信
        /// </summary>
        private void SmsDetail_DocumentClicked(object sender, RoutedEventArgs e)
        {
            SmsManagerViewModel viewModel = DataContext as SmsManagerViewModel;
            // The element that raised the routed event is passed on as the command parameter.
            viewModel.DeleteSingleSmsCommand.Execute(e.OriginalSource);
        }

        /// <summary>
        /// 根据指定的父对象查寻号码项在视图中对应的ListViewItem
        /// </summary>
        /// <param name="item">父对象</param>
        /// <param name="numberItem">号码项</param>
        /// <returns></returns>
        private static ListViewItem GetListViewItem(DependencyObject item, ContactItem numberItem)
        {
            if (numberItem == null)
            {
                return null;
            }

            ListViewItem listViewItem = null;
            if (item == null)
            {
                return null;
            }

            int count = 0;

            count = VisualTreeHelper.GetChildrenCount(item);
            for (int i = 0; i < count; i++)
            {
                DependencyObject it = VisualTreeHelper.GetChild(item, i);
                if (it != null)
                {
                    ListViewItem itemUI = it as ListViewItem;
                    if (itemUI != null)
                    {
                        ContactItem curNumberItem = itemUI.Tag as ContactItem;
                        // Rows match by ContactName, so when two contacts share a name, the first
                        // row in depth-first child order is returned. Null comes back when
                        // numberItem or item is null, or when nothing matches.
                        if (curNumberItem != null && curNumberItem.ContactName == numberItem.ContactName)
                        {
                            listViewItem = itemUI;
                            return listViewItem;
                        }
                    }
                }

                listViewItem = GetListViewItem(it, numberItem);
                if (listViewItem != null)
                {
                    break;
                }
            }

            return listViewItem;
        }
    }
}
