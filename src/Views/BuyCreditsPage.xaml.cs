/*
 * Reads the session token from SessionManager.CurrentUser on both paths and stops with a sign-in
 * message when it is missing. On load it fetches the balance and the pack list in parallel. On a
 * purchase it creates a server-side purchase first, then gives PaymentPage a callback that
 * verifies the gateway's three values and turns the answer into a PaymentVerifyOutcome.
 */
using System.Windows;
using System.Windows.Controls;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views;

/// <summary>
/// Shows the credit balance and the credit packs. Buying a pack starts the purchase and hands over
/// to PaymentPage, whose verify callback leads to CreditPurchaseConfirmationPage.
/// </summary>
public partial class BuyCreditsPage : Page
{
    public BuyCreditsPage()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var user = SessionManager.CurrentUser;
        if (string.IsNullOrEmpty(user?.Token))
        {
            LoadingText.Text = "Please sign in again to buy print credits.";
            return;
        }

        var creditsTask = PrintJobApiClient.GetMyCreditsAsync(user.Token);
        var packsTask = PrintJobApiClient.GetCreditPacksAsync();
        // Both calls run at once, and WhenAll waits for both, so the .Result reads below do not
        // block. A failed balance call only leaves BalanceText unchanged, while a failed or empty
        // pack list ends loading with its message.
        await Task.WhenAll(creditsTask, packsTask);

        if (creditsTask.Result.Succeeded && creditsTask.Result.Data != null)
        {
            BalanceText.Text = $"Your balance: {creditsTask.Result.Data.Balance} print credits";
        }

        var packs = packsTask.Result;
        if (!packs.Succeeded || packs.Data == null || packs.Data.Count == 0)
        {
            LoadingText.Text = packs.ErrorMessage ?? "No credit packs are available right now.";
            return;
        }

        PacksList.ItemsSource = packs.Data;
        LoadingText.Visibility = Visibility.Collapsed;
        PacksList.Visibility = Visibility.Visible;
    }

    private async void Buy_Click(object sender, RoutedEventArgs e)
    {
        // Each pack button carries its CreditPackDto in Tag, so a click from any other sender does
        // nothing.
        if (sender is not Button { Tag: CreditPackDto pack } button)
        {
            return;
        }

        var user = SessionManager.CurrentUser;
        if (string.IsNullOrEmpty(user?.Token))
        {
            ShowError("Please sign in again to continue.");
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        // The button is disabled only while the purchase is being started, so a second click
        // cannot start a second purchase for the same pack.
        button.IsEnabled = false;
        var initiateResult = await PrintJobApiClient.InitiateCreditPurchaseAsync(user.Token, pack.Id);
        button.IsEnabled = true;
        if (!initiateResult.Succeeded || initiateResult.Data == null || !initiateResult.Data.Succeeded)
        {
            // The server's own refusal text comes first, then the transport error, then a generic
            // line.
            ShowError(initiateResult.Data?.ErrorMessage ?? initiateResult.ErrorMessage ?? "Unable to start payment. Please try again.");
            return;
        }

        // The purchase id is captured for the callback, which PaymentPage runs later with the
        // gateway order id, payment id and signature.
        var purchaseId = initiateResult.Data.ReferenceId;
        NavigationService?.Navigate(new PaymentPage(initiateResult.Data, async (razorpayOrderId, razorpayPaymentId, razorpaySignature) =>
        {
            var verifyResult = await PrintJobApiClient.VerifyCreditPurchaseAsync(purchaseId, razorpayOrderId, razorpayPaymentId, razorpaySignature);
            if (!verifyResult.Succeeded || verifyResult.Data == null || !verifyResult.Data.Succeeded)
            {
                return new PaymentVerifyOutcome
                {
                    Succeeded = false,
                    ErrorMessage = (verifyResult.Data?.Succeeded == false ? null : verifyResult.ErrorMessage) ?? "If you were charged, contact support and we'll sort it out."
                };
            }

            return new PaymentVerifyOutcome
            {
                Succeeded = true,
                NextPage = new CreditPurchaseConfirmationPage(verifyResult.Data)
            };
        }));
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => NavigationService?.GoBack();
}
