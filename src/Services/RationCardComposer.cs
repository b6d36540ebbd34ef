using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorroRex.Services
{
    /// <summary>
    /// Composes a printable ration card into a single bitmap: the card front face
    /// (<see cref="ComposeFront"/>) with the card's details, or the back face
    /// (<see cref="ComposeBack"/>) with up to <see cref="MaxMemberRows"/> family members, both drawn
    /// onto the card's background artwork and tagged at 300 DPI via
    /// <see cref="CardImageCompositor.RetagDpi"/>. Members beyond that limit are left out and their
    /// number is reported via the <c>truncatedCount</c> out-parameter.
    /// </summary>
    public static class RationCardComposer
    {
        /// <summary>
        /// A frozen brush is immutable, so the static fields can share it and any thread can use
        /// it.
        /// </summary>
        private static SolidColorBrush Freeze(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        internal static readonly SolidColorBrush RedBrush = Freeze(Color.FromRgb(0xE6, 0x23, 0x0A));
        internal static readonly SolidColorBrush BlackBrush = Freeze(Color.FromRgb(0x0A, 0x0A, 0x0A));
        internal static readonly SolidColorBrush NavyBrush = Freeze(Color.FromRgb(0x02, 0x08, 0x3C));

        internal static readonly Typeface ArialBold = new(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        internal static readonly Typeface ArialRegular = new(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

        private const string FrontResourcePath = "Resources/images/backgrounds/rationcard-front.jpeg";
        private const string BackResourcePath = "Resources/images/backgrounds/rationcard-back.jpeg";
        private const int TemplateDpi = 300;

        /// <summary>
        /// Most family members the back face holds: the printed member rows of
        /// <see cref="PrintedMemberRowBands"/> plus extra rows of <see cref="ExtraRowHeight"/>px below them.
        /// </summary>
        public const int MaxMemberRows = 6;

        /// <summary>
        /// Height of each member row drawn below the printed member rows.
        /// </summary>
        private const double ExtraRowHeight = 47.7;

        /// <summary>
        /// Both columns are in template pixels. The member number is drawn to the left of the name.
        /// </summary>
        private const double MemberNameX = 165;
        private const double MemberNumberX = 95;

        /// <summary>
        /// Bands are in template pixels from the top of the back image. Adjacent bands may touch:
        /// 279 is the bottom of one row and the top of the next.
        /// </summary>
        private static readonly (double Top, double Bottom)[] PrintedMemberRowBands =
        {
            (Top: 184.0, Bottom: 230.0),
            (Top: 231.0, Bottom: 279.0),
            (Top: 279.0, Bottom: 326.0),
            (Top: 326.0, Bottom: 374.0)
        };

        public static BitmapSource ComposeFront(RationCardData data)
        {
            var background = CardImageCompositor.LoadBackground(FrontResourcePath);

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The background is drawn at its pixel size, not its DIP size, so it fills the
                // canvas one pixel per unit whatever DPI its file carries.
                dc.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));

                // Positions are template pixels, because Render draws into a 96 DPI target where
                // one unit is one pixel.
                DrawText(dc, data.RationCardNo, x: 535, yTop: 169, yBottom: 218, ArialBold, 34, RedBrush);
                DrawText(dc, data.HeadOfFamily, x: 537, yTop: 234, yBottom: 276, ArialBold, 34, BlackBrush);

                // All navy fields share one font size and a 4px downward nudge within their bands.
                const double navyFontSize = 28, navyShift = 4;
                DrawText(dc, data.ShopNo, x: 190, yTop: 365, yBottom: 418, ArialBold, navyFontSize, NavyBrush, navyShift);
                DrawText(dc, data.District, x: 685, yTop: 365, yBottom: 418, ArialBold, navyFontSize, NavyBrush, navyShift);
                DrawText(dc, data.ConsumerNo, x: 280, yTop: 419, yBottom: 474, ArialBold, navyFontSize, NavyBrush, navyShift);
                DrawText(dc, data.CardType, x: 718, yTop: 419, yBottom: 474, ArialBold, navyFontSize, NavyBrush, navyShift);
                DrawText(dc, data.GasConnection, x: 315, yTop: 475, yBottom: 527, ArialBold, navyFontSize, NavyBrush, navyShift);
                DrawText(dc, data.KeyRegSlNo, x: 782, yTop: 475, yBottom: 527, ArialBold, navyFontSize, NavyBrush, navyShift);
                DrawText(dc, data.OfficeName, x: 256, yTop: 528, yBottom: 577, ArialBold, navyFontSize, NavyBrush, navyShift);
                DrawText(dc, data.ApplicationStatus, x: 852, yTop: 528, yBottom: 577, ArialBold, navyFontSize, NavyBrush, navyShift);
                DrawText(dc, data.FscRefNo, x: 232, yTop: 578, yBottom: 622, ArialBold, navyFontSize, NavyBrush, navyShift);
            }

            return Render(visual, background.PixelWidth, background.PixelHeight);
        }

        public static BitmapSource ComposeBack(RationCardData data, out int truncatedCount)
        {
            var background = CardImageCompositor.LoadBackground(BackResourcePath);

            var visual = new DrawingVisual();
            // For example, 8 members draw 6 rows and report 2 truncated. An empty list draws only
            // the card number.
            var rowCount = Math.Min(data.Members.Count, MaxMemberRows);
            truncatedCount = data.Members.Count - rowCount;

            using (var dc = visual.RenderOpen())
            {
                dc.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));

                for (var i = 0; i < rowCount; i++)
                {
                    GetMemberRowBand(i, out var top, out var bottom);

                    // The printed member rows carry their own numbers; rows below them get their
                    // number drawn here, continuing the printed numbering.
                    if (i >= PrintedMemberRowBands.Length)
                    {
                        // i counts from 0, so the first extra row (i = 4) prints "06." and the
                        // second (i = 5) prints "07.".
                        DrawText(dc, $"{i+2:00}.", x: MemberNumberX, yTop: top, yBottom: bottom, ArialRegular, 26, NavyBrush);
                    }

                    DrawText(dc, data.Members[i], x: MemberNameX, yTop: top, yBottom: bottom, ArialRegular, 26, NavyBrush, yShift: 2);
                }

                // Ration card number in red.
                DrawText(dc, data.RationCardNo, x: 535, yTop: 595, yBottom: 618, ArialBold, 30, RedBrush);
            }

            return Render(visual, background.PixelWidth, background.PixelHeight);
        }

        // Each text is centered vertically on its row band rather than sharing one baseline;
        // the optional yShift nudges it within the band.
        internal static void DrawText(DrawingContext dc, string text, double x, double yTop, double yBottom, Typeface typeface, double fontSize, Brush brush, double yShift = 0)
        {
            // pixelsPerDip of 1.0 matches the 96 DPI render target.
            var formattedText = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, brush, 1.0);
            // For example, the band 169–218 centers at 193.5, so text 40 units tall starts at
            // 173.5. A positive yShift moves the text down.
            var centerY = (yTop + yBottom) / 2 + yShift;
            dc.DrawText(formattedText, new Point(x, centerY - formattedText.Height / 2));
        }

        /// <summary>
        /// Row N's <c>(Top, Bottom)</c> band on the back print face. Indices 0-3
        /// (<see cref="PrintedMemberRowBands"/>) are the printed member rows (184-230, 231-279,
        /// 279-326, 326-374). Beyond those, each further member gets its own row,
        /// <see cref="ExtraRowHeight"/>px tall, continuing down from the last printed row's bottom.
        /// </summary>
        private static void GetMemberRowBand(int rowIndex, out double top, out double bottom)
        {
            if (rowIndex < PrintedMemberRowBands.Length)
            {
                (top, bottom) = PrintedMemberRowBands[rowIndex];
                return;
            }

            // Worked example: row 4 spans 374–421.7 and row 5 spans 421.7–469.4.
            var (_, previousBottom) = PrintedMemberRowBands[^1];
            var extraRowsBelowPrinted = rowIndex - PrintedMemberRowBands.Length + 1;
            top = previousBottom + ((extraRowsBelowPrinted - 1) * ExtraRowHeight);
            bottom = top + ExtraRowHeight;
        }

        internal static BitmapSource Render(DrawingVisual visual, int pixelWidth, int pixelHeight)
        {
            // At 96 DPI one drawing unit is one pixel. RetagDpi then tags the result as 300 DPI
            // for printing.
            var rtb = new RenderTargetBitmap(pixelWidth, pixelHeight, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(visual);
            // Freezing lets the bitmap be handed to other threads.
            rtb.Freeze();
            return CardImageCompositor.RetagDpi(rtb, TemplateDpi, TemplateDpi);
        }
    }
}
