/*
 * Shows the signed-in user's purchase history in two tabs, subscription payments and product
 * orders, and fetches each one page of ten at a time from its own API client. The triggers are
 * page load, tab switch, filter apply or clear, and Previous or Next. Each one first updates the
 * shared page and filter fields, then calls the active tab's loader. A loader hides both grids,
 * shows loading text, disables paging and checks the session token before it awaits the request.
 * It then shows the grid, the empty message or the error, and derives the page count that drives
 * the indicator and buttons. Invoice buttons read their row from Tag and pass its ids to the
 * download helper.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views
{
    /// <summary>
    /// Row for the payments grid; date and amount arrive already formatted as text by
    /// ToDisplayItem, so the grid binds them directly.
    /// </summary>
    public class PaymentHistoryItem
    {
        public string PaymentId { get; set; } = string.Empty;
        public string CreatedAtText { get; set; } = string.Empty;
        public string PackageName { get; set; } = string.Empty;
        public string AmountText { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public bool HasInvoice { get; set; }
        public string? InvoiceNumber { get; set; }
    }

    /// <summary>
    /// Row for the orders grid, built by the MyOrderDto overload of ToDisplayItem.
    /// </summary>
    public class OrderHistoryItem
    {
        public string OrderId { get; set; } = string.Empty;
        public int OrderNumber { get; set; }
        public string? InvoiceNumber { get; set; }
        /// <summary>
        /// OrderNumber 42 displays as "#42".
        /// </summary>
        public string OrderIdText => $"#{OrderNumber}";
        /// <summary>
        /// A null, empty or whitespace invoice number displays as "-", so the column is never
        /// blank.
        /// </summary>
        public string InvoiceNumberText => string.IsNullOrWhiteSpace(InvoiceNumber) ? "-" : InvoiceNumber;
        public string CreatedAtText { get; set; } = string.Empty;
        public string ItemsSummary { get; set; } = string.Empty;
        public string AmountText { get; set; } = string.Empty;
        public string PaymentStatus { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// The order invoice button is enabled only when PaymentStatus is exactly "Completed"; the
        /// comparison is case-sensitive.
        /// </summary>
        public bool CanDownloadInvoice => PaymentStatus == "Completed";
    }

    public partial class PurchaseHistoryPage : Page
    {
        private const int PageSize = 10;
        /// <summary>
        /// A null IsChecked counts as the payments tab.
        /// </summary>
        private bool ShowingProducts => ProductsTabButton.IsChecked == true;

        // Shared paging/filter state across both tabs - tabs remember where the
        // user was in each list and any active date range applies to both.
        private int _paymentsPage = 1;
        /// <summary>
        /// Starting at 1 makes the indicator read "Page 1 of 1" before any response arrives.
        /// </summary>
        private int _paymentsTotalPages = 1;
        private int _ordersPage = 1;
        private int _ordersTotalPages = 1;
        /// <summary>
        /// These hold the range as last applied, not what the pickers currently show; editing a
        /// picker without Apply does not change what loads.
        /// </summary>
        private DateTime? _activeFrom;
        private DateTime? _activeTo;
        // Each load takes the next number. A response that arrives after a newer load began (the
        // other tab, a filter or a page) is dropped, so only the latest load fills the page.
        private int _loadNumber;

        public PurchaseHistoryPage()
        {
            InitializeComponent();
            // The first load waits for Loaded; Tab_Changed ignores events raised before then.
            Loaded += async (_, _) => await LoadActiveTabAsync();
        }

        private async Task LoadActiveTabAsync()
        {
            if (ShowingProducts)
            {
                await LoadOrdersAsync();
            }
            else
            {
                await LoadPaymentsAsync();
            }
        }

        private async Task LoadPaymentsAsync()
        {
            // The number is taken before any await, so any load started while this request is
            // pending makes this one stale.
            var loadNumber = ++_loadNumber;
            OrdersGrid.Visibility = Visibility.Collapsed;
            PaymentsGrid.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Collapsed;
            LoadingText.Text = "Loading purchase history...";
            LoadingText.Visibility = Visibility.Visible;
            // Paging stays disabled on every early return and on failure; only a successful load
            // re-enables it.
            SetPagingControlsEnabled(false);

            var user = SessionManager.CurrentUser;
            if (string.IsNullOrEmpty(user?.Token))
            {
                LoadingText.Text = "Please sign in again to view purchase history.";
                // Shows the stored page for the active tab even though nothing was fetched.
                UpdatePageIndicator();
                return;
            }

            // Short-circuit when the token is already known to be expired, so
            // we don't make a request that's guaranteed to 401.
            if (user.TokenExpiresAtUtc.HasValue && user.TokenExpiresAtUtc.Value <= DateTime.UtcNow)
            {
                LoadingText.Text = "Your session expired. Please sign out and sign back in to view purchase history.";
                UpdatePageIndicator();
                return;
            }

            // The filter and page are read at call time; changes made while the request is pending
            // are not part of this response.
            var result = await PaymentApiClient.GetMyPaymentsAsync(user.Token, _activeFrom, _activeTo, _paymentsPage, PageSize);
            if (loadNumber != _loadNumber) return;

            // Hidden here and shown again only if the request failed.
            LoadingText.Visibility = Visibility.Collapsed;

            if (!result.Succeeded || result.Data == null)
            {
                LoadingText.Text = result.ErrorMessage ?? "Could not load purchase history.";
                LoadingText.Visibility = Visibility.Visible;
                UpdatePageIndicator();
                return;
            }

            // Example: 23 payments give ceil(2.3) = 3 pages; a total of 0 still gives 1 page, so
            // the indicator reads "Page 1 of 1" and Next stays disabled.
            _paymentsTotalPages = result.Data.TotalCount == 0
                ? 1
                : (int)Math.Ceiling(result.Data.TotalCount / (double)PageSize);
            // If the total shrank below the current page, the page number is pulled back so the
            // indicator and buttons stay in range, and that last page is fetched, since the page
            // asked for lies past the end.
            if (_paymentsPage > _paymentsTotalPages)
            {
                _paymentsPage = _paymentsTotalPages;
                // The nested call takes its own load number and redoes the whole display, so this
                // call just returns afterwards.
                await LoadPaymentsAsync();
                return;
            }

            // The grid was already collapsed at the start of the load, so only the empty message
            // needs showing.
            if (result.Data.Items.Count == 0)
            {
                EmptyText.Text = "No subscription purchases yet. Once you buy a package, it'll show up here.";
                EmptyText.Visibility = Visibility.Visible;
            }
            else
            {
                // Materialized into a list, so the grid binds to a fixed snapshot of this page.
                PaymentsGrid.ItemsSource = result.Data.Items.Select(ToDisplayItem).ToList();
                PaymentsGrid.Visibility = Visibility.Visible;
            }

            UpdatePageIndicator();
            SetPagingControlsEnabled(true);
        }

        private async Task LoadOrdersAsync()
        {
            // Follows the same steps as LoadPaymentsAsync, but uses the orders page fields and
            // grid.
            var loadNumber = ++_loadNumber;
            PaymentsGrid.Visibility = Visibility.Collapsed;
            OrdersGrid.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Collapsed;
            LoadingText.Text = "Loading purchase history...";
            LoadingText.Visibility = Visibility.Visible;
            SetPagingControlsEnabled(false);

            var user = SessionManager.CurrentUser;
            if (string.IsNullOrEmpty(user?.Token))
            {
                LoadingText.Text = "Please sign in again to view purchase history.";
                UpdatePageIndicator();
                return;
            }

            // Uses the same shared date range as the payments tab.
            var result = await ProductsApiClient.GetMyOrdersAsync(user.Token, _activeFrom, _activeTo, _ordersPage, PageSize);
            if (loadNumber != _loadNumber) return;

            LoadingText.Visibility = Visibility.Collapsed;

            if (!result.Succeeded || result.Data == null)
            {
                LoadingText.Text = result.ErrorMessage ?? "Could not load purchase history.";
                LoadingText.Visibility = Visibility.Visible;
                UpdatePageIndicator();
                return;
            }

            // Example: 10 orders make 1 page and 11 orders make 2.
            _ordersTotalPages = result.Data.TotalCount == 0
                ? 1
                : (int)Math.Ceiling(result.Data.TotalCount / (double)PageSize);
            // Same clamp as for payments: a page number past the end is pulled back to the last
            // page, and that page is fetched.
            if (_ordersPage > _ordersTotalPages)
            {
                _ordersPage = _ordersTotalPages;
                await LoadOrdersAsync();
                return;
            }

            if (result.Data.Items.Count == 0)
            {
                EmptyText.Text = "No product orders yet. Once you buy a product, it'll show up here.";
                EmptyText.Visibility = Visibility.Visible;
            }
            else
            {
                OrdersGrid.ItemsSource = result.Data.Items.Select(ToDisplayItem).ToList();
                OrdersGrid.Visibility = Visibility.Visible;
            }

            UpdatePageIndicator();
            SetPagingControlsEnabled(true);
        }

        /// <summary>
        /// Reads whichever tab is checked now, so it reports the tab being loaded.
        /// </summary>
        private void UpdatePageIndicator()
        {
            var (page, total) = ShowingProducts
                ? (_ordersPage, _ordersTotalPages)
                : (_paymentsPage, _paymentsTotalPages);
            PageIndicatorText.Text = $"Page {page} of {total}";
        }

        /// <summary>
        /// Passing false disables both buttons. Passing true enables Previous past page 1 and Next
        /// before the last page; on page 3 of 3 only Previous is enabled.
        /// </summary>
        private void SetPagingControlsEnabled(bool loaded)
        {
            var (page, total) = ShowingProducts
                ? (_ordersPage, _ordersTotalPages)
                : (_paymentsPage, _paymentsTotalPages);
            PreviousPageButton.IsEnabled = loaded && page > 1;
            NextPageButton.IsEnabled = loaded && page < total;
        }

        private async void Tab_Changed(object sender, RoutedEventArgs e)
        {
            // Skips events raised before Loaded, since the Loaded handler does the first load.
            if (!IsLoaded)
            {
                return;
            }

            await LoadActiveTabAsync();
        }

        private async void ApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            var from = FromDatePicker.SelectedDate;
            var to = ToDatePicker.SelectedDate;
            // Only .Date is compared, so time parts are ignored; a range open at one end passes,
            // and equal dates are allowed.
            if (from.HasValue && to.HasValue && from.Value.Date > to.Value.Date)
            {
                MessageBox.Show("The 'From' date must be on or before the 'To' date.", "Invalid range", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _activeFrom = from;
            _activeTo = to;
            // Both tabs go back to page 1 because the range is shared, and their old page numbers
            // may not exist under the new filter.
            _paymentsPage = 1;
            _ordersPage = 1;
            await LoadActiveTabAsync();
        }

        private async void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Clears both the pickers and the applied range, so the next loads are unfiltered.
            FromDatePicker.SelectedDate = null;
            ToDatePicker.SelectedDate = null;
            _activeFrom = null;
            _activeTo = null;
            _paymentsPage = 1;
            _ordersPage = 1;
            await LoadActiveTabAsync();
        }

        private async void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            if (ShowingProducts)
            {
                // Mirrors the button-enable rule, so a click on page 1 does nothing.
                if (_ordersPage <= 1) return;
                _ordersPage--;
                await LoadOrdersAsync();
            }
            else
            {
                if (_paymentsPage <= 1) return;
                _paymentsPage--;
                await LoadPaymentsAsync();
            }
        }

        private async void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (ShowingProducts)
            {
                // Mirrors the button-enable rule, so a click on the last known page does nothing.
                if (_ordersPage >= _ordersTotalPages) return;
                _ordersPage++;
                await LoadOrdersAsync();
            }
            else
            {
                if (_paymentsPage >= _paymentsTotalPages) return;
                _paymentsPage++;
                await LoadPaymentsAsync();
            }
        }

        private async void DownloadInvoice_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the row it belongs to; any other sender is ignored.
            if (sender is not FrameworkElement element || element.Tag is not PaymentHistoryItem item)
                return;

            var user = SessionManager.CurrentUser;
            if (string.IsNullOrEmpty(user?.Token))
            {
                MessageBox.Show("Please sign in again to download this invoice.", "Session expired", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Passes the payment id, not a display field, together with the invoice number shown
            // in the row.
            await InvoiceDownloadHelper.DownloadAsync(user.Token, item.PaymentId, item.InvoiceNumber);
        }

        private async void DownloadOrderInvoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not OrderHistoryItem item)
                return;

            var user = SessionManager.CurrentUser;
            if (string.IsNullOrEmpty(user?.Token))
            {
                MessageBox.Show("Please sign in again to download this invoice.", "Session expired", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Uses OrderId, not the OrderNumber shown as "#n".
            await InvoiceDownloadHelper.DownloadOrderInvoiceAsync(user.Token, item.OrderId, item.InvoiceNumber);
        }

        /// <summary>
        /// The date becomes local time as two-digit day, short month, year and 12-hour clock; the
        /// amount becomes "&lt;Currency&gt; 1,234.50", with grouping from the current culture.
        /// </summary>
        private static PaymentHistoryItem ToDisplayItem(PaymentDto dto) => new PaymentHistoryItem
        {
            PaymentId = dto.Id,
            CreatedAtText = dto.CreatedAtUtc.ToLocalTime().ToString("dd MMM yyyy, h:mm tt"),
            PackageName = dto.PackageName,
            AmountText = $"{dto.Currency} {dto.Amount:N2}",
            Status = dto.Status,
            HasInvoice = dto.HasInvoice,
            InvoiceNumber = dto.InvoiceNumber
        };

        /// <summary>
        /// Items are joined as "Name x2, Other x1"; the amount always carries the rupee sign,
        /// whatever the order's currency.
        /// </summary>
        private static OrderHistoryItem ToDisplayItem(MyOrderDto dto) => new OrderHistoryItem
        {
            OrderId = dto.Id,
            OrderNumber = dto.OrderNumber,
            CreatedAtText = dto.CreatedAtUtc.ToLocalTime().ToString("dd MMM yyyy, h:mm tt"),
            ItemsSummary = string.Join(", ", dto.Items.Select(i => $"{i.ProductName} x{i.Quantity}")),
            AmountText = $"₹{dto.TotalAmount:N2}",
            PaymentStatus = dto.PaymentStatus,
            Status = dto.Status,
            InvoiceNumber = dto.InvoiceNumber
        };

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the page is not hosted in a navigation container.
            NavigationService?.GoBack();
        }
    }
}
