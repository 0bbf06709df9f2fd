/*
 * Code-behind for a detail view that keeps the controls gc1 to gc7 in step with the device
 * connection state, scrolls a ScrollViewer to a named section, and reports a screen position for
 * an update animation window. The shared GarbageInfor singleton ties these together: the view
 * hands it two callbacks, and its IsConnected flag, set by the connection events, decides what the
 * controls show. Work that touches controls goes through Application.Current.Dispatcher.Invoke.
 * Most failures go to DispatchedException.RecordException and are rethrown only when it returns
 * false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using log4net;
using System.Windows.Threading;
using Elvidor.Phone;

namespace Elvidor.GarbageClean.Internal
{
    /// <summary>
    /// GarbageDetail.xaml 的交互逻辑
    /// </summary>
    public partial class GarbageDetail : UserControl
    {
        private readonly ILog _logger;
        /// <summary>
        /// Drives the stepwise scroll in AutoScroll; each call stops the current timer and replaces
        /// it with a new one, so only the latest timer in this field keeps moving the view.
        /// </summary>
        DispatcherTimer _timer = new DispatcherTimer();

        public GarbageDetail()
        {
            _logger = LogManager.GetLogger("GarbageModule");
            // InitializeComponent must run before InitialData, because SetConnectInfo writes to
            // gc1 to gc7, which are created when the XAML is loaded.
            InitializeComponent();

            IConnectionManager connectionManager = PhoneModuleInterface.ConnectionManager;
            // With no connection manager no events are subscribed, so the view only gets the state
            // that InitialData reads once below.
            if (connectionManager != null)
            {
                connectionManager.ConnectionLosed += new Action<ConnectionDeviceAbstract>(OnConnectionLosed);
                connectionManager.ConnectionEstablished += new Action<ConnectionDeviceAbstract>(OnConnectionEstablished);
            }
            this.InitialData();
        }
        /// <summary>
        /// Reached through GarbageInfor.ShowDetailAction, which SetConnectInfo registers; it only
        /// recomputes the animation window's top.
        /// </summary>
        public void SetDetailInfo()
        {
            this.CalUpdateTop();
        }

        public void SetConnectInfo()
        {
            try
            {
                if (Application.Current != null)
                {
                    // Invoke runs the block synchronously on the dispatcher thread, so callers
                    // such as the connection events can reach the controls from any thread.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        GarbageInfor garbageInfor = GarbageInfor.UniqueInstance;
                        if (garbageInfor != null)
                        {
                            // The callbacks are reassigned on every call, replacing any earlier
                            // ones, so the singleton calls back into the view that ran this most
                            // recently.
                            garbageInfor.ShowDetailAction = new Action(SetDetailInfo);
                            garbageInfor.ShowCurrentColumn = new Action<string>(ScrollToCurrentColumn);
                            // IsConnected on the controls is a string, so the bool is passed on as
                            // "True" or "False".
                            if (garbageInfor.IsConnected)
                            {
                                this.gc1.IsConnected = "True";
                                this.gc2.IsConnected = "True";
                                this.gc3.IsConnected = "True";
                                this.gc4.IsConnected = "True";
                                this.gc5.IsConnected = "True";
                                this.gc6.IsConnected = "True";
                                this.gc7.IsConnected = "True";
                            }
                            else
                            {
                                this.gc1.IsConnected = "False";
                                this.gc2.IsConnected = "False";
                                this.gc3.IsConnected = "False";
                                this.gc4.IsConnected = "False";
                                this.gc5.IsConnected = "False";
                                this.gc6.IsConnected = "False";
                                this.gc7.IsConnected = "False";
                            }
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                // RecordException decides the outcome: true keeps the error here, and false
                // rethrows it with its original stack.
                if (!DispatchedException.RecordException(e, "SetConnectInfo"))
                {
                    throw;
                }
            }

        }

        private void CalUpdateTop()
        {
            try
            {
                double flexHeight = 0;
                // The cleaning state uses a base of 76 + 106 = 182 instead of 243. For example,
                // while cleaning with gc1 to gc5 at 100 each and a scroll offset of 50, the result
                // is 182 + 500 − 22 − 50 = 610.
                if (GarbageInfor.UniqueInstance.GarbageState == GarbageState.Cleanning)
                {
                    flexHeight = 76 + 106 + this.gc1.ActualHeight + this.gc2.ActualHeight + this.gc3.ActualHeight + this.gc4.ActualHeight + this.gc5.ActualHeight - 22 - this.scroll.VerticalOffset;
                }
                else
                {
                    flexHeight = 243 + this.gc1.ActualHeight + this.gc2.ActualHeight + this.gc3.ActualHeight + this.gc4.ActualHeight + this.gc5.ActualHeight - 22 - this.scroll.VerticalOffset;
                }
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            GarbageInfor gi = this.DataContext as GarbageInfor;
                            // MainWindow.Top is added to turn the height into a screen position,
                            // and Convert.ToInt32 rounds the sum; with Top 100 the example gives
                            // 710. If DataContext is not a GarbageInfor, gi is null and the
                            // resulting exception goes to RecordException.
                            gi.ListUpdatableInfos.UpdateTaskAnimationWindowTop = Convert.ToInt32(flexHeight + Application.Current.MainWindow.Top);
                        }
                        catch (Exception ex)
                        {
                            if (!DispatchedException.RecordException(ex, "CalUpdateTop Task"))
                            {
                                throw;
                            }
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                // The message records which of gc1 to gc4 and scroll are null, so a missing
                // control can be told apart in the record.
                if (!DispatchedException.RecordException(e, "CalUpdateTop:gc1 " + (this.gc1 == null) + " gc2 " + (this.gc2 == null) + " gc3 " + (this.gc3 == null) + " gc4 " + (this.gc4 == null) + " scroll " + (this.scroll == null)))
                {
                    throw;
                }
            }
        }

        private void ScrollToCurrentColumn(string Caption)
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // Each known caption maps to a target offset built from the summed
                    // ActualHeight of selected controls. The first caption scrolls to the top, and
                    // an unmatched caption does nothing.
                    switch (Caption)
                    {
                        case "缓存垃圾":
                            this.scroll.ScrollToTop();
                            break;
                        case "多余安装包,大文件":
                            this.AutoScroll(this.gc1.ActualHeight);
                            break;
                        case "运行加速":
                            this.AutoScroll(this.gc1.ActualHeight + this.gc2.ActualHeight);
                            break;
                        case "信息安全":
                            AutoScroll(this.gc1.ActualHeight + this.gc2.ActualHeight + this.gc3.ActualHeight + this.gc5.ActualHeight + this.gc6.ActualHeight);
                            break;
                        case "软件升级":
                            AutoScroll(this.gc1.ActualHeight + this.gc2.ActualHeight + this.gc3.ActualHeight);
                            break;
                        case "病毒扫描":
                            AutoScroll(this.gc1.ActualHeight + this.gc2.ActualHeight + this.gc3.ActualHeight + this.gc5.ActualHeight);
                            break;
                    }
                }));
            }
        }

        private void AutoScroll(double Height)
        {
            try
            {
                this._timer.Stop();
                this._timer = new DispatcherTimer();
                int total = 0;
                double totalSCROLL = Math.Abs(Height - this.scroll.VerticalOffset);
                // The method returns without animating when the distance plus 150 fits inside the
                // viewport. For example, with a viewport of 600 and a distance of 400, 550 < 600,
                // so it returns and the new timer is never started.
                if (totalSCROLL + 150 < this.scroll.ActualHeight) return;
                this._timer.Stop();
                this._timer.Interval = new System.TimeSpan(0, 0, 0, 0, 1);
                // Setting IsEnabled starts the 1 ms timer; DispatcherTimer ticks run on the
                // dispatcher thread, so the handler can touch scroll directly.
                this._timer.IsEnabled = true;
                this._timer.Tick += (s, e1) =>
                {
                    // The direction is rechecked on every tick, and total counts the pixels moved.
                    // For example, moving from offset 75 to 300 gives a distance of 225, so the
                    // timer stops after 23 ticks (230), at offset 305 unless the ScrollViewer
                    // clamps it.
                    if (Height > this.scroll.VerticalOffset)
                    {
                        this.scroll.ScrollToVerticalOffset(this.scroll.VerticalOffset + 10);
                    }
                    else
                    {
                        this.scroll.ScrollToVerticalOffset(this.scroll.VerticalOffset - 10);
                    }
                    // Forces a layout pass so that the VerticalOffset read on the next tick
                    // includes this step.
                    this.scroll.UpdateLayout();
                    total += 10;
                    if (total >= totalSCROLL)
                    {
                        this._timer.Stop();
                    }
                };
            }
            catch (Exception e)
            {
                if (!DispatchedException.RecordException(e, "AutoScroll"))
                {
                    throw;
                }
            }
        }

        private void OnConnectionEstablished(ConnectionDeviceAbstract device)
        {
            // The flag is set before SetConnectInfo because that method reads it to choose the
            // controls' state.
            GarbageInfor.UniqueInstance.IsConnected = true;
            this.SetConnectInfo();
        }

        private void OnConnectionLosed(ConnectionDeviceAbstract device)
        {
            GarbageInfor.UniqueInstance.IsConnected = false;
            this.SetConnectInfo();
        }

        private void InitialData()
        {
            this.SetConnectInfo();
        }

        private void scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // IsShowShadow is true only while the view is scrolled away from the top.
            if (this.scroll.VerticalOffset == 0)
            {
                GarbageInfor.UniqueInstance.IsShowShadow = false;
            }
            else
            {
                GarbageInfor.UniqueInstance.IsShowShadow = true;
            }
        }

    }
}
