/*
 * Checks printing against the in-process server through PrintJobApiClient: whether a user may
 * print, logging print jobs, the print history and buying print credits. Each test makes its own
 * users with StandIn.NewUserAsync, so every balance and history starts empty and tests don't see
 * each other's data. Credits and plans are bought by starting a purchase, marking its billing
 * order paid with StandIn.MarkPaid and then verifying it. Verifying before the order is marked
 * paid is refused and grants nothing.
 */
using NorroRex.Services;

namespace NorroRex.Tests;

public class PrintTests
{
    /// <summary>
    /// Starts a credit purchase, marks its order paid, then verifies it and returns the new
    /// balance. The paid mark must come before the verify call, or no credits are granted.
    /// </summary>
    private static async Task<int> BuyCreditsAsync(string token, string packId)
    {
        var session = (await PrintJobApiClient.InitiateCreditPurchaseAsync(token, packId)).Data;
        StandIn.MarkPaid(session);
        return (await PrintJobApiClient.VerifyCreditPurchaseAsync(session.ReferenceId, session.RazorpayOrderId!, "pay_c", "sig")).Data.NewBalance;
    }

    /// <summary>
    /// Only the card count and format change between jobs. FormatBreakdown is built as "format:
    /// cards", so Job(8) gives "Aadhaar: 8".
    /// </summary>
    private static CreatePrintJobRequestDto Job(int cards, string format = "Aadhaar") => new()
    {
        CardFormat = format, PrinterType = "A4", CardsPrinted = cards, PagesPrinted = 1, CardsPerSheet = 10,
        SourceFileNames = "a.pdf", PrinterName = "Office", FormatBreakdown = $"{format}: {cards}",
    };

    [Fact]
    public async Task MayIPrint_PlanAnyCount_CreditsUpToBalance_TooFewCredits_NeitherGivesPlanMessage()
    {
        // A new user with neither a plan nor credits can't print. InsufficientCredits stays false,
        // so the message sends them to renew a plan rather than buy credits.
        var (_, _, none) = await StandIn.NewUserAsync();
        var neither = (await PrintJobApiClient.GetPrintAuthorizationAsync(none, 1)).Data;
        Assert.False(neither.CanPrint);
        Assert.False(neither.InsufficientCredits);
        Assert.Contains("Renew your plan", neither.Message);

        var (_, _, withCredits) = await StandIn.NewUserAsync();
        await BuyCreditsAsync(withCredits, "credits-50");
        // With 50 credits, a job of exactly 50 cards is allowed, so the limit includes the whole
        // balance; 51 is refused and the message names the balance.
        Assert.True((await PrintJobApiClient.GetPrintAuthorizationAsync(withCredits, 50)).Data.CanPrint);
        var tooFew = (await PrintJobApiClient.GetPrintAuthorizationAsync(withCredits, 51)).Data;
        Assert.False(tooFew.CanPrint);
        Assert.True(tooFew.InsufficientCredits);
        Assert.Contains("50 print credits", tooFew.Message);

        var (_, _, withPlan) = await StandIn.NewUserAsync();
        await StandIn.BuyPlanAsync(withPlan, "pro-quarter", null);
        // A plan allows 500 cards with no credits at all, so plan users are not limited by card
        // count.
        Assert.True((await PrintJobApiClient.GetPrintAuthorizationAsync(withPlan, 500)).Data.CanPrint);
    }

    [Fact]
    public async Task RecordPrint_AppearsInHistory_AndUsesCreditsOnlyWithoutPlan()
    {
        var (_, _, token) = await StandIn.NewUserAsync();
        await BuyCreditsAsync(token, "credits-50");

        Assert.True((await PrintJobApiClient.LogPrintJobAsync(token, Job(8))).Succeeded);
        // Credits are taken per card printed: 50 - 8 = 42.
        Assert.Equal(42, (await PrintJobApiClient.GetMyCreditsAsync(token)).Data.Balance);
        // 43 cards is more than the 42 left, so logging the job fails with this error.
        var tooMany = await PrintJobApiClient.LogPrintJobAsync(token, Job(43));
        Assert.Equal("Not enough print credits for this job.", tooMany.ErrorMessage);

        await StandIn.BuyPlanAsync(token, "pro-quarter", null);
        Assert.True((await PrintJobApiClient.LogPrintJobAsync(token, Job(100, "PanUti"))).Succeeded);
        // The 100-card job under the plan leaves the balance at 42, so credits are only used when
        // there is no plan.
        Assert.Equal(42, (await PrintJobApiClient.GetMyCreditsAsync(token)).Data.Balance);

        var history = (await PrintJobApiClient.GetMyPrintJobsAsync(token, null, null, 1, 10)).Data;
        Assert.Equal(2, history.TotalCount);
        // History comes newest first: the PanUti job was logged last and is listed first.
        Assert.Equal(new[] { "PanUti", "Aadhaar" }, history.Items.Select(j => j.CardFormat));
        Assert.Equal("PAN Card (UTI)", CardFormatCatalog.ApiToDisplayName[history.Items[0].CardFormat]);
        Assert.Equal(new[] { 100, 8 }, history.Items.Select(j => j.CardsPrinted));
        Assert.Equal("Aadhaar: 8", history.Items[1].FormatBreakdown);
        Assert.Equal(10, history.Items[1].CardsPerSheet);
    }

    [Fact]
    public async Task PrintHistory_PagesFiltersByDate_AndHidesOtherUsersJobs()
    {
        var (_, _, token) = await StandIn.NewUserAsync();
        await StandIn.BuyPlanAsync(token, "lifetime", null);
        // The lifetime plan lets all twelve jobs be logged without credits, with CardsPrinted 1 to
        // 12.
        for (var i = 1; i <= 12; i++)
        {
            await PrintJobApiClient.LogPrintJobAsync(token, Job(i));
        }
        var (_, _, otherToken) = await StandIn.NewUserAsync();
        await StandIn.BuyPlanAsync(otherToken, "lifetime", null);
        await PrintJobApiClient.LogPrintJobAsync(otherToken, Job(99));

        var page2 = (await PrintJobApiClient.GetMyPrintJobsAsync(token, null, null, 2, 10)).Data;
        Assert.Equal(12, page2.TotalCount);
        // Newest first with ten per page, page 1 holds 12 down to 3 and page 2 holds 2 and 1.
        // TotalCount is 12 because the other user's job is not counted.
        Assert.Equal(new[] { 2, 1 }, page2.Items.Select(j => j.CardsPrinted));

        var today = DateTime.Today;
        // From and to both set to today's midnight still count jobs logged later today, so the end
        // date covers the whole day.
        Assert.Equal(12, (await PrintJobApiClient.GetMyPrintJobsAsync(token, today, today, 1, 10)).Data.TotalCount);
        Assert.Equal(0, (await PrintJobApiClient.GetMyPrintJobsAsync(token, today.AddDays(-3), today.AddDays(-1), 1, 10)).Data.TotalCount);

        var other = (await PrintJobApiClient.GetMyPrintJobsAsync(otherToken, null, null, 1, 10)).Data;
        // The other user sees only their own single job.
        Assert.Equal(99, Assert.Single(other.Items).CardsPrinted);
    }

    [Fact]
    public async Task BuyCredits_UnpaidRefused_PaidGrantsOnce()
    {
        var packs = (await PrintJobApiClient.GetCreditPacksAsync()).Data;
        Assert.Equal(new[] { 50, 200 }, packs.Select(p => p.Credits));

        var (_, _, token) = await StandIn.NewUserAsync();
        var session = (await PrintJobApiClient.InitiateCreditPurchaseAsync(token, "credits-200")).Data;
        // 35000 paise is 350 rupees, the Amount checked after payment.
        Assert.Equal(35000, session.AmountInPaise);
        var unpaid = await PrintJobApiClient.VerifyCreditPurchaseAsync(session.ReferenceId, session.RazorpayOrderId!, "pay", "sig");
        Assert.False(unpaid.Succeeded);
        Assert.Equal(0, (await PrintJobApiClient.GetMyCreditsAsync(token)).Data.Balance);

        StandIn.MarkPaid(session);
        var paid = (await PrintJobApiClient.VerifyCreditPurchaseAsync(session.ReferenceId, session.RazorpayOrderId!, "pay", "sig")).Data;
        Assert.Equal(200, paid.CreditsGranted);
        Assert.Equal(200, paid.NewBalance);
        Assert.Equal(350m, paid.Amount);
        Assert.Equal(200, (await PrintJobApiClient.GetMyCreditsAsync(token)).Data.Balance);

        // Verifying the same paid order a second time grants nothing more; the balance stays 200.
        await PrintJobApiClient.VerifyCreditPurchaseAsync(session.ReferenceId, session.RazorpayOrderId!, "pay", "sig");
        Assert.Equal(200, (await PrintJobApiClient.GetMyCreditsAsync(token)).Data.Balance);

        // An order id that doesn't belong to this reference is refused.
        var mismatch = await PrintJobApiClient.VerifyCreditPurchaseAsync(session.ReferenceId, "order_other", "pay", "sig");
        Assert.False(mismatch.Succeeded);
    }
}
