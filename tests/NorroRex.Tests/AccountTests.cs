/*
 * Drives the app's API clients against the in-process server and checks both the data returned and
 * the exact user-facing error texts. Most tests create a fresh account through
 * StandIn.NewUserAsync or a random username, so they share no account state and can run side by
 * side. The tests in ServerStateTests change the whole server: one raises the minimum app version,
 * one stops the server and puts another web app on the same URL, and one stops it outright. For
 * that reason they sit in a collection that runs alone, and each one puts the server back in a
 * finally block.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Tests;

public class AccountTests
{
    [Fact]
    public async Task SignIn_WithUsernameOrEmail_PersistsSession_AndReportsWrongPassword()
    {
        // The later asserts rely on every new user having the password Passw0rd!, the full name
        // Test User and the company Test Prints.
        var (username, email, _) = await StandIn.NewUserAsync();

        // Signs in with the email instead of the username and expects the reply to carry the
        // account's username, so sign-in accepts either one.
        var byEmail = await AuthApiClient.LoginAsync(email, "Passw0rd!", "device-1");
        Assert.True(byEmail.Succeeded);
        Assert.Equal(username, byEmail.Data.Username);
        Assert.Equal("Test User", byEmail.Data.FullName);
        Assert.True(byEmail.Data.ExpiresAtUtc > DateTime.UtcNow);

        // persist: true is what writes the session file that LoadSessionFromDisk reads back below.
        SessionManager.SetCurrentUser(new User { Username = username, Token = byEmail.Data.Token }, persist: true);
        // As at the next start: no user in memory, only the saved file.
        typeof(SessionManager).GetProperty(nameof(SessionManager.CurrentUser))!.SetValue(null, null);
        SessionManager.LoadSessionFromDisk();
        // Comparing the token, not only the username, shows that the session came back from the
        // file.
        Assert.Equal(byEmail.Data.Token, SessionManager.CurrentUser?.Token);

        // The same text is expected whether the username or the password is wrong, so the reply
        // doesn't tell which one failed.
        var wrong = await AuthApiClient.LoginAsync(username, "nope", "device-1");
        Assert.False(wrong.Succeeded);
        Assert.Equal("Invalid username/email or password.", wrong.ErrorMessage);
    }

    [Fact]
    public async Task FreeTrial_CreatesAccount_LicenceRedeemRefused_TakenUsernameRefused()
    {
        // A GUID suffix keeps the username unique, because accounts live in one shared in-memory
        // list for the whole test run.
        var username = "trial" + Guid.NewGuid().ToString("N")[..8];
        var signup = await TrialApiClient.SignUpAsync("Asha Rao", username + "@example.com", "9000000001", "Rao Prints", username, "Secret123");
        Assert.True(signup.Succeeded);
        Assert.False(string.IsNullOrEmpty(signup.Data.LicenseKey));

        var login = await AuthApiClient.LoginAsync(username, "Secret123", "device-1");
        Assert.True(login.Succeeded);

        // The licence key returned by signup still can't be redeemed, and the refusal names the
        // licence server.
        var redeem = await AuthApiClient.RedeemLicenseKeyAsync(login.Data.Token, signup.Data.LicenseKey!, "device-1");
        Assert.False(redeem.Succeeded);
        Assert.Contains("licence server", redeem.ErrorMessage);

        // The email differs but the username is reused, so the refusal shows that usernames must
        // be unique.
        var again = await TrialApiClient.SignUpAsync("Other", "other" + username + "@example.com", "9000000002", "X", username, "Secret123");
        Assert.False(again.Succeeded);
        Assert.Equal("That username is already taken.", again.ErrorMessage);
    }

    [Fact]
    public async Task ActivateLicenceKey_IsAlwaysRefused()
    {
        var (username, _, _) = await StandIn.NewUserAsync();
        // The credentials are right, yet any key is refused.
        var claim = await AuthApiClient.ClaimLicenseKeyAsync("9876543210", "ANY-KEY", username, "Passw0rd!", "device-1");
        Assert.False(claim.Succeeded);
        Assert.Contains("licence server", claim.ErrorMessage);
    }

    [Fact]
    public async Task ForgottenPassword_CodeFromOutbox_ResetsPassword()
    {
        var (username, email, _) = await StandIn.NewUserAsync();
        Assert.True((await AuthApiClient.ForgotPasswordAsync(email)).Succeeded);
        // ForgotPasswordAsync doesn't return the code, so it is read back from what the server
        // "sent" to this email.
        var code = StandIn.LastResetCode(email);

        // Picks a code that can't equal the real one: if the real code is 000000 it tries 111111,
        // and otherwise it tries 000000.
        var wrongCode = await AuthApiClient.VerifyResetCodeAsync(email, code == "000000" ? "111111" : "000000");
        Assert.False(wrongCode.Succeeded);
        Assert.Equal("The code is invalid or has expired.", wrongCode.ErrorMessage);

        var verified = await AuthApiClient.VerifyResetCodeAsync(email, code);
        Assert.True(verified.Succeeded);
        // The reset takes the token from the verify step, not the code, so the two calls must run
        // in this order.
        var reset = await AuthApiClient.ResetPasswordAsync(email, verified.Data.ResetToken, "BrandNew123");
        Assert.True(reset.Succeeded);

        // Once reset, the old password must stop working as well as the new one starting to work.
        Assert.False((await AuthApiClient.LoginAsync(username, "Passw0rd!", "d")).Succeeded);
        Assert.True((await AuthApiClient.LoginAsync(username, "BrandNew123", "d")).Succeeded);
    }

    [Fact]
    public async Task ChangePassword_RightAndWrongCurrentPassword()
    {
        var (username, _, token) = await StandIn.NewUserAsync();

        var wrong = await AuthApiClient.ChangePasswordAsync(token, "not-it", "Another123");
        Assert.False(wrong.Succeeded);
        Assert.Equal("Your current password is incorrect.", wrong.ErrorMessage);

        var right = await AuthApiClient.ChangePasswordAsync(token, "Passw0rd!", "Another123");
        // A right current password is reported as success in the returned data.
        Assert.True(right.Data.Succeeded);
        Assert.True((await AuthApiClient.LoginAsync(username, "Another123", "d")).Succeeded);
    }

    [Fact]
    public async Task Profile_ShowsSignupDetails_SavesEdits_RefusesBlankName()
    {
        var (username, email, token) = await StandIn.NewUserAsync();

        var profile = await ProfileApiClient.GetMyProfileAsync(token);
        Assert.Equal("Test User", profile.Data.FullName);
        Assert.Equal(email, profile.Data.Email);
        Assert.Equal(username, profile.Data.Username);
        Assert.Equal("Test Prints", profile.Data.Company);

        var update = new UpdateProfileRequestDto
        {
            FullName = "Renamed User", PhoneNumber = "9111111111", Designation = "Owner",
            Address = new ProfileAddressDto { City = "Hyderabad", State = "Telangana", ZipCode = "500001" },
        };
        var saved = await ProfileApiClient.UpdateMyProfileAsync(token, update);
        Assert.True(saved.Succeeded);
        var reloaded = await ProfileApiClient.GetMyProfileAsync(token);
        Assert.Equal("Renamed User", reloaded.Data.FullName);
        Assert.Equal("Hyderabad", reloaded.Data.Address!.City);

        // A single space must count as a blank name.
        update.FullName = " ";
        var blank = await ProfileApiClient.UpdateMyProfileAsync(token, update);
        Assert.False(blank.Succeeded);
        Assert.Equal("Full name is required.", blank.ErrorMessage);
    }

    [Fact]
    public async Task WhatsNew_ListsSeededAnnouncements()
    {
        var (_, _, token) = await StandIn.NewUserAsync();
        var result = await AnnouncementApiClient.GetActiveAsync(token);
        // The order is checked as well as the titles.
        Assert.Equal(new[] { "New card formats", "Print credits" }, result.Data.Select(a => a.Title));
    }

    [Fact]
    public async Task CardPositions_AnswerEveryPdfFormat_And404ForUnknown()
    {
        foreach (var format in new[] { "Aadhaar", "PanUti", "PanNsdl", "VoterId", "UmidHealthCard", "Abha", "Apaar", "Epf", "EShram", "KpkbAssist", "PmJay", "Cghs", "EhsHealthCard", "AadhaarFull" })
        {
            var pixels = await CardFormatApiClient.GetPixelsAsync(format);
            Assert.True(pixels.Succeeded, format);
            Assert.Equal(format, pixels.Data.CardFormat);
            foreach (var rect in new[] { pixels.Data.Front, pixels.Data.Back })
            {
                // Both the front and back rectangles must be non-empty and must fit inside 2480 by
                // 3508 pixels, the size of an A4 page at 300 dpi.
                Assert.True(rect.Width > 0 && rect.Height > 0 && rect.Left >= 0 && rect.Top >= 0, format);
                Assert.True(rect.Left + rect.Width <= 2480 && rect.Top + rect.Height <= 3508, format);
            }
        }

        var unknown = await CardFormatApiClient.GetPixelsAsync("Passport");
        // An unknown format comes back as a plain 404, which the client shows as its generic
        // status message.
        Assert.Equal("Request failed (404).", unknown.ErrorMessage);
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running at the same time as any other test
/// collection.
/// </summary>
[CollectionDefinition("Server state", DisableParallelization = true)]
public class ServerStateCollection
{
}

/// <summary>These change the whole server, so they run alone.</summary>
[Collection("Server state")]
public class ServerStateTests
{
    [Fact]
    public async Task UpdateCheck_RequiresUpdateOnlyWhenMinimumAboveRunningVersion()
    {
        try
        {
            // A minimum equal to the running version must not require an update.
            StandIn.SetMinimumVersion(AppVersionPolicyClient.CurrentVersion);
            Assert.Null(await AppVersionPolicyClient.GetPolicyIfUpdateRequiredAsync());

            // The test relies on 3.0.1 being above CurrentVersion, so that the policy is returned.
            StandIn.SetMinimumVersion("3.0.1");
            var policy = await AppVersionPolicyClient.GetPolicyIfUpdateRequiredAsync();
            Assert.Equal("3.0.1", policy?.MinimumVersion);
        }
        finally
        {
            // Put back so that later tests aren't told to update.
            StandIn.SetMinimumVersion("1.0.0");
        }
    }

    [Fact]
    public async Task ErrorBodyOfAnotherShape_GivesTheStatusMessage()
    {
        // The server is stopped first so that its URL is free for the other app.
        StandIn.Stop();
        var body = "";
        var other = WebApplication.Create(new[] { "--urls", ApiConfig.BaseUrl.TrimEnd('/'), "--Logging:LogLevel:Default=Warning" });
        // The lambda reads body on each request, so changing body below changes the reply to every
        // route.
        other.MapFallback(() => Results.Text(body, "application/json", statusCode: 400));
        await other.StartAsync();
        try
        {
            // A JSON array, a bare JSON string, and an errors object whose values are numbers:
            // none has the error shape the clients read, so each client must fall back to the
            // status message.
            foreach (var shape in new[] { "[\"x\"]", "\"x\"", "{\"errors\":{\"Name\":[1]}}" })
            {
                body = shape;
                Assert.Equal("Request failed (400).", (await AuthApiClient.LoginAsync("u", "p", "d")).ErrorMessage);
                Assert.Equal("Request failed (400).", (await ProfileApiClient.UpdateMyProfileAsync("t", new UpdateProfileRequestDto())).ErrorMessage);
                Assert.Equal("Request failed (400).", (await TrialApiClient.SignUpAsync("n", "e", "p", "c", "u", "p")).ErrorMessage);
                Assert.Equal("Request failed (400).", (await PurchaseApiClient.InitiateAsync("t", "p", null, true, null)).ErrorMessage);
                Assert.Equal("Request failed (400).", (await PrintJobApiClient.GetMyCreditsAsync("t")).ErrorMessage);
            }
        }
        finally
        {
            await other.StopAsync();
            // Started again after the other app has released the URL.
            StandIn.Start();
        }
    }

    [Fact]
    public async Task UnreachableServer_GivesConnectionMessage()
    {
        StandIn.Stop();
        try
        {
            var result = await ProfileApiClient.GetMyProfileAsync("token");
            // With nothing listening, the call fails to connect and the client returns this
            // message.
            Assert.Equal("Unable to reach the server. Please check your connection and try again.", result.ErrorMessage);
        }
        finally
        {
            StandIn.Start();
        }
    }
}
