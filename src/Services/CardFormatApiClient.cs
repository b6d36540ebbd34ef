/*
 * Fetches the front and back rectangles for one card format from the API and returns them as an
 * ApiResult. It uses the same success, status-code and network-failure conventions as the
 * authentication client, but it neither parses error text from the server nor logs failures. The
 * DTO pair mirrors the JSON response, which is read with case-insensitive camelCase names.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorroRex.Services
{
    /// <summary>
    /// Four decimal measurements of one region; each defaults to 0 when absent from the response.
    /// </summary>
    public class CardFormatRectDto
    {
        public decimal Top { get; set; }
        public decimal Left { get; set; }
        public decimal Width { get; set; }
        public decimal Height { get; set; }
    }

    public class CardFormatPixelsDto
    {
        public string CardFormat { get; set; } = string.Empty;
        /// <summary>
        /// Both sides start as empty rectangles, so Front and Back stay non-null unless the JSON
        /// sets them to null explicitly.
        /// </summary>
        public CardFormatRectDto Front { get; set; } = new CardFormatRectDto();
        public CardFormatRectDto Back { get; set; } = new CardFormatRectDto();
    }

    public static class CardFormatApiClient
    {
        /// <summary>
        /// A separate client instance from the one in AuthApiClient, with the same base address.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { BaseAddress = new System.Uri(ApiConfig.BaseUrl) };
        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// cardFormat is placed in the path as given, so "Aadhaar" requests
        /// api/cardformats/Aadhaar/pixels.
        /// </summary>
        public static async Task<ApiResult<CardFormatPixelsDto>> GetPixelsAsync(string cardFormat)
        {
            try
            {
                using HttpResponseMessage response = await Http.GetAsync($"api/cardformats/{cardFormat}/pixels");
                string content = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    CardFormatPixelsDto? data = string.IsNullOrWhiteSpace(content)
                        ? null
                        : JsonSerializer.Deserialize<CardFormatPixelsDto>(content, JsonOptions);
                    return new ApiResult<CardFormatPixelsDto> { Succeeded = true, Data = data };
                }

                // Any non-success status reports only its code, such as "Request failed (500).",
                // whatever the body holds.
                return new ApiResult<CardFormatPixelsDto>
                {
                    Succeeded = false,
                    ErrorMessage = $"Request failed ({(int)response.StatusCode}).",
                };
            }
            catch (HttpRequestException)
            {
                return new ApiResult<CardFormatPixelsDto>
                {
                    Succeeded = false,
                    ErrorMessage = "Unable to reach the server. Please check your connection and try again.",
                };
            }
            catch (TaskCanceledException)
            {
                // Same timeout message as AuthApiClient, but without tracing.
                return new ApiResult<CardFormatPixelsDto>
                {
                    Succeeded = false,
                    ErrorMessage = "The request timed out. Please try again.",
                };
            }
        }
    }
}
