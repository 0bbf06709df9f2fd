/*
 * Keeps one shadow window tied to one main window through static fields, so only one pairing
 * exists per process. Attach creates the shadow, makes the main window its owner and subscribes to
 * the main window's moves. Show and the move handler both place the shadow 10 units left of and
 * above the main window. Detach closes the shadow and removes the move handler. MainWindowTraits
 * attaches while initializing its UI, shows or hides the shadow as the window is restored or
 * hidden to the tray, and detaches on teardown.
 */
using System;
using System.Windows;

namespace Elvidor.MainWindowImpl
{
    class WindowShadow
    {
        static ShadowWindow _shadowWindow;
        static Window _mainWindow;

        public static void Attach(Window mw)
        {
            // Attaching the same window again does nothing, so repeat calls never create a second
            // shadow.
            if (IsAttached(mw))
            {
                return;
            }

            _mainWindow = mw;
            _shadowWindow = new ShadowWindow();
            _shadowWindow.Owner = _mainWindow;

            _mainWindow.LocationChanged += OnMainWindowLocationChanged;
        }

        public static bool IsAttached(Window mw)
        {
            return _mainWindow != null && _mainWindow == mw && _shadowWindow != null;
        }

        public static void Show(bool show)
        {
            if (_mainWindow != null && _shadowWindow != null)
            {
                if (show)
                {
                    if (_mainWindow != null)
                    {
                        _shadowWindow.Left = _mainWindow.Left - 10;
                        _shadowWindow.Top = _mainWindow.Top - 10;
                    }
                    _shadowWindow.Visibility = Visibility.Visible;
                }
                else
                {
                    _shadowWindow.Visibility = Visibility.Hidden;
                }
            }
        }

        public static void Detach()
        {
            if (_shadowWindow != null)
            {
                _shadowWindow.Close();
                _shadowWindow = null;
            }

            if (_mainWindow != null)
            {
                _mainWindow.LocationChanged -= OnMainWindowLocationChanged;
                _mainWindow = null;
            }
        }

        private static void OnMainWindowLocationChanged(object sender, EventArgs e)
        {
            if (_shadowWindow != null && _mainWindow != null)
            {
                _shadowWindow.Left = _mainWindow.Left - 10;
                _shadowWindow.Top = _mainWindow.Top - 10;
            }
        }

    }
}
