/*
 * Wraps each account and licence operation in a JSON POST to the API and reduces the outcome to an
 * ApiResult with a success flag, an optional payload and user-facing error text. Every public
 * method only builds a request DTO and passes it, with a relative path and an optional bearer
 * token, to PostAsync, which serializes, sends and interprets the response. On a non-success
 * status, PostAsync asks ExtractErrorMessage for a message supplied by the server. On a connection
 * failure or timeout, it records the exception through TraceNetworkFailure before returning a
 * generic message. The two static fields are shared by all calls.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorroRex.Services
{
    /// <summary>
    /// Calls the authentication and licence API.
    /// Failures are returned as data rather than thrown.
    /// </summary>
    public static class AuthApiClient
    {
        /// <summary>
        /// One client serves every request from this class. Request paths are relative and resolve
        /// against this base address, so a path segment in the base URL is kept only if the base
        /// URL ends with "/".
        /// </summary>
        static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri(ApiConfig.BaseUrl) };
        /// <summary>
        /// Web defaults write camelCase property names and read them case-insensitively, for both
        /// request bodies and responses.
        /// </summary>
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// Anonymous call, so no bearer token is sent. The Web defaults do not skip nulls, so an
        /// omitted phoneNumber goes out as a JSON null.
        /// </summary>
        public static Task<ApiResult<AuthResponseDto>> LoginAsync(
            string username, string password, string deviceId, string? phoneNumber = null)
        {
            // The device type is fixed for this client, while the version comes from
            // AppVersionPolicyClient.
            var body = new LoginRequestDto
            {
                Username = username,
                Password = password,
                PhoneNumber = phoneNumber,
                DeviceType = "Windows",
                DeviceId = deviceId,
                AppVersion = AppVersionPolicyClient.CurrentVersion,
            };
            return PostAsync<AuthResponseDto>("api/auth/login", body, bearerToken: null);
        }

        /// <summary>
        /// Unlike the claim call below, this one requires a bearer token; the device ID is sent
        /// alongside the key.
        /// </summary>
        public static Task<ApiResult<LicenseRedemptionResponseDto>> RedeemLicenseKeyAsync(
            string bearerToken, string key, string deviceId)
        {
            var body = new RedeemLicenseKeyRequestDto { Key = key, DeviceId = deviceId };
            return PostAsync<LicenseRedemptionResponseDto>("api/license/redeem", body, bearerToken);
        }

        /// <summary>
        /// Anonymous call that carries the username and password in the body instead of a token,
        /// together with the licence key, phone number, device ID and app version.
        /// </summary>
        public static Task<ApiResult<LicenseClaimResponseDto>> ClaimLicenseKeyAsync(
            string phoneNumber, string licenseKey, string username, string password, string deviceId)
        {
            var body = new ClaimLicenseKeyRequestDto
            {
                PhoneNumber = phoneNumber,
                LicenseKey = licenseKey,
                Username = username,
                Password = password,
                DeviceId = deviceId,
                AppVersion = AppVersionPolicyClient.CurrentVersion,
            };
            return PostAsync<LicenseClaimResponseDto>("api/license/claim", body, bearerToken: null);
        }

        /// <summary>
        /// Authenticated by bearer token; the current password is sent alongside the new one.
        /// </summary>
        public static Task<ApiResult<ChangePasswordResponseDto>> ChangePasswordAsync(
            string bearerToken, string currentPassword, string newPassword)
        {
            var body = new ChangePasswordRequestDto
            {
                CurrentPassword = currentPassword,
                NewPassword = newPassword,
            };
            return PostAsync<ChangePasswordResponseDto>("api/auth/change-password", body, bearerToken);
        }

        /// <summary>
        /// The reset flow uses three anonymous calls, each keyed by the email address: this one,
        /// then VerifyResetCodeAsync with the code, then ResetPasswordAsync.
        /// </summary>
        public static Task<ApiResult<ForgotPasswordResponseDto>> ForgotPasswordAsync(string email)
        {
            var body = new ForgotPasswordRequestDto { Email = email };
            return PostAsync<ForgotPasswordResponseDto>("api/auth/forgot-password", body, bearerToken: null);
        }

        public static Task<ApiResult<VerifyResetCodeResponseDto>> VerifyResetCodeAsync(string email, string code)
        {
            var body = new VerifyResetCodeRequestDto { Email = email, Code = code };
            return PostAsync<VerifyResetCodeResponseDto>("api/auth/verify-reset-code", body, bearerToken: null);
        }

        /// <summary>
        /// Takes a reset token, which is a separate value from the code passed to
        /// VerifyResetCodeAsync, plus the new password.
        /// </summary>
        public static Task<ApiResult<ResetPasswordResponseDto>> ResetPasswordAsync(
            string email, string resetToken, string newPassword)
        {
            var body = new ResetPasswordRequestDto
            {
                Email = email,
                ResetToken = resetToken,
                NewPassword = newPassword,
            };
            return PostAsync<ResetPasswordResponseDto>("api/auth/reset-password", body, bearerToken: null);
        }

        /// <summary>
        /// The class constraint lets Data be null when a successful response has no body. Only
        /// HttpRequestException and TaskCanceledException are turned into failed results here.
        /// </summary>
        static async Task<ApiResult<T>> PostAsync<T>(string path, object body, string? bearerToken) where T : class
        {
            try
            {
                string json = JsonSerializer.Serialize(body, JsonOptions);
                using var request = new HttpRequestMessage(HttpMethod.Post, path);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                // A null or empty token leaves the Authorization header unset, which is how the
                // anonymous calls go out.
                if (!string.IsNullOrEmpty(bearerToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
                }

                using HttpResponseMessage response = await Http.SendAsync(request);
                // The body is read for every status, because the error path needs it too.
                string content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // A 2xx response with an empty or whitespace body counts as success with Data
                    // null, so callers must check Data before using it.
                    T? data = string.IsNullOrWhiteSpace(content)
                        ? null
                        : JsonSerializer.Deserialize<T>(content, JsonOptions);
                    return new ApiResult<T> { Succeeded = true, Data = data };
                }

                // Text from the server wins when ExtractErrorMessage finds one. Otherwise a 404
                // with no usable body yields "Request failed (404).".
                string error = ExtractErrorMessage(content)
                    ?? $"Request failed ({(int)response.StatusCode}).";
                return new ApiResult<T> { Succeeded = false, ErrorMessage = error };
            }
            catch (HttpRequestException ex)
            {
                // Raised when the connection itself fails. The cause is logged and the user gets a
                // fixed message.
                TraceNetworkFailure(path, ex);
                return new ApiResult<T>
                {
                    Succeeded = false,
                    ErrorMessage = "Unable to reach the server. Please check your connection and try again.",
                };
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its own timeout as a TaskCanceledException, hence the timeout
                // wording.
                TraceNetworkFailure(path, ex);
                return new ApiResult<T>
                {
                    Succeeded = false,
                    ErrorMessage = "The request timed out. Please try again.",
                };
            }
        }

        /// <summary>
        /// Writes the full exception chain of a swallowed network failure to a local
        /// log file, so the real cause is not lost behind a generic error message.
        /// </summary>
        static void TraceNetworkFailure(string path, Exception ex)
        {
            try
            {
                // The folder sits under the roaming application data folder; CreateDirectory does
                // nothing if it already exists.
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvreZo");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "network-error-log.log");
                // Each entry holds a local-time stamp, the base URL and path, the exception type
                // and message, and only the first inner exception. With no inner exception, that
                // line keeps its label but is otherwise blank.
                string entry =
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} BaseUrl={ApiConfig.BaseUrl} Path={path}{Environment.NewLine}" +
                    $"  {ex.GetType().FullName}: {ex.Message}{Environment.NewLine}" +
                    $"  Inner: {ex.InnerException?.GetType().FullName}: {ex.InnerException?.Message}{Environment.NewLine}";
                // Entries are appended, so they accumulate across runs; the file is created on
                // first use.
                File.AppendAllText(file, entry);
            }
            catch
            {
                // Tracing must never itself cause a failure.
            }
        }

        /// <summary>
        /// Pulls a human-readable message out of a failed response body.
        /// The body may carry <c>{ "message": "..." }</c>, a validation
        /// <c>errors</c> object or a <c>title</c>, so all these shapes are handled.
        /// </summary>
        static string? ExtractErrorMessage(string json)
        {
            // An empty body gives null at once, so the caller falls back to its status-code
            // message.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                JsonElement root = doc.RootElement;

                // Checked first: a string "message" property wins over the other shapes, even when
                // it is empty.
                if (root.TryGetProperty("message", out JsonElement message)
                    && message.ValueKind == JsonValueKind.String)
                {
                    return message.GetString();
                }

                // Validation shape: for example, {"errors":{"Password":["Too short"]}} returns
                // "Too short". Properties are visited in document order, and the first non-empty
                // array supplies the text.
                if (root.TryGetProperty("errors", out JsonElement errors)
                    && errors.ValueKind == JsonValueKind.Object)
                {
                    foreach (JsonProperty property in errors.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.Array && property.Value.GetArrayLength() > 0)
                        {
                            return property.Value[0].GetString();
                        }
                    }
                }

                // The last shape tried before giving up, such as a problem-details title.
                if (root.TryGetProperty("title", out JsonElement title)
                    && title.ValueKind == JsonValueKind.String)
                {
                    return title.GetString();
                }
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                // Non-JSON error body, or JSON of another shape (an array or string root, a non-string
                // field error); let the caller fall back to a generic message.
            }

            // Reached when no known shape matched or parsing failed.
            return null;
        }
    }
}
