/*
 * Catalogue and order calls for the shop, with the DTOs they exchange. AsDisplayRows expands a
 * ProductDto into one ProductDisplayRow per option, or a single row for a product without options.
 * Each row prices itself through Pricing, using the option's figures instead of the product's. An
 * order is placed in two steps. InitiateOrderAsync posts the items and addresses and returns a
 * checkout session. VerifyOrderAsync then posts the order id with three gateway values and gets
 * back the final OrderResponseDto. The order history and invoice PDFs come from the paged list and
 * the invoice call.
 */
using System.Net.Http;

namespace NorroRex.Services;

/// <summary>
/// One purchasable variant of a product. A null DeliveryCharge means the product's own charge.
/// </summary>
public class ProductOptionDto
{
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    /// <summary>
    /// This only counts when it is below Price: with Price 500 and PromotionalPrice 550,
    /// Pricing.Effective gives 500.
    /// </summary>
    public decimal? PromotionalPrice { get; set; }
    public decimal? DeliveryCharge { get; set; }
}

public class ProductSpecificationDto
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}

public class ProductReviewDto
{
    public string ReviewerName { get; set; } = string.Empty;
    public int Rating { get; set; }
    public string Comment { get; set; } = string.Empty;
}

public class ProductDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public decimal? PromotionalPrice { get; set; }
    /// <summary>
    /// Unlike an option's charge this is never null, so every display row has a charge to fall back
    /// on.
    /// </summary>
    public decimal DeliveryCharge { get; set; }
    public List<string> ImageUrls { get; set; } = new();
    public List<ProductSpecificationDto> Specifications { get; set; } = new();
    public List<ProductReviewDto> Reviews { get; set; } = new();
    public int ReviewCount { get; set; }
    public double AverageRating { get; set; }
    public List<ProductOptionDto> Options { get; set; } = new();
    /// <summary>
    /// If the JSON omits this property, the deserializer leaves the initializer's value, so the
    /// minimum stays 1.
    /// </summary>
    public int MinOrderQuantity { get; set; } = 1;
    public int? MaxOrderQuantity { get; set; }
    public int StockQuantity { get; set; }
}

/// <summary>
/// One card in the product list: a product without options (Option is null) or one of its options.
/// </summary>
public class ProductDisplayRow
{
    /// <summary>
    /// This is required in practice, because every computed member below reads Product.
    /// AsDisplayRows always sets it.
    /// </summary>
    public ProductDto Product { get; init; } = null!;
    public ProductOptionDto? Option { get; init; }
    /// <summary>
    /// A "Mug" with option "Large" shows as "Mug – Large"; a product without options shows just its
    /// name.
    /// </summary>
    public string DisplayName => Option is null ? Product.Name : $"{Product.Name} – {Option.Name}";
    public string? OptionName => Option?.Name;
    /// <summary>
    /// This is the undiscounted price; EffectivePrice applies the promotion.
    /// </summary>
    public decimal RegularPrice => Option?.Price ?? Product.Price;
    /// <summary>
    /// With an option chosen, only the option's prices count. Option Price 300 with
    /// PromotionalPrice 250 gives 250, and any product-level promotion is ignored.
    /// </summary>
    public decimal EffectivePrice => Option is null
        ? Pricing.Effective(Product.Price, Product.PromotionalPrice)
        : Pricing.Effective(Option.Price, Option.PromotionalPrice);
    /// <summary>
    /// Only a null option charge falls back, so an option charge of 0 means free delivery even when
    /// the product's charge is 40.
    /// </summary>
    public decimal DeliveryCharge => Pricing.EffectiveDeliveryCharge(Product.DeliveryCharge, Option?.DeliveryCharge);
}

/// <summary>
/// A product with three options yields three rows and no separate row for the bare product.
/// </summary>
public static class ProductDtoExtensions
{
    /// <summary>A product without options still yields one row.</summary>
    public static IEnumerable<ProductDisplayRow> AsDisplayRows(this ProductDto product) =>
        product.Options.Count == 0
            ? new[] { new ProductDisplayRow { Product = product } }
            : product.Options.Select(option => new ProductDisplayRow { Product = product, Option = option });
}

public class OrderItemRequestDto
{
    public string ProductId { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public string? SelectedOption { get; set; }
}

public class OrderLineDto
{
    public string ProductName { get; set; } = string.Empty;
    public string? SelectedOption { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TotalAmount { get; set; }
}

/// <summary>
/// Like the credit purchase reply, this Succeeded is a body field, apart from the HTTP outcome in
/// ApiResult.
/// </summary>
public class OrderResponseDto
{
    public bool Succeeded { get; set; }
    public string? OrderId { get; set; }
    /// <summary>
    /// OrderNumber is an integer, while OrderId is the string id.
    /// </summary>
    public int OrderNumber { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? TransactionReference { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }
    public decimal? DeliveryChargeTotal { get; set; }
    public decimal? TaxableAmount { get; set; }
    public bool IsInterState { get; set; }
    public decimal? GstRate { get; set; }
    public decimal? CgstAmount { get; set; }
    public decimal? SgstAmount { get; set; }
    public decimal? IgstAmount { get; set; }
    public List<OrderLineDto> Items { get; set; } = new();
}

public class MyOrderItemDto
{
    public string ProductName { get; set; } = string.Empty;
    public int Quantity { get; set; }
}

public class MyOrderDto
{
    public string Id { get; set; } = string.Empty;
    public int OrderNumber { get; set; }
    public string? InvoiceNumber { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public List<MyOrderItemDto> Items { get; set; } = new();
    public decimal TotalAmount { get; set; }
    /// <summary>
    /// The payment state and the order state are two separate strings.
    /// </summary>
    public string PaymentStatus { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

public static class ProductsApiClient
{
    /// <summary>
    /// The catalogue is fetched without a token.
    /// </summary>
    public static async Task<ApiResult<List<ProductDto>>> GetProductsAsync()
    {
        var result = await ApiRequest.SendAsync<List<ProductDto>>(HttpMethod.Get, "api/products", null);
        // Like the package list, a successful empty body gives an empty list rather than null.
        return result.Succeeded && result.Data == null ? new ApiResult<List<ProductDto>> { Succeeded = true, Data = new() } : result;
    }

    /// <summary>
    /// The server prices the order from its own catalogue. The last two values are sent as given.
    /// </summary>
    public static Task<ApiResult<CheckoutSessionDto>> InitiateOrderAsync(
        string bearerToken,
        List<OrderItemRequestDto> items,
        string shippingName,
        string shippingPhone,
        ProfileAddressDto billingAddress,
        ProfileAddressDto shippingAddress,
        string? orderNotes,
        decimal? walletCreditToApply) =>
        ApiRequest.SendAsync<CheckoutSessionDto>(HttpMethod.Post, "api/orders", bearerToken,
            new { items, shippingName, shippingPhone, billingAddress, shippingAddress, orderNotes, walletCreditToApply });

    /// <summary>
    /// This takes an int order id, unlike the string Id of MyOrderDto that GetOrderInvoicePdfAsync
    /// uses. It is sent with a null token.
    /// </summary>
    public static Task<ApiResult<OrderResponseDto>> VerifyOrderAsync(
        int orderId, string razorpayOrderId, string razorpayPaymentId, string razorpaySignature) =>
        ApiRequest.SendAsync<OrderResponseDto>(HttpMethod.Post, "api/orders/verify", null,
            new { orderId, razorpayOrderId, razorpayPaymentId, razorpaySignature });

    /// <summary>
    /// Paging and the local-day date range come from PagedPath.
    /// </summary>
    public static Task<ApiResult<PagedResult<MyOrderDto>>> GetMyOrdersAsync(
        string bearerToken, DateTime? from, DateTime? to, int page, int pageSize) =>
        ApiRequest.SendAsync<PagedResult<MyOrderDto>>(HttpMethod.Get, ApiRequest.PagedPath("api/orders", from, to, page, pageSize), bearerToken);

    /// <summary>The order's invoice as PDF bytes.</summary>
    public static Task<ApiResult<byte[]>> GetOrderInvoicePdfAsync(string bearerToken, string orderId) =>
        ApiRequest.SendAsync<byte[]>(HttpMethod.Get, $"api/orders/{Uri.EscapeDataString(orderId)}/invoice", bearerToken);
}
