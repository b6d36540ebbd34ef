/*
 * Keeps the signed-in user in memory and can persist it as JSON in a per-user application-data
 * folder so a later launch can restore it. Each user that is set is stamped with the running
 * assembly's three-part version, and LoadSessionFromDisk restores a stored session only when that
 * stamp matches, deleting it otherwise. File errors are swallowed throughout, so a failed save,
 * load or delete leaves the in-memory state as it is.
 */
using System.Text.Json;

namespace NorroRex.Models
{
    public class User
    {
        public string? Username { get; set; }
        public string? FullName { get; set; }
        public string? Token { get; set; }
        public DateTime? TokenExpiresAtUtc { get; set; }
        public string? AppVersion { get; set; }
    }

    public static class SessionManager
    {
        public static User? CurrentUser { get; private set; }

        private static string? CurrentAppVersion =>
            typeof(SessionManager).Assembly.GetName().Version?.ToString(3);

        public static void SetCurrentUser(User user, bool persist = false)
        {
            user.AppVersion = CurrentAppVersion;
            CurrentUser = user;
            if (persist)
                SaveSessionToDisk(user);
            else
                TryDeleteSessionFile();
        }

        public static void ClearSession()
        {
            CurrentUser = null;
            TryDeleteSessionFile();
        }

        public static void LoadSessionFromDisk()
        {
            try
            {
                if (!File.Exists(SessionFile))
                {
                    return;
                }

                var json = File.ReadAllText(SessionFile);
                var user = JsonSerializer.Deserialize<User>(json);

                // A missing version stamp on disk matches only when the running assembly also has
                // none.
                if (user != null && user.AppVersion == CurrentAppVersion)
                {
                    CurrentUser = user;
                }
                else
                {
                    TryDeleteSessionFile();
                }
            }
            catch
            {
                // If reading fails, keep CurrentUser null then
            }
        }

        private static readonly string AppFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "EvreZo");

        private static readonly string SessionFile = Path.Combine(AppFolder, "session.json");

        private static void SaveSessionToDisk(User user)
        {
            try
            {
                if (!Directory.Exists(AppFolder))
                {
                    Directory.CreateDirectory(AppFolder);
                }

                var json = JsonSerializer.Serialize(user);
                File.WriteAllText(SessionFile, json);
            }
            catch
            {
                // Ignore file write errors
            }
        }

        private static void TryDeleteSessionFile()
        {
            try
            {
                if (File.Exists(SessionFile))
                {
                    File.Delete(SessionFile);
                }
            }
            catch
            {
                // Ignore file deletion errors
            }
        }
    }
}
