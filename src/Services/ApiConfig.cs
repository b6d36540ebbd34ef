/*
 * Resolves the API and web base URLs once, at class initialization, from appsettings.json beside
 * the executable, falling back to localhost defaults.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NorroRex.Services;

public static class ApiConfig
{
    private const string DefaultBaseUrl = "http://localhost:5281/";
    private const string DefaultWebBaseUrl = "http://localhost:5042/";

    private static string LoadUrl(string propertyName, string defaultUrl)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                // Comments are skipped so a commented settings file still parses.
                using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                });

                if (doc.RootElement.TryGetProperty(propertyName, out var prop))
                {
                    var value = prop.GetString();
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.EndsWith('/') ? value : value + "/";
                    }
                }
            }
        }
        catch (Exception)
        {
        }

        return defaultUrl;
    }

    /// <summary>
    /// Each field reads and parses the file separately.
    /// </summary>
    public static readonly string BaseUrl = LoadUrl("ApiBaseUrl", DefaultBaseUrl);

    /// <summary>Base URL of the hosted web site.</summary>
    public static readonly string WebBaseUrl = LoadUrl("WebBaseUrl", DefaultWebBaseUrl);
}
