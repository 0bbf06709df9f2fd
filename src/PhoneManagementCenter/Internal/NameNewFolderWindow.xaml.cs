/*
 * Collects one name in a dialog, for creating a folder or renaming an item, and passes it to the
 * shared SdCardFileMgrViewModel. The submit button is bound to whichever view-model command
 * property the caller names, and Enter calls the matching view-model method directly. The dialog
 * closes with a true result when the view model raises NamedNewFolderCompletedAction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Elvidor.PhoneManagementCenter.Internal
{
    /// <summary>
    /// NameNewFolderWindow.xaml 的交互逻辑
    /// </summary>
    public partial class NameNewFolderWindow : Window
    {
        private SdCardFileMgrViewModel _viewModel;
        private string _submitBtnCommand = "";
        public NameNewFolderWindow(SdCardFileMgrViewModel viewModel, string title,string submitBtnCommand)
        {
            InitializeComponent();

            this._viewModel = viewModel;
            this.DataContext = this._viewModel;

            this.Title = title;
            this._submitBtnCommand = submitBtnCommand;
            // The binding path is the command property name passed in, resolved against the view
            // model set as DataContext, so one window serves both the new-folder and the rename
            // command.
            Binding b = new Binding();
            b.Path = new PropertyPath(submitBtnCommand);
            SubmitBtn.SetBinding(Button.CommandProperty, b);

            // Setting DialogResult closes a window opened with ShowDialog. The handler is detached
            // in OnClosing so that a closed dialog no longer reacts to later completions.
            this._viewModel.NamedNewFolderCompletedAction += new Action(_viewModel_ExecuteCompleted);
            NewFolderName.Focus();
        }

        private void _viewModel_ExecuteCompleted()
        {
            this.DialogResult = true;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Removing a new delegate for the same method detaches the one added in the
            // constructor, because delegates compare by target and method.
            this._viewModel.NamedNewFolderCompletedAction -= new Action(_viewModel_ExecuteCompleted);
            base.OnClosing(e);
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter chooses its action by comparing the stored command name with the view
                // model's command-name strings. Any other name makes Enter do nothing.
                if (this._submitBtnCommand == this._viewModel.Str_NameNewFolderCommand)
                {
                    this._viewModel.NameNewFolder(NewFolderName.Text);
                }
                else if (this._submitBtnCommand == this._viewModel.Str_RenameDialogSubmitBtnCilckCommand)
                {
                    this._viewModel.ReNameFile(NewFolderName.Text);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting the preset text lets the user overwrite it by typing.
            this.NewFolderName.SelectAll();
        }




    }
}
