/*
 * Fetches the active announcements from the API with a bearer token and turns each outcome into an
 * ApiResult. Transport failures and timeouts become user-facing messages instead of exceptions.
 * One shared HttpClient, whose base address comes from ApiConfig.BaseUrl, sends every request. The
 * web-default JSON options match camelCase properties without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorroRex.Services;

public static class AnnouncementApiClient
{
    /// <summary>
    /// Shared across calls so connections are reused. BaseAddress is read once per process, so a
    /// change to the config file applies only after a restart.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ApiConfig.BaseUrl),
    };

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>Gets the announcements that are currently active.</summary>
    public static async System.Threading.Tasks.Task<ApiResult<List<AnnouncementDto>>> GetActiveAsync(string bearerToken)
    {
        try
        {
            using var httpRequest = new HttpRequestMessage(HttpMethod.Get, "api/announcements");
            // The token is set on the request message rather than on the shared client, so each
            // call carries only the token it was given.
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            using var response = await Http.SendAsync(httpRequest);
            string responseText = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // A success with an empty or whitespace body yields an empty list instead of a
                // deserialization error.
                var data = string.IsNullOrWhiteSpace(responseText)
                    ? new List<AnnouncementDto>()
                    : JsonSerializer.Deserialize<List<AnnouncementDto>>(responseText, JsonOptions);
                return new ApiResult<List<AnnouncementDto>> { Succeeded = true, Data = data };
            }

            // For example, a 401 gives "Request failed (401)."; the response body is ignored.
            return new ApiResult<List<AnnouncementDto>>
            {
                Succeeded = false,
                ErrorMessage = $"Request failed ({(int)response.StatusCode}).",
            };
        }
        catch (HttpRequestException)
        {
            return new ApiResult<List<AnnouncementDto>>
            {
                Succeeded = false,
                ErrorMessage = "Unable to reach the server. Please check your connection and try again.",
            };
        }
        catch (TaskCanceledException)
        {
            // With no Timeout set, HttpClient's default timeout surfaces as TaskCanceledException.
            // Other exceptions, such as a JsonException, reach the caller.
            return new ApiResult<List<AnnouncementDto>>
            {
                Succeeded = false,
                ErrorMessage = "The request timed out. Please try again.",
            };
        }
    }
}
