/*
 * Code-behind for a WPF page that shows phone photos in three lists (mobile, snapshot, other), all
 * bound to the PhotoViewModel from UniqueInstance. The checkbox, click and right-click handlers
 * set each Photo's IsChecked flag and then call CheckStatus, so the view model can recompute its
 * selection state. Page_Loaded creates the ListBoxSelectHelper1 instances and hooks each list's
 * ScrollViewer, and Page_Unloaded unhooks them. The view model reads and resets the scroll
 * position of the list for its current PhotoType through two delegates set in the constructor.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Elvidor.Phone;

using System.Windows.Media;
using Elvidor.Statis;
using System.Windows.Media.Effects;
using Elvidor.PhotoManage;
using Elvidor.Helper;
using System.Windows.Threading;


namespace Elvidor.PhoneManagementCenter.Internel
{
    public partial class PagePhotoManager : Page
    {
        private PhotoViewModel _viewModel;
        /// <summary>
        /// Created only in Page_Loaded, so they are null until then; Image_MouseDown resets all
        /// three on a double-click.
        /// </summary>
        private ListBoxSelectHelper1 _lsMobile, _lsSnapshot, _lsOthers;
        public PagePhotoManager()
        {
            InitializeComponent();
            _viewModel = PhotoViewModel.UniqueInstance;
            this.DataContext = _viewModel;
            _viewModel.IsPreview = false;
            // The view model calls back through these delegates rather than holding the page; each
            // call looks up the ScrollViewer again at that moment.
            _viewModel.GetScrollValue = GetScrollValue;
            _viewModel.ResetScrollValue = ResetScrollValue;
        }

        private void ck_Selected_Click(object sender, RoutedEventArgs e)
        {
            CheckBox ck = sender as CheckBox;
            var tag = ck.Tag;
            // The whole condition reduces to IsChecked == true, so a null (indeterminate) state
            // counts as unchecked; the Tag must hold a Photo.
            if (ck.IsChecked == true && ck.IsChecked != null && ck.IsChecked.Value)
            {
                (ck.Tag as Elvidor.Phone.Photo).IsChecked = true;
            }
            else
            {
                (ck.Tag as Elvidor.Phone.Photo).IsChecked = false;
            }
            // Called after every change so the view model's overall selection state follows the
            // single photo.
            _viewModel.CheckStatus();
        }
        private void Image_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The Border's Tag must hold a Photo.
            var photo = (sender as Border).Tag as Elvidor.Phone.Photo;
            // A double-click raises MouseDown twice: the first (ClickCount 1) toggles the photo
            // and the second (ClickCount 2) toggles it back, so the preview opens with the check
            // state unchanged.
            if (photo.IsChecked)
            {
                photo.IsChecked = false;
            }
            else
            {
                photo.IsChecked = true;
            }
            _viewModel.CheckStatus();
            if (e.ClickCount == 2)
            {
                _lsMobile.Reset();
                _lsOthers.Reset();
                _lsSnapshot.Reset();
                // Reports an action code to ModuleInterface before the preview opens.
                ModuleInterface.Action(16006, 1, 0, "", "");
                _viewModel.Preview(photo);
            }
        }
        #region 分组checkbox点击事件
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox ck = sender as CheckBox;
            PhotoGroup pg = ck.Tag as PhotoGroup;
            // Groups are matched by Name, not by reference, so every group in the current
            // collection with that name takes the box's state, and so does every photo in its
            // PhotosPerRow.
            _viewModel.GetCurrentPhotoCollection().ToList().FindAll(g => g.Name == pg.Name).ForEach(ppg =>
            {
                // Same rule as above: a null IsChecked unchecks the photos.
                ppg.PhotosPerRow.ToList().ForEach(p => p.IsChecked = (ck.IsChecked == true && ck.IsChecked != null && ck.IsChecked.Value));
            });
            _viewModel.CheckStatus();
        }
        #endregion
        private void ckAll_Click(object sender, RoutedEventArgs e)
        {
            CheckBox ck = sender as CheckBox;
            if (ck.IsChecked == true && ck.IsChecked != null && ck.IsChecked.Value)
            {
                _viewModel.SetAllChecked(true);
            }
            else
            {
                _viewModel.SetAllChecked(false);
            }
            _viewModel.CheckStatus();
        }

        #region 鼠标右键菜单事件
        private void RightBtnExportClk(object sender, RoutedEventArgs e)
        {
            _viewModel.ExportPhotos("MenuExportBtn");
        }
        private void RightBtnDeleteClk(object sender, RoutedEventArgs e)
        {
            _viewModel.DeletePhotos("MenuDeleteBtn");
        }
        /// <summary>
        /// A right-click only checks the photo and never unchecks it, so a context-menu export or
        /// delete covers the clicked photo plus any already checked.
        /// </summary>
        private void OnMouseRightBtnUp(object sender, MouseButtonEventArgs e)
        {
            var ele = (FrameworkElement)sender;
            var group = ele.Tag as Elvidor.Phone.Photo;
            group.IsChecked = true;
            _viewModel.CheckStatus();
        }
        #endregion
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

            // Reports the action code before the view model loads its data.
            ModuleInterface.Action(16001, 1, 0, "", "");
            _viewModel.PageLoaded();
            _lsMobile = new ListBoxSelectHelper1(this._mobileItemsControl, this.spMobile);
            _lsSnapshot = new ListBoxSelectHelper1(this._snapshotItemsControl, this.spSnapshot);
            _lsOthers = new ListBoxSelectHelper1(this._otherItemsControl, this.spOthers);
            // Relies on the ItemsControl template's first visual child being a ScrollViewer; the
            // same lookup is repeated in Page_Unloaded, GetScrollValue and ResetScrollValue. All
            // three lists share one handler.
            var scrollviewer = VisualTreeHelper.GetChild(_mobileItemsControl, 0) as ScrollViewer;
            scrollviewer.ScrollChanged += ScrollViewer_ScrollChanged;
            var scrollviewer1 = VisualTreeHelper.GetChild(_snapshotItemsControl, 0) as ScrollViewer;
            scrollviewer1.ScrollChanged += ScrollViewer_ScrollChanged;
            var scrollviewer2 = VisualTreeHelper.GetChild(_otherItemsControl, 0) as ScrollViewer;
            scrollviewer2.ScrollChanged += ScrollViewer_ScrollChanged;
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes the same handler from the same three ScrollViewers that Page_Loaded hooked.
            _viewModel.PageUnLoaded();
            var scrollviewer = VisualTreeHelper.GetChild(_mobileItemsControl, 0) as ScrollViewer;
            scrollviewer.ScrollChanged -= ScrollViewer_ScrollChanged;
            var scrollviewer1 = VisualTreeHelper.GetChild(_snapshotItemsControl, 0) as ScrollViewer;
            scrollviewer1.ScrollChanged -= ScrollViewer_ScrollChanged;
            var scrollviewer2 = VisualTreeHelper.GetChild(_otherItemsControl, 0) as ScrollViewer;
            scrollviewer2.ScrollChanged -= ScrollViewer_ScrollChanged;
        }
        /// <summary>
        /// Depth-first search of the visual tree. With an empty Content it returns the first
        /// CheckBox found; otherwise it returns the first CheckBox whose Content.ToString() equals
        /// Content. A CheckBox that does not match is skipped without searching its children.
        /// </summary>
        private CheckBox FindGroupCheckBox(DependencyObject parent, string Content)
        {
            if (parent == null) return null;
            CheckBox childReturn = null;
            int childNumber = VisualTreeHelper.GetChildrenCount(parent);

            for (int i = 0; i < childNumber; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                var ck = child as CheckBox;
                if (ck == null)
                {
                    childReturn = FindGroupCheckBox(child, Content);
                    if (childReturn != null) break;
                    continue;
                }
                else
                {
                    if (string.IsNullOrEmpty(Content) == false)
                    {
                        CheckBox castedChild = child as CheckBox;
                        if (castedChild == null || castedChild.Content == null || castedChild.Content.ToString() != Content)
                        {
                            continue;
                        }
                        else
                        {
                            childReturn = castedChild;
                            break;
                        }
                    }
                    else
                    {
                        childReturn = child as CheckBox;
                        break;
                    }
                }
            }
            return childReturn;
        }

        private void Page_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes the image display to the main border less fixed margins; for example, a
            // 1000x700 border gives 870x626.
            myImageDisplayWnd.Width = mainBorder.ActualWidth - 130;
            myImageDisplayWnd.Height = mainBorder.ActualHeight - 74;
        }
        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // A scroll in any of the three lists triggers the view model's dynamic detail update.
            _viewModel.ShowPhotoDetailDynamic();
        }
        private double GetScrollValue()
        {
            ScrollViewer sv = null;
            var scrollviewer = VisualTreeHelper.GetChild(_mobileItemsControl, 0) as ScrollViewer;
            var scrollviewer1 = VisualTreeHelper.GetChild(_snapshotItemsControl, 0) as ScrollViewer;
            var scrollviewer2 = VisualTreeHelper.GetChild(_otherItemsControl, 0) as ScrollViewer;
            // Chooses the list for the current PhotoType; any other value leaves sv null.
            switch (_viewModel.PhotoType)
            {
                case PhotoType.MobilePhoto:
                    sv = scrollviewer;
                    break;
                case PhotoType.OtherPhoto:
                    sv = scrollviewer2;
                    break;
                case PhotoType.SnapshotPhoto:
                    sv = scrollviewer1;
                    break;
                default:
                    break;
            }
            // Returns the scroll position as a 0..1 fraction: an offset of 300 with a
            // ScrollableHeight of 1200 gives 0.25. When the content fits and ScrollableHeight is
            // 0, it returns 0 instead of dividing by zero.
            if (sv != null && sv.ScrollableHeight != 0)
                return sv.VerticalOffset / sv.ScrollableHeight;
            return 0;
        }
        private void ResetScrollValue()
        {
            ScrollViewer sv = null;
            var scrollviewer = VisualTreeHelper.GetChild(_mobileItemsControl, 0) as ScrollViewer;
            var scrollviewer1 = VisualTreeHelper.GetChild(_snapshotItemsControl, 0) as ScrollViewer;
            var scrollviewer2 = VisualTreeHelper.GetChild(_otherItemsControl, 0) as ScrollViewer;
            switch (_viewModel.PhotoType)
            {
                case PhotoType.MobilePhoto:
                    sv = scrollviewer;
                    break;
                case PhotoType.OtherPhoto:
                    sv = scrollviewer2;
                    break;
                case PhotoType.SnapshotPhoto:
                    sv = scrollviewer1;
                    break;
                default:
                    break;
            }
            // Only the list for the current PhotoType is scrolled to the top.
            if (sv != null)
                sv.ScrollToTop();
        }
    }

}
