// Stand-in for the back end's invoice maker: a one-page PDF (PDFsharp) computed from the purchase.
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace NorroRex.ApiServer;

public static class InvoicePdf
{
    static InvoicePdf()
    {
        GlobalFontSettings.FontResolver ??= new SystemFontResolver();
    }

    public static byte[] Create(Account account, Purchase purchase)
    {
        using var document = new PdfDocument();
        document.Info.Title = "Invoice " + purchase.InvoiceNumber;
        var page = document.AddPage();
        using (var gfx = XGraphics.FromPdfPage(page))
        {
            var title = new XFont("Invoice", 18);
            var body = new XFont("Invoice", 11);
            double y = 60;
            void Line(string text, XFont font)
            {
                gfx.DrawString(text, font, XBrushes.Black, new XPoint(50, y));
                y += font.Size + 8;
            }

            Line("Tax Invoice " + purchase.InvoiceNumber, title);
            Line("Date: " + purchase.CreatedAtUtc.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), body);
            Line("Billed to: " + account.FullName + ", " + account.Email + ", " + account.PhoneNumber, body);
            Line("Transaction: " + purchase.TransactionReference, body);
            y += 10;
            if (purchase.Order != null)
            {
                foreach (var item in purchase.Order.Items)
                    Line($"{item.ProductName}{(item.SelectedOption == null ? "" : " (" + item.SelectedOption + ")")}  x{item.Quantity}  @ INR {item.UnitPrice:N2}  = INR {item.TotalAmount:N2}", body);
                Line($"Taxable amount: INR {purchase.Order.TaxableAmount:N2}", body);
                Line(purchase.Order.IsInterState
                    ? $"IGST ({purchase.Order.GstRate:0.##}%): INR {purchase.Order.IgstAmount:N2}"
                    : $"CGST + SGST ({purchase.Order.GstRate:0.##}%): INR {purchase.Order.CgstAmount:N2} + INR {purchase.Order.SgstAmount:N2}", body);
                Line($"Delivery: INR {purchase.Order.DeliveryChargeTotal:N2}", body);
            }
            else
            {
                Line(purchase.Description, body);
            }
            if (purchase.WalletCredit > 0) Line($"Wallet credit applied: INR {purchase.WalletCredit:N2}", body);
            Line($"Amount paid: INR {purchase.Amount:N2}", title);
        }

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Serves every family from one system sans font (DejaVu on Linux, Arial on Windows).</summary>
    private sealed class SystemFontResolver : IFontResolver
    {
        private static readonly string[] Candidates =
        {
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf"),
        };

        /// <summary>
        /// Family, bold and italic are ignored and one face is named for every request, so the
        /// 18-point and 11-point fonts in Create differ only in size.
        /// </summary>
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new("standin-sans");

        /// <summary>
        /// The first candidate file that exists is read. With neither present, First throws and
        /// invoice creation fails.
        /// </summary>
        public byte[] GetFont(string faceName) => File.ReadAllBytes(Candidates.First(File.Exists));
    }
}
