/*
 * Shows a brief text tip in a WPF Popup, either at the mouse pointer or below a given element, and
 * closes it after 1.5 seconds. Each public ShowTip forwards to a private Show, which builds a new
 * CommonTip, sets its "TipContent" text, opens the popup and starts a DispatcherTimer that carries
 * the popup in its Tag. The shared timer_Tick handler stops that timer and closes the popup. No
 * state is kept between calls, so several tips can be open at once.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;

using System.Windows.Media.Animation;
using System.Windows.Threading;
using Elvidor.Controls;

namespace Elvidor
{
    class CommonTipUI
    {
        /// <summary>
        /// Tip lifetime: each Show sets its timer to 1500 ms, so a tip stays on screen for 1.5
        /// seconds unless it is closed sooner.
        /// </summary>
        private const int timeInMiSecond = 1500;

        private static void Show(string textContent)
        {
            Elvidor.Controls.CommonTip toolTip = new Elvidor.Controls.CommonTip();
            TextBlock tip = (TextBlock)toolTip.FindName("TipContent");
            Storyboard story = (Storyboard)toolTip.FindName("TipStoryboard");
            // Null text becomes an empty string, so the tip still opens, but blank.
            tip.Text = textContent == null ? "" : textContent;
            Popup popup = new Popup();
            popup.AllowsTransparency = true;
            // With StaysOpen false, a click outside the popup can close the tip before the timer
            // does.
            popup.StaysOpen = false;
            popup.Child = toolTip;

            double showLeft = (Application.Current.MainWindow.ActualWidth - toolTip.ActualWidth) / 2;
            double showTop = (Application.Current.MainWindow.ActualHeight - toolTip.ActualHeight) / 2;

            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
            popup.PopupAnimation = PopupAnimation.Scroll;
            popup.IsOpen = true;
            // The timer runs on the calling thread's dispatcher, so Show must be called on the UI
            // thread. Tag carries the popup because the static Tick handler has no other way to
            // reach it.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(timeInMiSecond);
            timer.Tag = popup;
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        /// <summary>
        /// Stopping the timer first makes it fire only once. A Tag that is not a Popup just skips
        /// the close.
        /// </summary>
        private static void timer_Tick(object sender, EventArgs e)
        {
            DispatcherTimer timer = sender as DispatcherTimer;
            Popup p = timer.Tag as Popup;
            timer.Stop();
            if (p != null)
            {
                p.IsOpen = false;
            }
        }

        /// <summary>
        /// Anchors the tip below placementTarget, 2 units right and 6 down, and fades it in instead
        /// of scrolling it.
        /// </summary>
        private static void Show(string textContent, UIElement placementTarget)
        {
            Elvidor.Controls.CommonTip toolTip = new Elvidor.Controls.CommonTip();
            TextBlock tip = (TextBlock)toolTip.FindName("TipContent");
            Storyboard story = (Storyboard)toolTip.FindName("TipStoryboard");
            tip.Text = textContent == null ? "" : textContent;
            Popup popup = new Popup();
            popup.AllowsTransparency = true;
            popup.StaysOpen = false;
            popup.Child = toolTip;
            double showLeft = (Application.Current.MainWindow.ActualWidth - toolTip.ActualWidth) / 2;
            double showTop = (Application.Current.MainWindow.ActualHeight - toolTip.ActualHeight) / 2;
            popup.PopupAnimation = PopupAnimation.Fade;
            popup.PlacementTarget = placementTarget;
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            popup.HorizontalOffset = 2;
            popup.VerticalOffset = 6;
            popup.IsOpen = true;
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(timeInMiSecond);
            timer.Tag = popup;
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        /// <summary>
        /// The offsets are chosen by the caller: for example, 0 and 10 put the tip at the target's
        /// left edge, 10 units below its bottom.
        /// </summary>
        private static void Show(string textContent, UIElement placementTarget, double horizontalOffset, double verticalOffset)
        {
            Elvidor.Controls.CommonTip toolTip = new Elvidor.Controls.CommonTip();
            TextBlock tip = (TextBlock)toolTip.FindName("TipContent");
            Storyboard story = (Storyboard)toolTip.FindName("TipStoryboard");
            tip.Text = textContent == null ? "" : textContent;
            Popup popup = new Popup();
            popup.AllowsTransparency = true;
            popup.StaysOpen = false;
            popup.Child = toolTip;

            double showLeft = (Application.Current.MainWindow.ActualWidth - toolTip.ActualWidth) / 2;
            double showTop = (Application.Current.MainWindow.ActualHeight - toolTip.ActualHeight) / 2;

            popup.PopupAnimation = PopupAnimation.Fade;
            popup.PlacementTarget = placementTarget;
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            popup.HorizontalOffset = horizontalOffset;
            popup.VerticalOffset = verticalOffset;
            popup.IsOpen = true;
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(timeInMiSecond);
            timer.Tag = popup;
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        /// <summary>
        /// Forwards unchanged to the matching private Show.
        /// </summary>
        public static void ShowTip(string content)
        {
            Show(content);
        }

        public static void ShowTip(string content, UIElement placementTarget)
        {
            Show(content, placementTarget);
        }

        public static void ShowTip(string content, UIElement placementTarget, double horizontalOffset, double verticalOffset)
        {
            Show(content, placementTarget, horizontalOffset, verticalOffset);
        }
    }
}
