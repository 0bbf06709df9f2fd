/*
 * An about dialog: the user can drag the window with the mouse, click a hyperlink to open a web
 * page, or close it with a button. When it loads, the version label is filled in from the running
 * App.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elvidor.View
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void OnDragWindow(object sender, MouseButtonEventArgs args)
        {
            // DragMove throws InvalidOperationException unless the left mouse button is pressed.
            this.DragMove();
        }
        private void Hyperlink_Click(Object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(@"http://helper.example/");
            }
            catch
            {
            }
        }
        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The "as" cast assumes Application.Current is an App; otherwise the property access
            // throws NullReferenceException.
            VersionTextBlock.Text = "V" + (Application.Current as App).AppVersionDisplay;
        }
    }
}
