/*
 * Checkout page for renewing or upgrading one plan, identified by the package id it is given. Once
 * the page has loaded, it fetches the package list, buyer profile, current subscription and
 * referral wallet summary in parallel and fills the page from them. UpdatePriceDisplay recomputes
 * the price, the duration and the wallet credit whenever the option or the credit checkbox
 * changes. It stores the credit in a field that Confirm_Click later sends to the server.
 * Confirm_Click starts the payment, then hands PaymentPage a callback that verifies the gateway
 * result and returns the confirmation page.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views
{
public partial class PlanCheckoutPage : Page
{
    private readonly string _packageId;
    private readonly string _mode;
    private readonly string? _initialSelectedOption;
    private PackageDto? _package;
    /// <summary>
    /// Set once in LoadAsync; zero when the referral summary failed or had no data.
    /// </summary>
    private decimal _walletBalance;
    /// <summary>
    /// Recomputed on every UpdatePriceDisplay and read by Confirm_Click, so the amount sent always
    /// matches the amount last shown.
    /// </summary>
    private decimal _appliedWalletCredit;

    public PlanCheckoutPage(string packageId, string mode, string? initialSelectedOption = null)
    {
        InitializeComponent();
        _packageId = packageId;
        _mode = mode;
        _initialSelectedOption = initialSelectedOption;

        // Any mode other than "renew", including unexpected values, gets the upgrade wording.
        HeaderText.Text = _mode == "renew" ? "Confirm Your Renewal" : "Confirm Your Upgrade";
        // Loading waits for Loaded, so the named controls exist before the results are written
        // into them.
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

        var packagesTask = PurchaseApiClient.GetPackagesAsync();
        var profileTask = ProfileApiClient.GetMyProfileAsync(user.Token);
        var subscriptionTask = PaymentApiClient.GetMySubscriptionAsync(user.Token);
        var summaryTask = ReferralApiClient.GetMySummaryAsync(user.Token);

        // Every result is read through .Result only after WhenAll, so none of those reads blocks.
        await Task.WhenAll(packagesTask, profileTask, subscriptionTask, summaryTask);

        var summaryResult = summaryTask.Result;
        _walletBalance = summaryResult.Succeeded ? summaryResult.Data?.WalletBalance ?? 0 : 0;
        if (_walletBalance > 0)
        {
            WalletCreditLabelText.Text = $"Use ₹{_walletBalance:N0} wallet credit";
            WalletCreditPanel.Visibility = Visibility.Visible;
        }

        var result = packagesTask.Result;
        // A null Data from a failed call is treated the same as a package id that no longer
        // appears in the list.
        _package = result.Data?.FirstOrDefault(p => p.Id == _packageId);
        if (_package == null)
        {
            LoadingText.Text = result.ErrorMessage ?? "This plan is no longer available.";
            return;
        }

        var profile = profileTask.Result;
        if (profile.Succeeded && profile.Data != null)
        {
            BuyerNameText.Text = profile.Data.FullName;
            BuyerEmailText.Text = string.IsNullOrWhiteSpace(profile.Data.Email) ? "-" : profile.Data.Email;
            BuyerPhoneText.Text = profile.Data.PhoneNumber;
        }

        var subscription = subscriptionTask.Result;
        // The start-date note appears only for an active plan that has an expiry and whose expiry
        // is still in the future; lifetime plans and lapsed plans skip it.
        if (subscription.Succeeded &&
            subscription.Data is { HasActiveSubscription: true, NeverExpires: false, ExpiresAtUtc: { } expiresAtUtc } &&
            expiresAtUtc > DateTime.UtcNow)
        {
            ApplyAfterExpiryDetailText.Text = $"Starts on {expiresAtUtc.ToLocalTime():dd MMM yyyy} once your current plan runs out - you keep the rest of it in the meantime.";
            EffectiveDatePanel.Visibility = Visibility.Visible;
        }

        PackageNameText.Text = _package.Name;

        if (_package.Options.Count > 0)
        {
            OptionCombo.ItemsSource = _package.Options;
            OptionCombo.DisplayMemberPath = "Name";
            OptionPanel.Visibility = Visibility.Visible;

            // FindIndex returns -1 for an unknown option name, and Math.Max turns that into 0, so
            // the first option is selected instead of none.
            var initialIndex = _initialSelectedOption == null
                ? 0
                : Math.Max(0, _package.Options.FindIndex(o => o.Name == _initialSelectedOption));
            OptionCombo.SelectedIndex = initialIndex;
        }
        else
        {
            // With options, the price is left to OptionCombo_SelectionChanged firing on the index
            // set above; this branch has no selection, so it draws the price directly.
            UpdatePriceDisplay();
        }

        LoadingText.Visibility = Visibility.Collapsed;
        ContentPanel.Visibility = Visibility.Visible;
    }

    private void OptionCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePriceDisplay();
    }

    private void UpdatePriceDisplay()
    {
        // The handlers can run before LoadAsync has found the package.
        if (_package == null) return;

        decimal price;
        int? durationInDays;
        if (OptionCombo.SelectedItem is PackageOptionDto option)
        {
            // An option without its own promotional price inherits the package's promotion.
            price = Pricing.Effective(option.Price, option.PromotionalPrice ?? _package.PromotionalPrice);
            durationInDays = option.DurationInDays ?? _package.DurationInDays;
        }
        else
        {
            price = Pricing.Effective(_package.Price, _package.PromotionalPrice);
            durationInDays = _package.DurationInDays;
        }

        PriceText.Text = $"₹{price:N0}";
        DurationText.Text = durationInDays.HasValue
            ? $"Valid for {durationInDays} days"
            : "One-time payment - never expires";

        // The credit is capped at price minus 1 so something is always paid: wallet 1000 on a 499
        // plan gives 498 credit and 1 to pay, and wallet 200 gives 200 and 299 to pay. A price
        // below 1 makes the cap negative, and Math.Max turns it into 0.
        _appliedWalletCredit = UseWalletCreditCheck.IsChecked == true && _walletBalance > 0
            ? Math.Max(0, Math.Min(_walletBalance, price - 1m))
            : 0;
        var amountToPay = price - _appliedWalletCredit;

        if (_appliedWalletCredit > 0)
        {
            WalletCreditAppliedText.Text = $"₹{_appliedWalletCredit:N0} wallet credit applied - you pay ₹{amountToPay:N0}";
            WalletCreditAppliedText.Visibility = Visibility.Visible;
            ConfirmButton.Content = $"Confirm & Pay ₹{amountToPay:N0}";
        }
        else
        {
            WalletCreditAppliedText.Visibility = Visibility.Collapsed;
            ConfirmButton.Content = $"Confirm & Pay ₹{price:N0}";
        }
    }

    private void WalletCredit_Changed(object sender, RoutedEventArgs e)
    {
        UpdatePriceDisplay();
    }

    private async void Confirm_Click(object sender, RoutedEventArgs e)
    {
        var user = SessionManager.CurrentUser;
        if (string.IsNullOrEmpty(user?.Token) || _package == null)
        {
            ShowError("Please sign in again to continue.");
            return;
        }

        if (AgreeTermsCheck.IsChecked != true)
        {
            ShowError("Please agree to the Privacy Policy and Terms & Conditions to continue.");
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        // Disabled so a second click cannot start another payment. It is restored once the server
        // answers, since PaymentPage's "Try again" and Back return to this same page.
        ConfirmButton.IsEnabled = false;
        var originalContent = ConfirmButton.Content;
        ConfirmButton.Content = "Starting payment...";

        // Null when the package has no options.
        var selectedOption = (OptionCombo.SelectedItem as PackageOptionDto)?.Name;
        var applyImmediately = ApplyImmediatelyRadio.IsChecked == true;

        var initiateResult = await PurchaseApiClient.InitiateAsync(
            user.Token,
            _packageId,
            selectedOption,
            applyImmediately,
            _appliedWalletCredit > 0 ? _appliedWalletCredit : (decimal?)null);
        ConfirmButton.IsEnabled = true;
        ConfirmButton.Content = originalContent;

        // Both the call itself and the server's own Succeeded flag in the payload must pass.
        if (!initiateResult.Succeeded || initiateResult.Data == null || !initiateResult.Data.Succeeded)
        {
            ShowError(initiateResult.Data?.ErrorMessage ?? initiateResult.ErrorMessage ?? "Unable to start payment. Please try again.");
            return;
        }

        // Captured here so the verify callback refers to this payment even if the page state
        // changes later.
        var paymentId = initiateResult.Data.ReferenceId;
        // PaymentPage calls this with the three Razorpay values once the gateway reports a
        // payment, and acts on the outcome returned.
        NavigationService?.Navigate(new PaymentPage(initiateResult.Data, async (razorpayOrderId, razorpayPaymentId, razorpaySignature) =>
        {
            var verifyResult = await PurchaseApiClient.VerifyAsync(paymentId, razorpayOrderId, razorpayPaymentId, razorpaySignature);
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
                NextPage = new PurchaseConfirmationPage(verifyResult.Data)
            };
        }));
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void Back_Click(object sender, RoutedEventArgs e) => NavigationService?.GoBack();

    private void PrivacyPolicyLink_Click(object sender, RoutedEventArgs e) =>
        ExternalBrowser.Open(ApiConfig.WebBaseUrl + "Privacy");

    private void TermsLink_Click(object sender, RoutedEventArgs e) =>
        ExternalBrowser.Open(ApiConfig.WebBaseUrl + "Terms");
}
}
