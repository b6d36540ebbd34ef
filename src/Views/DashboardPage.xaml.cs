/*
 * Builds the signed-in user's home screen: a greeting, a fixed list of supported card formats, an
 * announcements feed, a subscription status card, a print credit balance, and navigation to the
 * app's other pages. Once the page loads, the three remote checks run one after another. Their
 * order matters because the credit check reads _isPlanActive, which the subscription check sets.
 * Both checks go through SetNewPrintJobEnabled, which stores the permission in
 * _canStartNewPrintJob and updates the new-print buttons and hint. The new-print click handler
 * checks that flag before navigating.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views;

public partial class DashboardPage : Page
{
    /// <summary>
    /// These names are for display only; FillSupportedCards renders each one as a chip, and nothing
    /// on this page validates against the list.
    /// </summary>
    private static readonly string[] SupportedCardFormats =
    {
        "Aadhaar Card",
        "Full Aadhaar Print",
        "PAN Card (NSDL)",
        "PAN Card (UTI)",
        "Voter ID Card",
        "UMID Health Card",
        "ABHA Card",
        "APAAR Card",
        "EPF Card",
        "eSHRAM Card",
        "KPKB-Assist ID Card",
        "PM-JAY Card",
        "CGHS Health Card",
        "EHS Health Card",
        "TG Ration Card(Old)",
        "Arogya Sree Card"
    };

    /// <summary>
    /// Holds the last value passed to SetNewPrintJobEnabled. NewPrintJob_Click reads it, so it has
    /// to agree with the buttons' enabled state.
    /// </summary>
    private bool _canStartNewPrintJob;
    /// <summary>
    /// Set by CheckSubscriptionAsync and read by CheckCreditsAsync, so a valid plan keeps printing
    /// enabled even when the credit balance is zero.
    /// </summary>
    private bool _isPlanActive;

    /// <summary>
    /// Selects the colour set and icon that ApplySubscriptionStatusStyle applies to the status
    /// card.
    /// </summary>
    private enum SubscriptionStatusTone { Normal, Warning, Danger }

    public DashboardPage()
    {
        InitializeComponent();

        var currentUser = SessionManager.CurrentUser;
        // Falls back from full name to username to a generic word, so a null user or missing names
        // still produce a greeting.
        WelcomeText.Text = "Welcome back, " + (currentUser?.FullName ?? currentUser?.Username ?? "User");
        FillSupportedCards();
        // Printing starts disabled and is enabled only once the remote checks below decide.
        SetNewPrintJobEnabled(false);

        // The awaits run in sequence, so a slow announcements call delays both status checks.
        // Loaded can fire more than once for a WPF page, and each time all three run again.
        Loaded += async (_, _) =>
        {
            await LoadUpdatesAsync();
            await CheckSubscriptionAsync();
            await CheckCreditsAsync();
        };
    }

    private async Task CheckSubscriptionAsync()
    {
        var user = SessionManager.CurrentUser;
        // Without a token nothing is fetched, and printing stays disabled as set in the
        // constructor.
        if (string.IsNullOrEmpty(user?.Token))
        {
            return;
        }

        var result = await PaymentApiClient.GetMySubscriptionAsync(user.Token);
        // ShowSubscriptionStatus is never called on this path, so the status card stays hidden
        // while printing is enabled.
        if (!result.Succeeded || result.Data == null)
        {
            // Fail safe: a transient error should never lock a paying user out.
            _isPlanActive = true;
            SetNewPrintJobEnabled(true);
            return;
        }

        var subscription = result.Data;
        // A plan counts as active only if it exists, its licence key isn't revoked, and it either
        // never expires or expires strictly after now in UTC. For example, NeverExpires false with
        // no ExpiresAtUtc counts as inactive.
        var isActive = subscription.HasActiveSubscription
            && subscription.LicenseKeyStatus != "Revoked"
            && (subscription.NeverExpires || (subscription.ExpiresAtUtc.HasValue && subscription.ExpiresAtUtc.Value > DateTime.UtcNow));

        _isPlanActive = isActive;
        SetNewPrintJobEnabled(isActive);
        // isActive is passed in, so the card text and the enabled state come from the same
        // evaluation.
        ShowSubscriptionStatus(subscription, isActive);
    }

    private async Task CheckCreditsAsync()
    {
        var user = SessionManager.CurrentUser;
        if (string.IsNullOrEmpty(user?.Token))
        {
            return;
        }

        var result = await PrintJobApiClient.GetMyCreditsAsync(user.Token);
        // On failure the balance card stays hidden, and the enabled state from the subscription
        // check is left as it was.
        if (!result.Succeeded || result.Data == null)
        {
            return;
        }

        var balance = result.Data.Balance;
        // Only exactly one uses the singular; 0 gives "0 print credits".
        PrintCreditsBalanceText.Text = balance == 1 ? "1 print credit" : $"{balance} print credits";
        PrintCreditsCard.Visibility = Visibility.Visible;

        // Either route is enough. An expired plan with 3 credits still enables printing. After a
        // failed subscription lookup, _isPlanActive is true, so printing stays enabled here.
        SetNewPrintJobEnabled(_isPlanActive || balance > 0);
    }

    private void ShowSubscriptionStatus(CurrentSubscriptionDto subscription, bool isActive)
    {
        // Renew is offered for any existing subscription, including revoked or expired ones, but
        // not when there is none.
        RenewButton.Visibility = subscription.HasActiveSubscription ? Visibility.Visible : Visibility.Collapsed;

        // Offer a plan upgrade whenever they're still able to print.
        UpgradeButton.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;

        // Branch order matters: revoked is tested before NeverExpires, so a revoked never-expiring
        // licence shows as revoked.
        if (!subscription.HasActiveSubscription)
        {
            SubscriptionPackageText.Text = "No active plan";
            SubscriptionExpiryText.Text = "Buy a plan to start printing cards.";
            ApplySubscriptionStatusStyle(SubscriptionStatusTone.Danger);
        }
        else
        {
            SubscriptionPackageText.Text = subscription.PackageName ?? "Your plan";

            if (subscription.LicenseKeyStatus == "Revoked")
            {
                SubscriptionExpiryText.Text = "Your license has been revoked. Please contact support or buy a new plan.";
                ApplySubscriptionStatusStyle(SubscriptionStatusTone.Danger);
            }
            else if (subscription.NeverExpires)
            {
                SubscriptionExpiryText.Text = "Never expires";
                ApplySubscriptionStatusStyle(SubscriptionStatusTone.Normal);
            }
            else if (isActive && subscription.ExpiresAtUtc.HasValue)
            {
                var expiresLocal = subscription.ExpiresAtUtc.Value.ToLocalTime();
                // Days are counted between local calendar dates, not elapsed hours. Expiry at
                // 00:30 local tomorrow gives 1, even if that is only minutes away.
                var daysLeft = (expiresLocal.Date - DateTime.Today).Days;
                var countdown = daysLeft <= 0 ? "Expires today" : daysLeft == 1 ? "Expires in 1 day" : $"Expires in {daysLeft} days";
                SubscriptionExpiryText.Text = $"{countdown} ({expiresLocal:dd MMM yyyy})";
                // Seven or fewer days left switch to the warning tone: 7 gives Warning, 8 gives
                // Normal.
                ApplySubscriptionStatusStyle(daysLeft <= 7 ? SubscriptionStatusTone.Warning : SubscriptionStatusTone.Normal);
            }
            else
            {
                // This branch covers a subscription that is neither revoked nor never-expiring and
                // is not active, so its expiry is past or absent.
                SubscriptionExpiryText.Text = subscription.ExpiresAtUtc.HasValue
                    ? $"Expired on {subscription.ExpiresAtUtc.Value.ToLocalTime():dd MMM yyyy}. Renew your plan to print new cards again."
                    : "Your subscription has ended. Renew your plan to print new cards again.";
                ApplySubscriptionStatusStyle(SubscriptionStatusTone.Danger);
            }
        }

        SubscriptionStatusCard.Visibility = Visibility.Visible;
    }

    private void ApplySubscriptionStatusStyle(SubscriptionStatusTone tone)
    {
        (string background, string border, string accent) = tone switch
        {
            SubscriptionStatusTone.Warning => ("#FFFBEB", "#FDE68A", "#D97706"),
            SubscriptionStatusTone.Danger => ("#FEF2F2", "#FECACA", "#DC2626"),
            _ => ("#EFF6FF", "#BFDBFE", "#0A4293")
        };

        // Each hex string is parsed by a fresh BrushConverter; the ! only silences the nullable
        // warning.
        SubscriptionStatusCard.Background = (Brush)new BrushConverter().ConvertFromString(background)!;
        SubscriptionStatusCard.BorderBrush = (Brush)new BrushConverter().ConvertFromString(border)!;

        var accentBrush = (Brush)new BrushConverter().ConvertFromString(accent)!;
        SubscriptionStatusIcon.Foreground = accentBrush;
        // The Normal tone uses one glyph; Warning and Danger share the other.
        SubscriptionStatusIcon.Text = tone == SubscriptionStatusTone.Normal ? "\uE8C4" : "\uE7BA";

        // The renew button takes the accent brush, so its colour follows the card's tone.
        RenewButton.Background = accentBrush;
    }

    private void SetNewPrintJobEnabled(bool enabled)
    {
        _canStartNewPrintJob = enabled;

        NewPrintCardNavButton.IsEnabled = enabled;
        NewPrintCardActionButton.IsEnabled = enabled;
        // The hint and both buttons change together, so every entry point to a new print job shows
        // the same state.
        NewPrintCardHintText.Text = enabled
            ? "Select a card format and upload a PDF"
            : "Renew your subscription to print new cards";
    }

    private void FillSupportedCards()
    {
        foreach (var format in SupportedCardFormats)
        {
            // FindResource throws if the named brush isn't found in the resource lookup chain, so
            // PrimaryBrush, TextPrimaryBrush and BorderBrush must be defined where this page can
            // reach them.
            var checkMark = new TextBlock
            {
                Text = "\uE73E",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13,
                Foreground = (Brush)FindResource("PrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(checkMark);
            row.Children.Add(new TextBlock
            {
                Text = format,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("TextPrimaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });

            // The right and bottom margins space the chips apart from each other inside the panel.
            var chip = new Border
            {
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 12, 12),
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Effect = new DropShadowEffect
                {
                    BlurRadius = 12,
                    ShadowDepth = 1,
                    Opacity = 0.06,
                    Color = Colors.Black
                },
                Child = row
            };

            SupportedCardsPanel.Children.Add(chip);
        }
    }

    // Loads the "What's new" feed into its dedicated section on the dashboard.
    private async Task LoadUpdatesAsync()
    {
        var user = SessionManager.CurrentUser;
        if (string.IsNullOrEmpty(user?.Token))
        {
            return;
        }

        var result = await AnnouncementApiClient.GetActiveAsync(user.Token);
        // A failed call and an empty feed look the same to the user: both just show the empty
        // text.
        if (!result.Succeeded || result.Data == null || result.Data.Count == 0)
        {
            UpdatesEmptyText.Visibility = Visibility.Visible;
            return;
        }

        UpdatesEmptyText.Visibility = Visibility.Collapsed;
        // Each announcement becomes a display item with a local-time date string and a badge
        // visibility. ToList materializes them, so the list receives a fixed collection.
        UpdatesList.ItemsSource = result.Data.Select(a => new AnnouncementDisplayItem
        {
            Title = a.Title,
            Message = a.Message,
            DateText = a.CreatedAtUtc.ToLocalTime().ToString("dd MMM yyyy"),
            NewBadgeVisibility = a.IsNew ? Visibility.Visible : Visibility.Collapsed
        }).ToList();
    }

    private void NewPrintJob_Click(object sender, RoutedEventArgs e)
    {
        // This guard repeats the buttons' disabled state in case the handler runs while the flag
        // is false.
        if (!_canStartNewPrintJob)
        {
            MessageBox.Show("Your subscription has ended. Please renew your plan to print new cards.",
                "Subscription required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        NavigationService?.Navigate(new CardFormatPage());
    }

    private void PrintHistory_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new PrintHistoryPage());
    }

    private void Subscription_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new SubscriptionPage());
    }

    private void Renew_Click(object sender, RoutedEventArgs e)
    {
        // The string argument tells PlanPickerPage which flow to open; Upgrade_Click passes
        // "upgrade" instead.
        NavigationService?.Navigate(new PlanPickerPage("renew"));
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new PlanPickerPage("upgrade"));
    }

    private void Referrals_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new ReferralPage());
    }

    private void PurchaseHistory_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new PurchaseHistoryPage());
    }

    private void ShopProducts_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new ProductsPage());
    }

    private void BuyCredits_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new BuyCreditsPage());
    }

    private void MyProfile_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new MyProfilePage());
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new ChangePasswordPage());
    }

    private void Logout_Click(object sender, RoutedEventArgs e)
    {
        // The session is cleared before navigating, so the login page starts with no current user.
        SessionManager.ClearSession();
        NavigationService?.Navigate(new LoginPage());
    }
}

// One row of the "What's new" feed, shaped for the dashboard's updates list.
public class AnnouncementDisplayItem
{
    /// <summary>
    /// The text properties default to empty strings, so bound text is never null.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string DateText { get; set; } = string.Empty;
    /// <summary>
    /// LoadUpdatesAsync sets this from the announcement's IsNew flag, so the list can bind the
    /// badge directly.
    /// </summary>
    public Visibility NewBadgeVisibility { get; set; }
}
