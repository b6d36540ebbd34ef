/*
 * Shows the receipt for a completed credit purchase, filling its labels from the response passed
 * to the constructor and returning to a fresh dashboard when asked.
 */
using System.Windows;
using System.Windows.Controls;
using NorroRex.Services;

namespace NorroRex.Views;

public partial class CreditPurchaseConfirmationPage : Page
{
    public CreditPurchaseConfirmationPage(CreditPurchaseResponseDto result)
    {
        InitializeComponent();

        SubtitleText.Text = $"Thank you - {result.CreditsGranted} print credits are ready to use.";
        CreditsGrantedText.Text = $"{result.CreditsGranted} credits";
        // Amount is nullable. Without it a dash is shown; otherwise the currency and a two-decimal
        // amount appear, e.g. "INR" and 499 give "INR 499.00".
        AmountText.Text = result.Amount.HasValue ? $"{result.Currency} {result.Amount:N2}" : "-";
        NewBalanceText.Text = $"{result.NewBalance} credits";
    }

    private void BackToDashboard_Click(object sender, RoutedEventArgs e)
    {
        // A new DashboardPage is created, so its Loaded handler fetches subscription and credit
        // state again, including the new balance.
        NavigationService?.Navigate(new DashboardPage());
    }
}
