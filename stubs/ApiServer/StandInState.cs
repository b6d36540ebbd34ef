// Stand-in for the back end's state: in-memory accounts, sessions, purchases, orders and print
// jobs, filled from seed.json. It also holds the stand-ins for the outside services:
// - sign-in: accounts exist only through api/trial/signup; tokens are random, with an expiry;
// - billing: a gateway order counts as paid only after an in-process MarkPaid call of a test's own;
// - email: a reset code is written to the log and kept in the Outbox.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorroRex.Services;

namespace NorroRex.ApiServer;

public sealed class Account
{
    public int Id { get; init; }
    public string Username { get; init; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Company { get; set; }
    public string? Designation { get; set; }
    public ProfileAddressDto? Address { get; set; }
    public string ReferralCode { get; init; } = string.Empty;
    public string LicenseKey { get; init; } = string.Empty;
    public int Credits { get; set; }
    public List<ReferralHistoryItemDto> Wallet { get; } = new();
    public decimal WalletBalance => Wallet.Sum(w => w.Amount);
}

/// <summary>A plan purchase, a credit pack purchase or a shop order, waiting for or past payment.</summary>
public sealed class Purchase
{
    public int Id { get; set; }
    public string Kind { get; init; } = string.Empty;
    public int AccountId { get; set; }
    public string GatewayOrderId { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
    public decimal Amount { get; init; }
    public decimal WalletCredit { get; init; }
    public string Description { get; init; } = string.Empty;
    public bool Paid { get; set; }
    public string? InvoiceNumber { get; set; }
    public string? TransactionReference { get; set; }
    // Plans
    public PackageDto? Package { get; init; }
    public PackageOptionDto? Option { get; init; }
    public bool ApplyImmediately { get; init; }
    public DateTime? StartsAtUtc { get; set; }
    public DateTime? ExpiresAtUtc { get; set; }
    // Credit packs
    public CreditPackDto? Pack { get; init; }
    // Shop orders
    public int OrderNumber { get; init; }
    public OrderResponseDto? Order { get; init; }
    public List<(string ProductId, int Quantity)> StockLines { get; init; } = new();
    public bool NeverExpires => Package != null && (Option?.DurationInDays ?? Package.DurationInDays) == null;
}

public sealed class SeedData
{
    public WinAppVersionPolicyDto AppPolicy { get; set; } = new();
    public SellerInfo Seller { get; set; } = new();
    public List<SeedAnnouncement> Announcements { get; set; } = new();
    public Dictionary<string, CardFormatPixelsDto> CardFormats { get; set; } = new();
    public List<PackageDto> Packages { get; set; } = new();
    public List<CreditPackDto> CreditPacks { get; set; } = new();
    public List<ProductDto> Products { get; set; } = new();
}

public sealed class SellerInfo
{
    public string State { get; set; } = string.Empty;
    public decimal GstRate { get; set; }
}

public sealed class SeedAnnouncement
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
}

public static class StandInState
{
    /// <summary>Every handler takes this lock while it reads or changes state.</summary>
    public static readonly object Gate = new();

    public static readonly SeedData Seed = JsonSerializer.Deserialize<SeedData>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")),
        new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public static readonly List<Account> Accounts = new();
    public static readonly Dictionary<string, (int AccountId, DateTime ExpiresAtUtc)> Sessions = new();
    public static readonly Dictionary<string, (string Code, DateTime ExpiresAtUtc)> ResetCodes = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, string> ResetTokens = new(StringComparer.OrdinalIgnoreCase);
    public static readonly List<Purchase> Purchases = new();
    public static readonly List<(int AccountId, PrintJobDto Job)> PrintJobs = new();
    private static readonly HashSet<string> PaidGatewayOrders = new();
    private static int _invoiceSequence;

    /// <summary>Email stand-in: every message sent, as (to, reset code).</summary>
    public static readonly ConcurrentQueue<(string To, string Code)> Outbox = new();

    public static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(7);

    /// <summary>Billing stand-in: marks a gateway order paid. Only tests call this, in-process.</summary>
    public static void MarkPaid(string gatewayOrderId)
    {
        lock (Gate) PaidGatewayOrders.Add(gatewayOrderId);
    }

    public static bool IsPaid(string gatewayOrderId) => PaidGatewayOrders.Contains(gatewayOrderId);

    /// <summary>Adds referral credit to a wallet. Only tests call this, in-process.</summary>
    public static void AddReferralBonus(string username, decimal amount, string note)
    {
        lock (Gate)
        {
            FindAccount(username)!.Wallet.Add(new ReferralHistoryItemDto
            {
                Reason = "ReferralBonus", Note = note, Amount = amount, CreatedAtUtc = DateTime.UtcNow,
            });
        }
    }

    /// <summary>Sets the update policy's minimum version. Only tests call this, in-process.</summary>
    public static void SetMinimumVersion(string version)
    {
        lock (Gate) Seed.AppPolicy.MinimumVersion = version;
    }

    public static Account? FindAccount(string usernameOrEmail) =>
        Accounts.FirstOrDefault(a => string.Equals(a.Username, usernameOrEmail, StringComparison.OrdinalIgnoreCase)
            || string.Equals(a.Email, usernameOrEmail, StringComparison.OrdinalIgnoreCase));

    public static string HashPassword(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("norrorex-standin:" + password)));

    public static string RandomToken(int bytes = 32) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static string NextInvoiceNumber() => $"INV-{DateTime.UtcNow:yyyy}-{++_invoiceSequence:00000}";
}
