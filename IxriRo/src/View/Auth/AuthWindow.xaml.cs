/*
 * Code-behind for the login window. Whenever the login or password box gets focus or mouse
 * capture, its whole text is selected, so typing replaces the old value.
 */
using System.Windows;
using System.Windows.Input;
using IxriRo.Domain;
using TextBox = System.Windows.Controls.TextBox;

namespace IxriRo.View.Auth
{
    public partial class AuthWindow
    {
        public AuthWindow(IClosableViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private object LastSender { get; set; }

        private void txtLogin_GotMouseCapture(object sender, MouseEventArgs e)
        {
            // Only the first capture after the other box was captured selects all. Later captures
            // of the same box return early, so the caret stays where the click put it.
            if (LastSender == sender)
                return;
            
            txtLogin.SelectAll();
            LastSender = sender;
            e.Handled = true;
        }

        private void txtPassword_GotMouseCapture(object sender, MouseEventArgs e)
        {
            if (LastSender == sender)
                return;
            
            txtPassword.SelectAll();
            LastSender = sender;
        }

        private void txtLogin_GotFocus(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            txtLogin.SelectAll();
        }

        private void txtPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            txtPassword.SelectAll();
        }
    }
}
