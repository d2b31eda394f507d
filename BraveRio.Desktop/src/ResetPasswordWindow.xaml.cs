/*
 * Modal dialog for setting a new password for the user named in its caption; the caller reads
 * NewPassword only after ShowDialog returns true.
 */
using System.Windows;

namespace BraveRio.Desktop
{
    /// <summary>
    /// Interaction logic for ResetPasswordWindow.xaml.
    /// </summary>
    public partial class ResetPasswordWindow : Window
    {
        public ResetPasswordWindow(string fullName)
        {
            InitializeComponent();
            UserCaption.Text = fullName;
        }

        public string? NewPassword { get; private set; }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            // Checks run in order, length under 8 and then mismatch, each showing its message and
            // keeping the window open; on success both boxes are cleared before closing.
            if (Password.Password.Length < 8) { Error.Text = "Пароль должен содержать не менее 8 символов."; return; }
            if (Password.Password != Confirmation.Password) { Error.Text = "Пароли не совпадают."; return; }
            NewPassword = Password.Password;
            Password.Clear();
            Confirmation.Clear();
            DialogResult = true;
            Close();
        }
    }
}
