/*
 * Modal dialog that asks for the password of a named protected file. After ShowDialog returns
 * true, the caller reads EnteredPassword; isRetry shows the extra notice for a repeat attempt.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorroRex.Views
{
    public partial class PasswordPromptWindow : Window
    {
        public string EnteredPassword { get; private set; } = string.Empty;

        public PasswordPromptWindow(string fileName, bool isRetry = false)
        {
            InitializeComponent();
            MessageText.Text = "'" + fileName + "' is password protected. Please enter the password to continue.";
            RetryText.Visibility = isRetry ? Visibility.Visible : Visibility.Collapsed;
            // Focus is set after load so the user can type at once.
            Loaded += (_, _) => PasswordInput.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // An empty password keeps the dialog open; whitespace-only input is accepted as
            // entered.
            if (string.IsNullOrEmpty(PasswordInput.Password))
            {
                ErrorText.Text = "Please enter a password.";
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            EnteredPassword = PasswordInput.Password;
            // Setting DialogResult is only allowed on a window opened with ShowDialog, and it
            // returns true to that call.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
