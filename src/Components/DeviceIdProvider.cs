using System.IO;

namespace NorroRex.Components;

/// <summary>
/// A stable id for this install: made once and kept in the app's data folder, beside the saved
/// session.
/// </summary>
public static class DeviceIdProvider
{
    private static readonly string IdFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvreZo", "device-id");

    public static string GetDeviceId()
    {
        try
        {
            if (File.Exists(IdFile))
            {
                var saved = File.ReadAllText(IdFile).Trim();
                if (saved.Length > 0)
                {
                    return saved;
                }
            }

            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(IdFile)!);
            File.WriteAllText(IdFile, id);
            return id;
        }
        catch (IOException)
        {
            // An unwritable folder still signs in, as a new device each run.
            return Guid.NewGuid().ToString("N");
        }
    }
}
