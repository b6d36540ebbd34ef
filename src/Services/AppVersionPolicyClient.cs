using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorroRex.Services;

/// <summary>Latest/minimum app version from the server.</summary>
public class WinAppVersionPolicyDto
{
    public string MinimumVersion { get; set; }
    public string LatestVersion { get; set; }
    public string LatestDownloadUrl { get; set; }
}

public static class AppVersionPolicyClient
{
    /// <summary>
    /// Caps the check at eight seconds. A timeout, like every other failure, yields null.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri(ApiConfig.BaseUrl),
        Timeout = TimeSpan.FromSeconds(8),
    };

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The version this build was compiled as, from the assembly's own version.
    /// </summary>
    public static string CurrentVersion =>
        typeof(AppVersionPolicyClient).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Returns the policy (so the caller can show the download link) only when the running
    /// build is below the server's minimum version; otherwise null. Failures are swallowed.
    /// </summary>
    public static async Task<WinAppVersionPolicyDto> GetPolicyIfUpdateRequiredAsync()
    {
        try
        {
            string responseText = await Http.GetStringAsync("api/software-releases/policy");
            var policy = JsonSerializer.Deserialize<WinAppVersionPolicyDto>(responseText, JsonOptions);
            // A missing MinimumVersion or a JSON null body means no update is required.
            if (policy?.MinimumVersion == null)
            {
                return null;
            }

            // Version needs at least major.minor, so "2" fails to parse and no update is demanded.
            // Missing parts compare lower: minimum "1.4" is met by current "1.4.0", but "1.4.1" is
            // not.
            if (Version.TryParse(policy.MinimumVersion, out Version minimum)
                && Version.TryParse(CurrentVersion, out Version current)
                && current < minimum)
            {
                return policy;
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
