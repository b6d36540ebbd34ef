/*
 * Lets a signed-in user change their password. The click handler checks the three password boxes
 * locally, reads the session token, calls the auth API, and reports the outcome in the page's
 * error or success text. Back returns to the previous page in the navigation history.
 */
using System.Windows;
using System.Windows.Controls;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views;

public partial class ChangePasswordPage : Page
{
    public ChangePasswordPage()
    {
        InitializeComponent();
    }

    // =========================================================
    // CHANGE PASSWORD CLICK
    // =========================================================
    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // Both messages are hidden first, so a result from an earlier attempt never stays on
        // screen next to the new one.
        ErrorText.Visibility = Visibility.Collapsed;
        SuccessText.Visibility = Visibility.Collapsed;

        string currentPassword = CurrentPasswordInput.Password;
        string newPassword = NewPasswordInput.Password;
        string confirmNewPassword = ConfirmNewPasswordInput.Password;

        // The confirmation box isn't checked for emptiness here; an empty confirmation fails the
        // match check below instead.
        if (string.IsNullOrEmpty(currentPassword) || string.IsNullOrEmpty(newPassword))
        {
            ShowError("Please fill in all fields.");
            return;
        }

        // A new password of 7 characters, for example, is rejected here before any network call.
        if (newPassword.Length < 8)
        {
            ShowError("New password must be at least 8 characters.");
            return;
        }

        if (newPassword != confirmNewPassword)
        {
            ShowError("Passwords do not match.");
            return;
        }

        var user = SessionManager.CurrentUser;
        if (string.IsNullOrEmpty(user?.Token))
        {
            ShowError("Please sign in again to change your password.");
            return;
        }

        // Disabling the button stops a second click from sending a parallel request during the
        // await; the finally block re-enables it after success, failure or an exception.
        ChangePasswordButton.IsEnabled = false;

        try
        {
            var result = await AuthApiClient.ChangePasswordAsync(user.Token, currentPassword, newPassword);

            // Failure can come from the call itself (result.Succeeded) or from the server's answer
            // (Data.Succeeded). The server's message is preferred, then the call's message, then a
            // generic one.
            if (!result.Succeeded || result.Data == null || !result.Data.Succeeded)
            {
                ShowError(result.Data?.ErrorMessage ?? result.ErrorMessage ?? "Unable to change your password.");
                return;
            }

            // Fields are cleared only on success, so a failed attempt leaves the input in place
            // for correction.
            CurrentPasswordInput.Clear();
            NewPasswordInput.Clear();
            ConfirmNewPasswordInput.Clear();
            SuccessText.Visibility = Visibility.Visible;
        }
        finally
        {
            ChangePasswordButton.IsEnabled = true;
        }
    }

    // =========================================================
    // BACK
    // =========================================================
    private void Back_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.GoBack();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
