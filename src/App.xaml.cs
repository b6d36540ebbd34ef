using System.Windows;
using NorroRex.Models;
using NorroRex.Services;
using NorroRex.Views;

namespace NorroRex;

public partial class App : Application
{
    /// <summary>
    /// Registers the link scheme, stops at the update window when the server requires a newer
    /// version, and otherwise opens the dashboard for a saved, unexpired session or the sign-in page.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        UrlProtocolRegistration.RegisterCurrentExe();

        var policy = await AppVersionPolicyClient.GetPolicyIfUpdateRequiredAsync();
        if (policy != null)
        {
            new UpdateRequiredWindow(policy).ShowDialog();
            Shutdown();
            return;
        }

        SessionManager.LoadSessionFromDisk();
        // LoadSessionFromDisk does not check token expiry, so an expired session is cleared here.
        if (SessionManager.CurrentUser?.TokenExpiresAtUtc <= DateTime.UtcNow)
        {
            SessionManager.ClearSession();
        }
        var window = new MainWindow();
        MainWindow = window;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.MainFrame.Navigate(SessionManager.CurrentUser != null ? new DashboardPage() : new LoginPage());
        window.Show();
    }
}
