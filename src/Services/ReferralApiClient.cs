/*
 * Holds the referral summary returned by the server: the referral code, wallet balance, referral
 * count and dated wallet history. GetMySummaryAsync fetches it with a bearer-token GET through
 * ApiRequest and returns an ApiResult.
 */
using System.Net.Http;

namespace NorroRex.Services;

public class ReferralHistoryItemDto
{
    public string Reason { get; set; } = string.Empty;
    public string? Note { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public decimal Amount { get; set; }
}

public class ReferralSummaryDto
{
    public string? ReferralCode { get; set; }
    public decimal WalletBalance { get; set; }
    public int TotalReferrals { get; set; }
    public List<ReferralHistoryItemDto> History { get; set; } = new();
}

public static class ReferralApiClient
{
    public static Task<ApiResult<ReferralSummaryDto>> GetMySummaryAsync(string bearerToken) =>
        ApiRequest.SendAsync<ReferralSummaryDto>(HttpMethod.Get, "api/referrals/summary", bearerToken);
}
