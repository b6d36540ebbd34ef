/*
 * Shows the signed-in user's referral code, wallet balance, referral count and wallet history,
 * fetched from the referral API whenever the page loads. If there is no token or the call fails,
 * the reason stays in LoadingText and the content panel remains hidden. Otherwise each history
 * item is wrapped in a HistoryRow, which does all formatting up front so the list binding only
 * reads ready-made strings and brushes. The copy button puts the displayed code on the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views;

public partial class ReferralPage : Page
{
    // Static so it isn't created once per history row in the binding below.
    private static readonly System.Windows.Media.SolidColorBrush CreditBrush = new(System.Windows.Media.Color.FromRgb(22, 163, 74));
    /// <summary>
    /// Shared by every negative-amount row, just as CreditBrush is shared by the others.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush DebitBrush = new(System.Windows.Media.Color.FromRgb(220, 38, 38));

    public ReferralPage()
    {
        InitializeComponent();
        // The load runs each time the page raises Loaded, not only on first construction.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var user = SessionManager.CurrentUser;
        if (string.IsNullOrEmpty(user?.Token))
        {
            LoadingText.Text = "Please sign in again to continue.";
            return;
        }

        var result = await ReferralApiClient.GetMySummaryAsync(user.Token);
        if (!result.Succeeded || result.Data == null)
        {
            LoadingText.Text = result.ErrorMessage ?? "Couldn't load your referral details.";
            return;
        }

        var data = result.Data;
        // "-" is the placeholder for a missing code. CopyCode_Click refuses to copy this exact
        // string, so the two must change together.
        ReferralCodeText.Text = string.IsNullOrEmpty(data.ReferralCode) ? "-" : data.ReferralCode;
        WalletBalanceText.Text = FormatCurrency(data.WalletBalance);
        TotalReferralsText.Text = data.TotalReferrals.ToString(System.Globalization.CultureInfo.InvariantCulture);

        var rows = data.History.Select(h => new HistoryRow(h)).ToList();
        HistoryList.ItemsSource = rows;
        // An empty history still shows the content panel, with a message in place of the list.
        EmptyHistoryText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        LoadingText.Visibility = Visibility.Collapsed;
        ContentPanel.Visibility = Visibility.Visible;
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        var code = ReferralCodeText.Text;
        if (string.IsNullOrWhiteSpace(code) || code == "-") return;

        try
        {
            System.Windows.Clipboard.SetText(code);
            // The label is never reset, so it reads "Copied!" for the rest of this page's life.
            CopyCodeButton.Content = "Copied!";
        }
        catch (System.Exception)
        {
            // The user can still read the code off the screen if the clipboard
            // is unavailable - nothing else to do here.
        }
    }

    /// <summary>
    /// Rounds to whole units, with group separators from the current culture; for example 2500
    /// becomes "₹2,500" under an English culture.
    /// </summary>
    private static string FormatCurrency(decimal amount) => $"₹{amount:N0}";

    /// <summary>One row of the transaction list, pre-formatted for display.</summary>
    private class HistoryRow
    {
        public HistoryRow(ReferralHistoryItemDto item)
        {
            // Only the two known reason codes get friendly text. Any other code is shown raw.
            DisplayReason = item.Reason switch
            {
                "ReferralBonus" => "Referral bonus earned",
                "RedeemedAtCheckout" => "Spent at checkout",
                _ => item.Reason
            };

            Note = item.Note;
            NoteVisibility = string.IsNullOrWhiteSpace(item.Note) ? Visibility.Collapsed : Visibility.Visible;
            // The UTC time is converted to local time and formatted with the invariant culture, so
            // month and AM/PM names are always English.
            CreatedAtDisplay = item.CreatedAtUtc.ToLocalTime().ToString("dd MMM yyyy, h:mm tt",
                System.Globalization.CultureInfo.InvariantCulture);
            // The sign is written by hand and the absolute value is formatted, so -150 becomes
            // "-₹150". Zero counts as a credit: "+₹0", shown with the credit brush.
            AmountDisplay = item.Amount >= 0
                ? "+" + ReferralPage.FormatCurrency(item.Amount)
                : "-" + ReferralPage.FormatCurrency(Math.Abs(item.Amount));
            AmountBrush = item.Amount >= 0 ? CreditBrush : DebitBrush;
        }

        public string DisplayReason { get; }
        public string? Note { get; }
        public Visibility NoteVisibility { get; }
        public string CreatedAtDisplay { get; }
        public string AmountDisplay { get; }
        public SolidColorBrush AmountBrush { get; }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.GoBack();
    }
}
