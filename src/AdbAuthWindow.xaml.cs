/*
 * Shows a modal dialog centered on the main window and returns true only when its button handler
 * closes it with a positive result.
 */
using System.Windows;

namespace Elvidor
{
	public partial class AdbAuthWindow : Window
	{
		protected AdbAuthWindow()
		{
			InitializeComponent();
		}
		public static bool ShowModelDailog()
		{
			AdbAuthWindow window = new AdbAuthWindow();
			window.Owner = Application.Current.MainWindow;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			bool? flag = window.ShowDialog();
			// A null result from ShowDialog counts as false.
			return (flag.HasValue && flag.Value);
		}
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			base.DialogResult = true;
			base.Close();
		}
	}
}
