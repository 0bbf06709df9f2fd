/*
 * Shows a short text tip in a popup that closes itself after 1.5 s, or earlier when the user
 * clicks elsewhere. Each public ShowTip forwards to a private Show. Show builds a fresh
 * CommonShapeTip control, fills its TipMessage text, may swap in a wider outline, and opens the
 * popup at the mouse or below a target element. A DispatcherTimer holds the popup in its Tag, and
 * timer_Tick stops the timer and closes the popup, so each tip gets one tick. Calls must run on
 * the UI thread, since they create WPF elements and a DispatcherTimer.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows;
using Elvidor.Controls;
using Elvidor.Config;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Elvidor
{
    /// <summary>
    /// 通用上方指示框提示界面
    /// </summary>
    class CommonShapeTipUI
    {
        /// <summary>
        /// Lifetime of every tip in milliseconds, shared by all three Show overloads.
        /// </summary>
        private const int timeInMiSecond = 1500;

        private static void Show(string textContent)
        {
            Elvidor.Controls.CommonShapeTip tip = new Elvidor.Controls.CommonShapeTip();
            TextBlock textTip = (TextBlock)tip.FindName("TipMessage");
            Storyboard storyboard = (Storyboard)tip.FindName("ShapeTipStoryboard");
            Polygon TipPolygon = (Polygon)tip.FindName("TipPolygon");
            Canvas CommonShapTipCanvas = (Canvas)tip.FindName("ShapeTipCanvas");
            // A null message shows as an empty tip.
            textTip.Text = textContent!=null? textContent:"";
            

            // With StaysOpen false, the popup closes as soon as the user clicks outside it, which
            // can happen before the timer fires; the later tick then just sets IsOpen to false
            // again.
            Popup popup = new Popup();
            popup.AllowsTransparency = true;
            popup.StaysOpen = false;//失去焦点关闭
            popup.Child = tip;

            
            //计算窗体弹出的地址
            PointCollection pc = null;
            //自适应提示框大小和尖角位置
            if (textContent != null && textContent.Length > 20 && textContent.Length < 40)
            {
                // Texts of 21 to 39 characters get a wider outline: a 270-wide box with 2-unit
                // bevelled corners, spanning y 8 to 54, with an upward pointer peaking at (215,
                // 0). Shorter and longer texts keep the shape defined in the control; for example,
                // 30 characters take this branch, while 20 or 40 do not.
                pc = new PointCollection();
                pc.Add(new Point(2, 54));
                pc.Add(new Point(0, 52));
                pc.Add(new Point(0, 10));
                pc.Add(new Point(2, 8));
                pc.Add(new Point(210, 8));
                pc.Add(new Point(215, 0));
                pc.Add(new Point(220, 8));
                pc.Add(new Point(268, 8));
                pc.Add(new Point(270, 10));
                pc.Add(new Point(270, 52));
                pc.Add(new Point(268, 54));
                TipPolygon.Points = pc;
                CommonShapTipCanvas.Height = 54;
                // UpdateLayout applies the new points and height straight away, before the popup
                // opens.
                TipPolygon.UpdateLayout();
                CommonShapTipCanvas.UpdateLayout();
            }

            double Horizontal = (Application.Current.MainWindow.ActualWidth - tip.ActualWidth) / 2;
            double vertical = (Application.Current.MainWindow.ActualHeight - tip.ActualHeight) / 2;

            // This overload places the tip at the mouse pointer and scrolls it in.
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
            popup.PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Scroll;
            popup.IsOpen = true;
            // The timer carries the popup in Tag, which is how timer_Tick finds what to close.
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(timeInMiSecond);
            timer.Tag = popup;
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        static void timer_Tick(object sender, EventArgs e)
        {
            // Stopping first means the handler runs only once per tip.
            DispatcherTimer timer = sender as DispatcherTimer; 
            Popup pop = timer.Tag as Popup;
            //移除popup
            timer.Stop();
            if (pop != null)
            {
                pop.IsOpen = false;
            }
        }

        private static void Show(string textContent,UIElement placementTarget)
        {
            Elvidor.Controls.CommonShapeTip tip = new Elvidor.Controls.CommonShapeTip();
            TextBlock textTip = (TextBlock)tip.FindName("TipMessage");
            Storyboard storyboard = (Storyboard)tip.FindName("ShapeTipStoryboard");
            Polygon TipPolygon = (Polygon)tip.FindName("TipPolygon");
            Canvas CommonShapTipCanvas = (Canvas)tip.FindName("ShapeTipCanvas");
            textTip.Text = textContent != null ? textContent : "";

            Popup popup = new Popup();
            popup.AllowsTransparency = true;
            popup.StaysOpen = false;//失去焦点关闭
            popup.Child = tip;
            //计算窗体弹出的地址
            PointCollection pc = null;
            //自适应提示框大小和尖角位置
            if (textContent != null && textContent.Length > 20 && textContent.Length < 40)
            {
                pc = new PointCollection();
                pc.Add(new Point(2, 54));
                pc.Add(new Point(0, 52));
                pc.Add(new Point(0, 10));
                pc.Add(new Point(2, 8));
                pc.Add(new Point(210, 8));
                pc.Add(new Point(215, 0));
                pc.Add(new Point(220, 8));
                pc.Add(new Point(268, 8));
                pc.Add(new Point(270, 10));
                pc.Add(new Point(270, 52));
                pc.Add(new Point(268, 54));
                TipPolygon.Points = pc;
                CommonShapTipCanvas.Height = 54;
                TipPolygon.UpdateLayout();
                CommonShapTipCanvas.UpdateLayout();
            }

            double Horizontal = (Application.Current.MainWindow.ActualWidth - tip.ActualWidth) / 2;
            double vertical = (Application.Current.MainWindow.ActualHeight - tip.ActualHeight) / 2;
            popup.PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade;
            // Anchors the tip just below placementTarget, 2 units down, and fades it in; otherwise
            // it is built like the mouse-placed tip.
            popup.PlacementTarget = placementTarget;
            popup.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            popup.HorizontalOffset = 0;
            popup.VerticalOffset = 2;
            popup.IsOpen = true;
            DispatcherTimer timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(timeInMiSecond);
            timer.Tag = popup;
            timer.Tick += new EventHandler(timer_Tick);
            timer.Start();
        }

        /// <summary>
        /// Same as the target-anchored overload, but with caller-chosen offsets and a 56-unit
        /// canvas, instead of 54, for the wide outline.
        /// </summary>
        private static void Show(string textContent, UIElement placementTarget, double horizontalOffset, double verticalOffset)
        {
            Elvidor.Controls.CommonShapeTip tip = new Elvidor.Controls.CommonShapeTip();
            TextBlock textTip = (TextBlock)tip.FindName("TipMessage");
            Storyboard storyboard = (Storyboard)tip.FindName("ShapeTipStoryboard");
            Polygon TipPolygon = (Polygon)tip.FindName("TipPolygon");
            Canvas CommonShapTipCanvas = (Canvas)tip.FindName("ShapeTipCanvas");
            textTip.Text = textContent != null ? textContent : "";
            
            //自适应提示框大小和尖角位置
            PointCollection pc;
            if (textContent != null && textContent.Length > 20 && textContent.Length < 40)
            {
                pc = new PointCollection();
                pc.Add(new Point(2, 54));
                pc.Add(new Point(0, 52));
                pc.Add(new Point(0, 10));
                pc.Add(new Point(2, 8));
                pc.Add(new Point(210, 8));
                pc.Add(new Point(215, 0));
                pc.Add(new Point(220, 8));
                pc.Add(new Point(268, 8));
                pc.Add(new Point(270, 10));
                pc.Add(new Point(270, 52));
                pc.Add(new Point(268, 54));
                TipPolygon.Points = pc;
                CommonShapTipCanvas.Height = 56;
                TipPolygon.UpdateLayout();
                CommonShapTipCanvas.UpdateLayout();
            }

            Popup popup = new Popup();
            popup.AllowsTransparency = true;
            popup.StaysOpen = false;//失去焦点关闭
            popup.Child = tip;
            //计算窗体弹出的地址
            

            double Horizontal = (Application.Current.MainWindow.ActualWidth - tip.ActualWidth) / 2;
            double vertical = (Application.Current.MainWindow.ActualHeight - tip.ActualHeight) / 2;
            popup.PopupAnimation = PopupAnimation.Fade;
            popup.PlacementTarget = placementTarget;
            popup.Placement = PlacementMode.Bottom;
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
        /// Places the tip at the mouse pointer; the overloads below anchor it under an element
        /// instead.
        /// </summary>
        public static void ShowTip(string content)
        {
            CommonShapeTipUI.Show(content);
        }

        /// <summary>
        /// Anchors below placementTarget with a fixed 2-unit vertical gap and no horizontal shift.
        /// </summary>
        public static void ShowTip(string content, UIElement placementTarget)
        {
            CommonShapeTipUI.Show(content, placementTarget);
        }

        /// <summary>
        /// The offsets shift the tip from the bottom-left of placementTarget, in device-independent
        /// units.
        /// </summary>
        public static void ShowTip(string content, UIElement placementTarget, double horizontalOffset, double verticalOffset)
        {
            CommonShapeTipUI.Show(content, placementTarget, horizontalOffset, verticalOffset);
        }
        
    }
}
