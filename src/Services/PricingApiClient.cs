/*
 * Asks the server for a GST estimate without a sign-in token. The amount is formatted with the
 * invariant culture, so 1234.5 goes out as "1234.5" and not "1234,5", whatever the user's locale.
 */
using System.Globalization;
using System.Net.Http;

namespace NorroRex.Services;

public class GstEstimateDto
{
    public bool IsInterState { get; set; }
    public decimal GstRate { get; set; }
    public decimal CgstAmount { get; set; }
    public decimal SgstAmount { get; set; }
    public decimal IgstAmount { get; set; }
    public decimal TotalAmount { get; set; }
}

public static class PricingApiClient
{
    /// <summary>GST on the subtotal for a billing state; TotalAmount is the subtotal plus tax.</summary>
    public static Task<ApiResult<GstEstimateDto>> EstimateAsync(decimal subtotal, string state) =>
        ApiRequest.SendAsync<GstEstimateDto>(HttpMethod.Get,
            $"api/pricing/gst-estimate?amount={subtotal.ToString(CultureInfo.InvariantCulture)}&state={Uri.EscapeDataString(state)}", null);
}
