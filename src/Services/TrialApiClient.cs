/*
 * Sends the trial signup form to the server and reports success, error responses, network failures
 * and timeouts through an ApiResult. SignUpAsync builds the request body, and PostAsync serializes
 * it with web JSON defaults (camelCase names, case-insensitive reading), sends it over one shared
 * HttpClient and reads the reply. ExtractErrorMessage then pulls a readable message from an error
 * body, and network failures and timeouts become fixed user-facing messages.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using NorroRex.ViewModels;

namespace NorroRex.Services;

// Talks to the website's trial signup endpoint (POST /api/trial/signup).
public static class TrialApiClient
{
    /// <summary>
    /// Static and shared, so every call reuses one client and its connections, and relative paths
    /// resolve against the configured base address.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient
    {
        BaseAddress = new Uri(ApiConfig.BaseUrl)
    };

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public static Task<ApiResult<TrialSignupResponseDto>> SignUpAsync(
        string fullName,
        string email,
        string phoneNumber,
        string company,
        string username,
        string password)
    {
        TrialSignupRequestDto requestBody = new TrialSignupRequestDto
        {
            FullName = fullName,
            Email = email,
            PhoneNumber = phoneNumber,
            Company = company,
            Username = username,
            Password = password,
            ConfirmPassword = password,
        };
        return PostAsync<TrialSignupResponseDto>("api/trial/signup", requestBody);
    }

    private static async Task<ApiResult<T>> PostAsync<T>(string path, object body) where T : class
    {
        try
        {
            string json = JsonSerializer.Serialize(body, JsonOptions);
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            using HttpResponseMessage response = await Http.SendAsync(request);
            string responseBody = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                // An empty or whitespace success body yields Succeeded with null Data.
                T? data = string.IsNullOrWhiteSpace(responseBody)
                    ? default
                    : JsonSerializer.Deserialize<T>(responseBody, JsonOptions);
                return new ApiResult<T> { Succeeded = true, Data = data };
            }

            // Falls back to the numeric status, for example Request failed (500).
            string errorMessage = ExtractErrorMessage(responseBody) ?? $"Request failed ({(int)response.StatusCode}).";
            return new ApiResult<T> { Succeeded = false, ErrorMessage = errorMessage };
        }
        catch (HttpRequestException)
        {
            return new ApiResult<T>
            {
                Succeeded = false,
                ErrorMessage = "Unable to reach the server. Please check your connection and try again."
            };
        }
        catch (TaskCanceledException)
        {
            return new ApiResult<T>
            {
                Succeeded = false,
                ErrorMessage = "The request timed out. Please try again."
            };
        }
    }

    private static string? ExtractErrorMessage(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;

            // Looks first for a top-level message string, then for the first non-empty array under
            // errors, then for title, and returns the first one found.
            if (root.TryGetProperty("message", out JsonElement message) && message.ValueKind == JsonValueKind.String)
                return message.GetString();

            if (root.TryGetProperty("errors", out JsonElement errors) && errors.ValueKind == JsonValueKind.Object)
            {
                // The order of properties in the errors object decides which field's first message
                // is shown.
                foreach (JsonProperty error in errors.EnumerateObject())
                {
                    if (error.Value.ValueKind == JsonValueKind.Array && error.Value.GetArrayLength() > 0)
                        return error.Value[0].GetString();
                }
            }

            if (root.TryGetProperty("title", out JsonElement title) && title.ValueKind == JsonValueKind.String)
                return title.GetString();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
        }

        return null;
    }
}
