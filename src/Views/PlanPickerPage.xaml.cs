/*
 * Builds the plan picker in one of two modes chosen by the string passed in. In "renew" mode it
 * shows only the package matching the user's active subscription, and in any other mode it lists
 * every display row of every package. The constructor sets the heading texts for the mode and
 * leaves fetching to the Loaded event. LoadAsync then checks the session token, fetches packages
 * (and, when renewing, the subscription) and fills PlansList with cards built by BuildCardItem.
 * Clicking a card's button or image reads the PlanCardItem from the element's Tag and opens
 * checkout with the same mode.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using NorroRex.Models;
using NorroRex.Services;
using NorroRex.Views;

namespace NorroRex.Views
{
    /// <summary>
    /// Shows the user the subscription plans they can renew or upgrade to.
    /// </summary>
    public partial class PlanPickerPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Only the exact literal "renew" selects renew behaviour; every other value, including
        /// "upgrade", takes the upgrade path. It is also passed on to PlanCheckoutPage.
        /// </summary>
        private readonly string _mode;

        public PlanPickerPage(string mode)
        {
            InitializeComponent();
            _mode = mode;

            if (_mode == "renew")
            {
                TitleText.Text = "Renew Plan";
                SubtitleText.Text = "Quickly renew your current subscription";
                // Only renew mode sets the empty-state text here; upgrade mode sets its own text
                // in LoadAsync when no packages come back.
                EmptyStateText.Text = "You don't have an active subscription to renew.";
            }
            else
            {
                TitleText.Text = "Upgrade Plan";
                SubtitleText.Text = "Pick the plan that fits you best";
            }

            // Loading waits for Loaded rather than running in the constructor, which cannot await.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            var user = SessionManager.CurrentUser;
            // A missing user and an empty token both stop here; LoadingText stays visible with
            // this message and no list is shown.
            if (string.IsNullOrEmpty(user?.Token))
            {
                LoadingText.Text = "Please sign in again to view plans.";
                return;
            }

            var packagesResult = await PurchaseApiClient.GetPackagesAsync();
            if (!packagesResult.Succeeded || packagesResult.Data == null)
            {
                // Prefers the API's own error text when it supplied one.
                LoadingText.Text = packagesResult.ErrorMessage ?? "Unable to load plans right now.";
                return;
            }

            var packages = packagesResult.Data;

            if (_mode == "renew")
            {
                var subResult = await PaymentApiClient.GetMySubscriptionAsync(user.Token);
                // A failed call, missing data or an inactive subscription all leave
                // currentPackageId null, which leads to the empty state below.
                var currentPackageId = subResult.Succeeded && subResult.Data != null && subResult.Data.HasActiveSubscription
                    ? subResult.Data.PackageId : null;

                // If the subscribed package is no longer among the fetched packages,
                // FirstOrDefault gives null and the empty state shows as well.
                var packageToRenew = currentPackageId != null
                    ? packages.FirstOrDefault(p => p.Id == currentPackageId)
                    : null;

                LoadingText.Visibility = Visibility.Collapsed;
                if (packageToRenew == null)
                {
                    // The Browse Plans button stays visible on this path, offering the way to the
                    // upgrade list.
                    EmptyStatePanel.Visibility = Visibility.Visible;
                    return;
                }

                // AsDisplayRows can yield several rows for the one package; each becomes its own
                // card carrying the current-plan badge.
                PlansList.ItemsSource = packageToRenew.AsDisplayRows().Select(row => BuildCardItem(row, "Your Current Plan", "Renew Now")).ToList();
                PlansScroll.Visibility = Visibility.Visible;
            }
            else
            {
                LoadingText.Visibility = Visibility.Collapsed;
                if (packages.Count == 0)
                {
                    EmptyStateText.Text = "No plans are available right now. Please check back later.";
                    // With nothing to list, the button that opens the upgrade list is hidden,
                    // since this page already is that list.
                    BrowsePlansButton.Visibility = Visibility.Collapsed;
                    EmptyStatePanel.Visibility = Visibility.Visible;
                    return;
                }

                // Flattens every package's rows into one card list in package order; the empty
                // badge string makes BuildCardItem hide the badge.
                PlansList.ItemsSource = packages
                    .SelectMany(p => p.AsDisplayRows())
                    .Select(row => BuildCardItem(row, string.Empty, "Select Plan"))
                    .ToList();

                PlansScroll.Visibility = Visibility.Visible;
            }
        }

        private static PlanCardItem BuildCardItem(PackageDisplayRow row, string badge, string buttonText)
        {
            // A package with no images gets a null URL, which shows the placeholder instead of the
            // image.
            var firstImageUrl = row.Package.ImageUrls.Count > 0 ? row.Package.ImageUrls[0] : null;

            // PriceText uses N0, so no decimals and the current culture's grouping: 1499 shows as
            // ₹1,499 under a culture that groups by thousands. A null DurationInDays is shown as a
            // one-time payment.
            return new PlanCardItem
            {
                PackageId = row.Package.Id,
                SelectedOption = row.OptionName,
                Name = row.DisplayName,
                ImageUrl = firstImageUrl,
                ImageVisibility = firstImageUrl != null ? Visibility.Visible : Visibility.Collapsed,
                NoImageVisibility = firstImageUrl != null ? Visibility.Collapsed : Visibility.Visible,
                PriceText = $"₹{row.EffectivePrice:N0}",
                DurationText = row.DurationInDays.HasValue
                    ? $"Valid for {row.DurationInDays} days"
                    : "One-time payment - never expires",
                ButtonText = buttonText,
                Badge = badge,
                BadgeVisibility = string.IsNullOrEmpty(badge) ? Visibility.Collapsed : Visibility.Visible,
            };
        }

        private void SelectPlan_Click(object sender, RoutedEventArgs e)
        {
            // Only a sender whose Tag holds a PlanCardItem navigates; any other sender or Tag is
            // ignored.
            if ((sender as System.Windows.Controls.Button)?.Tag is PlanCardItem item)
                NavigateToCheckout(item);
        }

        // Alternate entry point for clicking the plan's image itself.
        private void PlanImage_Click(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.Tag is PlanCardItem item)
                NavigateToCheckout(item);
        }

        private void NavigateToCheckout(PlanCardItem item)
        {
            // NavigationService is null when the page has no navigation host, and then the click
            // does nothing. The mode and chosen option travel with the package id so checkout
            // knows what is being bought and how.
            NavigationService?.Navigate(new PlanCheckoutPage(item.PackageId, _mode, item.SelectedOption));
        }

        private void BrowsePlans_Click(object sender, RoutedEventArgs e)
        {
            // Opens a fresh picker in upgrade mode rather than switching this page's mode in
            // place.
            NavigationService?.Navigate(new PlanPickerPage("upgrade"));
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }
    }
}
