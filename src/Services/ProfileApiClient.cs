/*
 * Fetches and updates the signed-in user's profile over HTTP. Every outcome becomes an ApiResult,
 * so a network error or a timeout is returned as an unsuccessful result instead of being thrown.
 * Both calls attach the bearer token to each request on a shared client, read the whole body as
 * text, and on success deserialize it into UserProfileDto. On failure the update call asks
 * ExtractErrorMessage for a message from the server, while the read call reports only the status
 * code.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NorroRex.Services
{
    public static class ProfileApiClient
    {
        /// <summary>
        /// One client for the class, reused across calls so its connections are pooled. Relative
        /// paths such as api/profile resolve against BaseAddress. The token goes on each request
        /// message rather than on DefaultRequestHeaders, because it is passed in per call.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl)
        };

        /// <summary>
        /// Web defaults write camelCase property names and match names case-insensitively when
        /// reading, so a camelCase server field binds to a PascalCase DTO property.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        public static async Task<ApiResult<UserProfileDto>> GetMyProfileAsync(string bearerToken)
        {
            try
            {
                using var httpRequest = new HttpRequestMessage(HttpMethod.Get, "api/profile");
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                using var response = await Http.SendAsync(httpRequest);
                var body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    // A 2xx response with an empty or whitespace body still counts as success but
                    // carries Data null, so callers must check Data as well as Succeeded. A body
                    // that does not deserialize raises JsonException, which neither catch below
                    // handles.
                    var profile = string.IsNullOrWhiteSpace(body)
                        ? null
                        : JsonSerializer.Deserialize<UserProfileDto>(body, JsonOptions);
                    return new ApiResult<UserProfileDto> { Succeeded = true, Data = profile };
                }
                // Unlike the update call, this does not search the body for a server message, so a
                // 404 always becomes "Request failed (404)."
                return new ApiResult<UserProfileDto> { Succeeded = false, ErrorMessage = $"Request failed ({(int)response.StatusCode})." };
            }
            catch (HttpRequestException)
            {
                return new ApiResult<UserProfileDto> { Succeeded = false, ErrorMessage = "Unable to reach the server. Please check your connection and try again." };
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout as a TaskCanceledException, so this branch is
                // where a timed-out request ends up.
                return new ApiResult<UserProfileDto> { Succeeded = false, ErrorMessage = "The request timed out. Please try again." };
            }
        }

        public static async Task<ApiResult<UserProfileDto>> UpdateMyProfileAsync(string bearerToken, UpdateProfileRequestDto request)
        {
            try
            {
                // The request DTO is serialized with the same Web options, so its properties go
                // out in camelCase.
                var json = JsonSerializer.Serialize(request, JsonOptions);
                using var httpRequest = new HttpRequestMessage(HttpMethod.Put, "api/profile")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                using var response = await Http.SendAsync(httpRequest);
                var body = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var profile = string.IsNullOrWhiteSpace(body)
                        ? null
                        : JsonSerializer.Deserialize<UserProfileDto>(body, JsonOptions);
                    return new ApiResult<UserProfileDto> { Succeeded = true, Data = profile };
                }

                // A server message takes priority, and the status-code text is used only when the
                // body yields none. For example, a 400 with body {"message":"Email taken"} returns
                // "Email taken", while a 500 whose body is an HTML page returns "Request failed
                // (500)."
                var errorMessage = ExtractErrorMessage(body) ?? $"Request failed ({(int)response.StatusCode}).";
                return new ApiResult<UserProfileDto> { Succeeded = false, ErrorMessage = errorMessage };
            }
            catch (HttpRequestException)
            {
                return new ApiResult<UserProfileDto> { Succeeded = false, ErrorMessage = "Unable to reach the server. Please check your connection and try again." };
            }
            catch (TaskCanceledException)
            {
                return new ApiResult<UserProfileDto> { Succeeded = false, ErrorMessage = "The request timed out. Please try again." };
            }
        }

        /// <summary>
        /// Pulls a readable message out of an error body by trying three things in order: a string
        /// message field, then the first entry of the first non-empty array inside an errors
        /// object, then a string title. Returns null when none of these applies, so the caller can
        /// fall back to its own text.
        /// </summary>
        private static string? ExtractErrorMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // Parse throws JsonException for text that is not JSON. TryGetProperty throws
                // InvalidOperationException when the root is not an object, for example a
                // top-level array. The filtered catch below handles both.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String)
                {
                    return messageProp.GetString();
                }
                // Validation-style bodies map field names to arrays of messages. Properties are
                // visited in document order and empty arrays are skipped, so
                // {"errors":{"Name":[],"Email":["Required"]}} yields "Required".
                if (root.TryGetProperty("errors", out var errorsProp) && errorsProp.ValueKind == JsonValueKind.Object)
                {
                    foreach (var error in errorsProp.EnumerateObject())
                    {
                        if (error.Value.ValueKind == JsonValueKind.Array && error.Value.GetArrayLength() > 0)
                        {
                            // If this first entry is a number or an object, GetString throws
                            // InvalidOperationException and the method ends in null. If the entry
                            // is a JSON null, null is returned directly. In both cases neither
                            // later fields nor title are tried.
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
                // Not JSON, or JSON of another shape - fall through to the generic message.
            }

            return null;
        }
    }
}
