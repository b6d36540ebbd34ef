/*
 * Defines the package catalogue and checkout data shapes and the calls that list packages, open a
 * checkout and verify a payment. PackageDtoExtensions expands each package into PackageDisplayRow
 * entries, one per option or one for the bare package, and each row's price and duration fall back
 * from the option to the package. InitiateAsync posts the chosen package with a bearer token and
 * returns a CheckoutSessionDto holding the gateway order details. VerifyAsync posts gateway
 * identifiers and a signature without a token and returns a PurchaseResponseDto. Every call turns
 * network errors and timeouts into an unsuccessful ApiResult.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NorroRex.Services
{
    /// <summary>
    /// A purchasable variant of a package. Whenever an option is present, its Price replaces the
    /// package price in PackageDisplayRow. A null PromotionalPrice or DurationInDays falls back to
    /// the package's value.
    /// </summary>
    public class PackageOptionDto
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public int? DurationInDays { get; set; }
        public decimal Price { get; set; }
        public decimal? PromotionalPrice { get; set; }
    }

    /// <summary>
    /// Catalogue entry as returned by api/packages. Both lists start empty, so a field absent from
    /// the JSON leaves an empty list rather than null.
    /// </summary>
    public class PackageDto
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Price { get; set; }
        public decimal? PromotionalPrice { get; set; }
        public int? DurationInDays { get; set; }
        public List<string> ImageUrls { get; set; } = new List<string>();
        public List<PackageOptionDto> Options { get; set; } = new List<PackageOptionDto>();
    }

    /// <summary>
    /// One selectable line of the catalogue: a package alone when Option is null, or a package
    /// paired with one option. Package must be set. DisplayName always reads it, and the other
    /// computed properties read it whenever Option is null.
    /// </summary>
    public class PackageDisplayRow
    {
        public PackageDto Package { get; init; }
        public PackageOptionDto Option { get; init; }
        /// <summary>
        /// For example, package Pro with option Annual displays as "Pro – Annual", using an en
        /// dash.
        /// </summary>
        public string DisplayName => Option is null ? Package.Name : $"{Package.Name} – {Option.Name}";
        public string OptionName => Option?.Name;
        /// <summary>
        /// Option?.Price is null only when Option is null, so an option priced 0 still yields 0
        /// rather than the package price.
        /// </summary>
        public decimal RegularPrice => Option?.Price ?? Package.Price;
        /// <summary>
        /// The promotional price falls back separately from the regular price. An option at 500
        /// with no promotional price, under a package promoted at 300, passes (500, 300) to
        /// Pricing.Effective.
        /// </summary>
        public decimal EffectivePrice => Pricing.Effective(RegularPrice, Option?.PromotionalPrice ?? Package.PromotionalPrice);
        public int? DurationInDays => Option?.DurationInDays ?? Package.DurationInDays;
    }

    public static class PackageDtoExtensions
    {
        /// <summary>
        /// A package with no options yields a single row with Option null. Otherwise it yields one
        /// row per option and no row for the bare package. Select is deferred, so the rows reflect
        /// Options as it stands when they are enumerated.
        /// </summary>
        public static IEnumerable<PackageDisplayRow> AsDisplayRows(this PackageDto package)
        {
            if (package.Options.Count == 0)
            {
                return new[] { new PackageDisplayRow { Package = package } };
            }

            return package.Options.Select(option => new PackageDisplayRow { Package = package, Option = option });
        }
    }

    /// <summary>
    /// Checkout details for the payment gateway. AmountInPaise is in paise, hundredths of a rupee.
    /// Its Succeeded and ErrorMessage come from the response body and InitiateAsync never inspects
    /// them, so the ApiResult can succeed while this object reports failure.
    /// </summary>
    public class CheckoutSessionDto
    {
        public bool Succeeded { get; set; }
        public string? ErrorMessage { get; set; }
        public int ReferenceId { get; set; }
        public string? RazorpayOrderId { get; set; }
        public string? RazorpayKeyId { get; set; }
        public long AmountInPaise { get; set; }
        public string? Currency { get; set; }
        public string? Description { get; set; }
        public string? BuyerName { get; set; }
        public string? BuyerEmail { get; set; }
        public string? BuyerContact { get; set; }
    }

    /// <summary>
    /// Result of the verify call. As with CheckoutSessionDto, its Succeeded is read from the body
    /// and is separate from the ApiResult flag.
    /// </summary>
    public class PurchaseResponseDto
    {
        public bool Succeeded { get; set; }
        public string? PaymentId { get; set; }
        public string? InvoiceNumber { get; set; }
        public string? PackageName { get; set; }
        public string? SelectedOption { get; set; }
        public decimal? Amount { get; set; }
        public string? Currency { get; set; }
        public string? TransactionReference { get; set; }
        public string? LicenseKey { get; set; }
        public DateTime? ExpiresAtUtc { get; set; }
    }

    public static class PurchaseApiClient
    {
        /// <summary>
        /// A separate client from the one in ProfileApiClient, built from the same base address.
        /// All paths below are relative to it.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            BaseAddress = new Uri(ApiConfig.BaseUrl)
        };

        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Reads the catalogue without an Authorization header. On success Data is never null,
        /// because an empty body or a JSON null becomes an empty list. A failure reports only the
        /// status code, not a message from the body.
        /// </summary>
        public static async Task<ApiResult<List<PackageDto>>> GetPackagesAsync()
        {
            try
            {
                using var response = await Http.GetAsync("api/packages");
                var body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var packages = string.IsNullOrWhiteSpace(body)
                        ? new List<PackageDto>()
                        : JsonSerializer.Deserialize<List<PackageDto>>(body, JsonOptions) ?? new List<PackageDto>();
                    return new ApiResult<List<PackageDto>> { Succeeded = true, Data = packages };
                }
                return new ApiResult<List<PackageDto>> { Succeeded = false, ErrorMessage = $"Request failed ({(int)response.StatusCode})." };
            }
            catch (HttpRequestException)
            {
                return new ApiResult<List<PackageDto>> { Succeeded = false, ErrorMessage = "Unable to reach the server. Please check your connection and try again." };
            }
            catch (TaskCanceledException)
            {
                return new ApiResult<List<PackageDto>> { Succeeded = false, ErrorMessage = "The request timed out. Please try again." };
            }
        }

        public static async Task<ApiResult<CheckoutSessionDto>> InitiateAsync(
            string bearerToken,
            string packageId,
            string? selectedOption,
            bool applyImmediately,
            decimal? walletCreditToApply = null)
        {
            try
            {
                // The anonymous type fixes the JSON field names. planId, packageType and
                // durationInDays are always sent as explicit nulls, because the Web defaults do
                // not drop null values. For packageId "p1" with no option and no credit, the body
                // is
                // {"packageId":"p1","selectedOption":null,"planId":null,"packageType":null,"durationInDays":null,"applyImmediately":false,"walletCreditToApply":null}.
                var request = new { packageId, selectedOption, planId = (string?)null, packageType = (string?)null, durationInDays = (object?)null, applyImmediately, walletCreditToApply };
                var json = JsonSerializer.Serialize(request, JsonOptions);
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, "api/purchase")
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

                using var response = await Http.SendAsync(httpRequest);
                var body = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // An empty body on success gives Data null, so callers must check both
                    // Succeeded and Data.
                    var session = string.IsNullOrWhiteSpace(body)
                        ? null
                        : JsonSerializer.Deserialize<CheckoutSessionDto>(body, JsonOptions);
                    return new ApiResult<CheckoutSessionDto> { Succeeded = true, Data = session };
                }

                // The server-supplied reason is used first and the status-code text otherwise.
                // ExtractErrorMessage below sets the lookup order.
                var errorMessage = ExtractErrorMessage(body) ?? $"Request failed ({(int)response.StatusCode}).";
                return new ApiResult<CheckoutSessionDto> { Succeeded = false, ErrorMessage = errorMessage };
            }
            catch (HttpRequestException)
            {
                return new ApiResult<CheckoutSessionDto> { Succeeded = false, ErrorMessage = "Unable to reach the server. Please check your connection and try again." };
            }
            catch (TaskCanceledException)
            {
                return new ApiResult<CheckoutSessionDto> { Succeeded = false, ErrorMessage = "The request timed out. Please try again." };
            }
        }

        /// <summary>
        /// Unlike InitiateAsync, this sends no Authorization header. The body carries only the
        /// payment id and the three gateway values.
        /// </summary>
        public static async Task<ApiResult<PurchaseResponseDto>> VerifyAsync(
            int paymentId,
            string razorpayOrderId,
            string razorpayPaymentId,
            string razorpaySignature)
        {
            try
            {
                var request = new { paymentId, razorpayOrderId, razorpayPaymentId, razorpaySignature };
                var json = JsonSerializer.Serialize(request, JsonOptions);
                // PostAsync builds the request message itself. The content is disposed by this
                // using once the method returns.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await Http.PostAsync("api/purchase/verify", content);
                var body = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    // As with InitiateAsync, an empty body on success leaves Data null, so
                    // Succeeded true does not guarantee a PurchaseResponseDto.
                    var result = string.IsNullOrWhiteSpace(body)
                        ? null
                        : JsonSerializer.Deserialize<PurchaseResponseDto>(body, JsonOptions);
                    return new ApiResult<PurchaseResponseDto> { Succeeded = true, Data = result };
                }

                // For a 400 whose body is {"title":"Bad Request"} and has no message or errors,
                // this yields "Bad Request".
                var errorMessage = ExtractErrorMessage(body) ?? $"Request failed ({(int)response.StatusCode}).";
                return new ApiResult<PurchaseResponseDto> { Succeeded = false, ErrorMessage = errorMessage };
            }
            catch (HttpRequestException)
            {
                return new ApiResult<PurchaseResponseDto> { Succeeded = false, ErrorMessage = "Unable to reach the server. Please check your connection and try again." };
            }
            catch (TaskCanceledException)
            {
                return new ApiResult<PurchaseResponseDto> { Succeeded = false, ErrorMessage = "The request timed out. Please try again." };
            }
        }

        /// <summary>
        /// A separate copy of the lookup in ProfileApiClient: a string message, then the first
        /// entry of the first non-empty errors array, then a string title, else null. Bodies that
        /// are not JSON, and roots or entries of the wrong kind, end in null through the filtered
        /// catch. Both copies must change together if the server's error shape changes.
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
                            // A first entry that is a JSON null returns null here without trying
                            // title, and a non-string entry throws into the catch below.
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
