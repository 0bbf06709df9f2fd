/*
 * Saves the close-tip choices only on OK: the bound DirectlyClose flag and the negated NoPrompt
 * box go to the user profile, then DialogResult closes the dialog. Cancel saves nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Elvidor.Util;
using Elvidor.Business;
using Elvidor.Config;

namespace Elvidor
{
    public partial class CloseTipDialog : Window
    {
        private CloseTipDataContext _dataContext;
        public CloseTipDialog()
        {
            InitializeComponent();
            this._dataContext = new CloseTipDataContext();
            this.DataContext = this._dataContext;
        }


        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            UserProfile userProfile = ConfigService.UserProfile;
            userProfile.SetDirectlyClose(this._dataContext.DirectlyClose);
            // A checked NoPrompt box means do not prompt again, so the stored value is its
            // negation. Value throws if the box is indeterminate.
            userProfile.SetClosePrompt(!this.NoPrompt.IsChecked.Value);
            this.DialogResult = true;
        }

        private void CancleButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }


    }
}
