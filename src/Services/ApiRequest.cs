using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NorroRex.Services;

/// <summary>
/// The one send helper of the payment, referral, print-job, shop and pricing clients. It works
/// like ProfileApiClient's calls: one shared client on ApiConfig.BaseUrl, Web JSON options, and
/// every outcome returned as an ApiResult with the same three user messages. A byte[] result
/// takes the body as raw bytes (an invoice PDF).
/// </summary>
internal static class ApiRequest
{
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ApiConfig.BaseUrl)
    };

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, string? bearerToken, object? body = null) where T : class
    {
        try
        {
            using var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
            }
            if (!string.IsNullOrEmpty(bearerToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            }

            using var response = await Http.SendAsync(request);
            if (response.IsSuccessStatusCode && typeof(T) == typeof(byte[]))
            {
                return new ApiResult<T> { Succeeded = true, Data = (T)(object)await response.Content.ReadAsByteArrayAsync() };
            }

            var content = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                var data = string.IsNullOrWhiteSpace(content) ? null : JsonSerializer.Deserialize<T>(content, JsonOptions);
                return new ApiResult<T> { Succeeded = true, Data = data };
            }

            var errorMessage = ExtractErrorMessage(content) ?? $"Request failed ({(int)response.StatusCode}).";
            return new ApiResult<T> { Succeeded = false, ErrorMessage = errorMessage };
        }
        catch (HttpRequestException)
        {
            return new ApiResult<T> { Succeeded = false, ErrorMessage = "Unable to reach the server. Please check your connection and try again." };
        }
        catch (TaskCanceledException)
        {
            return new ApiResult<T> { Succeeded = false, ErrorMessage = "The request timed out. Please try again." };
        }
    }

    /// <summary>
    /// Appends the paging and local-date filter of the history lists. A local day range becomes
    /// UTC instants: from the start of the From day up to (not including) the day after To.
    /// </summary>
    public static string PagedPath(string path, DateTime? from, DateTime? to, int page, int pageSize)
    {
        var query = $"{path}?page={page}&pageSize={pageSize}";
        if (from.HasValue)
        {
            query += "&from=" + Uri.EscapeDataString(DateTime.SpecifyKind(from.Value.Date, DateTimeKind.Local).ToUniversalTime().ToString("o"));
        }
        if (to.HasValue)
        {
            query += "&to=" + Uri.EscapeDataString(DateTime.SpecifyKind(to.Value.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime().ToString("o"));
        }
        return query;
    }

    /// <summary>
    /// Same lookup order as the other clients: "message", then the first entry under "errors",
    /// then "title". Returns null for blank or non-JSON bodies.
    /// </summary>
    private static string? ExtractErrorMessage(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String)
            {
                return messageProp.GetString();
            }
            if (root.TryGetProperty("errors", out var errorsProp) && errorsProp.ValueKind == JsonValueKind.Object)
            {
                foreach (var error in errorsProp.EnumerateObject())
                {
                    if (error.Value.ValueKind == JsonValueKind.Array && error.Value.GetArrayLength() > 0)
                    {
                        return error.Value[0].GetString();
                    }
                }
            }
            if (root.TryGetProperty("title", out var titleProp) && titleProp.ValueKind == JsonValueKind.String)
            {
                return titleProp.GetString();
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
        }

        return null;
    }
}

/// <summary>One page of a history list, with the count of all matching rows.</summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
}
