/*
 * Shows a dialog for choosing which photo categories of a BackupPhoto are selected. The
 * constructor wraps the model in a PhotoCategoryViewModel and sets it as the DataContext, so the
 * XAML bindings read its categories. Handlers forward a select-all checkbox to the view model,
 * toggle one category's Selected flag on a panel click, or close with a true or false
 * DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elvidor.Backup.Internal;

namespace Elvidor
{
    /// <summary>
    /// Interaction logic for PhotoFileSelDialog.xaml
    /// </summary>
    public partial class PhotoFileSelDialog : Window
    {
        BackupPhoto _model;
        PhotoCategoryViewModel _viewModel= null;
        internal PhotoFileSelDialog(BackupPhoto rp)
        {
            InitializeComponent();

            _model = rp;

            _viewModel = new PhotoCategoryViewModel(_model);
            this.DataContext = _viewModel;
        }

       private void AllSelectedCheckBox_Click(object sender, RoutedEventArgs e)
       {
           CheckBox cb = sender as CheckBox;

           // IsChecked is a nullable bool, so a three-state box left indeterminate (null) matches
           // neither branch and changes nothing.
           if (cb.IsChecked==true)
           {
               _viewModel.CommandSelectAll(true);
           }
           else if (cb.IsChecked == false)
           {
               _viewModel.CommandSelectAll(false); 
           }
       }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void DockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DockPanel dp=sender as DockPanel;
            PhotoCategory pc=dp.Tag as PhotoCategory;

            // Clicks on panels whose Tag is not a PhotoCategory are ignored.
            if (pc != null)
            {
                bool old = pc.Selected;
                pc.Selected = !old;
            }
        }
    }
}
