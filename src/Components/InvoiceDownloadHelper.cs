/*
 * Fetches an invoice PDF for either a payment or an order through the matching API client, then
 * passes the bytes to one shared step that saves and opens them. When no invoice number is known,
 * the file name is built from the record's id. SaveAndOpen sanitises that name, writes the file
 * into the Downloads folder and opens it with its default program.
 */
using System.IO;
using System.Windows;
using NorroRex.Services;

namespace NorroRex.Components;

/// <summary>
/// Fetches an invoice PDF, saves it in the Downloads folder under its invoice number and opens it.
/// Any failure is shown to the user rather than thrown.
/// </summary>
public static class InvoiceDownloadHelper
{
    /// <summary>
    /// With no invoice number, payment "p42" is saved as "invoice-p42.pdf"; the order method below
    /// uses the prefix "order-invoice-" instead.
    /// </summary>
    public static async Task DownloadAsync(string bearerToken, string paymentId, string? invoiceNumber) =>
        SaveAndOpen(await PaymentApiClient.GetInvoicePdfAsync(bearerToken, paymentId), invoiceNumber ?? "invoice-" + paymentId);

    public static async Task DownloadOrderInvoiceAsync(string bearerToken, string orderId, string? invoiceNumber) =>
        SaveAndOpen(await ProductsApiClient.GetOrderInvoicePdfAsync(bearerToken, orderId), invoiceNumber ?? "order-invoice-" + orderId);

    /// <summary>
    /// Both public methods end here. Every outcome is reported in a message box or by the opened
    /// file, so callers only await the task.
    /// </summary>
    private static void SaveAndOpen(ApiResult<byte[]> result, string name)
    {
        // A 2xx reply with no body also stops here. Because ErrorMessage is null then, the generic
        // text is shown.
        if (!result.Succeeded || result.Data == null)
        {
            MessageBox.Show(result.ErrorMessage ?? "Couldn't download the invoice.", "Invoice download failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Splitting on invalid file-name characters and joining the pieces drops those
            // characters, so "INV/07" becomes "INV07".
            var safeName = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
            var path = Path.Combine(DownloadFolderProvider.GetFolder(), safeName + ".pdf");
            // A file with the same name is overwritten, so downloading an invoice again replaces
            // the earlier copy.
            File.WriteAllBytes(path, result.Data);
            ExternalBrowser.Open(path);
        }
        catch (Exception ex)
        {
            // This catches failures from making the folder, writing the file and starting the
            // viewer alike.
            MessageBox.Show("Couldn't save or open the invoice: " + ex.Message, "Invoice download failed",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
