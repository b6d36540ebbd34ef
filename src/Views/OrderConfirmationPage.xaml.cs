/*
 * Shows the outcome of a verified order: identifiers, amount, optional delivery charge, tax
 * breakdown and purchased lines, all read once from the OrderResponseDto passed to the
 * constructor. The order ID and invoice number are kept in fields so the invoice button can later
 * pass them to InvoiceDownloadHelper.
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
    /// Display row bound by ItemsList; strings start empty so bindings never see null.
    /// </summary>
    public class OrderConfirmationLineItem
    {
        public string NameText { get; set; } = string.Empty;
        public string QuantityPriceText { get; set; } = string.Empty;
        public string TotalText { get; set; } = string.Empty;
    }

    public partial class OrderConfirmationPage : Page
    {
        /// <summary>
        /// When null, the invoice button does nothing.
        /// </summary>
        private readonly string? _orderId;
        private string? _invoiceNumber;

        public OrderConfirmationPage(OrderResponseDto result)
        {
            InitializeComponent();

            _orderId = result.OrderId;
            _invoiceNumber = result.InvoiceNumber;

            OrderIdText.Text = "Order #: " + result.OrderNumber;
            // An invoice number that isn't issued yet shows as "Pending".
            InvoiceText.Text = "Invoice #: " + (result.InvoiceNumber ?? "Pending");
            TransactionText.Text = "Transaction ID: " + result.TransactionReference;
            // E.g. Currency "INR" and Amount 1230 give "INR 1,230.00"; a missing amount shows "-".
            AmountText.Text = result.Amount.HasValue ? $"{result.Currency} {result.Amount:N2}" : "-";

            // The pattern is false for both null and zero, so the row only appears for a positive
            // charge.
            if (result.DeliveryChargeTotal is > 0)
            {
                DeliveryChargeAmountText.Text = $"{result.Currency} {result.DeliveryChargeTotal:N2}";
                DeliveryChargeRow.Visibility = Visibility.Visible;
            }

            // The tax section depends on TaxableAmount alone. Missing CGST, SGST or IGST parts
            // count as zero in the sum, and a missing rate simply drops the bracket.
            if (result.TaxableAmount.HasValue)
            {
                TaxableAmountText.Text = $"{result.Currency} {result.TaxableAmount:N2}";
                GstLabelText.Text = (result.IsInterState ? "IGST" : "CGST + SGST") +
                                    (result.GstRate.HasValue ? $" ({result.GstRate:0.##}%)" : "");
                var gstTotal = (result.CgstAmount ?? 0) + (result.SgstAmount ?? 0) + (result.IgstAmount ?? 0);
                GstAmountText.Text = $"{result.Currency} {gstTotal:N2}";
            }
            else
            {
                TaxableAmountText.Text = "-";
                GstRow.Visibility = Visibility.Collapsed;
            }

            // Line items always use the ₹ sign with two decimals, whatever Currency says.
            ItemsList.ItemsSource = result.Items.Select(i => new OrderConfirmationLineItem
            {
                NameText = i.ProductName + (i.SelectedOption == null ? "" : " (" + i.SelectedOption + ")"),
                QuantityPriceText = $"Qty {i.Quantity} × ₹{i.UnitPrice:N2}",
                TotalText = $"₹{i.TotalAmount:N2}"
            }).ToList();
        }

        private async void DownloadInvoice_Click(object sender, RoutedEventArgs e)
        {
            var orderId = _orderId;
            if (orderId == null) return;

            var user = SessionManager.CurrentUser;
            if (string.IsNullOrEmpty(user?.Token))
            {
                MessageBox.Show("Please sign in again to download this invoice.", "Session expired", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button stays disabled during the download so a second click can't start an
            // overlapping one.
            DownloadInvoiceButton.IsEnabled = false;
            await InvoiceDownloadHelper.DownloadOrderInvoiceAsync(user.Token, orderId, _invoiceNumber);
            DownloadInvoiceButton.IsEnabled = true;
        }

        private void ContinueShopping_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new ProductsPage());
        private void BackToDashboard_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new DashboardPage());
    }
}
