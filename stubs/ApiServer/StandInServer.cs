// Stand-in for the program's own back end: every route its clients call, over StandInState.
using System.Globalization;
using System.Text.Json;
using NorroRex.Services;
using NorroRex.ViewModels;
using static NorroRex.ApiServer.StandInState;

namespace NorroRex.ApiServer;

/// <summary>
/// Handlers that touch accounts, sessions, reset codes, print jobs or purchases do so under lock
/// (Gate), either directly or through WithAccount and Verify. Ids for accounts and purchases come
/// from list counts.
/// </summary>
public static class StandInServer
{
    public const string DefaultUrl = "http://localhost:5281";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }
        var app = builder.Build();
        var log = app.Logger;

        // ---- Sign-in stand-in ----
        app.MapPost("api/trial/signup", (TrialSignupRequestDto body) =>
        {
            if (new[] { body.FullName, body.Email, body.PhoneNumber, body.Username, body.Password }.Any(string.IsNullOrWhiteSpace))
                return Fail("Please fill in all fields.");
            if (body.Password != body.ConfirmPassword)
                return Fail("Passwords do not match.");
            lock (Gate)
            {
                if (FindAccount(body.Username.Trim()) != null)
                    return Fail("That username is already taken.", 409);
                if (FindAccount(body.Email.Trim()) != null)
                    return Fail("An account with this email already exists.", 409);
                var account = new Account
                {
                    Id = Accounts.Count + 1,
                    Username = body.Username.Trim(),
                    Email = body.Email.Trim(),
                    PasswordHash = HashPassword(body.Password),
                    FullName = body.FullName.Trim(),
                    PhoneNumber = body.PhoneNumber.Trim(),
                    Company = body.Company?.Trim(),
                    ReferralCode = "NR" + RandomToken(3).ToUpperInvariant(),
                    LicenseKey = "TRIAL-" + RandomToken(8).ToUpperInvariant(),
                };
                Accounts.Add(account);
                return Results.Ok(new TrialSignupResponseDto { Succeeded = true, LicenseKey = account.LicenseKey, Username = account.Username });
            }
        });

        app.MapPost("api/auth/login", (LoginRequestDto body) =>
        {
            lock (Gate)
            {
                var account = FindAccount(body.Username?.Trim() ?? string.Empty);
                if (account == null || account.PasswordHash != HashPassword(body.Password ?? string.Empty))
                    return Fail("Invalid username/email or password.", 401);
                var token = RandomToken();
                var expires = DateTime.UtcNow.Add(TokenLifetime);
                // Each login adds a new session token, and earlier tokens of the same account stay
                // valid until their own expiry.
                Sessions[token] = (account.Id, expires);
                return Results.Ok(new AuthResponseDto
                {
                    Succeeded = true, Token = token, ExpiresAtUtc = expires, UserId = account.Id,
                    Username = account.Username, FullName = account.FullName,
                });
            }
        });

        app.MapPost("api/auth/change-password", (HttpRequest request, ChangePasswordRequestDto body) => WithAccount(request, account =>
        {
            if (account.PasswordHash != HashPassword(body.CurrentPassword))
                return Fail("Your current password is incorrect.");
            if (string.IsNullOrEmpty(body.NewPassword) || body.NewPassword.Length < 8)
                return Fail("New password must be at least 8 characters.");
            account.PasswordHash = HashPassword(body.NewPassword);
            return Results.Ok(new ChangePasswordResponseDto { Succeeded = true });
        }));

        // Email stand-in: the code goes to the log and the outbox. The answer never tells whether
        // the address has an account.
        app.MapPost("api/auth/forgot-password", (ForgotPasswordRequestDto body) =>
        {
            lock (Gate)
            {
                var account = FindAccount(body.Email.Trim());
                if (account != null && account.Email.Equals(body.Email.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // GetInt32's upper bound is exclusive, so codes run from 000000 to 999999,
                    // zero-padded. A new request for the same email replaces the older code.
                    var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");
                    ResetCodes[account.Email] = (code, DateTime.UtcNow.AddMinutes(15));
                    Outbox.Enqueue((account.Email, code));
                    log.LogInformation("Email stand-in: password reset code {Code} sent to {Email}", code, account.Email);
                }
                return Results.Ok(new ForgotPasswordResponseDto { Succeeded = true });
            }
        });

        app.MapPost("api/auth/verify-reset-code", (VerifyResetCodeRequestDto body) =>
        {
            lock (Gate)
            {
                if (!ResetCodes.TryGetValue(body.Email.Trim(), out var entry) || entry.Code != body.Code.Trim() || entry.ExpiresAtUtc < DateTime.UtcNow)
                    return Fail("The code is invalid or has expired.");
                // A code is spent on its first success and traded for a reset token, which has no
                // expiry of its own here.
                ResetCodes.Remove(body.Email.Trim());
                var resetToken = RandomToken();
                ResetTokens[body.Email.Trim()] = resetToken;
                return Results.Ok(new VerifyResetCodeResponseDto { Succeeded = true, ResetToken = resetToken });
            }
        });

        app.MapPost("api/auth/reset-password", (ResetPasswordRequestDto body) =>
        {
            lock (Gate)
            {
                if (!ResetTokens.TryGetValue(body.Email.Trim(), out var token) || token != body.ResetToken)
                    return Fail("This reset link is invalid or has expired. Please start again.");
                if (string.IsNullOrEmpty(body.NewPassword) || body.NewPassword.Length < 8)
                    return Fail("New password must be at least 8 characters.");
                ResetTokens.Remove(body.Email.Trim());
                FindAccount(body.Email.Trim())!.PasswordHash = HashPassword(body.NewPassword);
                return Results.Ok(new ResetPasswordResponseDto { Succeeded = true });
            }
        });

        // ---- Licence-server stand-in: always refuses ----
        app.MapPost("api/license/redeem", () => Fail("Licence keys can't be activated here: the licence server is not available."));
        app.MapPost("api/license/claim", () => Fail("Licence keys can't be activated here: the licence server is not available."));

        // ---- Profile ----
        app.MapGet("api/profile", (HttpRequest request) => WithAccount(request, account => Results.Ok(ToProfile(account))));

        app.MapPut("api/profile", (HttpRequest request, UpdateProfileRequestDto body) => WithAccount(request, account =>
        {
            var errors = new Dictionary<string, string[]>();
            if (string.IsNullOrWhiteSpace(body.FullName)) errors["FullName"] = new[] { "Full name is required." };
            if (string.IsNullOrWhiteSpace(body.PhoneNumber)) errors["PhoneNumber"] = new[] { "Phone number is required." };
            if (errors.Count > 0) return Results.ValidationProblem(errors);
            account.FullName = body.FullName.Trim();
            account.PhoneNumber = body.PhoneNumber.Trim();
            // An empty email keeps the old one, but Company, Designation and Address are
            // overwritten as sent, so a missing value clears them.
            account.Email = string.IsNullOrWhiteSpace(body.Email) ? account.Email : body.Email.Trim();
            account.Company = body.Company;
            account.Designation = body.Designation;
            account.Address = body.Address;
            return Results.Ok(ToProfile(account));
        }));

        // ---- Catalogue and seed data ----
        app.MapGet("api/announcements", (HttpRequest request) => WithAccount(request, _ =>
            Results.Ok(Seed.Announcements.OrderByDescending(a => a.CreatedAtUtc).Select(a => new
            {
                a.Id, a.Title, a.Message, a.CreatedAtUtc, IsNew = a.CreatedAtUtc > DateTime.UtcNow.AddDays(-30),
            }))));

        app.MapGet("api/cardformats/{format}/pixels", (string format) =>
            Seed.CardFormats.TryGetValue(format, out var pixels)
                ? Results.Ok(new CardFormatPixelsDto { CardFormat = format, Front = pixels.Front, Back = pixels.Back })
                : Fail($"Unknown card format '{format}'.", 404));

        app.MapGet("api/software-releases/policy", () => { lock (Gate) return Results.Ok(Seed.AppPolicy); });
        app.MapGet("api/packages", () => Results.Ok(Seed.Packages));
        app.MapGet("api/credits/packs", () => Results.Ok(Seed.CreditPacks));
        app.MapGet("api/products", () => { lock (Gate) return Results.Ok(Seed.Products); });

        app.MapGet("api/pricing/gst-estimate", (decimal amount, string state) =>
        {
            var gst = Gst(amount, state);
            return Results.Ok(new GstEstimateDto
            {
                IsInterState = gst.IsInterState, GstRate = Seed.Seller.GstRate, CgstAmount = gst.Cgst,
                SgstAmount = gst.Sgst, IgstAmount = gst.Igst, TotalAmount = amount + gst.Cgst + gst.Sgst + gst.Igst,
            });
        });

        // ---- Plans, subscription, payments ----
        app.MapPost("api/purchase", (HttpRequest request, PlanPurchaseRequest body) => WithAccount(request, account =>
        {
            var package = Seed.Packages.FirstOrDefault(p => p.Id == body.PackageId);
            if (package == null) return Fail("This plan is no longer available.", 404);
            PackageOptionDto? option = null;
            if (package.Options.Count > 0)
            {
                option = package.Options.FirstOrDefault(o => o.Name == body.SelectedOption);
                if (option == null) return Fail("Please choose one of this plan's options.");
            }
            var row = new PackageDisplayRow { Package = package, Option = option };
            var wallet = WalletCredit(account, body.WalletCreditToApply, row.EffectivePrice);
            var purchase = AddPurchase(account, new Purchase
            {
                Kind = "Plan", Amount = row.EffectivePrice - wallet, WalletCredit = wallet, Description = row.DisplayName,
                Package = package, Option = option, ApplyImmediately = body.ApplyImmediately,
            });
            return Results.Ok(Checkout(account, purchase));
        }));

        app.MapPost("api/purchase/verify", (VerifyRequest body) => Verify(body.PaymentId, "Plan", body, purchase =>
        {
            var account = Accounts.First(a => a.Id == purchase.AccountId);
            var current = CurrentPlan(account.Id, except: purchase);
            // Verify marks the purchase paid before apply runs, which is why it is excluded here.
            // Unless ApplyImmediately is set, a new plan queues behind a current plan that expires
            // and is still running. For example, a 30-day plan bought while another ends in 5 days
            // runs from day 5 to day 35.
            var start = !purchase.ApplyImmediately && current is { NeverExpires: false, ExpiresAtUtc: { } currentEnd } && currentEnd > DateTime.UtcNow
                ? currentEnd
                : DateTime.UtcNow;
            var days = purchase.Option?.DurationInDays ?? purchase.Package!.DurationInDays;
            purchase.StartsAtUtc = start;
            purchase.ExpiresAtUtc = days.HasValue ? start.AddDays(days.Value) : null;
        }, purchase => Results.Ok(new PurchaseResponseDto
        {
            Succeeded = true, PaymentId = purchase.Id.ToString(CultureInfo.InvariantCulture), InvoiceNumber = purchase.InvoiceNumber,
            PackageName = purchase.Package!.Name, SelectedOption = purchase.Option?.Name, Amount = purchase.Amount, Currency = "INR",
            TransactionReference = purchase.TransactionReference,
            LicenseKey = Accounts.First(a => a.Id == purchase.AccountId).LicenseKey, ExpiresAtUtc = purchase.ExpiresAtUtc,
        })));

        app.MapGet("api/subscription", (HttpRequest request) => WithAccount(request, account =>
        {
            // CurrentPlan can return a plan that has ended or has not yet started, so
            // HasActiveSubscription is true for such a plan, and LicenseKeyStatus is what shows an
            // ended one as Expired.
            var plan = CurrentPlan(account.Id, except: null);
            if (plan == null) return Results.Ok(new CurrentSubscriptionDto { HasActiveSubscription = false });
            return Results.Ok(new CurrentSubscriptionDto
            {
                HasActiveSubscription = true, PackageId = plan.Package!.Id, PackageName = plan.Package.Name,
                PackageType = plan.Option?.Type ?? plan.Package.Type, Amount = plan.Amount, Currency = "INR",
                PurchasedAtUtc = plan.CreatedAtUtc, ExpiresAtUtc = plan.ExpiresAtUtc, NeverExpires = plan.NeverExpires,
                LicenseKeyStatus = plan.NeverExpires || plan.ExpiresAtUtc > DateTime.UtcNow ? "Active" : "Expired",
                InvoiceNumber = plan.InvoiceNumber, PaymentId = plan.Id.ToString(CultureInfo.InvariantCulture),
            });
        }));

        app.MapGet("api/payments", (HttpRequest request, DateTime? from, DateTime? to, int? page, int? pageSize) => WithAccount(request, account =>
            Results.Ok(Page(Purchases.Where(p => p.Kind == "Plan" && p.AccountId == account.Id), p => p.CreatedAtUtc, from, to, page, pageSize, p => new PaymentDto
            {
                Id = p.Id.ToString(CultureInfo.InvariantCulture), CreatedAtUtc = p.CreatedAtUtc, PackageName = p.Description, Currency = "INR",
                Amount = p.Amount, Status = p.Paid ? "Completed" : "Pending", HasInvoice = p.InvoiceNumber != null, InvoiceNumber = p.InvoiceNumber,
            }))));

        app.MapGet("api/payments/{id}/invoice", (HttpRequest request, string id) => Invoice(request, "Plan", id));

        // ---- Referrals and wallet ----
        app.MapGet("api/referrals/summary", (HttpRequest request) => WithAccount(request, account => Results.Ok(new ReferralSummaryDto
        {
            ReferralCode = account.ReferralCode, WalletBalance = account.WalletBalance,
            TotalReferrals = account.Wallet.Count(w => w.Reason == "ReferralBonus"),
            History = account.Wallet.AsEnumerable().Reverse().ToList(),
        })));

        // ---- Print jobs and credits ----
        app.MapGet("api/print-jobs/credits", (HttpRequest request) => WithAccount(request, account =>
            Results.Ok(new PrintCreditsDto { Balance = account.Credits })));

        app.MapGet("api/print-jobs/authorization", (HttpRequest request, int cardCount) => WithAccount(request, account =>
        {
            // With an active plan any count passes. Without one, 3 credits for a 5-card job gives
            // InsufficientCredits, and 0 credits gives only the renew message.
            if (HasActivePlan(account.Id) || account.Credits >= cardCount)
                return Results.Ok(new PrintAuthorizationDto { CanPrint = true });
            if (account.Credits > 0)
                return Results.Ok(new PrintAuthorizationDto
                {
                    InsufficientCredits = true,
                    Message = $"You have {account.Credits} print credits, but this job needs {cardCount}. Buy more credits to print it.",
                });
            return Results.Ok(new PrintAuthorizationDto { Message = "You don't have an active plan or print credits. Renew your plan to print new cards." });
        }));

        app.MapPost("api/print-jobs", (HttpRequest request, CreatePrintJobRequestDto body) => WithAccount(request, account =>
        {
            if (body.CardsPrinted <= 0) return Fail("A print job needs at least one card.");
            if (!HasActivePlan(account.Id))
            {
                if (account.Credits < body.CardsPrinted) return Fail("Not enough print credits for this job.");
                account.Credits -= body.CardsPrinted;
            }
            var job = new PrintJobDto
            {
                CreatedAtUtc = DateTime.UtcNow, CardFormat = body.CardFormat, PrinterType = body.PrinterType, CardsPrinted = body.CardsPrinted,
                PagesPrinted = body.PagesPrinted, FormatBreakdown = body.FormatBreakdown, CardsPerSheet = body.CardsPerSheet,
                PrinterName = body.PrinterName, SourceFileNames = body.SourceFileNames,
            };
            PrintJobs.Add((account.Id, job));
            return Results.Ok(job);
        }));

        app.MapGet("api/print-jobs", (HttpRequest request, DateTime? from, DateTime? to, int? page, int? pageSize) => WithAccount(request, account =>
            Results.Ok(Page(PrintJobs.Where(j => j.AccountId == account.Id).Select(j => j.Job), j => j.CreatedAtUtc, from, to, page, pageSize, j => j))));

        app.MapPost("api/credits/purchase", (HttpRequest request, CreditPurchaseRequest body) => WithAccount(request, account =>
        {
            var pack = Seed.CreditPacks.FirstOrDefault(p => p.Id == body.PackId);
            if (pack == null) return Fail("This credit pack is no longer available.", 404);
            var purchase = AddPurchase(account, new Purchase { Kind = "Credits", Amount = pack.Price, Description = pack.Name, Pack = pack });
            return Results.Ok(Checkout(account, purchase));
        }));

        app.MapPost("api/credits/purchase/verify", (VerifyRequest body) => Verify(body.PurchaseId, "Credits", body,
            purchase => Accounts.First(a => a.Id == purchase.AccountId).Credits += purchase.Pack!.Credits,
            purchase => Results.Ok(new CreditPurchaseResponseDto
            {
                Succeeded = true, CreditsGranted = purchase.Pack!.Credits, Amount = purchase.Amount, Currency = purchase.Pack.Currency,
                NewBalance = Accounts.First(a => a.Id == purchase.AccountId).Credits,
            })));

        // ---- Shop orders ----
        app.MapPost("api/orders", (HttpRequest request, OrderRequest body) => WithAccount(request, account =>
        {
            if (body.Items == null || body.Items.Count == 0) return Fail("Your cart is empty.");
            if (string.IsNullOrWhiteSpace(body.BillingAddress?.State)) return Fail("Please enter the billing state.");
            var lines = new List<OrderLineDto>();
            decimal delivery = 0;
            // The first failing item ends the request before anything is stored. Stock is checked
            // here but is lowered only when the order is verified as paid.
            foreach (var item in body.Items)
            {
                var product = Seed.Products.FirstOrDefault(p => p.Id == item.ProductId);
                if (product == null) return Fail("A product in your cart is no longer available.");
                ProductOptionDto? option = null;
                if (product.Options.Count > 0 && (option = product.Options.FirstOrDefault(o => o.Name == item.SelectedOption)) == null)
                    return Fail($"Please choose an option for {product.Name}.");
                if (item.Quantity < product.MinOrderQuantity)
                    return Fail($"The minimum order for {product.Name} is {product.MinOrderQuantity}.");
                if (product.MaxOrderQuantity.HasValue && item.Quantity > product.MaxOrderQuantity)
                    return Fail($"The maximum order for {product.Name} is {product.MaxOrderQuantity}.");
                if (item.Quantity > product.StockQuantity)
                    return Fail($"Only {product.StockQuantity} of {product.Name} left in stock.");
                var row = new ProductDisplayRow { Product = product, Option = option };
                lines.Add(new OrderLineDto
                {
                    ProductName = product.Name, SelectedOption = option?.Name, Quantity = item.Quantity,
                    UnitPrice = row.EffectivePrice, TotalAmount = row.EffectivePrice * item.Quantity,
                });
                delivery += row.DeliveryCharge * item.Quantity;
            }
            var subtotal = lines.Sum(l => l.TotalAmount);
            var gst = Gst(subtotal, body.BillingAddress!.State!);
            // GST is taken on the item subtotal only. Delivery, charged per unit, is added
            // afterwards without tax.
            var total = subtotal + gst.Cgst + gst.Sgst + gst.Igst + delivery;
            var wallet = WalletCredit(account, body.WalletCreditToApply, total);
            var orderNumber = 1001 + Purchases.Count(p => p.Kind == "Order");
            var purchase = AddPurchase(account, new Purchase
            {
                Kind = "Order", Amount = total - wallet, WalletCredit = wallet, Description = $"Order #{orderNumber}", OrderNumber = orderNumber,
                StockLines = body.Items.Select(i => (i.ProductId, i.Quantity)).ToList(),
                Order = new OrderResponseDto
                {
                    Succeeded = true, OrderNumber = orderNumber, Amount = total - wallet, Currency = "INR", DeliveryChargeTotal = delivery,
                    TaxableAmount = subtotal, IsInterState = gst.IsInterState, GstRate = Seed.Seller.GstRate, CgstAmount = gst.Cgst,
                    SgstAmount = gst.Sgst, IgstAmount = gst.Igst, Items = lines,
                },
            });
            purchase.Order!.OrderId = purchase.Id.ToString(CultureInfo.InvariantCulture);
            return Results.Ok(Checkout(account, purchase));
        }));

        app.MapPost("api/orders/verify", (VerifyRequest body) => Verify(body.OrderId, "Order", body, purchase =>
        {
            foreach (var (productId, quantity) in purchase.StockLines)
            {
                var product = Seed.Products.First(p => p.Id == productId);
                product.StockQuantity = Math.Max(0, product.StockQuantity - quantity);
            }
            purchase.Order!.InvoiceNumber = purchase.InvoiceNumber;
            purchase.Order.TransactionReference = purchase.TransactionReference;
        }, purchase => Results.Ok(purchase.Order)));

        app.MapGet("api/orders", (HttpRequest request, DateTime? from, DateTime? to, int? page, int? pageSize) => WithAccount(request, account =>
            Results.Ok(Page(Purchases.Where(p => p.Kind == "Order" && p.AccountId == account.Id), p => p.CreatedAtUtc, from, to, page, pageSize, p => new MyOrderDto
            {
                Id = p.Id.ToString(CultureInfo.InvariantCulture), OrderNumber = p.OrderNumber, InvoiceNumber = p.InvoiceNumber, CreatedAtUtc = p.CreatedAtUtc,
                Items = p.Order!.Items.Select(i => new MyOrderItemDto { ProductName = i.ProductName, Quantity = i.Quantity }).ToList(),
                TotalAmount = p.Amount, PaymentStatus = p.Paid ? "Completed" : "Pending", Status = p.Paid ? "Placed" : "Awaiting payment",
            }))));

        app.MapGet("api/orders/{id}/invoice", (HttpRequest request, string id) => Invoice(request, "Order", id));

        return app;
    }

    // ---- Request shapes the program sends as anonymous objects ----
    public sealed record PlanPurchaseRequest(string PackageId, string? SelectedOption, bool ApplyImmediately, decimal? WalletCreditToApply);
    public sealed record CreditPurchaseRequest(string PackId);
    public sealed record OrderRequest(List<OrderItemRequestDto> Items, string ShippingName, string ShippingPhone,
        ProfileAddressDto? BillingAddress, ProfileAddressDto? ShippingAddress, string? OrderNotes, decimal? WalletCreditToApply);
    public sealed record VerifyRequest(int PaymentId, int PurchaseId, int OrderId, string RazorpayOrderId, string RazorpayPaymentId, string RazorpaySignature);

    private static IResult Fail(string message, int status = 400) => Results.Json(new { message }, statusCode: status);

    /// <summary>Runs the handler under the state lock for the account of the bearer token, or answers 401.</summary>
    private static IResult WithAccount(HttpRequest request, Func<Account, IResult> handler)
    {
        var header = request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : string.Empty;
        lock (Gate)
        {
            if (!Sessions.TryGetValue(token, out var session) || session.ExpiresAtUtc <= DateTime.UtcNow)
                return Fail("Your session has expired. Please sign in again.", 401);
            return handler(Accounts.First(a => a.Id == session.AccountId));
        }
    }

    private static UserProfileDto ToProfile(Account account) => new()
    {
        FullName = account.FullName, Email = account.Email, PhoneNumber = account.PhoneNumber, Username = account.Username,
        Company = account.Company, Designation = account.Designation, Address = account.Address,
    };

    /// <summary>Intra-state sales split GST into equal CGST and SGST halves; other states pay IGST.</summary>
    private static (bool IsInterState, decimal Cgst, decimal Sgst, decimal Igst) Gst(decimal amount, string state)
    {
        // Example with a rate of 18 and an amount of 1000: tax is 180.00, so the same state gives
        // 90 + 90 and another state gives IGST 180. Each half uses Math.Round's default to-even
        // rule, so a tax of 0.05 halves to 0.02 and 0.02.
        var isInterState = !string.Equals(state.Trim(), Seed.Seller.State, StringComparison.OrdinalIgnoreCase);
        var tax = Math.Round(amount * Seed.Seller.GstRate / 100m, 2);
        var half = Math.Round(tax / 2m, 2);
        return isInterState ? (true, 0, 0, tax) : (false, half, half, 0);
    }

    /// <summary>Wallet credit asked for, capped by the balance and so that at least 1 stays payable.</summary>
    private static decimal WalletCredit(Account account, decimal? requested, decimal price) =>
        Math.Max(0, Math.Min(requested ?? 0, Math.Min(account.WalletBalance, price - 1m)));

    /// <summary>Records a purchase of the account under a new id and gateway order.</summary>
    private static Purchase AddPurchase(Account account, Purchase purchase)
    {
        purchase.Id = Purchases.Count + 1;
        purchase.AccountId = account.Id;
        purchase.GatewayOrderId = "order_" + RandomToken(8);
        Purchases.Add(purchase);
        return purchase;
    }

    private static CheckoutSessionDto Checkout(Account account, Purchase purchase) => new()
    {
        Succeeded = true, ReferenceId = purchase.Id, RazorpayOrderId = purchase.GatewayOrderId, RazorpayKeyId = "standin_key",
        AmountInPaise = (long)Math.Round(purchase.Amount * 100m), Currency = "INR", Description = purchase.Description,
        BuyerName = account.FullName, BuyerEmail = account.Email, BuyerContact = account.PhoneNumber,
    };

    /// <summary>
    /// Billing stand-in: a purchase is completed only when its gateway order was marked paid. The
    /// first paid verify applies it once; later verifies of the same purchase answer the same.
    /// </summary>
    private static IResult Verify(int id, string kind, VerifyRequest body, Action<Purchase> apply, Func<Purchase, IResult> answer)
    {
        lock (Gate)
        {
            var purchase = Purchases.FirstOrDefault(p => p.Id == id && p.Kind == kind);
            // The signature in the body is never checked here. A matching gateway order id and
            // IsPaid alone decide.
            if (purchase == null || purchase.GatewayOrderId != body.RazorpayOrderId)
                return Fail("These payment details don't match any order.", 404);
            if (!IsPaid(purchase.GatewayOrderId))
                return Fail("The payment has not been received. If you were charged, contact support.", 402);
            if (!purchase.Paid)
            {
                purchase.Paid = true;
                purchase.InvoiceNumber = NextInvoiceNumber();
                purchase.TransactionReference = body.RazorpayPaymentId;
                if (purchase.WalletCredit > 0)
                {
                    Accounts.First(a => a.Id == purchase.AccountId).Wallet.Add(new ReferralHistoryItemDto
                    {
                        Reason = "RedeemedAtCheckout", Note = purchase.Description, Amount = -purchase.WalletCredit, CreatedAtUtc = DateTime.UtcNow,
                    });
                }
                apply(purchase);
            }
            return answer(purchase);
        }
    }

    /// <summary>The paid plan that runs longest; never-expiring plans run longest of all.</summary>
    private static Purchase? CurrentPlan(int accountId, Purchase? except) =>
        Purchases.Where(p => p.Kind == "Plan" && p.Paid && p.AccountId == accountId && p != except)
            .OrderBy(p => p.NeverExpires ? DateTime.MaxValue : p.ExpiresAtUtc).ThenBy(p => p.Id).LastOrDefault();

    /// <summary>
    /// Unlike CurrentPlan, a plan counts here only between its start and its end, so a queued plan
    /// does not yet allow printing without credits.
    /// </summary>
    private static bool HasActivePlan(int accountId) =>
        Purchases.Any(p => p.Kind == "Plan" && p.Paid && p.AccountId == accountId && p.StartsAtUtc <= DateTime.UtcNow
            && (p.NeverExpires || p.ExpiresAtUtc > DateTime.UtcNow));

    /// <summary>Newest first, within [from, to) when given; page counts from 1.</summary>
    private static PagedResult<TOut> Page<TIn, TOut>(IEnumerable<TIn> rows, Func<TIn, DateTime> createdAt, DateTime? from, DateTime? to,
        int? page, int? pageSize, Func<TIn, TOut> map)
    {
        var fromUtc = from?.ToUniversalTime();
        var toUtc = to?.ToUniversalTime();
        var matching = rows.Where(r => (fromUtc == null || createdAt(r) >= fromUtc) && (toUtc == null || createdAt(r) < toUtc))
            .OrderByDescending(createdAt).ToList();
        // Size is clamped to 1..100 (default 10) and the page number floors at 1, so page 3 of
        // size 10 skips 20 rows. The upper time bound is exclusive, and TotalCount counts every
        // match, not just the page.
        var size = Math.Clamp(pageSize ?? 10, 1, 100);
        var number = Math.Max(1, page ?? 1);
        return new PagedResult<TOut> { TotalCount = matching.Count, Items = matching.Skip((number - 1) * size).Take(size).Select(map).ToList() };
    }

    private static IResult Invoice(HttpRequest request, string kind, string id) => WithAccount(request, account =>
    {
        var purchase = Purchases.FirstOrDefault(p => p.Kind == kind && p.Id.ToString(CultureInfo.InvariantCulture) == id && p.AccountId == account.Id);
        // Only the caller's own purchases of that kind are found, and only paid ones have an
        // invoice number.
        if (purchase?.InvoiceNumber == null) return Fail("Invoice not found.", 404);
        return Results.File(InvoicePdf.Create(account, purchase), "application/pdf", purchase.InvoiceNumber + ".pdf");
    });
}
