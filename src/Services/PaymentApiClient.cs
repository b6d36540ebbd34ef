/*
 * Shapes and calls for the signed-in user's subscription and payment history, each a thin wrapper
 * over ApiRequest.SendAsync that carries the bearer token. The payment list goes through
 * PagedPath, which adds the page, the page size and an optional local-day date range. The invoice
 * call asks for byte[], so the body comes back as raw PDF bytes rather than JSON.
 */
using System.Net.Http;

namespace NorroRex.Services;

/// <summary>
/// The user's latest plan. HasActiveSubscription is true once a plan has been bought; whether it
/// is still running comes from NeverExpires, ExpiresAtUtc and LicenseKeyStatus.
/// </summary>
public class CurrentSubscriptionDto
{
    public bool HasActiveSubscription { get; set; }
    public string? PackageId { get; set; }
    public string? PackageName { get; set; }
    public string? PackageType { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }
    public DateTime? PurchasedAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    public bool NeverExpires { get; set; }
    public string? LicenseKeyStatus { get; set; }
    public string? InvoiceNumber { get; set; }
    /// <summary>
    /// This is a string id of the kind GetInvoicePdfAsync takes for its path.
    /// </summary>
    public string? PaymentId { get; set; }
}

public class PaymentDto
{
    public string Id { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public string PackageName { get; set; } = string.Empty;
    public string Currency { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public string Status { get; set; } = string.Empty;
    public bool HasInvoice { get; set; }
    public string? InvoiceNumber { get; set; }
}

public static class PaymentApiClient
{
    /// <summary>
    /// A 2xx reply with a blank body succeeds with Data null, because SendAsync deserializes
    /// nothing then.
    /// </summary>
    public static Task<ApiResult<CurrentSubscriptionDto>> GetMySubscriptionAsync(string bearerToken) =>
        ApiRequest.SendAsync<CurrentSubscriptionDto>(HttpMethod.Get, "api/subscription", bearerToken);

    /// <summary>
    /// Setting from and to to the same local day fetches just that day: PagedPath sends the start
    /// of that day and the start of the next as UTC instants.
    /// </summary>
    public static Task<ApiResult<PagedResult<PaymentDto>>> GetMyPaymentsAsync(
        string bearerToken, DateTime? from, DateTime? to, int page, int pageSize) =>
        ApiRequest.SendAsync<PagedResult<PaymentDto>>(HttpMethod.Get, ApiRequest.PagedPath("api/payments", from, to, page, pageSize), bearerToken);

    /// <summary>The payment's invoice as PDF bytes.</summary>
    public static Task<ApiResult<byte[]>> GetInvoicePdfAsync(string bearerToken, string paymentId) =>
        ApiRequest.SendAsync<byte[]>(HttpMethod.Get, $"api/payments/{Uri.EscapeDataString(paymentId)}/invoice", bearerToken);
}
