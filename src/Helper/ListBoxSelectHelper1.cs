/*
 * Implements rubber-band selection over a scrolling items control. A left press inside the
 * viewport records the start point and the scroll offset. Each mouse move paints a translucent
 * highlight rectangle as the background of an overlay StackPanel, and a timer scrolls while the
 * pointer is above or below the viewport. On release, both corners are converted to content
 * coordinates and the items inside are selected. The base class checks Photo items of
 * PhotoViewModel by their StartPosition. The derived ListBoxSelectHelper collects ListBoxItem
 * containers instead, hands them to a callback, and can leave presses on items to dragging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elvidor.Phone;
using System.Windows.Input;
using System.Windows.Threading;
using Elvidor.PhotoManage;

namespace Elvidor.Helper
{
    public class ListBoxSelectHelper1
    {
        private ScrollViewer _scrollViewer;
        private ItemsControl _itemsControl;
        private StackPanel _foreStackPanel;
        private Point _startPos;

        private DispatcherTimer _timer = new DispatcherTimer();

        private double _scrollInterval;
        private double _startScrollVerticalOffset;
        /// <summary>
        /// Non-null only between an accepted press and the release; the move and release handlers
        /// do nothing while it is null.
        /// </summary>
        private Point? _lastDragPoint = null;

        /// <summary>
        /// Becomes true on the first Tick; after that, AutoScroll restarts the timer without
        /// subscribing another Tick handler.
        /// </summary>
        bool blAdd = false;
        int j = 1;

        /// <summary>
        /// Requires the template to be applied with a ScrollViewer as the control's first visual
        /// child; otherwise the protected constructor fails when subscribing the events.
        /// </summary>
        public ListBoxSelectHelper1(ItemsControl itemsControl, StackPanel stackPanel)
            : this(VisualTreeHelper.GetChild(itemsControl, 0) as ScrollViewer, itemsControl, stackPanel)
        {
        }

        protected ListBoxSelectHelper1(ScrollViewer scrollViewer, ItemsControl itemsControl, StackPanel stackPanel)
        {
            _itemsControl = itemsControl;
            _scrollViewer = scrollViewer;
            _foreStackPanel = stackPanel;

            // Both the bubbling and preview release events are handled; the handler clears
            // _lastDragPoint first, so the second call does nothing.
            _scrollViewer.MouseLeftButtonUp += OnMouseLeftButtonUp;
            _scrollViewer.PreviewMouseLeftButtonUp += OnMouseLeftButtonUp;
            _scrollViewer.PreviewMouseLeftButtonDown += OnMouseLeftButtonDown;
            _scrollViewer.MouseMove += OnMouseMove;
        }


        /// <summary>
        /// Y is clamped to the viewport and then shifted by the current offset, and the start is
        /// shifted by the offset at press time, so both corners are in content coordinates.
        /// Example: press at Y=50 with offset 100 gives 150; release at Y=-20 after scrolling to
        /// offset 300 clamps to 0 and gives 300, so the rectangle spans 150 to 300. X is not
        /// clamped.
        /// </summary>
        private void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_lastDragPoint != null)
            {
                _lastDragPoint = null;
                _foreStackPanel.Background = new SolidColorBrush(Colors.Transparent);
                _foreStackPanel.Visibility = Visibility.Collapsed;
                _timer.Stop();

                _scrollViewer.Cursor = Cursors.Arrow;
                _scrollViewer.ReleaseMouseCapture();

                Point posNow = e.GetPosition(_scrollViewer);
                posNow.Y = posNow.Y > _scrollViewer.ActualHeight ? _scrollViewer.ActualHeight : posNow.Y;
                posNow.Y = posNow.Y < 0 ? 0 : posNow.Y;
                posNow.Y = posNow.Y + _scrollViewer.VerticalOffset;

                _startPos.Y = _startPos.Y + _startScrollVerticalOffset;

                //相等，这时候的选择相当于Clear了。以前是单击，等于点击了空白处，所以这样保持就好了
                if (posNow == _startPos)
                {
                    return;
                }
                //根据现在的坐标和原来的坐标，确定圈选的范围
                Rect rec = new Rect(_startPos, posNow);
                //选择所有角标在范围之内的控件
                SelectItemsInRect(rec);

            }

        }

        /// <summary>
        /// 选中圈选范围内的项
        /// </summary>
        protected virtual void SelectItemsInRect(Rect rec)
        {
                // Matching photos are only checked, never unchecked, so an earlier selection is
                // kept; CheckStatus then refreshes the view model.
                var ss = GetSelectedItems(rec);
                ss.ForEach(m => { m.IsChecked = true; });
                PhotoViewModel.UniqueInstance.CheckStatus();
        }

        /// <summary>
        /// 按下左键时是否开始圈选
        /// </summary>
        protected virtual bool BeginSelect(MouseButtonEventArgs e)
        {
            return true;
        }

        public void Reset()
        {
            _lastDragPoint = null;
            _foreStackPanel.Background = new SolidColorBrush(Colors.Transparent);
            _foreStackPanel.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// A press is accepted only inside the viewport, so presses on the scrollbars never start a
        /// selection.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            var point = e.GetPosition(_scrollViewer);

            //解决按下按下左键之后从scrolllbar之间移出时候也可以滑动的问题
            if (point.X <= _scrollViewer.ViewportWidth && point.Y < _scrollViewer.ViewportHeight && BeginSelect(e))
            {
                _startPos = e.GetPosition(_scrollViewer);
                _startScrollVerticalOffset = _scrollViewer.VerticalOffset;
                _lastDragPoint = point;
            }
        }

        /// <summary>
        /// Every move stops the timer, redraws the overlay and captures the mouse, so moves outside
        /// the viewer still arrive. When the pointer is outside vertically, _scrollInterval becomes
        /// its distance beyond the edge, negative above. For example, 30 px below the viewport
        /// scrolls down 30 px per tick.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
           
            if (_lastDragPoint != null)
            {
                _timer.Stop();

                _foreStackPanel.Visibility = Visibility.Visible;

                var posNow = e.GetPosition(_scrollViewer);

                //创建起始坐标和现在坐标的矩形。
                Rect rec = new Rect(_startPos, posNow);

                Mouse.Capture(_scrollViewer);
               
                _foreStackPanel.Background = new DrawingBrush(DrawRectangle(rec, _foreStackPanel.ActualWidth, _foreStackPanel.ActualHeight, Colors.Transparent, posNow));

                //根据鼠标的位置，确定自动滚动的方向。
                //当鼠标的位置又在Viewport之外的时候，开启滚动条的定时器，定时滚动。
                if (posNow.Y > _scrollViewer.ActualHeight)
                {
                    _scrollInterval = posNow.Y - _scrollViewer.ActualHeight;

                    AutoScroll(e);
                }
                else if (posNow.Y < 0)
                {
                    _scrollInterval = posNow.Y;
                    AutoScroll(e);
                }
            }
        }

        /// <summary>
        /// Treats each photo as a 181 by 156 box at StartPosition and tests overlap with rec by
        /// comparing centre distances: |2·x + w − 2·rx − rw| ≤ w + rw, where touching counts.
        /// Example: a photo spanning X 0..181 against rec X 100..150 gives |181 − 250| = 69 ≤ 231,
        /// so it overlaps.
        /// </summary>
        public System.Collections.Generic.List<Photo> GetSelectedItems(Rect rec)
        {
            return PhotoViewModel.UniqueInstance.GetCurrentPhotos().FindAll(
                 (m) =>
                 {
                     return ((Math.Abs(m.StartPosition.X + m.StartPosition.X + 181 - rec.X - rec.X - rec.Width)) <= (181 + rec.Width)) &&
                        (( Math.Abs(m.StartPosition.Y + m.StartPosition.Y + 156 -  rec.Y - rec.Y - rec.Height)) <= (156 + rec.Height));
                 });
        }
        /// <summary>
        /// Uses an 80 by 80 box and subtracts the current VerticalOffset from the photo's Y, so rec
        /// is compared in viewport rather than content coordinates.
        /// </summary>
        public System.Collections.Generic.List<Photo> GetUnSelectedItems(Rect rec)
        {
            return PhotoViewModel.UniqueInstance.GetCurrentPhotos().FindAll(
                 (m) =>
                 {
                     return ((Math.Abs(m.StartPosition.X + m.StartPosition.X + 80 - rec.X - rec.X - rec.Width)) <= (80 + rec.Width)) &&
                        ((Math.Abs(m.StartPosition.Y - this._scrollViewer.VerticalOffset + m.StartPosition.Y - _scrollViewer.VerticalOffset + 80 - rec.Y - rec.Y - rec.Height)) <= (80 + rec.Height));
                 });
        }
        /// <summary>
        /// The 1 ms interval only asks for ticks as fast as the dispatcher delivers them; each call
        /// takes the latest _scrollInterval.
        /// </summary>
        private void AutoScroll(MouseEventArgs e)
        {
            j++;
            
            _timer.Stop();
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 1);
            _timer.IsEnabled = true;
            if (blAdd)
            {
                return;
            }
            _timer.Tick += (s, e1) =>
            {
                    Sroll(e);
            };
        }

        /// <summary>
        /// Moves the offset by _scrollInterval each tick and redraws. Only reaching the bottom
        /// stops the timer here; otherwise the next mouse move or release stops it.
        /// </summary>
        private void Sroll(MouseEventArgs e)
        {

            blAdd = true;

            _scrollViewer.ScrollToVerticalOffset(_scrollViewer.VerticalOffset + _scrollInterval);
            var posNow = e.GetPosition(_scrollViewer);

            Rect rec = new Rect(_startPos, posNow);
            
            _foreStackPanel.Background = new DrawingBrush(DrawRectangle(rec, _foreStackPanel.ActualWidth, _foreStackPanel.ActualHeight, Colors.Transparent, posNow));

            if (_scrollViewer.VerticalOffset == _scrollViewer.ScrollableHeight)
            {
                _timer.IsEnabled = false;
                _timer.Stop();
            }
        }

        /// <summary>
        /// Fills the whole overlay with the background, then draws the highlight at half opacity. X
        /// is clamped to 0 and the width shortened by the overhang. Y uses viewport terms: the
        /// start's on-screen Y is _startPos.Y minus the scrolling since the press. Example: start
        /// 200, scrolled 150, pointer 300 gives top 50 and height 250. An equal Y leaves height 0.
        /// </summary>
        private Drawing DrawRectangle(Rect rect, double actualWidth, double actualHeight, Color background, Point posNow)
        {
            DrawingGroup group = new DrawingGroup();
            using (DrawingContext drawContext = group.Open())
            {
                drawContext.DrawRectangle(new SolidColorBrush(background), null, new Rect(0, 0, actualWidth, actualHeight));
                Brush transparent_brush = new SolidColorBrush(SystemColors.HighlightColor);
                transparent_brush.Opacity = 0.5;

                double x = Math.Max(0, rect.X);
                double width = rect.X > 0 ? rect.Width : rect.Width + rect.X;

                double offsetY = _scrollViewer.VerticalOffset - _startScrollVerticalOffset;
                double y = 0;
                double height = 0;
                if (posNow.Y > this._startPos.Y)
                {
                    y= _startPos.Y - offsetY < 0?0: _startPos.Y - offsetY ;
                    height = posNow.Y - y ;
                }
                else if (posNow.Y < _startPos.Y)
                {
                    y = posNow.Y < 0 ? 0 : posNow.Y;
                    height = (_startPos.Y) - y - offsetY;
                }
                // Rect throws for a negative width or height; the catch leaves only the background
                // in that case.
                try
                {
                    drawContext.DrawRectangle(transparent_brush, new Pen(SystemColors.ActiveBorderBrush, 1), new Rect(x, y, width, height));
                }
                catch
                {

                }
                // Returning inside the using block closes the DrawingContext, which commits the
                // drawn content to the group.
                return group;
            }
        }
    }

    /// <summary>
    /// 列表（ListBox/ListView）的圈选：选中圈选范围内的列表项，交给页面处理
    /// </summary>
    public class ListBoxSelectHelper : ListBoxSelectHelper1
    {
        private readonly ScrollViewer _scrollViewer;
        private readonly ListBox _listBox;
        /// <summary>
        /// A list owned by the caller, cleared and refilled on every selection.
        /// </summary>
        private readonly List<ListBoxItem> _selectedItems;
        private readonly Action _handleSelectedItems;
        private readonly bool _canDrag;
        /// <summary>
        /// Set on each press and kept until the next one, so PreviewMouseMove is forwarded for the
        /// whole drag.
        /// </summary>
        private bool _isDragging;

        /// <summary>
        /// 在列表项上按下并移动（拖出）时的鼠标移动，sender为列表
        /// </summary>
        public event MouseEventHandler PreviewMouseMove;

        public ListBoxSelectHelper(ScrollViewer scrollViewer, ListBox listBox, StackPanel stackPanel, List<ListBoxItem> selectedItems,
            List<ListBoxItem> lastSelectedItems, Action handleSelectedItems, bool canDrag = false)
            : base(scrollViewer, listBox, stackPanel)
        {
            _scrollViewer = scrollViewer;
            _listBox = listBox;
            _selectedItems = selectedItems;
            _handleSelectedItems = handleSelectedItems;
            _canDrag = canDrag;

            // Mouse moves are forwarded with the list box as sender only while a press on an item
            // started a drag.
            _scrollViewer.PreviewMouseMove += (s, e) =>
            {
                if (_isDragging && PreviewMouseMove != null)
                {
                    PreviewMouseMove(_listBox, e);
                }
            };
        }

        protected override bool BeginSelect(MouseButtonEventArgs e)
        {
            //可拖出时，在列表项上按下是拖出文件，不圈选
            _isDragging = _canDrag && ItemsControl.ContainerFromElement(_listBox, e.OriginalSource as DependencyObject) is ListBoxItem;
            // ContainerFromElement walks up from the pressed element to its ListBoxItem; a press
            // elsewhere, or with _canDrag off, starts a selection.
            return !_isDragging;
        }

        /// <summary>
        /// Replaces the photo check. Only realized, visible containers are tested, and the callback
        /// runs even when nothing matched.
        /// </summary>
        protected override void SelectItemsInRect(Rect rec)
        {
            _selectedItems.Clear();
            foreach (object item in _listBox.Items)
            {
                // Items without a generated container, such as virtualized ones, are skipped.
                ListBoxItem container = _listBox.ItemContainerGenerator.ContainerFromItem(item) as ListBoxItem;
                if (container == null || !container.IsVisible)
                {
                    continue;
                }

                //列表项在滚动内容中的位置
                Rect bounds = container.TransformToAncestor(_scrollViewer).TransformBounds(new Rect(0, 0, container.ActualWidth, container.ActualHeight));
                // Adding the offset moves the bounds into the same content coordinates as rec.
                bounds.Offset(0, _scrollViewer.VerticalOffset);
                if (bounds.IntersectsWith(rec))
                {
                    _selectedItems.Add(container);
                }
            }

            _handleSelectedItems();
        }
    }
}
