extern alias server;

using System.Runtime.CompilerServices;
using NorroRex.Services;
using ServerApp = server::NorroRex.ApiServer.StandInServer;
using ServerState = server::NorroRex.ApiServer.StandInState;

namespace NorroRex.Tests;

/// <summary>
/// Starts the stand-in server in-process on the address ApiConfig uses, before any test runs, and
/// gives the tests its in-process calls (billing, wallet, email outbox, update policy).
/// </summary>
public static class StandIn
{
    private static Microsoft.AspNetCore.Builder.WebApplication? _app;

    [ModuleInitializer]
    internal static void Start()
    {
        // The session file goes under a folder of this run, not the user's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "norrorex-tests-" + Environment.ProcessId));
        _app = ServerApp.Build(new[] { "--Logging:LogLevel:Default=Warning" });
        _app.StartAsync().GetAwaiter().GetResult();
    }

    public static void Stop() => _app!.StopAsync().GetAwaiter().GetResult();

    public static void MarkPaid(CheckoutSessionDto session) => ServerState.MarkPaid(session.RazorpayOrderId!);

    public static void AddReferralBonus(string username, decimal amount) => ServerState.AddReferralBonus(username, amount, "Referral");

    public static void SetMinimumVersion(string version) => ServerState.SetMinimumVersion(version);

    public static string LastResetCode(string email) => ServerState.Outbox.Last(m => m.To == email).Code;

    /// <summary>A new trial account, signed in; returns its username, email and token.</summary>
    public static async Task<(string Username, string Email, string Token)> NewUserAsync(string password = "Passw0rd!")
    {
        var username = "user" + Guid.NewGuid().ToString("N")[..10];
        var email = username + "@example.com";
        var signup = await TrialApiClient.SignUpAsync("Test User", email, "9876543210", "Test Prints", username, password);
        Assert.True(signup.Succeeded, signup.ErrorMessage);
        var login = await AuthApiClient.LoginAsync(username, password, "device-1");
        Assert.True(login.Succeeded, login.ErrorMessage);
        return (username, email, login.Data.Token);
    }

    /// <summary>Buys a plan and pays for it through the billing stand-in.</summary>
    public static async Task<PurchaseResponseDto> BuyPlanAsync(string token, string packageId, string? option, bool applyImmediately = true, decimal? wallet = null)
    {
        var session = (await PurchaseApiClient.InitiateAsync(token, packageId, option, applyImmediately, wallet)).Data;
        MarkPaid(session);
        var verify = await PurchaseApiClient.VerifyAsync(session.ReferenceId, session.RazorpayOrderId!, "pay_1", "sig");
        Assert.True(verify.Succeeded, verify.ErrorMessage);
        return verify.Data;
    }
}
