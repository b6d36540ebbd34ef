/*
 * Shows and edits the signed-in user's profile. On load it hides the form, fetches the profile
 * with the session token and fills every field, then reveals the form. If the token is missing or
 * the fetch fails, only the status text stays visible. Save checks the required fields and the
 * token, then sends trimmed values to the profile API. On success it replaces the session user
 * with one carrying the returned full name, the same token and the same expiry.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorroRex.Components;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views
{
    public partial class MyProfilePage : Page
    {
        public MyProfilePage()
        {
            InitializeComponent();

            // Runs on every Loaded event, so the page fetches the profile again each time it is
            // loaded.
            Loaded += async (_, _) => await LoadProfileAsync();
        }

        private async Task LoadProfileAsync()
        {
            FormScrollViewer.Visibility = Visibility.Collapsed;
            LoadingText.Text = "Loading your profile...";
            LoadingText.Visibility = Visibility.Visible;

            User? user = SessionManager.CurrentUser;
            // This also covers a null user, because user?.Token is then null and IsNullOrEmpty
            // treats it as missing.
            if (string.IsNullOrEmpty(user?.Token))
            {
                LoadingText.Text = "Please sign in again to view your profile.";
                return;
            }

            ApiResult<UserProfileDto> result = await ProfileApiClient.GetMyProfileAsync(user.Token);
            // On failure the form stays hidden, so stale or empty fields are never shown as the
            // profile.
            if (!result.Succeeded || result.Data == null)
            {
                LoadingText.Text = result.ErrorMessage ?? "Could not load your profile.";
                return;
            }

            UserProfileDto profile = result.Data;
            FullNameTextBox.Text = profile.FullName;
            EmailTextBox.Text = profile.Email ?? string.Empty;
            PhoneNumberTextBox.Text = profile.PhoneNumber;
            // A missing username shows placeholder text instead of a blank box. Save never sends a
            // username, so this text is not written back.
            UsernameTextBox.Text = profile.Username ?? "Not redeemed yet";
            CompanyTextBox.Text = profile.Company ?? string.Empty;
            DesignationTextBox.Text = profile.Designation ?? string.Empty;
            HouseNoTextBox.Text = profile.Address?.HouseNo ?? string.Empty;
            StreetTextBox.Text = profile.Address?.Street ?? string.Empty;
            LandmarkTextBox.Text = profile.Address?.Landmark ?? string.Empty;
            CityTextBox.Text = profile.Address?.City ?? string.Empty;
            StateTextBox.Text = profile.Address?.State ?? string.Empty;
            CountryTextBox.Text = profile.Address?.Country ?? string.Empty;
            ZipCodeTextBox.Text = profile.Address?.ZipCode ?? string.Empty;

            LoadingText.Visibility = Visibility.Collapsed;
            FormScrollViewer.Visibility = Visibility.Visible;
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Visibility = Visibility.Collapsed;
            SuccessText.Visibility = Visibility.Collapsed;

            string fullName = FullNameTextBox.Text.Trim();
            string phone = PhoneNumberTextBox.Text.Trim();
            // Only full name and phone are required; every other field may be left blank.
            if (string.IsNullOrEmpty(fullName) || string.IsNullOrEmpty(phone))
            {
                ShowError("Full name and phone number are required.");
                return;
            }

            User? user = SessionManager.CurrentUser;
            // Checked after field validation, so an empty form reports missing fields before a
            // missing sign-in.
            if (string.IsNullOrEmpty(user?.Token))
            {
                ShowError("Please sign in again to update your profile.");
                return;
            }

            // Disabled while the request runs so the update can't be sent twice. It is re-enabled
            // in finally.
            SaveButton.IsEnabled = false;
            try
            {
                // Optional top-level fields become null when blank or whitespace. For example, a
                // Company of "   " is sent as null, not as an empty string.
                UpdateProfileRequestDto update = new UpdateProfileRequestDto
                {
                    FullName = fullName,
                    Email = string.IsNullOrWhiteSpace(EmailTextBox.Text) ? null : EmailTextBox.Text.Trim(),
                    PhoneNumber = phone,
                    Company = string.IsNullOrWhiteSpace(CompanyTextBox.Text) ? null : CompanyTextBox.Text.Trim(),
                    Designation = string.IsNullOrWhiteSpace(DesignationTextBox.Text) ? null : DesignationTextBox.Text.Trim(),
                    Address = new ProfileAddressDto
                    {
                        HouseNo = HouseNoTextBox.Text.Trim(),
                        Street = StreetTextBox.Text.Trim(),
                        Landmark = LandmarkTextBox.Text.Trim(),
                        City = CityTextBox.Text.Trim(),
                        State = StateTextBox.Text.Trim(),
                        Country = CountryTextBox.Text.Trim(),
                        ZipCode = ZipCodeTextBox.Text.Trim()
                    }
                };

                ApiResult<UserProfileDto> result = await ProfileApiClient.UpdateMyProfileAsync(user.Token, update);
                if (!result.Succeeded || result.Data == null)
                {
                    ShowError(result.ErrorMessage ?? "Unable to update your profile.");
                    return;
                }

                // Stores a new User rather than changing the current one. Only FullName comes from
                // the response; username, token and expiry are copied over, and the session is
                // persisted as at login.
                SessionManager.SetCurrentUser(new User
                {
                    Username = user.Username,
                    FullName = result.Data.FullName,
                    Token = user.Token,
                    TokenExpiresAtUtc = user.TokenExpiresAtUtc
                }, true);

                // The success message appears only after the session has been updated.
                SuccessText.Visibility = Visibility.Visible;
            }
            finally
            {
                SaveButton.IsEnabled = true;
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e) => NavigationService?.GoBack();

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
