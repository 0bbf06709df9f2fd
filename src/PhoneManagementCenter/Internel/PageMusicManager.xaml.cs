/*
 * Code-behind for the music list page. It builds a PageMusciViewModel, makes it the DataContext,
 * and forwards each button, checkbox, menu and label event to a method on that view model.
 * Multi-item selection is delegated to a ListBoxSelectHelper, which gets the two item lists and
 * HandleSelectedItems as its callback. That callback mirrors the ListBox selection into each
 * PhoneMusic.IsChecked flag and into the view model's SelectedItemCount. Loading the page
 * refreshes the list, and unloading calls ManualDispose on the view model.
 */
using System;
using System.Collections.Generic;
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Elvidor.Helper;
using Elvidor.Phone;
using Elvidor.Statis;

namespace Elvidor.PhoneManagementCenter.Internel
{
    /// <summary>
    /// 音乐列表页面
    /// </summary>
    public partial class PageMusicManager : Page
    {
        /// <summary>
        /// Items of the newest selection; HandleSelectedItems marks these as selected and checked.
        /// </summary>
        private readonly List<ListBoxItem> _selectedItems = new List<ListBoxItem>();
        /// <summary>
        /// Selection applied on the previous HandleSelectedItems call, kept so it can be cleared
        /// before the new one is applied.
        /// </summary>
        private readonly List<ListBoxItem> _lastSelectedItems = new List<ListBoxItem>();
        PageMusciViewModel _viewModel;
        public PageMusicManager()
        {
            InitializeComponent();

            _viewModel = new PageMusciViewModel();

            DataContext = _viewModel;

             // The helper is not kept in a field; it is given the scroll viewer, list, panel, both
             // item lists and the callback.
             new ListBoxSelectHelper(scrollViewer,
                                    MusicList,
                                    sp,
                                    _selectedItems, 
                                    _lastSelectedItems,
                                    HandleSelectedItems);
        }

        void HandleSelectedItems()
        {
            // Clearing the old selection before applying the new one keeps SelectedItemCount exact
            // for items in both sets. For example, old {A,B} and new {B,C}: the count drops from 2
            // to 0, then rises to 2.
            _lastSelectedItems.ForEach(i =>
            {
                if (i != null)
                {
                    i.IsSelected = false;
                    var phoneMusic = i.Content as PhoneMusic;
                    if (phoneMusic != null)
                    {
                        if (phoneMusic.IsChecked)
                        {
                            // The count changes only when the flag really flips, so items
                            // unchecked elsewhere are not subtracted twice.
                            _viewModel.SelectedItemCount--;
                        }
                        phoneMusic.IsChecked = false;

                    }
                    // Re-run after each change so the select-all checkbox follows the current
                    // count.
                    _viewModel.ControlSelectedAllState();
                }
            });


            foreach (var item in _selectedItems)
            {
                if (item != null)
                {
                    item.IsSelected = true;
                    var phoneMusic = item.Content as PhoneMusic;
                    
                    if (phoneMusic != null)
                    {
                        // Increment only for items not yet checked, such as ones already ticked by
                        // their own checkbox.
                        if (!phoneMusic.IsChecked)
                        {
                            _viewModel.SelectedItemCount++;
                        }

                        phoneMusic.IsChecked = true;

                    }
                    _viewModel.ControlSelectedAllState();
                }
            }

            // The entries are copied, so later changes to _selectedItems do not alter this record
            // of the applied selection.
            _lastSelectedItems.Clear();
            _lastSelectedItems.AddRange(_selectedItems);
        }

       void CheckBoxClicked(object sender, RoutedEventArgs e)
       {
            CheckBox cb = (CheckBox)sender;
            // The row's PhoneMusic travels in the checkbox Tag; a non-PhoneMusic Tag becomes null
            // and is passed on as is.
            var phoneMusic = cb.Tag as PhoneMusic;
            _viewModel.CommandCheckBoxClk(phoneMusic);
       }


       void AllSelectedCkeckBoxClicked(object sender, RoutedEventArgs e)
       {
            CheckBox cb = (CheckBox)sender;
            bool selected = (bool)cb.IsChecked;
           _viewModel.CommandAllSelClk(selected);
       }

       void RefreshBtnClk(object sender, RoutedEventArgs e)
       {
            _viewModel.CommandRefresh();
            ModuleInterface.Action(18002, 1);
        }

        void DeleteMusicbtnClk(object sender, RoutedEventArgs e)
        {
            // Both delete paths ask for confirmation first; the string argument names the control
            // that started the delete.
            var result = MessageBoxUI.Show("确定删除选中的音乐吗？", "提示", MessageBoxButton.OKCancel);

            if (result == MessageBoxResult.OK)
            {
                _viewModel.CommandDeleteSelectMusic("TopDeleteBtn");
            }
        }

        void ExportBtnCkl(object sender, RoutedEventArgs e)
        {
            _viewModel.CommandExportSelectMusic("TopExportBtn");
        }

        void ImportLocalMusicBtnClk(object sender, RoutedEventArgs e)
        {
            _viewModel.CommandImportLocalMusic();
        }

        private void MusicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }

        void RightBtnExportClk(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            _viewModel.CommandExportSelectMusic("MenuExportBtn");
        }

        void RightBtnDeleteClk(object sender, RoutedEventArgs e)
        {
            MenuItem mi = (MenuItem)sender;
            var result = MessageBoxUI.Show("确定删除选中的音乐吗？", "提示", MessageBoxButton.OKCancel);
            
            if (result == MessageBoxResult.OK)
            {
                _viewModel.CommandDeleteSelectMusic("MenuDeleteBtn");
            }
        }

        void MouseRightBtnUp(object sender, MouseButtonEventArgs e)
        {
            Label l = (Label)sender;
            // The label's Tag carries the right-clicked row's PhoneMusic, which is handed to the
            // view model.
            var phoneMusic = l.Tag as PhoneMusic;
            _viewModel.SelectCurrentItemRightBtnClk(phoneMusic);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            ModuleInterface.Action(18001, 1);
            // Refresh runs on every load, so returning to the page reloads the music list.
            _viewModel.CommandRefresh();
        }

        void MusicItemClick(object sender, MouseButtonEventArgs e)
        {
            Label l = (Label)sender;

            var phoneMusic = l.Tag as PhoneMusic;

            // A left click on a row's label passes that row's PhoneMusic to the view model's
            // selection logic.
            _viewModel.CommandSelectItemChange(phoneMusic);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The view model stays the DataContext after disposal; a later load only calls
            // CommandRefresh on the same instance.
            _viewModel.ManualDispose();
        }
    }
}
