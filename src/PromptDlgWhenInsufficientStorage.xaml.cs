/*
 * Prompts about insufficient storage with two actions: one button hands a fixed string to
 * Process.Start, and the other closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace Elvidor
{
    /// <summary>
    /// Interaction logic for PromptDlgWhenInsufficientStorage.xaml
    /// </summary>
    public partial class PromptDlgWhenInsufficientStorage : Window
    {
        public PromptDlgWhenInsufficientStorage()
        {
            InitializeComponent();
        }

        private void OpenMyPCBtn_Click(object sender, RoutedEventArgs e)
        {
            // The returned Process is discarded, so the dialog neither waits for it nor closes.
            Process.Start("::{20D04FE0-3AEA-1069-A2D8-08002B30309D}");
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close(); 
        }
    }
}
