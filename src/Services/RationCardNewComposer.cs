/*
 * Each face loads its background, draws it into a DrawingVisual at its pixel size, and lays text
 * over it with RationCardComposer's DrawText, fonts and brushes, imported through using static.
 * The visual is then rendered to a bitmap of the background's size. The front has fixed label
 * lines plus numbered member rows. The back stacks a variable number of address lines and then
 * prints the card number in a fixed spot.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static NorroRex.Services.RationCardComposer;

namespace NorroRex.Services
{
    /// <summary>
    /// Composes the "TG Ration Card(New)" faces in RationCardComposer's manner, with its drawing
    /// helpers: the front carries the card's details and family members, the back the residential
    /// address the user typed into RationCardNewDetailsWindow, with the card's district. Positions
    /// are template pixels of the 1011 x 638 background at 300 DPI.
    /// </summary>
    public static class RationCardNewComposer
    {
        /// <summary>
        /// These paths are handed to CardImageCompositor.LoadBackground.
        /// </summary>
        private const string FrontResourcePath = "Resources/images/backgrounds/rationcardnew-front.jpeg";
        private const string BackResourcePath = "Resources/images/backgrounds/rationcardnew-back.jpeg";

        /// <summary>Most members the front holds; the rest are left out.</summary>
        public const int MaxMemberRows = 6;

        /// <summary>
        /// Rows start at 330 and step 44, so the sixth row (i = 5) spans 550 to 594, inside the
        /// 638-pixel height.
        /// </summary>
        private const double MemberRowTop = 330;
        private const double MemberRowHeight = 44;

        /// <summary>
        /// Empty fields still print their labels, so a missing shop number draws as "Shop No: ".
        /// </summary>
        public static BitmapSource ComposeFront(RationCardData data)
        {
            var background = CardImageCompositor.LoadBackground(FrontResourcePath);

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The background is drawn at the same width and height later passed to Render, so
                // the coordinates below line up with the template.
                dc.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));

                DrawText(dc, data.RationCardNo, x: 60, yTop: 120, yBottom: 170, ArialBold, 34, RedBrush);
                DrawText(dc, data.HeadOfFamily, x: 60, yTop: 175, yBottom: 220, ArialBold, 30, BlackBrush);

                // The four navy lines form two columns, at x 60 and x 560, in two bands.
                const double navyFontSize = 24;
                DrawText(dc, "FSC Ref No: " + data.FscRefNo, x: 60, yTop: 225, yBottom: 265, ArialBold, navyFontSize, NavyBrush);
                DrawText(dc, "Card Type: " + data.CardType, x: 560, yTop: 225, yBottom: 265, ArialBold, navyFontSize, NavyBrush);
                DrawText(dc, "Shop No: " + data.ShopNo, x: 60, yTop: 270, yBottom: 310, ArialBold, navyFontSize, NavyBrush);
                DrawText(dc, "District: " + data.District, x: 560, yTop: 270, yBottom: 310, ArialBold, navyFontSize, NavyBrush);

                // Eight members draw six rows and drop members seven and eight; three members draw
                // three rows.
                var rowCount = Math.Min(data.Members.Count, MaxMemberRows);
                for (var i = 0; i < rowCount; i++)
                {
                    var top = MemberRowTop + i * MemberRowHeight;
                    // The "00" format pads the number, so the first row reads "01. NAME".
                    DrawText(dc, $"{i + 1:00}. {data.Members[i]}", x: 60, yTop: top, yBottom: top + MemberRowHeight, ArialRegular, 24, NavyBrush);
                }
            }

            return Render(visual, background.PixelWidth, background.PixelHeight);
        }

        public static BitmapSource ComposeBack(RationCardData data, RationCardNewAddressInfo address)
        {
            var background = CardImageCompositor.LoadBackground(BackResourcePath);

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));

                // The heading is always drawn, whatever address parts are present.
                DrawText(dc, "Residential Address", x: 60, yTop: 100, yBottom: 150, ArialBold, 30, BlackBrush);

                // Optional parts the user left blank are skipped, so the lines close up.
                var lines = new[]
                {
                    address.HouseNo is null ? null : "H.No: " + address.HouseNo,
                    address.Street is null ? null : "Street: " + address.Street,
                    "Village: " + address.Village,
                    "Mandal: " + address.Mandal,
                    "District: " + data.District,
                    "Pincode: " + address.Pincode,
                }.Where(line => line != null).ToList();

                for (var i = 0; i < lines.Count; i++)
                {
                    // Lines step 56 from 170. All six lines end at 506; with both optional parts
                    // blank, four lines end at 394.
                    var top = 170 + i * 56;
                    // The null entries were filtered out above, so the null-forgiving operator is
                    // sound here.
                    DrawText(dc, lines[i]!, x: 60, yTop: top, yBottom: top + 56, ArialBold, 28, NavyBrush);
                }

                // The card number sits at a fixed spot near the bottom, no matter how many address
                // lines were drawn.
                DrawText(dc, data.RationCardNo, x: 535, yTop: 575, yBottom: 618, ArialBold, 30, RedBrush);
            }

            return Render(visual, background.PixelWidth, background.PixelHeight);
        }
    }
}
