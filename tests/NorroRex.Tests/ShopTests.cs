/*
 * Checks the shop against the in-process server: product listing as display rows, GST estimates by
 * state, order pricing and limits, payment verification with invoice and stock change, order
 * history with invoice PDFs, and CartManager's line merging. Orders go through OrderAsync, which
 * uses one address for both billing and shipping. Its state decides the tax split: Telangana gives
 * CGST plus SGST, and Karnataka gives IGST. An order only gets an invoice, a Completed status and
 * a stock reduction after StandIn.MarkPaid and a successful verify. Orders that were started but
 * never paid stay Pending in the history.
 */
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Tests;

public class ShopTests
{
    /// <summary>
    /// Telangana is the state that gives intra-state tax in these tests; Karnataka gives
    /// inter-state tax.
    /// </summary>
    private static readonly ProfileAddressDto Telangana = new() { HouseNo = "1", Street = "Main Rd", City = "Hyderabad", State = "Telangana", ZipCode = "500001" };
    private static readonly ProfileAddressDto Karnataka = new() { HouseNo = "2", Street = "MG Rd", City = "Bengaluru", State = "Karnataka", ZipCode = "560001" };

    /// <summary>
    /// Passes the billing address twice, as both billing and shipping address, along with a fixed
    /// name and phone number.
    /// </summary>
    private static Task<ApiResult<CheckoutSessionDto>> OrderAsync(string token, ProfileAddressDto billing, params OrderItemRequestDto[] items) =>
        ProductsApiClient.InitiateOrderAsync(token, items.ToList(), "Test User", "9876543210", billing, billing, null, null);

    [Fact]
    public async Task Browse_GivesRowsWithPricesAndDeliveryCharges()
    {
        var products = (await ProductsApiClient.GetProductsAsync()).Data;
        // A product with options gives one row per option, so pvc-cards gives two rows. A product
        // without options gives one row whose OptionName is null.
        var rows = products.SelectMany(p => p.AsDisplayRows()).ToList();

        Assert.Equal(new[] { "PVC Card Sheets – Pack of 100", "PVC Card Sheets – Pack of 500", "ID Card Printer", "Lanyards" }, rows.Select(r => r.DisplayName));
        Assert.Equal(new decimal[] { 450, 2200, 18000, 20 }, rows.Select(r => r.EffectivePrice));
        // The Pack of 100 sells at 450 against a regular price of 500. The other rows sell at
        // their regular price.
        Assert.Equal(new decimal[] { 500, 2200, 18000, 20 }, rows.Select(r => r.RegularPrice));
        // A null option charge falls back to the product's.
        Assert.Equal(new decimal[] { 40, 100, 0, 2 }, rows.Select(r => r.DeliveryCharge));
        Assert.Equal("Pack of 500", rows[1].OptionName);
        Assert.Null(rows[2].OptionName);
    }

    [Fact]
    public async Task Gst_SellerStateSplitsCgstSgst_OtherStateIgst()
    {
        // Lowercase "telangana" still counts as intra-state, so the state match ignores case. 18%
        // of 1000 is split into 90 CGST and 90 SGST, for a total of 1180.
        var intra = (await PricingApiClient.EstimateAsync(1000m, "telangana")).Data;
        Assert.False(intra.IsInterState);
        Assert.Equal((90m, 90m, 0m), (intra.CgstAmount, intra.SgstAmount, intra.IgstAmount));
        Assert.Equal(1180m, intra.TotalAmount);

        // Any other state gets the full 18% as IGST, 180, so the total is the same 1180.
        var inter = (await PricingApiClient.EstimateAsync(1000m, "Karnataka")).Data;
        Assert.True(inter.IsInterState);
        Assert.Equal(18m, inter.GstRate);
        Assert.Equal((0m, 0m, 180m), (inter.CgstAmount, inter.SgstAmount, inter.IgstAmount));
        Assert.Equal(1180m, inter.TotalAmount);
    }

    [Fact]
    public async Task Order_PricedByServer_ChecksLimits_PaidOrderHasInvoiceAndLowersStock()
    {
        var (_, _, token) = await StandIn.NewUserAsync();

        // Each request breaks exactly one rule: below the minimum, above the maximum, more than
        // the 3 in stock, or no option chosen for a product that has options.
        Assert.Equal("The minimum order for Lanyards is 10.",
            (await OrderAsync(token, Telangana, new OrderItemRequestDto { ProductId = "lanyards", Quantity = 5 })).ErrorMessage);
        Assert.Equal("The maximum order for PVC Card Sheets is 10.",
            (await OrderAsync(token, Telangana, new OrderItemRequestDto { ProductId = "pvc-cards", Quantity = 11, SelectedOption = "Pack of 100" })).ErrorMessage);
        Assert.Equal("Only 3 of ID Card Printer left in stock.",
            (await OrderAsync(token, Telangana, new OrderItemRequestDto { ProductId = "card-printer", Quantity = 4 })).ErrorMessage);
        Assert.Equal("Please choose an option for PVC Card Sheets.",
            (await OrderAsync(token, Telangana, new OrderItemRequestDto { ProductId = "pvc-cards", Quantity = 1 })).ErrorMessage);

        var session = (await OrderAsync(token, Karnataka,
            new OrderItemRequestDto { ProductId = "pvc-cards", Quantity = 2, SelectedOption = "Pack of 100" },
            new OrderItemRequestDto { ProductId = "lanyards", Quantity = 10 })).Data;
        // 2 x 450 + 10 x 20 = 1100, IGST 18% = 198, delivery 2 x 40 + 10 x 2 = 100.
        Assert.Equal(139800, session.AmountInPaise);

        // The order is not paid yet, so verifying it fails.
        var unpaid = await ProductsApiClient.VerifyOrderAsync(session.ReferenceId, session.RazorpayOrderId!, "pay_o", "sig");
        Assert.False(unpaid.Succeeded);

        // Stock is read after the failed verify, so the drop checked below comes only from the
        // paid verify.
        var stockBefore = (await ProductsApiClient.GetProductsAsync()).Data.Single(p => p.Id == "lanyards").StockQuantity;
        StandIn.MarkPaid(session);
        var order = (await ProductsApiClient.VerifyOrderAsync(session.ReferenceId, session.RazorpayOrderId!, "pay_o", "sig")).Data;
        Assert.True(order.Succeeded);
        Assert.StartsWith("INV-", order.InvoiceNumber);
        // TransactionReference holds the payment id passed to verify.
        Assert.Equal("pay_o", order.TransactionReference);
        Assert.Equal(1398m, order.Amount);
        Assert.Equal(1100m, order.TaxableAmount);
        Assert.Equal(100m, order.DeliveryChargeTotal);
        Assert.True(order.IsInterState);
        Assert.Equal(198m, order.IgstAmount);
        // Each line keeps its option, and the totals use the server's prices, 450 x 2 and 20 x 10.
        Assert.Equal(new[] { ("PVC Card Sheets", "Pack of 100", 2, 450m, 900m), ("Lanyards", (string?)null, 10, 20m, 200m) },
            order.Items.Select(i => (i.ProductName, i.SelectedOption, i.Quantity, i.UnitPrice, i.TotalAmount)));
        var stockAfter = (await ProductsApiClient.GetProductsAsync()).Data.Single(p => p.Id == "lanyards").StockQuantity;
        Assert.Equal(stockBefore - 10, stockAfter);
    }

    [Fact]
    public async Task OrderHistory_PagesFilters_InvoicePdfForPaidOrder()
    {
        var (_, _, token) = await StandIn.NewUserAsync();
        // Ten orders that are never paid, so they stay Pending; with the paid order below there
        // are 11 in all.
        for (var i = 0; i < 10; i++)
        {
            await OrderAsync(token, Telangana, new OrderItemRequestDto { ProductId = "lanyards", Quantity = 10 });
        }
        var session = (await OrderAsync(token, Telangana, new OrderItemRequestDto { ProductId = "pvc-cards", Quantity = 1, SelectedOption = "Pack of 500" })).Data;
        StandIn.MarkPaid(session);
        var order = (await ProductsApiClient.VerifyOrderAsync(session.ReferenceId, session.RazorpayOrderId!, "pay", "sig")).Data;

        var first = (await ProductsApiClient.GetMyOrdersAsync(token, null, null, 1, 10)).Data;
        Assert.Equal(11, first.TotalCount);
        Assert.Equal(10, first.Items.Count);
        var newest = first.Items[0];
        // The paid order was created last, so it is listed first, as Completed and with its
        // invoice number.
        Assert.Equal((order.OrderNumber, "Completed", order.InvoiceNumber), (newest.OrderNumber, newest.PaymentStatus, newest.InvoiceNumber));
        Assert.Equal("Pack of 500", order.Items[0].SelectedOption);
        Assert.Equal(("PVC Card Sheets", 1), (newest.Items[0].ProductName, newest.Items[0].Quantity));
        Assert.Equal("Pending", first.Items[1].PaymentStatus);
        // With 11 orders and ten per page, page 2 holds exactly one order.
        Assert.Single((await ProductsApiClient.GetMyOrdersAsync(token, null, null, 2, 10)).Data.Items);
        // A start date of tomorrow matches none of today's orders.
        Assert.Equal(0, (await ProductsApiClient.GetMyOrdersAsync(token, DateTime.Today.AddDays(1), null, 1, 10)).Data.TotalCount);

        var pdf = (await ProductsApiClient.GetOrderInvoicePdfAsync(token, order.OrderId!)).Data;
        // A PDF file begins with the bytes "%PDF".
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        // A Pending order has no invoice, so asking for its PDF fails.
        Assert.False((await ProductsApiClient.GetOrderInvoicePdfAsync(token, first.Items[1].Id)).Succeeded);
    }
}

/// <summary>
/// Puts the class in xUnit's "Server state" collection, so it doesn't run at the same time as other
/// classes in that collection; CartManager is static and shared.
/// </summary>
[Collection("Server state")]
public class CartTests
{
    [Fact]
    public void Cart_MergesOnProductAndOption_KeepsNewQuantity_TotalsPerUnitDelivery()
    {
        // The cart is cleared first because its static contents may still hold lines from earlier
        // code.
        CartManager.Clear();
        CartManager.AddOrUpdate(new CartLineItem { ProductId = "pvc-cards", SelectedOption = "Pack of 100", UnitPrice = 450, DeliveryCharge = 40, Quantity = 2 });
        CartManager.AddOrUpdate(new CartLineItem { ProductId = "pvc-cards", SelectedOption = "Pack of 500", UnitPrice = 2200, DeliveryCharge = 100, Quantity = 1 });
        // Same product and option as the first line, so it replaces that line's quantity with 3
        // instead of adding to it; the total quantity becomes 3 + 1 = 4.
        CartManager.AddOrUpdate(new CartLineItem { ProductId = "pvc-cards", SelectedOption = "Pack of 100", UnitPrice = 450, DeliveryCharge = 40, Quantity = 3 });

        Assert.Equal(2, CartManager.Items.Count);
        Assert.Equal(4, CartManager.TotalQuantity);
        Assert.Equal(3 * 450 + 2200m, CartManager.Subtotal);
        // Delivery is charged per unit: 3 x 40 + 1 x 100 = 220.
        Assert.Equal(3 * 40 + 100m, CartManager.DeliveryChargeTotal);
        CartManager.Clear();
    }
}
