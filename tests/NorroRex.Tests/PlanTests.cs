/*
 * Walks through the plan purchase flow on the client side: the display rows of the plans list,
 * starting a purchase, verifying it before and after the gateway order is marked paid, the
 * subscription that follows, renewals and lifetime plans, paged and date-filtered history, invoice
 * access, and referral wallet credit at checkout. Each test makes its own user.
 * StandIn.BuyPlanAsync is used where a test only needs a completed purchase, and the Initiate,
 * MarkPaid and Verify steps are called one by one where the order itself is under test.
 */
using NorroRex.Services;

namespace NorroRex.Tests;

public class PlanTests
{
    [Fact]
    public async Task PlansList_GivesOneRowPerOption_WithOptionOrPackagePromotion()
    {
        var packages = (await PurchaseApiClient.GetPackagesAsync()).Data;
        // Each package expands to one row per option, so basic gives a Monthly and a Yearly row,
        // and a package without options gives one row.
        var rows = packages.SelectMany(p => p.AsDisplayRows()).ToList();

        Assert.Equal(new[] { "Basic – Monthly", "Basic – Yearly", "Pro Quarterly", "Lifetime" }, rows.Select(r => r.DisplayName));
        Assert.Equal(new decimal[] { 399, 4499, 1299, 9999 }, rows.Select(r => r.EffectivePrice));
        Assert.Equal(new decimal[] { 499, 4999, 1499, 9999 }, rows.Select(r => r.RegularPrice));
        // The lifetime row has a null duration, which is what makes a plan never expire.
        Assert.Equal(new int?[] { 30, 365, 90, null }, rows.Select(r => r.DurationInDays));
    }

    [Fact]
    public async Task BuyPlan_UnpaidRefused_PaidActivates_RenewalStartsAtExpiry()
    {
        var (_, _, token) = await StandIn.NewUserAsync();
        Assert.False((await PaymentApiClient.GetMySubscriptionAsync(token)).Data.HasActiveSubscription);

        var session = (await PurchaseApiClient.InitiateAsync(token, "basic", "Monthly", applyImmediately: true)).Data;
        Assert.True(session.Succeeded);
        // Amounts are sent in paise: 399 rupees times 100 gives 39900.
        Assert.Equal(39900, session.AmountInPaise);
        // Verification fails while the gateway order is unpaid, and no subscription is created.
        var unpaid = await PurchaseApiClient.VerifyAsync(session.ReferenceId, session.RazorpayOrderId!, "pay_1", "sig");
        Assert.False(unpaid.Succeeded);
        Assert.False((await PaymentApiClient.GetMySubscriptionAsync(token)).Data.HasActiveSubscription);

        StandIn.MarkPaid(session);
        var paid = await PurchaseApiClient.VerifyAsync(session.ReferenceId, session.RazorpayOrderId!, "pay_1", "sig");
        Assert.True(paid.Data.Succeeded);
        Assert.StartsWith("INV-", paid.Data.InvoiceNumber);
        Assert.Equal("Basic", paid.Data.PackageName);
        Assert.Equal(399m, paid.Data.Amount);
        // Applied at once, a 30-day option must expire about 30 days from now.
        Assert.InRange(paid.Data.ExpiresAtUtc!.Value, DateTime.UtcNow.AddDays(29.9), DateTime.UtcNow.AddDays(30));

        var subscription = (await PaymentApiClient.GetMySubscriptionAsync(token)).Data;
        Assert.True(subscription.HasActiveSubscription);
        Assert.Equal("basic", subscription.PackageId);
        Assert.Equal("Monthly", subscription.PackageType);
        Assert.Equal(399m, subscription.Amount);
        Assert.Equal("Active", subscription.LicenseKeyStatus);
        Assert.Equal(paid.Data.InvoiceNumber, subscription.InvoiceNumber);
        Assert.Equal(paid.Data.PaymentId, subscription.PaymentId);
        Assert.False(subscription.NeverExpires);

        // applyImmediately false makes the renewal start at the current expiry, so 90 days are
        // added to the old expiry and not to now.
        var renewal = await StandIn.BuyPlanAsync(token, "pro-quarter", null, applyImmediately: false);
        Assert.Equal(paid.Data.ExpiresAtUtc.Value.AddDays(90), renewal.ExpiresAtUtc);
        Assert.Equal("Pro Quarterly", (await PaymentApiClient.GetMySubscriptionAsync(token)).Data.PackageName);

        // A package with no duration, on the package or on the option, gives a null expiry and
        // NeverExpires.
        var lifetime = await StandIn.BuyPlanAsync(token, "lifetime", null);
        Assert.Null(lifetime.ExpiresAtUtc);
        Assert.True((await PaymentApiClient.GetMySubscriptionAsync(token)).Data.NeverExpires);
    }

    [Fact]
    public async Task PurchaseHistory_PagesFiltersByLocalDate_InvoiceOnlyForOwner()
    {
        var (_, _, token) = await StandIn.NewUserAsync();
        // Eleven purchases are started and never paid, and then one is paid, giving 12 purchases
        // in all.
        for (var i = 0; i < 11; i++)
        {
            await PurchaseApiClient.InitiateAsync(token, "pro-quarter", null, true);
        }
        var paid = await StandIn.BuyPlanAsync(token, "basic", "Yearly");

        var firstPage = (await PaymentApiClient.GetMyPaymentsAsync(token, null, null, 1, 10)).Data;
        Assert.Equal(12, firstPage.TotalCount);
        Assert.Equal(10, firstPage.Items.Count);
        // The list is newest first, so the paid yearly purchase, made last, is first and the
        // unpaid ones follow.
        Assert.Equal("Basic – Yearly", firstPage.Items[0].PackageName);
        Assert.True(firstPage.Items[0].HasInvoice);
        Assert.Equal("Completed", firstPage.Items[0].Status);
        Assert.Equal("Pending", firstPage.Items[1].Status);
        // The second page holds 12 - 10 = 2 rows.
        Assert.Equal(2, (await PaymentApiClient.GetMyPaymentsAsync(token, null, null, 2, 10)).Data.Items.Count);

        var today = DateTime.Today;
        // The dates are local calendar days and both ends are inclusive: today to today finds all
        // 12, from tomorrow finds none, and up to yesterday finds none.
        Assert.Equal(12, (await PaymentApiClient.GetMyPaymentsAsync(token, today, today, 1, 10)).Data.TotalCount);
        Assert.Equal(0, (await PaymentApiClient.GetMyPaymentsAsync(token, today.AddDays(1), null, 1, 10)).Data.TotalCount);
        Assert.Equal(0, (await PaymentApiClient.GetMyPaymentsAsync(token, null, today.AddDays(-1), 1, 10)).Data.TotalCount);

        var pdf = await PaymentApiClient.GetInvoicePdfAsync(token, paid.PaymentId!);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf.Data, 0, 4));

        var (_, _, otherToken) = await StandIn.NewUserAsync();
        var other = await PaymentApiClient.GetInvoicePdfAsync(otherToken, paid.PaymentId!);
        Assert.False(other.Succeeded);
        Assert.Equal("Invoice not found.", other.ErrorMessage);
        // An unpaid purchase has no invoice, even for its owner.
        Assert.False((await PaymentApiClient.GetInvoicePdfAsync(token, firstPage.Items[1].Id)).Succeeded);
    }

    [Fact]
    public async Task Referrals_ShowBonus_AndWalletSpentAtCheckout()
    {
        var (username, _, token) = await StandIn.NewUserAsync();
        var empty = (await ReferralApiClient.GetMySummaryAsync(token)).Data;
        Assert.StartsWith("NR", empty.ReferralCode);
        Assert.Equal(0m, empty.WalletBalance);
        Assert.Empty(empty.History);

        StandIn.AddReferralBonus(username, 150m);
        // 100 of the 150 balance is applied: 399 - 100 = 299 rupees, which is 29900 paise.
        var session = (await PurchaseApiClient.InitiateAsync(token, "basic", "Monthly", true, walletCreditToApply: 100m)).Data;
        Assert.Equal(29900, session.AmountInPaise);
        // Starting a purchase doesn't spend the wallet; the balance drops only once payment is
        // verified.
        Assert.Equal(150m, (await ReferralApiClient.GetMySummaryAsync(token)).Data.WalletBalance);

        StandIn.MarkPaid(session);
        await PurchaseApiClient.VerifyAsync(session.ReferenceId, session.RazorpayOrderId!, "pay_2", "sig");

        var summary = (await ReferralApiClient.GetMySummaryAsync(token)).Data;
        // 150 - 100 leaves 50. The history is newest first, with the redemption stored as a
        // negative amount.
        Assert.Equal(50m, summary.WalletBalance);
        Assert.Equal(1, summary.TotalReferrals);
        Assert.Equal(new[] { "RedeemedAtCheckout", "ReferralBonus" }, summary.History.Select(h => h.Reason));
        Assert.Equal(new[] { -100m, 150m }, summary.History.Select(h => h.Amount));
    }

    [Fact]
    public async Task WalletCredit_IsCappedByBalanceAndLeavesOneRupeePayable()
    {
        var (username, _, token) = await StandIn.NewUserAsync();
        StandIn.AddReferralBonus(username, 1000m);
        // Applying 1000 against a 399 plan is capped at 398, leaving 1 rupee, which is 100 paise.
        var capped = (await PurchaseApiClient.InitiateAsync(token, "basic", "Monthly", true, walletCreditToApply: 1000m)).Data;
        Assert.Equal(100, capped.AmountInPaise);

        var (_, _, poorToken) = await StandIn.NewUserAsync();
        // With no balance, the credit asked for is capped at zero, so the full price is charged.
        var noBalance = (await PurchaseApiClient.InitiateAsync(poorToken, "basic", "Monthly", true, walletCreditToApply: 100m)).Data;
        Assert.Equal(39900, noBalance.AmountInPaise);
    }

    [Fact]
    public async Task MissingOrUnknownToken_GivesFailedResult()
    {
        // An empty token and an unknown one must both be treated as an expired session.
        foreach (var token in new[] { "", "unknown-token" })
        {
            var subscription = await PaymentApiClient.GetMySubscriptionAsync(token);
            Assert.False(subscription.Succeeded);
            Assert.Equal("Your session has expired. Please sign in again.", subscription.ErrorMessage);
            Assert.False((await ReferralApiClient.GetMySummaryAsync(token)).Succeeded);
            Assert.False((await PurchaseApiClient.InitiateAsync(token, "basic", "Monthly", true)).Succeeded);
        }
    }

    [Fact]
    public async Task PlanWithOptions_RefusesMissingOption()
    {
        var (_, _, token) = await StandIn.NewUserAsync();
        // basic has options, so leaving the option null is refused.
        var result = await PurchaseApiClient.InitiateAsync(token, "basic", null, true);
        Assert.Equal("Please choose one of this plan's options.", result.ErrorMessage);
    }
}
