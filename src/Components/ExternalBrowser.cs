using System.Diagnostics;

namespace NorroRex.Components;

public static class ExternalBrowser
{
    /// <summary>
    /// Opens a link (or a file) with its default program. Errors reach the caller.
    /// </summary>
    public static void Open(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
