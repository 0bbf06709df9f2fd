/*
 * Dialog for entering a new contact: the phone field accepts only digits, the save button is
 * enabled only while the name and phone fields are filled, and saving sends the three fields to
 * the shared contact view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Elvidor.PhoneManagementCenter
{
    /// <summary>
    /// NewContactWindow.xaml 的交互逻辑
    /// </summary>
    public partial class NewContactWindow : Window
    {
        private ContactManagerViewModel _viewModel;
        public NewContactWindow(ContactManagerViewModel viewModel)
        {

            InitializeComponent();
            _viewModel = viewModel;
            this.TBContactName.Focus();
        }

        private void CancelkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            // The view model receives the raw text of the boxes; the other-number field may be
            // empty.
            _viewModel.SetNewContactInfo(TBContactName.Text, TBPhoneNum.Text, TBOtherNum.Text);
        }

        private void PhoneNum_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only typed text made entirely of digits gets through; anything else is marked
            // handled and discarded.
            if (NewContactWindow.isNumberic(e.Text))
            {
                e.Handled = false;
            }
            else
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Null or empty input returns false. Char.IsDigit accepts any Unicode decimal digit, not
        /// only 0 to 9.
        /// </summary>
        public static bool isNumberic(string _string)
        {
            if (string.IsNullOrEmpty(_string))
                return false;
            foreach (char c in _string)
            {
                if (!Char.IsDigit(c))
                    return false;
            }
            return true;
        }

        private void PhoneNum_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is suppressed at key-down as well, so it never reaches the phone box.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs after each key release, so before the first key the button keeps the state set in
        /// XAML.
        /// </summary>
        private void TextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (string.IsNullOrEmpty(this.TBContactName.Text) || string.IsNullOrEmpty(this.TBPhoneNum.Text))
            {
                if (this.EditButton.IsEnabled)
                {
                    this.EditButton.IsEnabled = false;
                }
            }
            else
            {
                if (!this.EditButton.IsEnabled)
                {
                    this.EditButton.IsEnabled = true;
                }
            }
        }
    }
}
