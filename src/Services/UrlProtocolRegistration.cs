/*
 * Registers a custom URL scheme for the current user, so links that use it launch this executable
 * with the full link as its argument.
 */
using Microsoft.Win32;

namespace NorroRex.Services;

public static class UrlProtocolRegistration
{
    public const string Scheme = "evrezo";

    public static void RegisterCurrentExe()
    {
        try
        {
            string? exePath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                return;

            using RegistryKey root = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{Scheme}")!;
            root.SetValue(string.Empty, "URL:EVREZO 3.0");
            root.SetValue("URL Protocol", string.Empty);

            using RegistryKey defaultIcon = root.CreateSubKey("DefaultIcon")!;
            defaultIcon.SetValue(string.Empty, $"\"{exePath}\",0");

            using RegistryKey command = root.CreateSubKey(@"shell\open\command")!;
            // %1 is replaced by the clicked link, and the quotes keep paths and links that contain
            // spaces intact.
            command.SetValue(string.Empty, $"\"{exePath}\" \"%1\"");
        }
        catch
        {
        }
    }
}
