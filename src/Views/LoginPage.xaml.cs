/*
 * Signs a user in. SignIn_Click checks that both fields are filled, calls the auth API with the
 * device id, and builds a User from the response. It stores that user as the persisted session and
 * then navigates to the dashboard. The other buttons only navigate to the redeem, free-trial and
 * forgot-password pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NorroRex.Components;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views
{
    public partial class LoginPage : Page
    {
        public LoginPage()
        {
            InitializeComponent();
        }

        private async void SignIn_Click(object sender, RoutedEventArgs e)
        {
            // Hides any earlier error, so a retry starts with no stale message.
            ErrorText.Visibility = Visibility.Collapsed;

            string username = UsernameTextBox.Text.Trim();
            // Only the username is trimmed; the password is passed exactly as typed.
            string password = PasswordInput.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ShowError("Enter your username or email, and password.");
                return;
            }

            // Disabled during the await so a second click can't start a parallel login. The
            // finally block re-enables it on every path, including the early return after a failed
            // login.
            SignInButton.IsEnabled = false;
            try
            {
                string deviceId = DeviceIdProvider.GetDeviceId();
                ApiResult<AuthResponseDto> login = await AuthApiClient.LoginAsync(username, password, deviceId);
                // A response with no token counts as a failure even when the call reports success.
                if (!login.Succeeded || login.Data == null || login.Data.Token == null)
                {
                    ShowError(login.ErrorMessage ?? "Invalid username/email or password.");
                    return;
                }

                AuthResponseDto authData = login.Data;
                // Uses the name the user typed if the server returns no username.
                User user = new User
                {
                    Username = authData.Username ?? username,
                    FullName = authData.FullName,
                    Token = authData.Token,
                    TokenExpiresAtUtc = authData.ExpiresAtUtc
                };

                // The session is saved before navigating, so the dashboard already sees the
                // signed-in user.
                SessionManager.SetCurrentUser(user, persist: true);
                NavigationService?.Navigate(new DashboardPage());
            }
            finally
            {
                SignInButton.IsEnabled = true;
            }
        }

        private void GoToRedeem_Click(object sender, RoutedEventArgs e) =>
            NavigationService?.Navigate(new RedeemLicenseKeyPage());

        private void GoToFreeTrial_Click(object sender, RoutedEventArgs e) =>
            NavigationService?.Navigate(new FreeTrialSignupPage());

        private void ForgotPassword_Click(object sender, RoutedEventArgs e) =>
            NavigationService?.Navigate(new ForgotPasswordPage());

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
