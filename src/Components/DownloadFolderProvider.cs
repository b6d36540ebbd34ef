using System.IO;

namespace NorroRex.Components;

public static class DownloadFolderProvider
{
    /// <summary>The user's Downloads folder, made if it is missing.</summary>
    public static string GetFolder()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(folder);
        return folder;
    }
}
