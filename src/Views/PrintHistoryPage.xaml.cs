/*
 * Shows the signed-in user's print jobs ten at a time, optionally filtered by a date range. Page
 * load, applying or clearing the filter, and Previous and Next all update the shared range and
 * page fields and then call LoadHistoryAsync. That method checks the session and fetches one page
 * from PrintJobApiClient. It then recomputes the page count and fills the grid with rows made by
 * ToDisplayItem. Paging buttons are disabled while a load runs and are re-enabled only after a
 * successful one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorroRex.Models;
using NorroRex.Services;

namespace NorroRex.Views
{
    /// <summary>
    /// Display-ready row for the history grid, holding preformatted text and counts filled in by
    /// ToDisplayItem.
    /// </summary>
    public class PrintJobHistoryItem
    {
        public string CreatedAtText { get; set; } = string.Empty;
        public string CardFormatText { get; set; } = string.Empty;
        public string PrinterTypeText { get; set; } = string.Empty;
        public int CardsPrinted { get; set; }
        public int PagesPrinted { get; set; }
        /// <summary>
        /// Unlike its neighbours it has no empty default and holds whatever FormatBreakdown the API
        /// sent.
        /// </summary>
        public string FormatBreakdownText { get; set; }
        public string CardsPerSheetText { get; set; } = string.Empty;
        public string PrinterName { get; set; } = string.Empty;
        public string SourceFileNames { get; set; } = string.Empty;
    }

    public partial class PrintHistoryPage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Sent to the API as the page size and used to derive the page count.
        /// </summary>
        private const int PageSize = 10;

        // What the last successful load filtered by, and which page is
        // currently showing - the Previous/Next buttons page through the same
        // filtered set without re-reading what's been typed in the pickers.
        private DateTime? _activeFrom;
        private DateTime? _activeTo;
        /// <summary>
        /// Pages are 1-based and passed to the API as is.
        /// </summary>
        private int _currentPage = 1;
        /// <summary>
        /// Never drops below 1, even with no jobs, so the indicator reads Page 1 of 1.
        /// </summary>
        private int _totalPages = 1;
        // Each load takes the next number. A response that arrives after a newer load began (a
        // filter, a clear or a page) is dropped, so only the latest load fills the page.
        private int _loadNumber;

        public PrintHistoryPage()
        {
            InitializeComponent();
            Loaded += async (_, _) => await LoadHistoryAsync();
        }

        private async System.Threading.Tasks.Task LoadHistoryAsync()
        {
            // Taken before the first await, so the check after the fetch can see whether another
            // load started meanwhile.
            var loadNumber = ++_loadNumber;
            // Hides the previous results and disables paging while the request is in flight, so
            // Previous and Next cannot move the page mid-load.
            PrintJobsGrid.Visibility = Visibility.Collapsed;
            EmptyText.Visibility = Visibility.Collapsed;
            LoadingText.Text = "Loading print history...";
            LoadingText.Visibility = Visibility.Visible;
            SetPagingControlsEnabled(false);

            var user = SessionManager.CurrentUser;
            if (string.IsNullOrEmpty(user?.Token))
            {
                LoadingText.Text = "Please sign in again to view print history.";
                // Paging stays disabled on this path because SetPagingControlsEnabled(false)
                // already ran.
                UpdatePageIndicator();
                return;
            }

            // Expiry is checked locally against UTC before any request; a token with no expiry
            // time is treated as still valid.
            if (user.TokenExpiresAtUtc.HasValue && user.TokenExpiresAtUtc.Value <= DateTime.UtcNow)
            {
                LoadingText.Text = "Your session expired. Please sign out and sign back in to view print history.";
                UpdatePageIndicator();
                return;
            }

            var result = await PrintJobApiClient.GetMyPrintJobsAsync(user.Token, _activeFrom, _activeTo, _currentPage, PageSize);
            // A stale response returns without touching any control, leaving the UI to the newer
            // load.
            if (loadNumber != _loadNumber) return;

            LoadingText.Visibility = Visibility.Collapsed;
            // On failure the grid stays hidden and paging stays disabled until a later load
            // succeeds.
            if (!result.Succeeded || result.Data == null)
            {
                LoadingText.Text = result.ErrorMessage ?? "Could not load print history.";
                LoadingText.Visibility = Visibility.Visible;
                UpdatePageIndicator();
                return;
            }

            var data = result.Data;
            // For example, 25 jobs give Ceiling(2.5) = 3 pages, exactly 20 give 2, and zero jobs
            // give 1.
            _totalPages = data.TotalCount == 0 ? 1 : (int)Math.Ceiling(data.TotalCount / (double)PageSize);
            // Keeps the indicator and buttons in range when the total shrank since the previous
            // load, and fetches that last page, since the page asked for lies past the end.
            if (_currentPage > _totalPages)
            {
                _currentPage = _totalPages;
                // The nested call takes a new load number, and this call then ends, so only the
                // clamped page's data reaches the grid.
                await LoadHistoryAsync();
                return;
            }

            if (data.Items.Count == 0)
            {
                // The grid keeps its earlier ItemsSource but stays collapsed, so only the empty
                // message is seen.
                EmptyText.Visibility = Visibility.Visible;
            }
            else
            {
                PrintJobsGrid.ItemsSource = data.Items.Select(ToDisplayItem).ToList();
                PrintJobsGrid.Visibility = Visibility.Visible;
            }

            UpdatePageIndicator();
            SetPagingControlsEnabled(true);
        }

        private void UpdatePageIndicator()
        {
            PageIndicatorText.Text = $"Page {_currentPage} of {_totalPages}";
        }

        private void SetPagingControlsEnabled(bool loaded)
        {
            // Previous needs a page before the current one and Next a page after it; both are off
            // whenever loaded is false.
            PreviousPageButton.IsEnabled = loaded && _currentPage > 1;
            NextPageButton.IsEnabled = loaded && _currentPage < _totalPages;
        }

        private async void ApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            var from = FromDatePicker.SelectedDate;
            var to = ToDatePicker.SelectedDate;

            // Compares dates only, so the same day in both pickers is allowed; either side may be
            // left empty for an open-ended range.
            if (from.HasValue && to.HasValue && from.Value.Date > to.Value.Date)
            {
                System.Windows.MessageBox.Show(
                    "The 'From' date must be on or before the 'To' date.",
                    "Invalid range",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // The range becomes active only after it passes validation, and a new filter restarts
            // at page 1 because the old page may lie past the end of the new results.
            _activeFrom = from;
            _activeTo = to;
            _currentPage = 1;
            await LoadHistoryAsync();
        }

        private async void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            // Clears both the pickers and the active range, so later paging runs without a filter.
            FromDatePicker.SelectedDate = null;
            ToDatePicker.SelectedDate = null;
            _activeFrom = null;
            _activeTo = null;
            _currentPage = 1;
            await LoadHistoryAsync();
        }

        private async void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            // The bounds check keeps the page at 1 or above even if this handler runs when there
            // is no earlier page.
            if (_currentPage > 1)
            {
                _currentPage--;
                await LoadHistoryAsync();
            }
        }

        private async void NextPage_Click(object sender, RoutedEventArgs e)
        {
            // Likewise stops Next from asking for a page past the last known one.
            if (_currentPage < _totalPages)
            {
                _currentPage++;
                await LoadHistoryAsync();
            }
        }

        // The API hands back raw enum ids; translate them to the
        // human-readable names the app shows to the user.
        private static PrintJobHistoryItem ToDisplayItem(PrintJobDto dto)
        {
            string? displayName;
            // A format with no catalog entry is shown by its raw API value.
            var cardFormatText = CardFormatCatalog.ApiToDisplayName.TryGetValue(dto.CardFormat, out displayName)
                ? displayName
                : dto.CardFormat;

            return new PrintJobHistoryItem
            {
                CreatedAtText = dto.CreatedAtUtc.ToLocalTime().ToString("dd MMM yyyy, h:mm tt"),
                CardFormatText = cardFormatText,
                PrinterTypeText = dto.PrinterType switch
                {
                    "A4" => "A4 Size",
                    "FourBySix" => "4X6 Print",
                    _ => "EPSON Card",
                },
                CardsPrinted = dto.CardsPrinted,
                PagesPrinted = dto.PagesPrinted,
                FormatBreakdownText = dto.FormatBreakdown,
                CardsPerSheetText = dto.CardsPerSheet?.ToString() ?? "-",
                PrinterName = dto.PrinterName,
                SourceFileNames = dto.SourceFileNames,
            };
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }
    }
}
