using System.Windows;

namespace NorroRex.Views;

/// <summary>
/// Asks the user whether to renew. Returns true when they pick renew and
/// false when they close it.
/// </summary>
public partial class SubscriptionExpiredWindow : Window
{
    /// <summary>
    /// The defaults fit the ended-subscription case. Callers can reuse the dialog with another
    /// title and button text.
    /// </summary>
    public SubscriptionExpiredWindow(string message, string title = "Your subscription has ended", string actionButtonText = "Renew")
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        ActionButton.Content = actionButtonText;
    }

    private void Renew_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult only works when the window was opened with ShowDialog. Otherwise it
        // throws InvalidOperationException.
        DialogResult = true;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
