using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorroRex.Services;

/// <summary>
/// Draws Arogya Sree Card data onto the card artwork with WPF drawing primitives.
/// Member rows go into a pre-printed table whose row bands and column positions are
/// given in template pixels.
/// </summary>
public static class ArogyaSreeCardComposer
{
    private const string FrontResourcePath = "Resources/images/backgrounds/arogyasreecard-front.jpeg";
    private const string BackResourcePath = "Resources/images/backgrounds/arogyasreecard-back.jpeg";

    // The composed bitmap is rendered at 96 DPI and then retagged to this resolution.
    private const int TemplateDpi = 300;

    /// <summary>
    /// Four measured bands plus two fallback rows. Members beyond six are counted in truncatedCount
    /// and not drawn.
    /// </summary>
    public const int MaxMemberRows = 6;

    /// <summary>
    /// Column positions (template pixels).
    /// </summary>
    private const double CardNumberColumnX = 68;   // "Card No"
    private const double MidColumnCenterX = 272;   // "Mid"
    private const double MemberNameColumnX = 330;  // "Member Name"
    private const double UidColumnX = 769;         // "UID Number"
    private const double KycColumnCenterX = 926;   // "KYC Status"

    /// <summary>
    /// Height of the fallback rows stacked below the last measured band.
    /// </summary>
    private const double ExtraRowHeight = 42.5;

    private static readonly SolidColorBrush BlackBrush = Freeze(Color.FromRgb(10, 10, 10));

    private static readonly Typeface ArialBold = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// Bands run in table order, top to bottom. Row text is centered vertically on its band, e.g.
    /// (320 + 364) / 2 = 342.
    /// </summary>
    private static readonly (double Top, double Bottom)[] MeasuredMemberRowBands =
    {
        (320, 364),
        (365, 409),
        (405, 448),
        (448, 491),
    };

    /// <summary>
    /// Frozen, so the static brush is read-only and can be shared across threads and renders.
    /// </summary>
    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Band for a given 0-based row index (template pixels): the measured bands first,
    /// then <see cref="ExtraRowHeight"/> fallback rows stacked below the last one.
    /// </summary>
    private static (double Top, double Bottom) GetMemberRowBand(int rowIndex)
    {
        if (rowIndex < MeasuredMemberRowBands.Length)
        {
            return MeasuredMemberRowBands[rowIndex];
        }

        var lastMeasured = MeasuredMemberRowBands[^1];
        // Example: row 4 gives extraIndex 1 and band (491, 533.5); row 5 gives (533.5, 576).
        int extraIndex = rowIndex - MeasuredMemberRowBands.Length + 1;
        double top = lastMeasured.Bottom + ((extraIndex - 1) * ExtraRowHeight);
        return (top, top + ExtraRowHeight);
    }

    /// <summary>Front side of the portrait card, with member rows filled in.</summary>
    /// <param name="truncatedCount">How many members didn't fit in the table and were left off.</param>
    public static BitmapSource ComposeFront(ArogyaSreeCardData data, out int truncatedCount)
    {
        var background = CardImageCompositor.LoadBackground(FrontResourcePath);
        var visual = new DrawingVisual();

        int rowCount = Math.Min(data.Members.Count, MaxMemberRows);
        // With 9 members, 6 rows are drawn and truncatedCount is 3. With six or fewer it is 0.
        truncatedCount = data.Members.Count - rowCount;

        using (var dc = visual.RenderOpen())
        {
            // The background is drawn first at its native pixel size. At 96 DPI one unit is one
            // pixel, so template pixel coordinates apply unchanged.
            dc.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));

            // Card number in the header box above the member table.
            DrawTextCentered(dc, data.CardNumber, 536, 200, 256, ArialBold, 40, BlackBrush);

            for (int i = 0; i < rowCount; i++)
            {
                var member = data.Members[i];
                var (top, bottom) = GetMemberRowBand(i);
                // Every row repeats the card number in the first column.
                DrawText(dc, data.CardNumber, CardNumberColumnX, top, bottom, ArialBold, 26, BlackBrush);
                // The row number is the position in the sorted list, formatted as two digits (0
                // gives "01"). It is not the member's parsed Index.
                DrawTextCentered(dc, $"{i + 1:00}", MidColumnCenterX, top, bottom, ArialBold, 26, BlackBrush);
                DrawText(dc, member.Name, MemberNameColumnX, top, bottom, ArialBold, 26, BlackBrush);
                DrawText(dc, member.MaskedUid, UidColumnX, top, bottom, ArialBold, 26, BlackBrush);
                DrawTextCentered(dc, member.KycStatus, KycColumnCenterX, top, bottom, ArialBold, 26, BlackBrush);
            }
        }

        return Render(visual, background.PixelWidth, background.PixelHeight);
    }

    /// <summary>Back side of the portrait card — static artwork only.</summary>
    public static BitmapSource ComposeBack()
    {
        var background = CardImageCompositor.LoadBackground(BackResourcePath);
        var visual = new DrawingVisual();

        using (var dc = visual.RenderOpen())
        {
            dc.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));
        }

        return Render(visual, background.PixelWidth, background.PixelHeight);
    }

    /// <summary>
    /// Draws <paramref name="text"/> starting at <paramref name="x"/>, vertically centered
    /// within the given row band.
    /// </summary>
    private static void DrawText(DrawingContext dc, string text, double x, double yTop, double yBottom, Typeface typeface, double fontSize, Brush brush)
    {
        // Uses invariant culture and left-to-right flow whatever the user's locale. Text is
        // neither clipped nor wrapped to its column.
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, brush, 1.0);
        double bandCenterY = (yTop + yBottom) / 2;
        dc.DrawText(formatted, new Point(x, bandCenterY - (formatted.Height / 2)));
    }

    /// <summary>
    /// Draws <paramref name="text"/> centered horizontally on <paramref name="xCenter"/>
    /// and vertically within the given row band.
    /// </summary>
    private static void DrawTextCentered(DrawingContext dc, string text, double xCenter, double yTop, double yBottom, Typeface typeface, double fontSize, Brush brush)
    {
        var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, brush, 1.0);
        double bandCenterY = (yTop + yBottom) / 2;
        // Shifts left by half the measured width so the middle of the text sits on xCenter.
        dc.DrawText(formatted, new Point(xCenter - (formatted.Width / 2), bandCenterY - (formatted.Height / 2)));
    }

    private static BitmapSource Render(DrawingVisual visual, int pixelWidth, int pixelHeight)
    {
        // The bitmap has the background's pixel size, so every template coordinate lands inside
        // it.
        var rtb = new RenderTargetBitmap(pixelWidth, pixelHeight, 96d, 96d, PixelFormats.Pbgra32);
        rtb.Render(visual);
        rtb.Freeze();
        return CardImageCompositor.RetagDpi(rtb, TemplateDpi, TemplateDpi);
    }
}
