/*
 * Code-behind for a WPF video management page. It takes a view model from ModuleInterface, makes
 * it the page's DataContext, and forwards button, checkbox, menu and mouse events to that view
 * model's commands. Two ListBoxSelectHelper instances, one for the phone list and one for the
 * WeChat list, each get a pair of item lists and a callback. The callback mirrors the current
 * ListBoxItem selection into each PhoneVedio's IsChecked flag and into the view model's
 * SelectedItemCount. Loading the page subscribes to the view model's video-type change action and
 * unloading removes it, and that handler switches which of the two scroll viewers is visible.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;

using Elvidor.Phone;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// 视频管理页面
    /// </summary>
    public partial class PageVideoManager : Page
    {
        private PageVideoViewModel _viewModel;

        /// <summary>
        /// The phone list's select helper receives both _selectedItems and _lastSelectedItems. The
        /// handler treats the first as the current selection and the second as its own snapshot of
        /// the previous one, so the two must stay separate list instances: if they were the same
        /// list, Clear would empty the selection before AddRange.
        /// </summary>
        private List<ListBoxItem> _selectedItems = new List<ListBoxItem>();
        private List<ListBoxItem> _lastSelectedItems = new List<ListBoxItem>(); // 最后一次选中的items

        /// <summary>
        /// Meipai current/previous pair, used the same way by HandleMeipaiSelectedItems.
        /// </summary>
        private List<ListBoxItem> _meipaiSelectedItems = new List<ListBoxItem>();
        private List<ListBoxItem> _meipaiLastSelectedItems = new List<ListBoxItem>(); // 最后一次选中的items

        private List<ListBoxItem> _weChatSelectedItems = new List<ListBoxItem>();
        /// <summary>
        /// WeChat current/previous pair, shared with the WeChat list's select helper and read by
        /// HandleWeChatSelectedItems.
        /// </summary>
        private List<ListBoxItem> _weChatLstSelectedItems = new List<ListBoxItem>();

        /// <summary>
        /// Meipai original current/previous pair, read by HandleMeipaiOriginalSelectedItems.
        /// </summary>
        private List<ListBoxItem> _meipaiOriginalSelectedItems = new List<ListBoxItem>();
        private List<ListBoxItem> _meipaiOriginalLastSelectedItems = new List<ListBoxItem>();

        public PageVideoManager()
        {
            InitializeComponent();

            _viewModel = ModuleInterface.GetVideoViewModelUniqueInstance();

            this.DataContext = _viewModel;

            // The helpers are not stored. Each one gets its scroll viewer, list box and panel, the
            // two lists it shares with the page, and the callback that applies a selection.
            new Elvidor.Helper.ListBoxSelectHelper(scrollViewer, videoList, sp, _selectedItems, _lastSelectedItems, HandlePhoneVideoSelectedItems, false);
            new Elvidor.Helper.ListBoxSelectHelper(wechatScrollViewer, wechatVideoList, wechatSp, _weChatSelectedItems, _weChatLstSelectedItems, HandleWeChatSelectedItems, false);
        }

        /// <summary>
        /// Applies a new phone-list selection in two passes. First, every previously selected item
        /// is deselected and unchecked, and SelectedItemCount is decremented only if that item was
        /// checked. Then every current item is selected and checked, and the count is incremented
        /// only if it was unchecked. Example: previous {A,B} both checked, current {B,C}, count 2.
        /// Pass one gives count 0, and pass two checks B and C for count 2. Each item's Content
        /// must be a PhoneVedio.
        /// </summary>
        private void HandlePhoneVideoSelectedItems()
        {
            _lastSelectedItems.ForEach(i =>
                {
                    i.IsSelected = false;
                    PhoneVedio vedio = i.Content as PhoneVedio;
                    if (vedio.IsChecked)
                    {
                        _viewModel.SelectedItemCount -= 1;
                    }
                    vedio.IsChecked = false;
                    // The select-all state is refreshed after every single item change, not once
                    // at the end.
                    _viewModel.ControlSelectedAllState();
                });

            foreach (ListBoxItem i in _selectedItems)
            {
                i.IsSelected = true;
                PhoneVedio vedio = i.Content as PhoneVedio;
                if (!vedio.IsChecked)
                {
                    _viewModel.SelectedItemCount += 1;
                }
                vedio.IsChecked = true;

                _viewModel.ControlSelectedAllState();
            }

            // The snapshot is refreshed only after both passes, so the next call unchecks exactly
            // these items. AddRange copies the references, so later changes the helper makes to
            // _selectedItems do not alter the snapshot.
            _lastSelectedItems.Clear();
            _lastSelectedItems.AddRange(_selectedItems);
        }

        /// <summary>
        /// Same two-pass logic as HandlePhoneVideoSelectedItems, applied to the Meipai lists. It
        /// adjusts the same SelectedItemCount as the other handlers.
        /// </summary>
        private void HandleMeipaiSelectedItems()
        {
            _meipaiLastSelectedItems.ForEach(i =>
            {
                i.IsSelected = false;
                PhoneVedio vedio = i.Content as PhoneVedio;
                if (vedio.IsChecked)
                {
                    _viewModel.SelectedItemCount -= 1;
                }
                vedio.IsChecked = false;
                _viewModel.ControlSelectedAllState();
            });

            foreach (ListBoxItem i in _meipaiSelectedItems)
            {
                i.IsSelected = true;
                PhoneVedio vedio = i.Content as PhoneVedio;
                if (!vedio.IsChecked)
                {
                    _viewModel.SelectedItemCount += 1;
                }
                vedio.IsChecked = true;

                _viewModel.ControlSelectedAllState();
            }

            _meipaiLastSelectedItems.Clear();
            _meipaiLastSelectedItems.AddRange(_meipaiSelectedItems);
        }

        /// <summary>
        /// Same two-pass logic, applied to the Meipai original lists and the shared
        /// SelectedItemCount.
        /// </summary>
        private void HandleMeipaiOriginalSelectedItems()
        {
            _meipaiOriginalLastSelectedItems.ForEach(i =>
            {
                i.IsSelected = false;
                PhoneVedio vedio = i.Content as PhoneVedio;
                if (vedio.IsChecked)
                {
                    _viewModel.SelectedItemCount -= 1;
                }
                vedio.IsChecked = false;
                _viewModel.ControlSelectedAllState();
            });

            foreach (ListBoxItem i in _meipaiOriginalSelectedItems)
            {
                i.IsSelected = true;
                PhoneVedio vedio = i.Content as PhoneVedio;
                if (!vedio.IsChecked)
                {
                    _viewModel.SelectedItemCount += 1;
                }
                vedio.IsChecked = true;

                _viewModel.ControlSelectedAllState();
            }

            _meipaiOriginalLastSelectedItems.Clear();
            _meipaiOriginalLastSelectedItems.AddRange(_meipaiOriginalSelectedItems);
        }

        /// <summary>
        /// Same two-pass logic, applied to the WeChat lists that were handed to the second select
        /// helper in the constructor.
        /// </summary>
        private void HandleWeChatSelectedItems()
        {
            _weChatLstSelectedItems.ForEach(i =>
               {
                   i.IsSelected = false;
                   PhoneVedio vedio = i.Content as PhoneVedio;
                   if (vedio.IsChecked)
                   {
                       _viewModel.SelectedItemCount -= 1;
                   }
                   vedio.IsChecked = false;

                   _viewModel.ControlSelectedAllState();
               });

            foreach (ListBoxItem i in _weChatSelectedItems)
            {
                i.IsSelected = true;
                PhoneVedio vedio = i.Content as PhoneVedio;
                if (!vedio.IsChecked)
                {
                    _viewModel.SelectedItemCount += 1;
                }
                vedio.IsChecked = true;

                _viewModel.ControlSelectedAllState();
            }

            _weChatLstSelectedItems.Clear();
            _weChatLstSelectedItems.AddRange(_weChatSelectedItems);
        }

        /// 功能描述: 全选checkbox的Click事件
        /// 参数：
        ///    sender -> 全选checkbox元素
        ///    e -> 事件参数
        /// 返回值: void 
        private void SelAllCheckBoxClk(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            // IsChecked is a nullable bool and this cast throws if it is null, so the checkbox
            // must not be in its indeterminate state when clicked.
            bool isSelAll = (bool)checkBox.IsChecked;

            _viewModel.CommandAllSelClk(isSelAll);
        }

        /// 功能描述: 选择Checkbox的单击事件
        /// 参数：
        ///    sender -> Checkbox元素
        ///    e -> 事件参数
        /// 返回值: void 
        private void CheckBoxClk(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = (CheckBox)sender;
            // The clicked video is read from the checkbox's Tag. A Tag that is not a PhoneVedio
            // reaches the view model as null.
            PhoneVedio video = checkBox.Tag as PhoneVedio;

            _viewModel.CommandCheckBoxClk(video);
        }

        /// 功能描述: 刷新按钮Click事件方法
        /// 参数：
        ///    sender -> 按钮元素
        ///    e -> 事件参数
        /// 返回值: void 
        private void RefreshBtnClk(object sender, RoutedEventArgs e)
        {
            _viewModel.CommandRefresh();
        }

        /// 功能描述: 删除按钮的Click事件
        /// 参数：
        ///    sender -> 按钮元素
        ///    e -> 事件参数
        /// 返回值: void 
        private void DeleteVedioBtnClk(object sender, RoutedEventArgs e)
        {
            // The delete runs only when the result is OK; any other result does nothing. The
            // string passed tells the view model that the top button started the delete.
            MessageBoxResult result = MessageBoxUI.Show("确定删除选中的视频吗？", "提示", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                _viewModel.CommandDeleteSelectVedio("TopDeleteBtn");
            }
        }

        /// 功能描述: 导出按钮的Click事件方法
        /// 参数：
        ///    sender -> 按钮元素
        ///    e -> 事件参数
        /// 返回值: void 
        private void ExportVedioBtnClk(object sender, RoutedEventArgs e)
        {
            // Export asks for no confirmation. The string names the top button as the source, as
            // opposed to "MenuExportBtn" from the context menu.
            _viewModel.CommandExportSelectVedio("TopExportBtn");
        }

        /// 功能描述: 导入按钮的Click事件
        /// 参数：
        ///    sender -> 按钮元素
        ///    e -> 事件参数
        /// 返回值: void 
        private void ImportVedioBtnClk(object sender, RoutedEventArgs e)
        {
            _viewModel.CommandImportLocalVedio();
        }

        /// 功能描述：视频内容的MouseLeftButtonDown事件
        /// 参数: 
        ///     sender -> 视频内容元素
        ///     e -> 事件参数
        /// 返回值: void
        private void OnMouseLeftButtonDown(Object sender, MouseButtonEventArgs e)
        {
            Canvas canvas = (Canvas)sender;
            // As with the checkbox handler, the video comes from the Canvas's Tag.
            PhoneVedio video = canvas.Tag as PhoneVedio;

            _viewModel.OnCommandVideoItemClick(video);
        }

        /// 功能描述： 右键菜单导出视频的Click事件
        /// 参数： 
        ///    sender -> 右键菜单元素
        ///    e -> 事件参数
        /// 返回值: void
        private void RightBtnExportClk(Object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            Object tag = menuItem.Tag;

            _viewModel.CommandExportSelectVedio("MenuExportBtn");
        }

        /// 功能描述： 右键菜单删除视频的Click事件
        /// 参数： 
        ///    sender -> 右键菜单元素
        ///    e -> 事件参数
        /// 返回值: void
        private void RightBtnDeleteClk(Object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            Object tag = menuItem.Tag;

            // Same confirmation as the top delete button, but the request is tagged
            // "MenuDeleteBtn".
            MessageBoxResult result = MessageBoxUI.Show("确定删除选中的视频吗？", "提示", MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                _viewModel.CommandDeleteSelectVedio("MenuDeleteBtn");
            }
        }

        /// 功能描述: 鼠标右键按键抬起的事件
        /// 参数:
        ///    sender -> 视频内容元素
        ///    e -> 事件参数
        /// 返回值: 
        private void OnMouseRightBtnUp(Object sender, MouseButtonEventArgs e)
        {
            Canvas canvas = (Canvas)sender;
            PhoneVedio video = canvas.Tag as PhoneVedio;
            // Hands the right-clicked video to the view model. The menu's export and delete
            // handlers pass no video themselves and act on the view model's selection.
            _viewModel.SelectCurrentItemRightBtnClk(video);
        }

        // 统计监控
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Reports a page-level action of type InternelManageAction with a zero value and empty
            // strings.
            Statis.ModuleInterface.Action((int)StatisticType.InternelManageAction,
              (int)StatisticActionType.Action, 0, "", "");

            // Subscribing here and removing in Page_Unloaded keeps one subscription per load. The
            // immediate call applies the current type without waiting for a change.
            _viewModel.CurVideoTypeChangedAction += ChangedCurSelection;
            ChangedCurSelection();
        }

        /// 功能描述: 当前视频类型改变时选中状态控制
        /// 参数： void
        /// 返回值：void
        private void ChangedCurSelection()
        {
            // The two Meipai types return before visibility is touched, so whichever viewer was
            // shown stays shown.
            if (_viewModel.CurVideoType == VideoType.MeipaiOriginalVideo)
                return;

            if (_viewModel.CurVideoType == VideoType.MeipaiVideo)
                return;


            // MobileVideo shows the phone viewer. Every other type that gets this far, such as
            // WechatVideo, shows the WeChat viewer.
            if (_viewModel.CurVideoType == VideoType.MobileVideo)
            {
                wechatScrollViewer.Visibility = Visibility.Collapsed;
                scrollViewer.Visibility = Visibility.Visible;
            }
            else
            {
                scrollViewer.Visibility = Visibility.Collapsed;
                wechatScrollViewer.Visibility = Visibility.Visible;
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes the handler added in Page_Loaded, so a later load adds exactly one again.
            _viewModel.CurVideoTypeChangedAction -= ChangedCurSelection;
        }

        /// <summary>
        /// Each radio handler sets the type on the view model, refreshes its select-all state, and
        /// logs a VedioManage action whose text is the enum name, for example "MobileVideo".
        /// </summary>
        private void GeneralVideoRadioButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SetCurVideoType(VideoType.MobileVideo);
            _viewModel.ControlSelectedAllState();

            Statis.ModuleInterface.Action((int)StatisticType.VedioManage,
                                (int)StatisticActionType.Action, 0, VideoType.MobileVideo.ToString(), null);
        }

        private void MeipaiVideoRadioButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SetCurVideoType(VideoType.MeipaiVideo);
            _viewModel.ControlSelectedAllState();

            Statis.ModuleInterface.Action((int)StatisticType.VedioManage,
                                (int)StatisticActionType.Action, 0, VideoType.MeipaiVideo.ToString(), null);
        }

        private void WechatVideoRadioButton_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.SetCurVideoType(VideoType.WechatVideo);
            _viewModel.ControlSelectedAllState();

            Statis.ModuleInterface.Action((int)StatisticType.VedioManage,
                                (int)StatisticActionType.Action, 0, VideoType.WechatVideo.ToString(), null);
        }

        private void MeipaiOriginalVideoRadioButton_Click(object sender, RoutedEventArgs e)
        {
            // The type is set before ControlSelectedAllState runs, so the select-all state is
            // refreshed after the switch to the new type.
            _viewModel.SetCurVideoType(VideoType.MeipaiOriginalVideo);
            _viewModel.ControlSelectedAllState();

            Statis.ModuleInterface.Action((int)StatisticType.VedioManage,
                                (int)StatisticActionType.Action, 0, VideoType.MeipaiOriginalVideo.ToString(), null);
        }
    }
}
