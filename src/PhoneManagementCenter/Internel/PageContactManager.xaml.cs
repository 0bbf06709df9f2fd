/*
 * Drives the contact management page: list clicks toggle a contact's Selected flag and show its
 * read-only details, and the Edit and Save buttons switch between the detail panel and the edit
 * panel, handing the edited texts to the view model. The view model's FocusSelectedItem event is
 * subscribed on Loaded and removed on Unloaded, so the page reacts to it only while shown. Save
 * stays disabled unless name and phone are both filled, and PhoneNum_PreviewTextInput drops typed
 * text that is not all digits. User actions are reported through
 * Elvidor.Statis.ModuleInterface.Action.
 */
namespace Elvidor.PhoneManagementCenter.Internel
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    public partial class PageContactManager : Page
    {
        /// <summary>
        /// 联系人视图模型
        /// </summary>
        private ContactManagerViewModel _contactMangerViewModel;

        /// <summary>
        /// 功能Ink：联系人数据管理
        /// </summary>
        public PageContactManager()
        {
            this.InitializeComponent();
            _contactMangerViewModel = ModuleInterface.GetContactViewModelUniqueInstance();
            this.DataContext = _contactMangerViewModel;
        }

        /// <summary>
        /// 设置默认选中项
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="index"></param>
        private void _contactMangerViewModel_FocusSelectedItem(ContactItem obj, int index)
        {
            // The obj argument is ignored and only index picks the row. Dispatcher.Invoke runs the
            // update synchronously on the UI thread, so the view model may raise the event from
            // another thread. SelectedIndex is set first because ScrollIntoView then reads the
            // newly selected item.
            System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                ContactInfoListView.SelectedIndex = index;
                ContactInfoListView.ScrollIntoView(this.ContactInfoListView.SelectedItem);
            }));
        }

        /// <summary>
        /// 根据指定的父对象查寻文件项在视图中对应的ListViewItem
        /// </summary>
        /// <param name="item">父对象</param>
        /// <param name="fileItem">文件项</param>
        /// <returns></returns>
        private static System.Windows.Controls.ListViewItem GetListViewItem(DependencyObject item, ContactItem fileItem)
        {
            if (fileItem == null)
            {
                return null;
            }

            ListViewItem listViewItem = null;
            if (item == null) return null;

            int count = 0;

            count = VisualTreeHelper.GetChildrenCount(item);
            // Depth-first search of the visual tree below item. Every child is descended into,
            // including ListViewItems that did not match, and the first match in child order is
            // returned.
            for (int i = 0; i < count; i++)
            {
                DependencyObject it = VisualTreeHelper.GetChild(item, i);
                if (it != null)
                {
                    ListViewItem itemUI = it as ListViewItem;
                    if (itemUI != null)
                    {
                        ContactItem curFileItem = itemUI.Tag as ContactItem;
                        // Rows match by RecordId rather than by reference, so a different
                        // ContactItem object for the same record still finds its row.
                        if (curFileItem != null && curFileItem.PhoneContactEntity.RecordId == fileItem.PhoneContactEntity.RecordId)
                        {
                            listViewItem = itemUI;
                            return listViewItem;
                        }
                    }
                }
                listViewItem = GetListViewItem(it, fileItem);
                if (listViewItem != null) break;
            }

            return listViewItem;
        }

        #region 联系人列表事件处理

        /// <summary>
        /// 选中或取消所有文件项
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void SelecteAllFileitem_Clicked(object sender, RoutedEventArgs e)
        {
            CheckBox chb = sender as CheckBox;
            if (chb == null)
            {
                return;
            }

            Elvidor.Statis.ModuleInterface.Action(24002, 1, 0, "SelecteAllCheckBox", chb.IsChecked == true ? "True" : "False");
            // A three-state box whose IsChecked is null matches neither branch, so the selection
            // is left unchanged, although the statistic above logs it as False.
            if (chb.IsChecked == true && (bool)chb.IsChecked)
            {
                _contactMangerViewModel.SetFileInfoListViewSelected(true);
            }
            else if (chb.IsChecked == false && (bool)!chb.IsChecked)
            {
                _contactMangerViewModel.SetFileInfoListViewSelected(false);
            }
        }

        /// <summary>
        /// 点择列表项则显示右侧联系人信息详情
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void ListSelChecked(object sender, MouseButtonEventArgs e)
        {
            ListView lv = sender as ListView;

            ContactItem fileItem = lv.SelectedItem as ContactItem;
            if (fileItem != null)
            {
                // Each click flips the item's Selected flag, so clicking the same contact twice
                // selects and then deselects it.
                fileItem.Selected = !fileItem.Selected;
                ContactDetailShowSP.Visibility = Visibility.Visible;
                ContactDetailEditSP.Visibility = Visibility.Collapsed;
                _contactMangerViewModel.SelectedChanged(fileItem);
            }

            // Resetting to -1 leaves no ListView selection behind, so the chosen state lives only
            // in ContactItem.Selected, and the next click again yields the clicked item as
            // SelectedItem.
            lv.SelectedIndex = -1;
        }

        /// <summary>
        /// 编辑按钮点击事件
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(24002, 1, 0, "EditButton", "");
            ContactDetailShowSP.Visibility = Visibility.Collapsed;
            ContactDetailEditSP.Visibility = Visibility.Visible;

            // The caret is moved to the end so typing continues after the existing name. An empty
            // box needs no caret move.
            NameEditTextBox.Focus();
            if (!string.IsNullOrEmpty(NameEditTextBox.Text))
            {
                NameEditTextBox.SelectionStart = NameEditTextBox.Text.Length;
            }

            // Re-evaluated at once because the name or phone may already be empty when editing
            // starts.
            UpdateSaveBtnState();
        }

        /// <summary>
        /// 保存按钮点击事件
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(24002, 1, 0, "SaveButton", "");
            ContactDetailShowSP.Visibility = Visibility.Visible;
            ContactDetailEditSP.Visibility = Visibility.Collapsed;
            // No checks happen here. Save can only be clicked while UpdateSaveBtnState sees a
            // non-empty name and phone, and the other number may be empty.
            _contactMangerViewModel.EditCurSelContect(this.NameEditTextBox.Text, this.PhoneNumTextBox.Text, this.OtherNumTextBox.Text);
        }

        /// <summary>
        /// 页面加载完成之后加载数据
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void This_Page_Loaded(object sender, RoutedEventArgs e)
        {
            Elvidor.Statis.ModuleInterface.Action(24001, 1, 0, "", "");
            // Subscribing before SelectDefaultSelectedItme lets any FocusSelectedItem raised
            // during that call reach this page. Removing the handler in This_Page_Unloaded keeps
            // repeated loads from subscribing twice.
            _contactMangerViewModel.FocusSelectedItem += _contactMangerViewModel_FocusSelectedItem;

            // 加载后选择第一个
            _contactMangerViewModel.SelectDefaultSelectedItme();
        }

        /// <summary>
        /// 页面卸载事件
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void This_Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _contactMangerViewModel.FocusSelectedItem -= _contactMangerViewModel_FocusSelectedItem;
            _contactMangerViewModel.DefualtSelectedContactItem = null;
        }

        /// <summary>
        /// 检测文本框变化并根据结果更新保存按钮状态
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            UpdateSaveBtnState();
        }

        /// <summary>
        /// 更新保存按钮状态
        /// </summary>
        private void UpdateSaveBtnState()
        {
            // For example, name "A" with phone "" disables Save, and name "A" with phone "138"
            // enables it. The IsEnabled checks avoid setting the property to the value it already
            // has.
            if (string.IsNullOrEmpty(NameEditTextBox.Text) || string.IsNullOrEmpty(PhoneNumTextBox.Text))
            {
                if (SaveButton.IsEnabled)
                {
                    SaveButton.IsEnabled = false;
                }
            }
            else
            {
                if (!SaveButton.IsEnabled)
                {
                    SaveButton.IsEnabled = true;
                }
            }
        }

        #region 屏蔽手机号非数字输入

        /// <summary>
        /// 输入事件
        /// </summary>
        /// <param name="sender">触发者</param>
        /// <param name="e">事件参数</param>
        private void PhoneNum_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the input before it reaches the TextBox. For
            // example, "5" passes, while "5a" is rejected.
            if (!isNumberic(e.Text))
            {
                e.Handled = true;
                return;
            }
            e.Handled = false;
        }

        /// <summary>
        /// 判断字符串是否为数字
        /// </summary>
        /// <param name="_string">待判断的字符串</param>
        /// <returns>true表明是数字</returns>
        public static bool isNumberic(string _string)
        {
            if (string.IsNullOrEmpty(_string))
            {
                return false;
            }

            foreach (char c in _string)
            {
                // Char.IsDigit accepts any Unicode decimal digit, not only ASCII 0 to 9. One
                // non-digit anywhere fails the whole string, and an empty or null string is also
                // rejected.
                if (!Char.IsDigit(c))
                    return false;
            }

            return true;
        }

        #endregion

        #endregion
    }
}
