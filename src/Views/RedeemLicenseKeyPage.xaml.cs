/*
 * Redeems a license key and creates the account in one step. The page checks the form locally
 * first, then sends phone number, key, username, password and this machine's device id to the auth
 * API. A successful reply must carry a token; it becomes the current session before the dashboard
 * opens. The other buttons just navigate to the login or free-trial pages.
 */
using System.Windows;
using System.Windows.Controls;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views;

public partial class RedeemLicenseKeyPage : Page
{
    public RedeemLicenseKeyPage()
    {
        InitializeComponent();
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;

        var phoneNumber = PhoneNumberTextBox.Text.Trim();
        var licenseKey = LicenseKeyTextBox.Text.Trim();
        var username = UsernameTextBox.Text.Trim();
        var password = PasswordInput.Password;
        var confirmPassword = ConfirmPasswordInput.Password;

        // Text fields are trimmed, so whitespace-only input counts as empty. The password is taken
        // exactly as typed, spaces included.
        if (string.IsNullOrEmpty(phoneNumber) || string.IsNullOrEmpty(licenseKey) ||
            string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            ShowError("Please fill in all fields.");
            return;
        }

        if (password != confirmPassword)
        {
            ShowError("Passwords do not match.");
            return;
        }

        // Disabling the button stops a second click from sending a duplicate claim while the call
        // is pending. The finally block re-enables it on every path, including the early return
        // for a failed claim.
        ActivateButton.IsEnabled = false;
        try
        {
            var deviceId = DeviceIdProvider.GetDeviceId();
            var result = await AuthApiClient.ClaimLicenseKeyAsync(phoneNumber, licenseKey, username, password, deviceId);
            // A reply that reports success but has no token is treated as a failure, because a
            // session cannot be built without one.
            if (!result.Succeeded || result.Data?.Token == null)
            {
                ShowError(result.ErrorMessage ?? "Unable to activate this license key.");
                return;
            }

            var data = result.Data;
            // If the server returns no username, the one typed into the form is used instead.
            SessionManager.SetCurrentUser(new User
            {
                Username = data.Username ?? username,
                FullName = data.FullName,
                Token = data.Token,
                TokenExpiresAtUtc = data.TokenExpiresAtUtc
            }, true);

            NavigationService?.Navigate(new DashboardPage());
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void GoToLogin_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new LoginPage());
    }

    private void GoToFreeTrial_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new FreeTrialSignupPage());
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
