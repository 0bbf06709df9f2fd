/*
 * Manages one tray icon for one window through static state, using the Windows Forms NotifyIcon.
 * Attach stores the window and two callbacks, then builds the icon: a balloon text, a tooltip, an
 * image read from the assembly's resources and a context menu with a single exit item. The icon
 * starts hidden. ShowNotifyIcon toggles visibility and shows the balloon when turning the icon on.
 * Double-clicks and the exit item run the stored callbacks. Detach disposes the icon and clears
 * every field.
 */
using System;
using System.Windows.Forms;
using System.Windows;

namespace Elvidor.MainWindowImpl
{
    class WindowsNotifyIcon
    {
        static NotifyIcon _notifyIcon;
        static Window _mainWindow;
        static Action _onDobuleClick = null;
        static Action _onExitClick = null;

        public static void Attach(Window mw, Action onDobuleClick, Action onExitClick)
        {
            if (IsAttached(mw))
            {
                return;
            }

            _mainWindow = mw;
            _onDobuleClick = onDobuleClick;
            _onExitClick = onExitClick;

            _notifyIcon = new NotifyIcon();
            _notifyIcon.BalloonTipText = "OPPO手机助手转入后台运行, 双击可以再次显示主窗口";
            _notifyIcon.Text = "OPPO手机助手";

            // It is important to know the ResourceManager library name is [AssemblyName] + ".g". 
            // If you give a different name is WILL NOT work and you will get a null pointer for System.Resourcemanager variable.
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            string libName = assembly.GetName().Name + ".g";
            // If the resource lookup or the icon creation throws, the error is swallowed and the
            // icon has no image, but the rest of Attach still runs.
            try
            {
                System.Resources.ResourceManager imgeResource = new System.Resources.ResourceManager(libName, assembly);
                System.IO.UnmanagedMemoryStream stream = imgeResource.GetStream("images/tray.ico");
                _notifyIcon.Icon = new System.Drawing.Icon(stream);
                stream.Dispose();
                imgeResource.ReleaseAllResources();
            }
            catch
            {
            }
            _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
            _notifyIcon.Visible = false;
            _notifyIcon.ShowBalloonTip(500);
            _notifyIcon.MouseDoubleClick += OnNotifyIconDoubleClick;

            MenuItem exitMenuItem = new MenuItem("退出");
            exitMenuItem.Click += ExitMenuItemClick;
            MenuItem[] items = new MenuItem[] { exitMenuItem  };
            _notifyIcon.ContextMenu = new ContextMenu(items);
        }

        public static bool IsAttached(Window mw)
        {
            return _mainWindow != null && _mainWindow == mw;
        }

        /// <summary>
        /// ballonDuration goes to ShowBalloonTip in milliseconds, and MainWindowTraits hides to the
        /// tray with 3000. Passing false only hides the icon and shows no balloon.
        /// </summary>
        public static void ShowNotifyIcon(bool show, int ballonDuration)
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = show;
                if (show)
                {
                    _notifyIcon.ShowBalloonTip(ballonDuration);
                }
            }
        }

        public static void Detach()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Dispose();
                _notifyIcon = null;
            }
            _mainWindow = null;
            _onDobuleClick = null;
            _onExitClick = null;
        }

        /// <summary>
        /// Both callbacks are null-checked, so a click handled after Detach has cleared them does
        /// nothing.
        /// </summary>
        private static void OnNotifyIconDoubleClick(object sender, EventArgs e)
        {
            if (_onDobuleClick != null)
            {
                _onDobuleClick();
            }
        }

        private static void ExitMenuItemClick(object sender, EventArgs e)
        {
            if (_onExitClick != null)
            {
                _onExitClick();
            }
        }

    }
}
