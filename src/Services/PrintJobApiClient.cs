/*
 * Calls around card printing: the credit balance, an authorization check for a planned card count,
 * logging a finished job, and the paged job history. Buying credits takes two steps.
 * InitiateCreditPurchaseAsync returns a checkout session, and VerifyCreditPurchaseAsync then posts
 * the purchase id with three gateway values to confirm it. The pack list and the verification are
 * sent with a null token, so they carry no Authorization header.
 */
using System.Net.Http;

namespace NorroRex.Services;

public class PrintCreditsDto
{
    public int Balance { get; set; }
}

public class PrintAuthorizationDto
{
    public bool CanPrint { get; set; }
    public bool InsufficientCredits { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// This is serialized with ApiRequest's Web options, so the properties go out camelCase, such as
/// "cardsPrinted".
/// </summary>
public class CreatePrintJobRequestDto
{
    public string CardFormat { get; set; } = string.Empty;
    public string PrinterType { get; set; } = string.Empty;
    public int CardsPrinted { get; set; }
    public int PagesPrinted { get; set; }
    public int? CardsPerSheet { get; set; }
    public string SourceFileNames { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public string FormatBreakdown { get; set; } = string.Empty;
}

public class PrintJobDto
{
    public DateTime CreatedAtUtc { get; set; }
    public string CardFormat { get; set; } = string.Empty;
    public string PrinterType { get; set; } = string.Empty;
    public int CardsPrinted { get; set; }
    public int PagesPrinted { get; set; }
    public string FormatBreakdown { get; set; } = string.Empty;
    public int? CardsPerSheet { get; set; }
    public string PrinterName { get; set; } = string.Empty;
    public string SourceFileNames { get; set; } = string.Empty;
}

public class CreditPackDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int Credits { get; set; }
    public decimal Price { get; set; }
    public string Currency { get; set; } = string.Empty;
}

/// <summary>
/// Succeeded here is a field of the reply body. It is separate from ApiResult.Succeeded, which only
/// reflects the HTTP status, so a 2xx reply can still carry false.
/// </summary>
public class CreditPurchaseResponseDto
{
    public bool Succeeded { get; set; }
    public int CreditsGranted { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }
    public int NewBalance { get; set; }
}

public static class PrintJobApiClient
{
    /// <summary>
    /// Only the balance is read from the reply body.
    /// </summary>
    public static Task<ApiResult<PrintCreditsDto>> GetMyCreditsAsync(string bearerToken) =>
        ApiRequest.SendAsync<PrintCreditsDto>(HttpMethod.Get, "api/print-jobs/credits", bearerToken);

    /// <summary>
    /// The count goes into the query as a plain integer, for example "?cardCount=12".
    /// </summary>
    public static Task<ApiResult<PrintAuthorizationDto>> GetPrintAuthorizationAsync(string bearerToken, int cardCount) =>
        ApiRequest.SendAsync<PrintAuthorizationDto>(HttpMethod.Get, $"api/print-jobs/authorization?cardCount={cardCount}", bearerToken);

    /// <summary>
    /// The reply is deserialized as the job record, so a blank 2xx body yields Data null.
    /// </summary>
    public static Task<ApiResult<PrintJobDto>> LogPrintJobAsync(string bearerToken, CreatePrintJobRequestDto request) =>
        ApiRequest.SendAsync<PrintJobDto>(HttpMethod.Post, "api/print-jobs", bearerToken, request);

    /// <summary>
    /// Paging and the date filter come from PagedPath, the same as the payment and order histories.
    /// </summary>
    public static Task<ApiResult<PagedResult<PrintJobDto>>> GetMyPrintJobsAsync(
        string bearerToken, DateTime? from, DateTime? to, int page, int pageSize) =>
        ApiRequest.SendAsync<PagedResult<PrintJobDto>>(HttpMethod.Get, ApiRequest.PagedPath("api/print-jobs", from, to, page, pageSize), bearerToken);

    /// <summary>
    /// Unlike GetProductsAsync, a 2xx reply with an empty body gives Data null here and not an
    /// empty list.
    /// </summary>
    public static Task<ApiResult<List<CreditPackDto>>> GetCreditPacksAsync() =>
        ApiRequest.SendAsync<List<CreditPackDto>>(HttpMethod.Get, "api/credits/packs", null);

    /// <summary>Starts a credit pack purchase; the session is paid through PaymentPage.</summary>
    public static Task<ApiResult<CheckoutSessionDto>> InitiateCreditPurchaseAsync(string bearerToken, string packId) =>
        ApiRequest.SendAsync<CheckoutSessionDto>(HttpMethod.Post, "api/credits/purchase", bearerToken, new { packId });

    /// <summary>
    /// The anonymous object's member names become the JSON property names, for example "purchaseId"
    /// and "razorpaySignature".
    /// </summary>
    public static Task<ApiResult<CreditPurchaseResponseDto>> VerifyCreditPurchaseAsync(
        int purchaseId, string razorpayOrderId, string razorpayPaymentId, string razorpaySignature) =>
        ApiRequest.SendAsync<CreditPurchaseResponseDto>(HttpMethod.Post, "api/credits/purchase/verify", null,
            new { purchaseId, razorpayOrderId, razorpayPaymentId, razorpaySignature });
}
