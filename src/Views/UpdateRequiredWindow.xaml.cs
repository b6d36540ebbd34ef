/*
 * Tells the user their app version is no longer supported and names the version to download.
 * Download opens a link in the external browser and then closes the window, even if opening the
 * link failed. Exit just closes it.
 */
using System.Windows;
using NorroRex.Services;

namespace NorroRex.Views;

public partial class UpdateRequiredWindow : Window
{
    private readonly string _downloadUrl;

    public UpdateRequiredWindow(WinAppVersionPolicyDto policy)
    {
        InitializeComponent();

        // When the policy gives no link, "Download" is resolved against the web base URL. If the
        // base ends in a slash this appends a segment; otherwise it replaces the last path
        // segment.
        _downloadUrl = string.IsNullOrWhiteSpace(policy.LatestDownloadUrl)
            ? new Uri(new Uri(ApiConfig.WebBaseUrl), "Download").ToString()
            : policy.LatestDownloadUrl;

        // If no latest version is given, the minimum supported version is named instead.
        var latest = policy.LatestVersion ?? policy.MinimumVersion;
        MessageText.Text = $"You're using version {AppVersionPolicyClient.CurrentVersion}, which is no longer supported. " +
                           $"Download version {latest}, extract it and open the new app to keep printing. You'll need to sign in again once.";
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ExternalBrowser.Open(_downloadUrl);
        }
        catch (Exception ex)
        {
            // The fallback message tells the user to open the download page themselves; the window
            // still closes afterwards.
            System.Windows.MessageBox.Show(
                $"Couldn't open the download link ({ex.Message}). Please visit {ApiConfig.WebBaseUrl}Download to get the latest version.",
                "Update required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();
}
