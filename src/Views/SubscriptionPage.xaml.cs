/*
 * Loads the current user's subscription when the page appears. The page then shows one of three
 * states: a loading or error message, an empty-state panel when nothing is active, or a details
 * panel with package, price, dates and a status badge. The fetched record is kept in
 * _subscription, so the invoice button can use its payment id later. Renew and Upgrade open the
 * plan picker with a mode string, and Back returns to the previous page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views;

public partial class SubscriptionPage : Page
{
    private static readonly Brush ActiveBadgeBrush = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush InactiveBadgeBrush = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));

    private CurrentSubscriptionDto? _subscription;

    public SubscriptionPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadSubscriptionAsync();
    }

    private async Task LoadSubscriptionAsync()
    {
        // Every panel is reset first, so a repeated load never leaves earlier content visible
        // behind the message.
        SubscriptionPanel.Visibility = Visibility.Collapsed;
        EmptyStatePanel.Visibility = Visibility.Collapsed;
        LoadingText.Text = "Loading subscription details...";
        LoadingText.Visibility = Visibility.Visible;

        var user = SessionManager.CurrentUser;
        if (string.IsNullOrEmpty(user?.Token))
        {
            LoadingText.Text = "Please sign in again to view your subscription.";
            return;
        }

        // An expired token is caught locally before any call is made. A token with no expiry time
        // is treated as still valid.
        if (user.TokenExpiresAtUtc.HasValue && user.TokenExpiresAtUtc.Value <= DateTime.UtcNow)
        {
            LoadingText.Text = "Your session expired. Please sign out and sign back in to view your subscription.";
            return;
        }

        var result = await PaymentApiClient.GetMySubscriptionAsync(user.Token);
        // Hidden as soon as the call returns; the error branch makes it visible again with the
        // reason.
        LoadingText.Visibility = Visibility.Collapsed;

        if (!result.Succeeded || result.Data == null)
        {
            LoadingText.Text = result.ErrorMessage ?? "Could not load your subscription.";
            LoadingText.Visibility = Visibility.Visible;
            return;
        }

        _subscription = result.Data;

        if (!_subscription.HasActiveSubscription)
        {
            EmptyStatePanel.Visibility = Visibility.Visible;
            return;
        }

        PackageNameText.Text = _subscription.PackageName ?? "-";
        PackageTypeText.Text = _subscription.PackageType == null ? string.Empty : _subscription.PackageType + " plan";
        // The currency code is followed by the amount with two decimals; for example "INR" and 499
        // give "INR 499.00".
        AmountText.Text = _subscription.Amount.HasValue ? $"{_subscription.Currency} {_subscription.Amount:N2}" : "-";
        PurchasedAtText.Text = _subscription.PurchasedAtUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "-";
        // NeverExpires takes priority over any stored expiry date. Without it, a missing date
        // shows "-".
        ExpiresAtText.Text = _subscription.NeverExpires ? "Never expires" : _subscription.ExpiresAtUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "-";

        // Active means the status is not "Revoked" and the plan either never expires or expires in
        // the future. A null status passes the revoked check. A plan with no expiry date and no
        // NeverExpires flag counts as inactive. The badge text is the raw status, so "Active" with
        // a past expiry shows on the grey brush.
        bool isActive = _subscription.LicenseKeyStatus != "Revoked"
            && (_subscription.NeverExpires || (_subscription.ExpiresAtUtc.HasValue && _subscription.ExpiresAtUtc.Value > DateTime.UtcNow));

        StatusBadgeText.Text = _subscription.LicenseKeyStatus ?? "Unknown";
        StatusBadge.Background = isActive ? ActiveBadgeBrush : InactiveBadgeBrush;

        // Only show Upgrade while the subscription is still live.
        UpgradeButton.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;

        // Enabled when either an invoice number or a payment id is present.
        DownloadInvoiceButton.IsEnabled = !string.IsNullOrEmpty(_subscription.InvoiceNumber)
            || !string.IsNullOrEmpty(_subscription.PaymentId);

        SubscriptionPanel.Visibility = Visibility.Visible;
    }

    private void Renew_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new PlanPickerPage("renew"));
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new PlanPickerPage("upgrade"));
    }

    private async void DownloadInvoice_Click(object sender, RoutedEventArgs e)
    {
        var user = SessionManager.CurrentUser;
        // A missing PaymentId produces the same sign-in message as a missing token.
        if (string.IsNullOrEmpty(user?.Token) || _subscription?.PaymentId == null)
        {
            System.Windows.MessageBox.Show("Please sign in again to download this invoice.", "Session expired",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // The invoice number may be null here; it is passed through unchanged.
        await InvoiceDownloadHelper.DownloadAsync(user.Token, _subscription.PaymentId, _subscription.InvoiceNumber);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.GoBack();
    }
}
