/*
 * Runs a three-stage password reset: email, then a 6-digit code, then a new password, showing one
 * panel per stage through GoToStage. Each click handler checks its input, disables its own button,
 * awaits one AuthApiClient call and moves on only when the result shows success. The fields _email
 * and _resetToken carry state from stage to stage: sending a code records the email, verifying the
 * code records the token, and the final reset needs both.
 */
using System.Windows;
using System.Windows.Controls;
using NorroRex.Services;

namespace NorroRex.Views
{
    public partial class ForgotPasswordPage : Page
    {
        /// <summary>
        /// Set only after ForgotPasswordAsync succeeds, so resend, verify and reset always use the
        /// address the code was sent to, not whatever the text box holds now.
        /// </summary>
        private string? _email;
        private string? _resetToken;

        public ForgotPasswordPage()
        {
            InitializeComponent();
        }

        private async void SendCode_Click(object sender, RoutedEventArgs e)
        {
            EmailErrorText.Visibility = Visibility.Collapsed;

            string email = EmailTextBox.Text.Trim();

            // This is only a shape check: "a@" passes, and "user.example.com" is rejected before
            // any network call.
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                ShowError(EmailErrorText, "Enter a valid email address.");
                return;
            }

            SendCodeButton.IsEnabled = false;

            try
            {
                ApiResult<ForgotPasswordResponseDto> result =
                    await AuthApiClient.ForgotPasswordAsync(email);

                // On failure the page stays on the email stage and _email is left as it was.
                if (!result.Succeeded)
                {
                    ShowError(
                        EmailErrorText,
                        result.ErrorMessage ?? "Something went wrong. Please try again.");
                    return;
                }

                _email = email;
                // The address from this send is shown in the code stage's text.
                CodeStepSubText.Text = $"Enter the 6-digit code sent to {email}.";

                ShowInfo(
                    CodeInfoText,
                    $"If an account exists for {email}, a 6-digit code has been sent to it.");

                GoToStage(CodeStep);
            }
            finally
            {
                // Runs on every exit path, including the failure return above and exceptions, so
                // the button is never left disabled.
                SendCodeButton.IsEnabled = true;
            }
        }

        private async void ResendCode_Click(object sender, RoutedEventArgs e)
        {
            // Without a recorded email there is nothing to resend, so the click does nothing.
            if (string.IsNullOrEmpty(_email))
            {
                return;
            }

            ApiResult<ForgotPasswordResponseDto> result =
                await AuthApiClient.ForgotPasswordAsync(_email);

            // The outcome is shown in the info text rather than the error text, so the code stage
            // stays as it is.
            ShowInfo(
                CodeInfoText,
                result.Succeeded
                    ? "A new code has been sent."
                    : result.ErrorMessage ?? "Something went wrong. Please try again.");
        }

        private async void VerifyCode_Click(object sender, RoutedEventArgs e)
        {
            CodeErrorText.Visibility = Visibility.Collapsed;

            string code = CodeTextBox.Text.Trim();

            // Only the length is checked, so "abc123" reaches the server, which decides whether
            // the code is valid.
            if (string.IsNullOrEmpty(_email) || code.Length != 6)
            {
                ShowError(CodeErrorText, "Enter the 6-digit code from your email.");
                return;
            }

            VerifyCodeButton.IsEnabled = false;

            try
            {
                ApiResult<VerifyResetCodeResponseDto> result =
                    await AuthApiClient.VerifyResetCodeAsync(_email, code);

                // A call that succeeds but returns no reset token counts as failure, because the
                // reset stage cannot work without it.
                if (!result.Succeeded || result.Data == null || string.IsNullOrEmpty(result.Data.ResetToken))
                {
                    // The client's ErrorMessage wins, then the response body's own ErrorMessage,
                    // and the fixed text is used only when both are null.
                    ShowError(
                        CodeErrorText,
                        result.ErrorMessage
                        ?? result.Data?.ErrorMessage
                        ?? "Invalid or expired code.");
                    return;
                }

                // Kept in memory only for the ResetPasswordAsync call.
                _resetToken = result.Data.ResetToken;
                GoToStage(NewPasswordStep);
            }
            finally
            {
                VerifyCodeButton.IsEnabled = true;
            }
        }

        private async void ResetPassword_Click(object sender, RoutedEventArgs e)
        {
            NewPasswordErrorText.Visibility = Visibility.Collapsed;

            string newPassword = NewPasswordInput.Password;
            string confirmPassword = ConfirmPasswordInput.Password;

            // Seven characters are rejected and eight are accepted. This runs before the match
            // check, so a short pair that matches still fails here.
            if (string.IsNullOrEmpty(newPassword) || newPassword.Length < 8)
            {
                ShowError(NewPasswordErrorText, "Password must be at least 8 characters.");
                return;
            }

            if (newPassword != confirmPassword)
            {
                ShowError(NewPasswordErrorText, "Passwords do not match.");
                return;
            }

            // Reached if the earlier stages never stored an email or token.
            if (string.IsNullOrEmpty(_email) || string.IsNullOrEmpty(_resetToken))
            {
                ShowError(
                    NewPasswordErrorText,
                    "This reset link is no longer valid. Please request a new code.");
                return;
            }

            ResetPasswordButton.IsEnabled = false;

            try
            {
                ApiResult<ResetPasswordResponseDto> result =
                    await AuthApiClient.ResetPasswordAsync(_email, _resetToken, newPassword);

                // Success needs both the client result and the response body's own Succeeded flag.
                if (!result.Succeeded || result.Data == null || !result.Data.Succeeded)
                {
                    ShowError(
                        NewPasswordErrorText,
                        result.ErrorMessage
                        ?? result.Data?.ErrorMessage
                        ?? "This reset link is no longer valid. Please request a new code.");
                    return;
                }

                MessageBox.Show(
                    "Your password has been reset. Sign in with your new password.",
                    "Password Reset",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // If the page is not hosted in a navigation container, NavigationService is null
                // and the page stays where it is.
                NavigationService?.Navigate(new LoginPage());
            }
            finally
            {
                ResetPasswordButton.IsEnabled = true;
            }
        }

        private void BackToLogin_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.Navigate(new LoginPage());
        }

        /// <summary>
        /// Hiding all three panels first means only the requested panel is visible afterward.
        /// </summary>
        private void GoToStage(StackPanel stage)
        {
            EmailStep.Visibility = Visibility.Collapsed;
            CodeStep.Visibility = Visibility.Collapsed;
            NewPasswordStep.Visibility = Visibility.Collapsed;

            stage.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Handlers collapse their error text at the start, so a message from an earlier attempt
        /// does not linger.
        /// </summary>
        private static void ShowError(TextBlock target, string message)
        {
            target.Text = message;
            target.Visibility = Visibility.Visible;
        }

        private static void ShowInfo(TextBlock target, string message)
        {
            target.Text = message;
            target.Visibility = Visibility.Visible;
        }
    }
}
