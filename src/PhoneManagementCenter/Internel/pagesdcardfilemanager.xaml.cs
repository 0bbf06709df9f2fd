/*
 * Shows a phone's SD card as a folder tree beside a file list, both bound to an
 * SdCardFileMgrViewModel that does the actual file work, while this page turns mouse, keyboard and
 * connection events into calls on that view model. Connection and view-model events are wired in
 * Page_Loaded and unwired in Page_Unloaded. List selection comes from a ListBoxSelectHelper and
 * from hit tests that record the item under the cursor in _curHitListViewItem, which the click,
 * right-click and drop handlers then read. Dragging out of the list offers a virtual file, and
 * dropping files in from outside imports them onto the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Threading;
using Elvidor.Helper;
using System.Collections.ObjectModel;
using Elvidor.Phone;
using Elvidor;

namespace Elvidor.PhoneManagementCenter.Internel
{
    using Directory = System.IO.Directory;
    public partial class PageSDCardFileManager : Page
    {
        /// <summary>
        /// View model set as DataContext; every file operation, import and selection flag change on
        /// this page goes through it.
        /// </summary>
        SdCardFileMgrViewModel _treeViewModel;
        /// <summary>
        /// First top-level tree container, fetched by index 0 after a refresh or a new connection
        /// and selected so the tree starts at the root.
        /// </summary>
        TreeViewItem _rootItem;
        /// <summary>
        /// Selection helper over the scroll viewer and file list; it fills _selectedItems, calls
        /// HandleSelectedItems and raises the PreviewMouseMove that starts drags.
        /// </summary>
        ListBoxSelectHelper _lbh;
        /// <summary>
        /// Items the helper currently reports as selected; HandleSelectedItems copies their state
        /// onto the FileItem models.
        /// </summary>
        private List<ListBoxItem> _selectedItems = new List<ListBoxItem>();
        private List<ListBoxItem> _lastSelectedItems = new List<ListBoxItem>();
        /// <summary>
        /// Shared by BackToParentNoteBtn_Click and ListViewItem_MouseDoubleClick so their tree
        /// navigations never run at the same time.
        /// </summary>
        object listViewItemDoubleClickLock = new object();

        #region 构造函数

        public PageSDCardFileManager()
        {
            // Must run first, because the helper below needs the named controls that
            // InitializeComponent creates.
            InitializeComponent();

            _treeViewModel = new SdCardFileMgrViewModel();
            this.DataContext = _treeViewModel;
            _lbh = new ListBoxSelectHelper(scrollViewer, FileInfoListView, sp, _selectedItems, _lastSelectedItems, HandleSelectedItems, true);
        }

        #endregion

        #region 事件处理

        /// <summary>
        /// 选择了FileInfoListView中的文件项
        /// </summary>
        /// <param name="obj"></param>
        void _treeViewModel_FocusSelectedItem(FileItem obj)
        {
            // Marshals onto the UI thread, so the handler works whichever thread the view model
            // raises the event from.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                //ListView框中当前显示的FileItem
                ListViewItem listViewItem = GetListViewItem(FileInfoListView, obj);
                // The container is null when the item has no generated ListViewItem; the model's
                // Selected flag is still set below so the selection holds anyway.
                if (listViewItem != null)
                {
                    listViewItem.IsSelected = true;
                    listViewItem.Focus();
                }
                obj.Selected = true;
            }));
        }

        /// <summary>
        /// 处理连接sd卡
        /// </summary>
        void _treeViewModel_RefreshCompletedAction()
        {
            // The event can fire before the tree control exists; in that case there is nothing to
            // select.
            if (this.ComputerFileDirectoryTreeView == null)
            {
                return;
            }

            _rootItem = this.ComputerFileDirectoryTreeView.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
            if (_rootItem != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    _rootItem.IsSelected = true;
                }));
            }
        }

        /// <summary>
        /// Each subscription here has a matching unsubscription in Page_Unloaded, so handlers do
        /// not pile up when the page is loaded more than once.
        /// </summary>
        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _treeViewModel.RefreshCompletedAction += _treeViewModel_RefreshCompletedAction;
            _treeViewModel.FocusSelectedItem += _treeViewModel_FocusSelectedItem;
            _lbh.PreviewMouseMove += FileInfoListView_PreviewMouseMove;

            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            if (connectionManager != null)
            {
                connectionManager.ConnectionEstablished += OnConnectionEstablished;
                connectionManager.ConnectionLosed += OnConnectionLosed;
            }

            //统计
            //SDCARD
            Elvidor.Statis.ModuleInterface.Action(15001, 1, 0, "", "");
        }

        void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            _treeViewModel.RefreshCompletedAction -= _treeViewModel_RefreshCompletedAction;
            _treeViewModel.FocusSelectedItem -= _treeViewModel_FocusSelectedItem;
            _lbh.PreviewMouseMove -= FileInfoListView_PreviewMouseMove;

            // Runs after the view-model events are detached, so no handler on this page is called
            // while the view model is disposing.
            _treeViewModel.ManualDispose();

            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            if (connectionManager != null)
            {
                connectionManager.ConnectionEstablished -= OnConnectionEstablished;
                connectionManager.ConnectionLosed -= OnConnectionLosed;
            }
        }

        /// <summary>
        /// 连接建立触发事件
        /// </summary>
        /// <param name="device"></param>
        void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            // The view model handles the connection first; the one-second pause gives the tree
            // time to produce its first container, and if it still has none, no root is selected.
            _treeViewModel.ConnectionEstablishedCommand();

            //有时候_rootItem为空
            System.Threading.Thread.Sleep(1000);
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                _rootItem = this.ComputerFileDirectoryTreeView.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                if (_rootItem != null)
                {
                    _rootItem.IsSelected = true;
                }
            }));
        }

        /// <summary>
        /// 连接丢失触发事件
        /// </summary>
        /// <param name="device"></param>
        void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            // After the view model handles the lost connection, ClearData empties what the page
            // shows for the old card.
            _treeViewModel.ConnectionLosedCommand();
            _treeViewModel.ClearData();
        }
        #endregion

        #region	//UI事件处理

        /// <summary>
        /// Compared against a view button's Tag, so clicking the style already in use does nothing;
        /// the starting value is treated as the style already applied.
        /// </summary>
        string _curListViewDisplayStyle = "平铺";

        /// <summary>
        /// Handles the add-local-file popup list: the entry "添加本地文件" imports files, while any other
        /// entry, or no selection, imports folders. Both branches close the popup first.
        /// </summary>
        private void AssociationListView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListView listView = sender as ListView;
            string selectedItem = listView.SelectedItem as string;
            Popup popup = listView.Parent as Popup;
            if (selectedItem == "添加本地文件")
            {
                if (popup != null)
                {
                    popup.IsOpen = false;
                }
                _treeViewModel.InportFiles();
            }
            else
            {
                if (popup != null)
                {
                    popup.IsOpen = false;
                }
                _treeViewModel.InportFolders();
            }
        }

        private void AddLoaclFileBtn_Click(object sender, RoutedEventArgs e)
        {
            AddLoaclFilePopup.IsOpen = true;
        }

        /// <summary>
        /// The expander's Tag carries its TreeNoteItem; clicks from other senders or untagged
        /// buttons are ignored.
        /// </summary>
        private void Expander_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton btn = sender as ToggleButton;
            if (btn != null)
            {
                var curRow = btn.Tag as TreeNoteItem;
                if (curRow != null)
                {
                    _treeViewModel.NoteExpandCommannd(curRow);
                }
            }
        }

        private void BackToParentNoteBtn_Click(object sender, RoutedEventArgs e)
        {
            lock (listViewItemDoubleClickLock)
            {
                // With no tree item selected yet the walk gets null and nothing happens; selecting
                // the parent raises Selected, which moves _curSelectedTreeItem up one level.
                TreeViewItem parentItem = GetParentTreeViewItem(_curSelectedTreeItem);
                if (parentItem != null)
                {
                    parentItem.IsExpanded = true;
                    parentItem.IsSelected = true;
                }
            }
        }

        private void ComputerFileDirectoryTreeView_Selected(object sender, RoutedEventArgs e)
        {
            // OriginalSource is the TreeViewItem that actually became selected, not the TreeView
            // that caught the bubbling event.
            _curSelectedTreeItem = e.OriginalSource as TreeViewItem;
        }
        #endregion


        TreeViewItem _curSelectedTreeItem;
        /// <summary>
        /// Window-relative position at left-button down; mouse move and left-button up compare it
        /// with the system drag distances to tell a click from a drag.
        /// </summary>
        Point _startPoint;
        /// <summary>
        /// Cleared before DoDragDrop and set by FileInfoListView_Drop; DoDragDrop blocks until the
        /// drag ends, so reading it afterwards shows whether the drop landed in this page's own
        /// list.
        /// </summary>
        bool _bIsDragAndDropInListView = false;
        /// <summary>
        /// Both flags are set on right-button up and consumed by FileInfoListView_PreviewMouseMove,
        /// so a move after a right-click does not start a drag.
        /// </summary>
        bool _isMouseLeftButtonUp = false;
        bool _isMouseLeftButtonUp2 = false;

        #region //静态函数
        /// <summary>
        /// Walks up the visual tree, testing the start element itself first; for example, a click
        /// on a text block inside a row returns that row's ListViewItem. Returns null when no
        /// ancestor has type T.
        /// </summary>
        static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        /// <summary>
        /// 獲取平鋪体display的:ListViewItem
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fileItem"></param>
        /// <returns></returns>
        static ListViewItem GetListViewItem(DependencyObject item, FileItem fileItem)
        {
            if (fileItem == null)
            {
                return null;
            }
            ListViewItem viewItem = null;
            //count the item first 
            if (item != null)
            {
                int count = 0;
                count = VisualTreeHelper.GetChildrenCount(item);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject subItem = VisualTreeHelper.GetChild(item, i);
                    if (subItem != null)
                    {
                        if (subItem is ListViewItem)
                        {
                            ListViewItem temp = subItem as ListViewItem;
                            FileItem temp2 = temp.Tag as FileItem;
                            if (temp2 != null && temp2.FullName == fileItem.FullName)
                            {
                                viewItem = temp;
                                return viewItem;
                            }
                        }
                    }
                    // The search also descends into children that were not a match, including
                    // ListViewItems whose path differed.
                    viewItem = GetListViewItem(subItem, fileItem);
                    if (viewItem != null)
                    {
                        break;
                    }
                }
            }
            return viewItem;
        }

        /// <summary>
        /// 获取树形控件中对应的父亲节点(
        ///     找不到的情况是:
        ///     选择的是显示在列表框里面的非文件夹明细项,
        ///     点下面的返回上一级须获取找不到时的父亲节点,
        ///     从而实现返回上一级功能
        /// ),
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        static TreeViewItem GetParentTreeViewItem(DependencyObject item)
        {
            if (item != null)
            {
                DependencyObject parentViewItem = VisualTreeHelper.GetParent(item);
                TreeViewItem retItem = parentViewItem as TreeViewItem;
                if (retItem == null)
                {
                    return GetParentTreeViewItem(parentViewItem);
                }
                else
                {
                    return retItem;
                }
            }
            return null;
        }

        /// <summary>
        /// 獲取TreeView中根據指定的fileItem的文件元素
        /// </summary>
        /// <param name="item"></param>
        /// <param name="fileItem"></param>
        /// <returns></returns>
        static TreeViewItem GetChildrenTreeViewItem(DependencyObject item, FileItem fileItem)
        {
            TreeViewItem viewItem = null;
            if (item != null)
            {
                int count = VisualTreeHelper.GetChildrenCount(item);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject subItem = VisualTreeHelper.GetChild(item, i);
                    if (subItem != null)
                    {
                        if (subItem is TreeViewItem)
                        {
                            TreeViewItem temp = subItem as TreeViewItem;
                            TreeNoteItem temp2 = temp.Header as TreeNoteItem;
                            if (temp2 != null && temp2.FsObject.FullName == fileItem.FullName)
                            {
                                viewItem = temp;
                                return viewItem;
                            }
                        }
                    }
                    viewItem = GetChildrenTreeViewItem(subItem, fileItem);
                    if (viewItem != null)
                    {
                        break;
                    }
                }
            }
            return viewItem;
        }
        #endregion

        #region	//文件信息列表框事件处理
        private void FileInfoListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The hit test below uses SelectHitTestFilterFunc2, which leaves the row under the
            // cursor, or null, in _curHitListViewItem; the line one pixel tall acts as a point
            // probe.
            _startPoint = e.GetPosition(null);

            //按下鼠标时检测是否点中了列表框件
            Point p1 = e.GetPosition(this.FileInfoListView);
            VisualTreeHelper.HitTest(
                this.FileInfoListView,
                new HitTestFilterCallback(SelectHitTestFilterFunc2),
                new HitTestResultCallback(SelectResultCallback),
                new GeometryHitTestParameters(new LineGeometry(p1, new Point(p1.X, p1.Y + 1))));
        }

        /// <summary>
        /// 文件列表框中鼠标移动停止时选择鼠标按下时点击的文件项
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileInfoListView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Subscribed through the selection helper's PreviewMouseMove. A drag starts only while
            // the left button is held and the cursor has moved past the system drag distance on
            // either axis.
            Point mousePos = e.GetPosition(null);
            Vector diff = _startPoint - mousePos;

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                // After a right-click both flags are true. On the first qualifying move only
                // _isMouseLeftButtonUp is cleared; on the second, _isMouseLeftButtonUp2 is
                // cleared; each returns early. Only the third qualifying move can start a drag.
                if (_isMouseLeftButtonUp2)
                {
                    if (_isMouseLeftButtonUp2 && !_isMouseLeftButtonUp)
                    {
                        _isMouseLeftButtonUp2 = false;
                    }
                    _isMouseLeftButtonUp = false;
                    return;
                }
                // The row under the cursor goes in first, then every other model item flagged
                // Selected, with no duplicates; an empty result means no drag.
                List<FileItem> selectedFileItem = new List<FileItem>();
                ListView lv = sender as ListView;
                //按下时鼠标点中的文件先选中
                ListViewItem listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
                FileItem curClickFileItem;
                if (listViewItem != null)
                {
                    curClickFileItem = lv.ItemContainerGenerator.ItemFromContainer(listViewItem) as FileItem;
                    if (curClickFileItem != null)
                    {
                        selectedFileItem.Add(curClickFileItem);
                    }
                }

                //添加其他选中的文件
                ObservableCollection<FileItem> files = _treeViewModel.FileInfoList;
                foreach (FileItem fileItem in files)
                {
                    if (fileItem.Selected)
                    {
                        if (!selectedFileItem.Contains(fileItem))
                        {
                            selectedFileItem.Add(fileItem);
                        }
                    }
                }
                if (selectedFileItem.Count == 0)
                {
                    return;
                }
                // The drag payload is a file in the TEMP folder named by the view model's
                // DRAG_TXT_FILE_FULLNAME. It is created only if it does not exist yet and is
                // reused on later drags.
                string tmpDir = System.Environment.GetEnvironmentVariable("TEMP");
                string temp_file = Path.Combine(tmpDir, _treeViewModel.DRAG_TXT_FILE_FULLNAME);
                if (!File.Exists(temp_file))
                {
                    try
                    {
                        using (StreamWriter writer = File.CreateText(temp_file))
                        {
                            writer.WriteLine(Encoding.Unicode.GetBytes(_treeViewModel.DRAG_TXT_FILE_FULLNAME));
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ex.Message);
                    }
                }
                VirtualFileDataObject v_data_obj = new VirtualFileDataObject();
                {
                    // A single virtual file descriptor is offered, whose contents are streamed
                    // from the temp file when a drop target asks for them.
                    VirtualFileDataObject.FileDescriptor[] fileDescriptors = new VirtualFileDataObject.FileDescriptor[1];
                    fileDescriptors[0] = new VirtualFileDataObject.FileDescriptor
                    {
                        Name = _treeViewModel.DRAG_TXT_FILE_FULLNAME,
                        StreamContents = delegate(Stream stream)
                        {
                            // Copies the temp file into the target's stream in chunks of 1024
                            // bytes until Read returns 0.
                            FileStream s = new FileStream(temp_file, FileMode.Open, FileAccess.Read);
                            byte[] buffer = new byte[1024];
                            int read = s.Read(buffer, 0, 1024);
                            while (read > 0)
                            {
                                stream.Write(buffer, 0, read);
                                read = s.Read(buffer, 0, 1024);
                            }
                            s.Close();
                        }
                    };
                    v_data_obj.SetData(fileDescriptors);
                    _bIsDragAndDropInListView = false;
                    // Blocks until the drag completes; a drop onto this page's own list is
                    // followed by reloading the current tree node's content.
                    VirtualFileDataObject.DoDragDrop(sender as DependencyObject, v_data_obj, DragDropEffects.Copy);
                    if (_bIsDragAndDropInListView)
                    {
                        _treeViewModel.ReloadCurTreeNoteContent();
                    }
                }
            }
        }

        /// <summary>
        /// 文件列表框内Drop事件处理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileInfoListView_Drop(object sender, DragEventArgs e)
        {
            // Set before anything else so the drag loop in FileInfoListView_PreviewMouseMove can
            // see that the drop happened here. Data without the FileDrop format comes from this
            // list, and SelectHitTestFilterFunc handles it by moving the items into the folder row
            // under the cursor.
            _bIsDragAndDropInListView = true;
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (files == null)
            {
                Point p1 = e.GetPosition(this.FileInfoListView);
                VisualTreeHelper.HitTest(
                    this.FileInfoListView,
                    new HitTestFilterCallback(SelectHitTestFilterFunc),
                    new HitTestResultCallback(SelectResultCallback),
                    new GeometryHitTestParameters(new LineGeometry(p1, new Point(p1.X, p1.Y + 1))));
            }
            else
            {
                // Outside files are imported only when TakeModelState returns false; otherwise the
                // drop is ignored.
                if (!_treeViewModel.TakeModelState())
                {
                    List<string> srcPaths = new List<string>(files);
                    List<string> filePaths2 = new List<string>();
                    List<string> dirs = new List<string>();
                    foreach (string fileName in srcPaths)
                    {
                        // A dropped folder adds every file beneath it, searched recursively, and
                        // adds its own path to dirs. For example, folder A holding b.txt and
                        // sub\c.txt gives files A\b.txt and A\sub\c.txt and dirs A. A dropped
                        // plain file goes straight into the file list.
                        FileAttributes attr = File.GetAttributes(fileName);
                        if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            if (Directory.Exists(fileName))
                            {
                                DirectoryInfo folder = Directory.CreateDirectory(fileName);
                                FileInfo[] fis = folder.GetFiles("*.*", SearchOption.AllDirectories);
                                foreach (FileInfo fi in fis)
                                {
                                    filePaths2.Add(fi.FullName);
                                }
                            }
                            dirs.Add(fileName);
                        }
                        else
                        {
                            filePaths2.Add(fileName);
                        }
                    }
                    // Queued on the dispatcher: the hit test finds the row under the drop point. A
                    // row hit imports into that item through Inporting2 and marks it selected; a
                    // miss imports into the current folder through Inporting.
                    Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                        new Action(() =>
                        {
                            Point p2 = e.GetPosition(this.FileInfoListView);
                            VisualTreeHelper.HitTest(
                                           this.FileInfoListView,
                                           new HitTestFilterCallback(SelectHitTestFilterFunc2),
                                           new HitTestResultCallback(SelectResultCallback),
                                           new GeometryHitTestParameters(new LineGeometry(p2, new Point(p2.X, p2.Y + 1))));
                            if (_curHitListViewItem != null)
                            {
                                FileItem fileItem = _curHitListViewItem.Tag as FileItem;
                                if (fileItem != null)
                                {
                                    _treeViewModel.Inporting2(fileItem, filePaths2, dirs);
                                    fileItem.Selected = true;
                                }
                            }
                            else
                            {
                                _treeViewModel.Inporting(filePaths2, dirs);
                            }
                        }));
                }
            }
        }

        /// <summary>
        /// Always continues, because the filter callbacks alone decide which element counts as hit.
        /// </summary>
        HitTestResultBehavior SelectResultCallback(HitTestResult result)
        {
            return HitTestResultBehavior.Continue;  //继续检测
        }

        /// <summary>
        /// Used for drops from this list: the first ListBoxItem reached stops the hit test, and if
        /// its FileItem is a directory, the view model moves the dragged items into that path.
        /// </summary>
        HitTestFilterBehavior SelectHitTestFilterFunc(DependencyObject potentialHitTestTarget)
        {
            if (potentialHitTestTarget is ListBoxItem)
            {
                ListViewItem listViewItem = potentialHitTestTarget as ListViewItem;
                FileItem item = this.FileInfoListView.ItemContainerGenerator.ItemFromContainer(listViewItem) as FileItem;
                if (item.IsDirectory)
                {
                    _treeViewModel.DragAndDropInListview(item.FullName);
                }
                return HitTestFilterBehavior.Stop;
            }
            else
            {
                return HitTestFilterBehavior.Continue;
            }
        }

        private void SingleSelectCheckBox_Click(object sender, RoutedEventArgs e)
        {
            CheckBox checkBox = sender as CheckBox;
            FileItem fileItem = checkBox.Tag as FileItem;
            // Toggles the model flag; unchecking also clears IsSelected on the last row the hit
            // test found, so the row highlight matches the checkbox.
            if (fileItem.Selected)
            {
                fileItem.Selected = false;
                if (_curHitListViewItem != null)
                {
                    _curHitListViewItem.IsSelected = false;
                }
            }
            else
            {
                fileItem.Selected = true;
            }
        }

        /// <summary>
        /// Callback from the selection helper: clears every model flag, then sets Selected on each
        /// item the helper reports, so the model mirrors the helper's selection exactly.
        /// </summary>
        private void HandleSelectedItems()
        {
            _treeViewModel.SetFileInfoListViewSelected(false);
            _selectedItems.ForEach(i => {
                FileItem curClickFileItem = i.Tag as FileItem;
                curClickFileItem.Selected = true;
            });
        }

        /// <summary>
        ///鼠标双击进入下一级目录
        /// </summary>
        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking a folder expands the current tree node and selects the child tree
            // item with the same path, which moves _curSelectedTreeItem down a level;
            // double-clicking a file does nothing.
            lock (listViewItemDoubleClickLock)
            {
                ListViewItem lvi = sender as ListViewItem;
                FileItem f = lvi.Tag as FileItem;
                if (f.IsDirectory)
                {
                    _curSelectedTreeItem.Focus();
                    _curSelectedTreeItem.IsExpanded = true;
                    TreeViewItem node = GetChildrenTreeViewItem(_curSelectedTreeItem, f);
                    if (node != null)
                    {
                        node.IsExpanded = true;
                        node.IsSelected = true;
                    }
                }
            }
        }
        #endregion

        private void SelecteAllFileitem_Clicked(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            // An indeterminate checkbox (IsChecked null) changes nothing; checked selects every
            // list item and unchecked clears them all.
            if (cb.IsChecked == true && cb.IsChecked != null)
            {
                _treeViewModel.SetFileInfoListViewSelected(true);
            }
            else if (cb.IsChecked == false && cb.IsChecked != null)
            {
                _treeViewModel.SetFileInfoListViewSelected(false);
            }
        }

        private void FileInfoListView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            //判定鼠标是Click而不是拖动
            Point mousePos = e.GetPosition(null);
            Vector diff = _startPoint - mousePos;
            // Runs only when the pointer stayed within the drag distance, so it is a click; a
            // click on empty list space clears both the model flags and the ListView's own
            // selection.
            if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)
            {
                Point p1 = e.GetPosition(this.FileInfoListView);
                VisualTreeHelper.HitTest(
                    this.FileInfoListView,
                    new HitTestFilterCallback(SelectHitTestFilterFunc2),
                    new HitTestResultCallback(SelectResultCallback),
                    new GeometryHitTestParameters(new LineGeometry(p1, new Point(p1.X, p1.Y + 1))));
                if (_curHitListViewItem == null)
                {
                    _treeViewModel.SetFileInfoListViewSelected(false);
                    FileInfoListView.SelectedItems.Clear();
                }
            }
        }

        private void FileInfoListView_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Raises the drag-suppression flags read by FileInfoListView_PreviewMouseMove; a
            // right-click on empty space also clears every selection.
            _isMouseLeftButtonUp = true;
            _isMouseLeftButtonUp2 = true;
            Point p1 = e.GetPosition(this.FileInfoListView);
            VisualTreeHelper.HitTest(
                this.FileInfoListView,
                new HitTestFilterCallback(SelectHitTestFilterFunc2),
                new HitTestResultCallback(SelectResultCallback),
                new GeometryHitTestParameters(new LineGeometry(p1, new Point(p1.X, p1.Y + 1))));
            if (_curHitListViewItem == null)
            {
                _treeViewModel.SetFileInfoListViewSelected(false);
                FileInfoListView.SelectedItem = null;
                FileInfoListView.SelectedIndex = -1;
            }
        }

        private void ListViewItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A right-click on a row that is not selected clears the other selections first. On a
            // row that is already selected, the event is marked handled so the existing
            // multi-selection stays in place for the context action.
            Point p1 = e.GetPosition(this.FileInfoListView);
            //按下鼠标时检测是否点中了列表框件
            VisualTreeHelper.HitTest(
                this.FileInfoListView,
                new HitTestFilterCallback(SelectHitTestFilterFunc2),
                new HitTestResultCallback(SelectResultCallback),
                new GeometryHitTestParameters(new LineGeometry(p1, new Point(p1.X, p1.Y + 1))));
            //选中的项里面不包括点中的项时,只选择点中的项
            if (_curHitListViewItem != null)
            {
                FileItem fileItem = _curHitListViewItem.Tag as FileItem;
                if (fileItem != null)
                {
                    if (!fileItem.Selected)
                    {
                        _treeViewModel.SetFileInfoListViewSelected(false);
                    }
                    else
                    {
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Row found by the latest hit test through SelectHitTestFilterFunc2; null means the point
        /// was not over a row.
        /// </summary>
        ListViewItem _curHitListViewItem;

        HitTestFilterBehavior SelectHitTestFilterFunc2(DependencyObject potentialHitTestTarget)
        {
            // Reset on every filter call and set only when a ListBoxItem is reached, after which
            // the test stops at that item.
            _curHitListViewItem = null;
            if (potentialHitTestTarget is ListBoxItem)
            {
                ListViewItem listViewItem = potentialHitTestTarget as ListViewItem;
                _curHitListViewItem = listViewItem;
                return HitTestFilterBehavior.Stop;
            }
            else
            {
                return HitTestFilterBehavior.Continue;
            }
        }

        /// <summary>
        /// 选择卡片视图
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CardViewBtn_Click(object sender, RoutedEventArgs e)
        {
            // Card view: the local style values are cleared, then the card list and item styles
            // are applied and the column header is hidden.
            RadioButton cb = sender as RadioButton;
            string display = cb.Tag.ToString();
            if (display != _curListViewDisplayStyle)
            {
                FileInfoListView.ClearValue(ListView.StyleProperty);
                FileInfoListView.Style = FindResource("FolderDetailInfoCardViewStyle") as Style;
                FileInfoListView.ClearValue(ItemsControl.ItemTemplateProperty);
                FileInfoListView.ClearValue(ItemsControl.ItemContainerStyleProperty);
                FileInfoListView.ItemContainerStyle = this.FindResource("SdcardFileManagerCardViewItemStyle") as Style;
                this.ListViewHeader.Visibility = Visibility.Collapsed;
                _curListViewDisplayStyle = display;

                //统计 view:0 详细信息，1 列表
                Elvidor.Statis.ModuleInterface.Action(15009, 0, 0, "0", null);
            }
        }

        /// <summary>
        /// 选择列表视图
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewBtn_Click(object sender, RoutedEventArgs e)
        {
            // List view: mirrors CardViewBtn_Click with the list styles and shows the column
            // header.
            RadioButton cb = sender as RadioButton;
            string display = cb.Tag.ToString();
            if (display != _curListViewDisplayStyle)
            {
                FileInfoListView.ClearValue(ListView.StyleProperty);
                FileInfoListView.Style = FindResource("FolderDetailInfoListViewStyle") as Style;
                FileInfoListView.ClearValue(ItemsControl.ItemTemplateProperty);
                FileInfoListView.ClearValue(ItemsControl.ItemContainerStyleProperty);
                FileInfoListView.ItemContainerStyle = this.FindResource("SdcardFileManagerListViewItemStyle") as Style;
                this.ListViewHeader.Visibility = Visibility.Visible;
                _curListViewDisplayStyle = display;

                //统计 view:0 详细信息，1 列表
                Elvidor.Statis.ModuleInterface.Action(15009, 0, 0, "1", null);
            }
        }

        private void Window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The Delete key removes the selected files through the view model; other keys are
            // ignored.
            if (e.Key == Key.Delete)
            {
                _treeViewModel.DeleteSelectedFile(sender);
            }
        }
    }
}
