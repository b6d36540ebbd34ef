/*
 * Shows the details of a completed purchase, putting placeholder text in place of missing values,
 * and navigates back to the subscription page.
 */
using System.Windows.Controls;
using NorroRex.Services;

namespace NorroRex.Views;

public partial class PurchaseConfirmationPage : Page
{
    public PurchaseConfirmationPage(PurchaseResponseDto result)
    {
        InitializeComponent();

        InvoiceText.Text = "Invoice #: " + (result.InvoiceNumber ?? "Pending");
        TransactionText.Text = "Transaction ID: " + result.TransactionReference;
        PackageText.Text = result.PackageName + (string.IsNullOrWhiteSpace(result.SelectedOption) ? "" : " – " + result.SelectedOption);
        AmountText.Text = result.Amount.HasValue ? $"{result.Currency} {result.Amount:N2}" : "-";

        // A missing expiry time is shown as a lifetime purchase. Otherwise the UTC time is
        // converted to local time before it is formatted.
        ExpiresText.Text = result.ExpiresAtUtc?.ToLocalTime().ToString("dd MMM yyyy") ?? "Lifetime (No Expiry)";
    }

    private void BackToSubscription_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        NavigationService?.Navigate(new SubscriptionPage());
    }
}
