/*
 * Shows one garbage group as a horizontally scrolling strip with left and right arrow buttons and
 * a clear button. The group comes from DataContext. When the context or its detail list changes,
 * the strip returns to the left end. Arrow clicks animate the scroll in timed steps and re-check
 * arrow visibility after each step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Elvidor.GarbageClean.Internal
{
    public partial class GarbageSubColumn : UserControl
    {
        public GarbageSubColumn()
        {
            this.InitializeComponent();
        }

        private void btnLeft_Click(object sender, RoutedEventArgs e)
        {
            this.AutoScroll(true);
        }

        private void btnRight_Click(object sender, RoutedEventArgs e)
        {
            AutoScroll(false);
        }

        /// <summary>
        /// Animates a 324-pixel horizontal scroll as twelve 27-pixel steps, one every 10 ms. When
        /// blRight is true the offset decreases, and that is the value the left button passes. Each
        /// click creates its own timer and counter, which the lambda captures.
        /// </summary>
        private void AutoScroll(bool blRight)
        {
            DispatcherTimer _timer = new DispatcherTimer();
            int total = 0;
            _timer.Stop();
            _timer.Interval = new TimeSpan(0, 0, 0, 0, 10);
            // Setting IsEnabled starts the timer. The Tick handler is attached right after, before
            // the dispatcher can raise the first tick.
            _timer.IsEnabled = true;
            _timer.Tick += (s, e1) =>
            {
                if (!blRight)
                {
                    scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset + 27);
                }
                else
                {
                    scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset - 27);
                }
                // Updating layout makes HorizontalOffset reflect this step before arrow visibility
                // is checked.
                scroll.UpdateLayout();
                ShowLeftRightButton();
                total += 27;
                // Example: after 12 ticks, total is 12 × 27 = 324 and the timer stops. Steps
                // clamped at an edge still count toward the total.
                if (total == 324)
                {
                    _timer.Stop();
                }
            };
        }

        /// <summary>
        /// The left arrow shows only when content overflows and the view is away from the left
        /// edge. The right arrow shows only when content overflows and the view is away from the
        /// right edge.
        /// </summary>
        private void ShowLeftRightButton()
        {
            if (scroll.ScrollableWidth > 0 && scroll.HorizontalOffset != 0)
            {
                btnLeft.Visibility = Visibility.Visible;
            }
            else
            {
                btnLeft.Visibility = Visibility.Collapsed;
            }
            if (scroll.ScrollableWidth > 0 && scroll.HorizontalOffset != scroll.ScrollableWidth)
            {
                btnRight.Visibility = Visibility.Visible;
            }
            else
            {
                btnRight.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// After moving to the left end, only the right arrow can apply. It is shown when the group
        /// has more than five details, judged by count rather than by measured ScrollableWidth.
        /// </summary>
        public void ResetScrollPosition()
        {
            scroll.ScrollToLeftEnd();
            GarbageGroupInfor garbage = this.DataContext as GarbageGroupInfor;
            if (garbage != null && garbage.ListDetailInfor.Count > 5)
            {
                btnRight.Visibility = Visibility.Visible;
                btnLeft.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnRight.Visibility = Visibility.Collapsed;
                btnLeft.Visibility = Visibility.Collapsed;
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            GarbageGroupInfor garbage = this.DataContext as GarbageGroupInfor;
            if (garbage != null)
            {
                // Cleaning goes through the shared GarbageInfor instance and is limited to this
                // group's garbage type.
                GarbageInfor.UniqueInstance.CleanGarbageByType(garbage.GarbageTypeEnum);
            }
        }

        private void it_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            GarbageGroupInfor garbage = this.DataContext as GarbageGroupInfor;
            ResetScrollPosition();
            if (garbage != null)
            {
                // Subscribing lets additions and removals in the new group's detail list re-run
                // the reset.
                garbage.ListDetailInfor.CollectionChanged += listDetailInfor_CollectionChanged;
            }
        }

        private void listDetailInfor_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ResetScrollPosition();
        }
    }
}
