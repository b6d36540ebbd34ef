/*
 * Signs up for a trial, then signs the new account in on this device, then redeems the trial's
 * license key. The three server calls run in that order, each needing the one before: the signup
 * supplies the license key, and the sign-in supplies the token and the session user. One device id
 * is used for both the sign-in and the redemption, and the page moves to the dashboard only after
 * all three calls.
 */
using System.Windows;
using System.Windows.Controls;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views
{
    public partial class FreeTrialSignupPage : Page
    {
        public FreeTrialSignupPage()
        {
            InitializeComponent();
        }

        private async void StartTrial_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;

            string fullName = FullNameTextBox.Text.Trim();
            string email = EmailTextBox.Text.Trim();
            string phoneNumber = PhoneNumberTextBox.Text.Trim();
            string company = CompanyTextBox.Text.Trim();
            string username = UsernameTextBox.Text.Trim();
            string password = PasswordInput.Password;
            string confirmPassword = ConfirmPasswordInput.Password;

            // The confirm field is not in this list, but if it is empty while the password is not,
            // the match check below rejects it.
            if (
                string.IsNullOrEmpty(fullName) ||
                string.IsNullOrEmpty(email) ||
                string.IsNullOrEmpty(phoneNumber) ||
                string.IsNullOrEmpty(company) ||
                string.IsNullOrEmpty(username) ||
                string.IsNullOrEmpty(password))
            {
                ShowError("Please fill in all fields.");
                return;
            }

            if (password != confirmPassword)
            {
                ShowError("Passwords do not match.");
                return;
            }

            StartTrialButton.IsEnabled = false;

            try
            {
                // Step 1 — create the account and generate its trial key.
                ApiResult<TrialSignupResponseDto> signupResult =
                    await TrialApiClient.SignUpAsync(
                        fullName,
                        email,
                        phoneNumber,
                        company,
                        username,
                        password);

                // A signup without a license key is treated as failure, since step 3 needs it.
                if (!signupResult.Succeeded || signupResult.Data?.LicenseKey == null)
                {
                    ShowError(
                        signupResult.ErrorMessage
                        ?? "Something went wrong starting your trial. Please try again.");
                    return;
                }

                // This device id is used for both the sign-in and the redemption.
                string deviceId = DeviceIdProvider.GetDeviceId();

                // Step 2 — sign in so we have a valid token/session to redeem with.
                ApiResult<AuthResponseDto> loginResult =
                    await AuthApiClient.LoginAsync(username, password, deviceId, null);

                // Here the account already exists, so the message sends the user to the normal
                // sign-in instead of suggesting a retry.
                if (!loginResult.Succeeded || loginResult.Data?.Token == null)
                {
                    ShowError(
                        "Your trial was created, but we couldn't sign you in "
                        + "automatically. Please sign in with your new username "
                        + "and password.");
                    return;
                }

                AuthResponseDto authData = loginResult.Data;

                SessionManager.SetCurrentUser(
                    new User
                    {
                        Username = authData.Username ?? username,
                        FullName = authData.FullName,
                        Token = authData.Token,
                        TokenExpiresAtUtc = authData.ExpiresAtUtc
                    },
                    true);

                // Step 3 — activate the trial key onto this device.
                await AuthApiClient.RedeemLicenseKeyAsync(
                    authData.Token,
                    signupResult.Data.LicenseKey,
                    deviceId);

                // The redeem call's result is not read, so navigation follows whatever it returns.
                NavigationService?.Navigate(new DashboardPage());
            }
            finally
            {
                // The button is re-enabled on every exit, including the early returns after a
                // failed signup or sign-in.
                StartTrialButton.IsEnabled = true;
            }
        }

        private void GoToLogin_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new LoginPage());
        }

        private void GoToRedeem_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new RedeemLicenseKeyPage());
        }

        /// <summary>
        /// Shared by validation and server failures; it replaces the text shown before.
        /// </summary>
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
