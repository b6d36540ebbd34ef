using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorroRex.Models;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace NorroRex.Services;

/// <summary>
/// Composes scanned card content onto its background art, and tiles passport photos onto a print sheet.
/// </summary>
public static class CardImageCompositor
{
    /// <summary>
    /// Stamped on outputs by RetagDpi. PxPerMm is 300 / 25.4, so changing one means changing the
    /// other.
    /// </summary>
    public const int CaptureDpi = 300;

    // Pixels per millimetre at 300 DPI.
    public const double PxPerMm = 11.811023622047244;

    // Layout keys for the front composition.
    public const string ClassicLayout = "Classic";
    /// <summary>
    /// Compared by value against SelectedLayout in RenderFrontImage.
    /// </summary>
    public const string BetaLayout = "New (Beta)";

    // The layout picker stays hidden while this is false.
    public const bool ShowLayoutChoice = false;

    /// <summary>
    /// Gamma applied per channel by <see cref="DarkenText"/>: values above 1.0 darken midtones while
    /// white stays white.
    /// </summary>
    private const double TextDarkenGamma = 2.2;

    /// <summary>
    /// Side of the square patch painted over each corner by <see cref="MaskCorners"/>.
    /// </summary>
    public const int CornerMaskSizePx = 40;

    /// <summary>
    /// Border detection: a row or column counts as border when at least <see cref="BorderDarkFraction"/>
    /// of its pixels are darker than <see cref="BorderDarkThreshold"/> in every channel. The deepest such
    /// line within <see cref="MaxBorderScanDepthPx"/> sets the border depth, which is then padded by
    /// <see cref="BorderEdgePaddingPx"/>.
    /// </summary>
    private const byte BorderDarkThreshold = 100;
    private const double BorderDarkFraction = 0.9;
    private const int MaxBorderScanDepthPx = 20;
    private const int BorderEdgePaddingPx = 3;

    /// <summary>
    /// Photo region of the front content, in pixels, adjusted by <see cref="AdjustPhotoRegion"/>.
    /// </summary>
    public const int PhotoLeftPx = 60;
    public const int PhotoTopPx = 10;
    public const int PhotoWidthPx = 225;
    public const int PhotoHeightPx = 270;

    /// <summary>
    /// Step and limit for the brightness/contrast controls.
    /// </summary>
    public const int BrightnessContrastStep = 15;
    /// <summary>
    /// Contrast must stay well below 259: the contrast factor divides by 259 - contrast and would
    /// blow up or flip sign near it.
    /// </summary>
    public const int BrightnessContrastLimit = 100;

    public static BitmapSource RenderToCr80Canvas(BitmapSource source)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var ctx = visual.RenderOpen())
        {
            // Stretches to the card size without keeping the source aspect ratio. At 96 DPI one
            // DIP is one pixel, so these sizes are pixels.
            ctx.DrawImage(source, new Rect(0, 0, Cr80WidthPx, Cr80HeightPx));
        }

        var bitmap = new RenderTargetBitmap(Cr80WidthPx, Cr80HeightPx, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        // Pixels are unchanged; only the DPI metadata becomes 300.
        return RetagDpi(bitmap, CaptureDpi, CaptureDpi);
    }

    // CR80 card size (85.6 x 54 mm) in px at 300 DPI.
    public const int Cr80WidthPx = 1011;
    /// <summary>
    /// 85.6 * 11.811 = 1011.02 -&gt; 1011 and 54 * 11.811 = 637.8 -&gt; 638.
    /// </summary>
    public const int Cr80HeightPx = 638;

    // Passport photo sheet geometry, in mm: a 102x152mm (4x6in) sheet with a 3mm margin, 6mm column gap
    // and 2mm row gap.
    
    public const double PassportSheetWidthMm = 102.0;
    public const double PassportSheetHeightMm = 152.0;

    // A4: 210x297mm, with a 5mm top margin and a 6mm row gap. Horizontal margin/gap match 4x6.
    public const double PassportA4SheetWidthMm = 210.0;
    public const double PassportA4SheetHeightMm = 297.0;
    public const double PassportMarginMm = 3.0;
    public const double PassportColumnGapMm = 6.0;
    public const double PassportRowGapMm = 2.0;
    public const double PassportA4RowGapMm = 6.0;
    public const double PassportA4TopMarginMm = 5.0;
    /// <summary>
    /// Must be a key of PassportPhotoSizesMm.
    /// </summary>
    public const string DefaultPassportSizeKey = "35x45";

    /// <summary>
    /// Thin border around each placed cell, a cut guide for trimming the sheet.
    /// </summary>
    public const double PassportBorderThicknessMm = 0.15;

    /// <summary>
    /// Pixels at or above this in every channel count as white background.
    /// </summary>
    private const byte WhiteBackgroundThreshold = 235;

    public static (double WidthMm, double HeightMm, bool AllowPrettyArrangement) GetPassportSheetSpec(string printerType)
    {
        // Exact, case-sensitive match; every other printer type, including null, gets the 4x6
        // sheet.
        if (printerType == "A4")
        {
            return (PassportA4SheetWidthMm, PassportA4SheetHeightMm, false);
        }

        return (PassportSheetWidthMm, PassportSheetHeightMm, true);
    }

    private static Pen CreatePassportBorderPen()
    {
        // 0.15mm is about 1.77px; the stroke is centered on the cell edge, so half falls outside
        // the photo.
        var pen = new Pen(Brushes.Black, PassportBorderThicknessMm * PxPerMm);
        pen.Freeze();
        return pen;
    }

    private static int ComputeMaxCellCount(double sheetLengthMm, double marginMm, double gapMm, double cellLengthMm)
    {
        // Fits n cells when n * cell + (n - 1) * gap <= sheet - 2 * margin. Example on 4x6 with a
        // 35x45 photo turned to 45mm wide: (102 - 6 + 6) / (45 + 6) = 2 columns. Its 35mm rows:
        // (152 - 6 + 2) / (35 + 2) = 4 rows. Never below 1, even when one cell overflows the
        // sheet.
        return Math.Max(1, (int)Math.Floor((sheetLengthMm - 2 * marginMm + gapMm) / (cellLengthMm + gapMm)));
    }

    private static double ComputeStartOffsetMm(double sheetLengthMm, double marginMm, double gapMm, double cellLengthMm, int count)
    {
        // Splits the leftover evenly across both sides. For 2 columns of 45mm: used = 6 + 90 + 6 =
        // 102, leftover 0, start 3mm.
        double usedMm = 2 * marginMm + count * cellLengthMm + (count - 1) * gapMm;
        double leftoverMm = sheetLengthMm - usedMm;
        return marginMm + leftoverMm / 2.0;
    }

    private static (int Count, double StartOffsetMm) ComputeGridAxis(double sheetLengthMm, double marginMm, double gapMm, double cellLengthMm)
    {
        var count = ComputeMaxCellCount(sheetLengthMm, marginMm, gapMm, cellLengthMm);
        return (count, ComputeStartOffsetMm(sheetLengthMm, marginMm, gapMm, cellLengthMm, count));
    }

    // Cell sizes (width, height in mm, as placed on the sheet) that use their own column gap instead of
    // the standard one.
    private static readonly Dictionary<(int Width, int Height), double> PassportColumnGapOverridesMm = new()
    {
        [(30, 25)] = PassportMarginMm
    };

    private static double ResolvePassportColumnGapMm(double cellWidthMm, double cellHeightMm)
    {
        var key = ((int)Math.Round(cellWidthMm), (int)Math.Round(cellHeightMm));
        // Cell sizes come from rounded pixel sizes (30mm -> 354px -> 29.97mm), so they are rounded
        // back to whole mm before the lookup.
        return PassportColumnGapOverridesMm.TryGetValue(key, out var overrideGapMm)
            ? overrideGapMm
            : PassportColumnGapMm;
    }

    private static (int Count, double StartOffsetMm, double RowGapMm) ComputePassportRowLayout(string printerType, double sheetHeightMm, double cellHeightMm)
    {
        // A4 starts the grid below a fixed top margin instead of centering it.
        if (printerType == "A4")
        {
            var usableHeightMm = sheetHeightMm - PassportA4TopMarginMm - PassportMarginMm;
            // Leftover height goes below the grid. Example for an upright 45mm photo: usable 297 -
            // 5 - 3 = 289mm, (289 + 6) / (45 + 6) = 5 rows starting 5mm from the top.
            var count = Math.Max(1, (int)Math.Floor((usableHeightMm + PassportA4RowGapMm) / (cellHeightMm + PassportA4RowGapMm)));
            return (count, PassportA4TopMarginMm, PassportA4RowGapMm);
        }

        // 4x6 centers the rows, like the columns.
        var (rowCount, rowStart) = ComputeGridAxis(sheetHeightMm, PassportMarginMm, PassportRowGapMm, cellHeightMm);
        return (rowCount, rowStart, PassportRowGapMm);
    }

    /// <summary>
    /// Maximum columns per row and rows per sheet for the given cell size and printer's sheet, per the same
    /// geometry ComposePassportPhotoSheet uses (including the per-size column-gap override).
    /// </summary>
    public static (int MaxColumnsPerRow, int MaxRowCount) ComputePassportGridCapacity(double targetWidthMm, double targetHeightMm, string printerType)
    {
        var (sheetWidthMm, sheetHeightMm, allowPrettyArrangement) = GetPassportSheetSpec(printerType);
        // On 4x6 the photo is turned 90 degrees before tiling, so width and height swap here
        // exactly as in ComposePassportPhotoSheet; both must change together.
        var cellWidthMm = allowPrettyArrangement ? targetHeightMm : targetWidthMm;
        var cellHeightMm = allowPrettyArrangement ? targetWidthMm : targetHeightMm;

        var columnGapMm = ResolvePassportColumnGapMm(cellWidthMm, cellHeightMm);
        var maxColumnsPerRow = ComputeMaxCellCount(sheetWidthMm, PassportMarginMm, columnGapMm, cellWidthMm);
        var (maxRowCount, _, _) = ComputePassportRowLayout(printerType, sheetHeightMm, cellHeightMm);
        return (maxColumnsPerRow, maxRowCount);
    }

    /// <summary>
    /// Composes the passport sheet, filled row by row from <paramref name="startRow"/> (1-based), with
    /// <paramref name="columnsPerRow"/> cells per row. A positive <paramref name="rowCount"/> limits the
    /// number of rows; otherwise every remaining row is filled.
    /// </summary>
    public static BitmapSource ComposePassportPhotoSheet(BitmapSource pristinePhoto, double targetWidthMm, double targetHeightMm, string printerType, int columnsPerRow, int rowCount = 0, int startRow = 1)
    {
        var (sheetWidthMm, sheetHeightMm, allowPrettyArrangement) = GetPassportSheetSpec(printerType);

        int targetWidthPx = (int)Math.Round(targetWidthMm * PxPerMm);
        int targetHeightPx = (int)Math.Round(targetHeightMm * PxPerMm);

        // Stretched to the exact target size; the photo's aspect ratio is not kept.
        var cellContent = StretchToSize(pristinePhoto, targetWidthPx, targetHeightPx);

        // On 4x6 each photo is turned 90 degrees before tiling; A4 keeps it upright.
        var cellBitmap = allowPrettyArrangement ? RotateImage(cellContent, 90) : cellContent;

        // Taken from the rounded bitmap so each cell is drawn at exactly its pixel size. Example:
        // 35mm -> 413px -> 34.97mm.
        double cellWidthMm = cellBitmap.PixelWidth / PxPerMm;
        double cellHeightMm = cellBitmap.PixelHeight / PxPerMm;

        var columnGapMm = ResolvePassportColumnGapMm(cellWidthMm, cellHeightMm);

        var maxColumnsPerRow = ComputeMaxCellCount(sheetWidthMm, PassportMarginMm, columnGapMm, cellWidthMm);
        // ComputeMaxCellCount never returns less than 1, so Math.Clamp always gets min <= max here
        // and below.
        var clampedColumns = Math.Clamp(columnsPerRow, 1, maxColumnsPerRow);
        // Offset is computed for the full column count, not clampedColumns, so choosing fewer
        // columns keeps them at their full-grid positions instead of recentering them.
        var columnStartMm = ComputeStartOffsetMm(sheetWidthMm, PassportMarginMm, columnGapMm, cellWidthMm, maxColumnsPerRow);

        var (maxRowCount, rowStartMm, rowGapMm) = ComputePassportRowLayout(printerType, sheetHeightMm, cellHeightMm);

        // Converts to 0-based; a start past the last row falls back to the last row.
        var clampedStartRow = Math.Clamp(startRow, 1, maxRowCount) - 1;
        var availableRows = maxRowCount - clampedStartRow;
        var effectiveRowCount = rowCount > 0
            ? Math.Clamp(rowCount, 1, availableRows)
            : availableRows;

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var ctx = visual.RenderOpen())
        {
            for (int row = clampedStartRow; row < clampedStartRow + effectiveRowCount; row++)
            {
                // Uses the absolute row index, so rows before startRow stay blank at their usual
                // place and the filled rows do not move up.
                double rowTopMm = rowStartMm + row * (cellHeightMm + rowGapMm);
                for (int col = 0; col < clampedColumns; col++)
                {
                    double colLeftMm = columnStartMm + col * (cellWidthMm + columnGapMm);
                    var cellRect = new Rect(colLeftMm * PxPerMm, rowTopMm * PxPerMm, cellWidthMm * PxPerMm, cellHeightMm * PxPerMm);
                    // The same frozen bitmap is drawn for every cell.
                    ctx.DrawImage(cellBitmap, cellRect);
                    // Cut-guide border drawn over the photo.
                    ctx.DrawRectangle(null, PassportBorderPen, cellRect);
                }
            }
        }

        var sheetPxWidth = (int)Math.Round(sheetWidthMm * PxPerMm);
        var sheetPxHeight = (int)Math.Round(sheetHeightMm * PxPerMm);
        // 96 DPI makes one DIP one pixel, so mm * PxPerMm coordinates land on pixels. A 4x6 sheet
        // is 1205x1795 px and A4 is 2480x3508 px.
        var bitmap = new RenderTargetBitmap(sheetPxWidth, sheetPxHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return RetagDpi(bitmap, CaptureDpi, CaptureDpi);
    }

    private static BitmapSource StretchToSize(BitmapSource source, int widthPx, int heightPx)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawImage(source, new Rect(0, 0, widthPx, heightPx));
        }

        var bitmap = new RenderTargetBitmap(widthPx, heightPx, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return RetagDpi(bitmap, CaptureDpi, CaptureDpi);
    }

    /// <summary>
    /// Rotates the bitmap clockwise by <paramref name="angleDegrees"/> into a bounding-box-sized
    /// bitmap (so nothing is clipped), keeping the same X/Y pixel scale as the input.
    /// </summary>
    public static BitmapSource RotateImage(BitmapSource source, double angleDegrees)
    {
        // Returns the input itself, so its DPI metadata is not retagged.
        if (angleDegrees == 0)
        {
            return source;
        }

        double radians = angleDegrees * Math.PI / 180.0;
        double cos = Math.Abs(Math.Cos(radians));
        double sin = Math.Abs(Math.Sin(radians));
        // At 90 degrees cos is about 0 and sin 1, so width and height swap: 413x531 -> 531x413.
        int rotatedWidth = (int)Math.Round(source.PixelWidth * cos + source.PixelHeight * sin);
        int rotatedHeight = (int)Math.Round(source.PixelWidth * sin + source.PixelHeight * cos);

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var ctx = visual.RenderOpen())
        {
            // The source is centered in the new box and turned about that center, so it fills the
            // box without clipping.
            ctx.PushTransform(new RotateTransform(angleDegrees, rotatedWidth / 2.0, rotatedHeight / 2.0));
            ctx.DrawImage(source, new Rect(
                (rotatedWidth - source.PixelWidth) / 2.0,
                (rotatedHeight - source.PixelHeight) / 2.0,
                source.PixelWidth,
                source.PixelHeight));
        }

        var bitmap = new RenderTargetBitmap(rotatedWidth, rotatedHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return RetagDpi(bitmap, CaptureDpi, CaptureDpi);
    }

    /// <summary>
    /// WPF frequently loses source physical DPI through RenderTargetBitmap. Build a new BitmapSource with
    /// explicit DpiX/DpiY metadata so the print export can set bitmap metadata correctly.
    /// </summary>
    internal static BitmapSource RetagDpi(BitmapSource source, double dpiX, double dpiY)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        // Tight stride with no row padding: 4 bytes per Bgra32 pixel.
        int stride = width * 4;
        var pixels = new byte[height * stride];
        converted.CopyPixels(pixels, stride, 0);

        var retagged = new WriteableBitmap(width, height, dpiX, dpiY, PixelFormats.Bgra32, null);
        retagged.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        retagged.Freeze();
        return retagged;
    }

    /// <summary>True for formats whose scanned content has its near-white background made transparent
    /// (see <see cref="RemoveWhiteBackground"/>).</summary>
    public static bool NeedsWhiteRemoval(string? apiCardFormat) =>
        FormatsNeedingWhiteRemoval.Contains(apiCardFormat!);

    /// <summary>True for formats whose scanned text is darkened (see <see cref="DarkenText"/>).</summary>
    public static bool NeedsTextDarkening(string? apiCardFormat) =>
        FormatsNeedingTextDarkening.Contains(apiCardFormat!);

    /// <summary>True for formats whose corners are covered with white patches (see <see cref="MaskCorners"/>).</summary>
    public static bool NeedsCornerMask(string? apiCardFormat) =>
        FormatsNeedingCornerMask.Contains(apiCardFormat!);

    /// <summary>
    /// Front/back rotation (degrees, positive = clockwise) for the format. 0 means no rotation.
    /// </summary>
    public static double GetRotationDegrees(string? apiCardFormat, bool isFront)
    {
        // Dictionary lookups reject a null key, so a null format must not reach here.
        if (!RotationDegreesByFormat.TryGetValue(apiCardFormat!, out var rotations))
        {
            return 0;
        }

        return isFront ? rotations.Front : rotations.Back;
    }

    /// <summary>True for formats that are scanned as a full page.</summary>
    public static bool UsesFullPageLayout(string? apiCardFormat) =>
        FullPageAspectRatioByFormat.ContainsKey(apiCardFormat!);

    /// <summary>Width/height aspect ratio of the scanned frame for full-page formats.</summary>
    public static double GetFullPageAspectRatio(string? apiCardFormat) =>
        FullPageAspectRatioByFormat[apiCardFormat!];

    /// <summary>True for formats that offer removing the dark border around the scan.</summary>
    public static bool HasBorderRemovalOption(string? apiCardFormat) =>
        FormatsWithBorderRemoval.Contains(apiCardFormat!);

    public static ContentPlacement GetContentPlacement(string? apiCardFormat, bool isFront)
    {
        // Only formats listed in ContentPlacementByFormat are accepted; others throw.
        var (front, back) = ContentPlacementByFormat[apiCardFormat!];
        return isFront ? front : back;
    }

    /// <summary>
    /// Background art choices for a card format's front or back. Pass a <paramref name="language"/> to
    /// filter the list to just that language's variants; omit it to get every variant regardless of language.
    /// </summary>
    public static IReadOnlyList<BackgroundOption> GetBackgroundOptions(string? apiCardFormat, bool isFront, string? language = null)
    {
        if (!BackgroundOptionsByFormat.TryGetValue(apiCardFormat!, out var sides))
        {
            return Array.Empty<BackgroundOption>();
        }

        var options = isFront ? sides.Front : sides.Back;
        // A filter of "" matches the VoterId options; any named language returns none for VoterId.
        return language == null ? options : options.Where(o => o.Language == language).ToList();
    }

    /// <summary>Distinct, non-empty <see cref="BackgroundOption.Language"/> values across a format's
    /// front options, in the order they first appear. Empty for formats with a single,
    /// language-agnostic set of options.</summary>
    public static IReadOnlyList<string> GetLanguages(string? apiCardFormat)
    {
        if (!BackgroundOptionsByFormat.TryGetValue(apiCardFormat!, out var sides))
        {
            return Array.Empty<string>();
        }

        return sides.Front.Select(o => o.Language)
            .Where(l => !string.IsNullOrEmpty(l))
            .Distinct()
            .ToList();
    }

    /// <summary>The format's default language (its default front option's). Null for unknown formats.</summary>
    public static string? GetDefaultLanguage(string? apiCardFormat)
    {
        if (!BackgroundOptionsByFormat.TryGetValue(apiCardFormat!, out var sides))
        {
            return null;
        }

        // Aadhaar yields "Telugu" and VoterId yields "".
        var defaultOption = sides.Front.FirstOrDefault(o => o.IsDefault) ?? sides.Front.FirstOrDefault();
        return defaultOption?.Language;
    }

    /// <summary>Loads a background image by its Resources/... relative path. Cached per path; callers
    /// must not mutate the returned instance.</summary>
    public static BitmapImage LoadBackground(string resourcePath)
    {
        if (BackgroundCache.TryGetValue(resourcePath, out var cached))
        {
            return cached;
        }

        // pack:// URIs resolve against the application's Resource items; OnLoad reads the image fully
        // before EndInit returns.
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.UriSource = new Uri($"pack://application:,,,/{resourcePath}", UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();
        // If loading throws, this line is never reached, so failures are not cached and the next
        // call retries.
        BackgroundCache[resourcePath] = bitmap;
        return bitmap;
    }

    /// <summary>
    /// Draws the background and stretches <paramref name="content"/> over it, starting at
    /// <paramref name="leftPx"/>/<paramref name="topPx"/>, ending <paramref name="rightMarginPx"/> short of
    /// the background's right edge, <paramref name="targetHeightPx"/> tall.
    /// </summary>
    public static BitmapSource ComposeOnBackground(BitmapSource background, BitmapSource content,
        double leftPx, double topPx, double targetHeightPx, double rightMarginPx)
    {
        // The background must be wider than left + right margins, or the Rect below gets a
        // negative width. Aadhaar front example: left 2mm = 23.6px, top 12mm = 141.7px, height
        // 36.2mm = 427.6px, right 4mm = 47.2px.
        var targetWidthPx = background.PixelWidth - leftPx - rightMarginPx;
        var visual = new DrawingVisual();

        // Content with more than eight times the target's pixel area is drawn with low-quality scaling.
        var pixelArea = (double)content.PixelWidth * content.PixelHeight;
        var targetArea = targetWidthPx * targetHeightPx;
        // Example: 4000x2500 content into a 940x428 target is about 25x the area, so low-quality
        // scaling is used. A zero target area keeps high quality.
        var isLargeDownscale = targetArea > 0 && pixelArea / targetArea > 8;
        RenderOptions.SetBitmapScalingMode(visual,
            isLargeDownscale ? BitmapScalingMode.LowQuality : BitmapScalingMode.HighQuality);

        using (var ctx = visual.RenderOpen())
        {
            // Drawn at its pixel size, so the background's own DPI metadata does not scale it.
            ctx.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));
            ctx.DrawImage(content, new Rect(leftPx, topPx, targetWidthPx, targetHeightPx));
        }

        var bitmap = new RenderTargetBitmap(background.PixelWidth, background.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        // Not passed through RetagDpi, so it carries 96 DPI metadata.
        return bitmap;
    }

    /// <summary>
    /// Whether a format/language has at least one upgraded front background registered
    /// (<see cref="BetaLayoutFrontBackgroundsByFormat"/>).
    /// </summary>
    public static bool HasBetaLayout(string? apiCardFormat, string? language) =>
        GetBetaLayoutFrontOptions(apiCardFormat, language).Count > 0;

    /// <summary>
    /// Returns <see cref="BetaLayout"/> whenever one exists for this format-language pair, otherwise
    /// <see cref="ClassicLayout"/>. <paramref name="currentLayout"/> is accepted for call-site compatibility.
    /// </summary>
    public static string ResolveLayout(string? apiCardFormat, string? language, string? currentLayout)
    {
        // Because currentLayout is ignored, any pair with an upgraded background always resolves
        // to BetaLayout.
        return HasBetaLayout(apiCardFormat, language) ? BetaLayout : ClassicLayout;
    }

    private static IReadOnlyList<BackgroundOption> GetBetaLayoutFrontOptions(string? apiCardFormat, string? language)
    {
        if (!BetaLayoutFrontBackgroundsByFormat.TryGetValue(apiCardFormat!, out var options))
        {
            return Array.Empty<BackgroundOption>();
        }

        // A null language matches nothing, since every entry has a language.
        return options.Where(o => o.Language == language).ToList();
    }

    /// <summary>
    /// Upgraded front layout: each element of <see cref="AadhaarBetaFrontElements"/> is cropped from the
    /// content and drawn at its own scale so its source anchor lands on its target anchor. Elements with a
    /// <c>MaxRightPx</c> are shrunk when their ink would run past that edge.
    /// </summary>
    public static BitmapSource ComposeBetaLayoutFront(BitmapSource background, BitmapSource content)
    {
        // This copy only feeds the ink search; crops are taken from the content itself.
        var decoded = new FormatConvertedBitmap(content, PixelFormats.Bgra32, null, 0);
        int width = decoded.PixelWidth;
        int height = decoded.PixelHeight;
        int stride = width * 4;
        var pixels = new byte[height * stride];
        decoded.CopyPixels(pixels, stride, 0);

        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawImage(background, new Rect(0, 0, background.PixelWidth, background.PixelHeight));
            foreach (var element in AadhaarBetaFrontElements)
            {
                // Content smaller than the element rectangles is clamped; a rectangle wholly
                // outside the image ends up with zero or negative size and is skipped, as
                // CroppedBitmap needs an area inside the image.
                var rect = ClampRect(element.SourceRect, width, height);
                if (rect.Width <= 0 || rect.Height <= 0)
                {
                    continue;
                }

                // A right-edge cap shrinks the element so its rightmost ink, measured from the source
                // anchor, ends at the cap.
                var scale = element.Scale;
                // Example for the address block: if ink reaches column 1000, it spans 1000 - 318.5
                // = 681.5px past the anchor. At 1.155 that is 787px, beyond the 1015 - 387 = 628px
                // allowed, so scale drops to 628 / 681.5 = 0.92 on both axes. If ink ends at 850,
                // 531.5 * 1.155 = 614px fits and 1.155 stays.
                if (element.MaxRightPx is { } maxRightPx)
                {
                    var inkRightPx = FindInkRight(pixels, stride, rect) - element.SourceAnchor.X;
                    var maxGrowth = maxRightPx - element.TargetAnchor.X;
                    // When the rectangle holds no ink, FindInkRight returns rect.X, which lies
                    // left of the anchor here, so inkRightPx is negative and the cap is skipped.
                    if (inkRightPx > 0 && inkRightPx * scale > maxGrowth)
                    {
                        scale = maxGrowth / inkRightPx;
                    }
                }

                var croppedContent = new CroppedBitmap(content, rect);

                // Keep the source anchor on the target anchor when scaling.
                var placedX = element.TargetAnchor.X - (element.SourceAnchor.X - rect.X) * scale;
                var placedY = element.TargetAnchor.Y - (element.SourceAnchor.Y - rect.Y) * scale;

                ctx.DrawImage(croppedContent, new Rect(placedX, placedY, rect.Width * scale, rect.Height * scale));
            }
        }

        var bitmap = new RenderTargetBitmap(background.PixelWidth, background.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static Int32Rect ClampRect(Int32Rect rect, int imageWidth, int imageHeight)
    {
        var x = Math.Clamp(rect.X, 0, imageWidth);
        var y = Math.Clamp(rect.Y, 0, imageHeight);
        var width = Math.Min(rect.Width, imageWidth - x);
        var height = Math.Min(rect.Height, imageHeight - y);
        return new Int32Rect(x, y, width, height);
    }

    /// <summary>One past the rightmost column within <paramref name="rect"/> that holds at least two
    /// pixels with non-zero alpha, so a single stray pixel doesn't count as ink; <c>rect.X</c> when there
    /// is none.</summary>
    private static int FindInkRight(byte[] pixels, int stride, Int32Rect rect)
    {
        for (int x = rect.X + rect.Width - 1; x >= rect.X; x--)
        {
            int opaqueRows = 0;
            for (int y = rect.Y; y < rect.Y + rect.Height; y++)
            {
                // Alpha is the only ink test, so on content with no transparent pixels the
                // rightmost column of the rectangle always counts as ink. The two pixels only need
                // to share a column, not be adjacent.
                if (pixels[y * stride + x * 4 + 3] > 0 && ++opaqueRows >= 2)
                {
                    return x + 1;
                }
            }
        }

        return rect.X; // no real ink
    }

    /// <summary>
    /// Makes near-white pixels fully transparent.
    /// </summary>
    public static BitmapSource RemoveWhiteBackground(BitmapSource source)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        int stride = width * 4;
        var pixels = new byte[height * stride];
        converted.CopyPixels(pixels, stride, 0);

        for (int i = 0; i < pixels.Length; i += 4)
        {
            var b = pixels[i];
            var g = pixels[i + 1];
            var r = pixels[i + 2];
            // Only alpha is cleared; the colour bytes stay as scanned.
            if (b >= WhiteBackgroundThreshold && g >= WhiteBackgroundThreshold && r >= WhiteBackgroundThreshold)
            {
                pixels[i + 3] = 0;
            }
        }

        var bitmap = new WriteableBitmap(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Darkens every non-transparent pixel with <see cref="TextDarkenGamma"/>, except inside the rectangle
    /// given by <paramref name="skipLeft"/>/<paramref name="skipTop"/>/<paramref name="skipWidth"/>/<paramref name="skipHeight"/>,
    /// which stays exactly as captured.
    /// </summary>
    public static BitmapSource DarkenText(BitmapSource content, int skipLeft, int skipTop, int skipWidth, int skipHeight)
    {
        var converted = new FormatConvertedBitmap(content, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        int stride = width * 4;
        var pixels = new byte[height * stride];
        converted.CopyPixels(pixels, stride, 0);

        // Skip bounds are half-open; a zero or negative width or height skips nothing.
        int skipRight = skipLeft + skipWidth;
        int skipBottom = skipTop + skipHeight;
        for (int y = 0; y < height; y++)
        {
            bool inSkipRows = y >= skipTop && y < skipBottom;
            int rowStart = y * stride;
            for (int x = 0; x < width; x++)
            {
                bool inSkipColumns = x >= skipLeft && x < skipRight;
                bool skip = inSkipRows && inSkipColumns;
                if (skip)
                {
                    continue;
                }

                int i = rowStart + x * 4;
                // Only fully transparent pixels are skipped; partly transparent ones are darkened.
                if (pixels[i + 3] == 0)
                {
                    continue;
                }

                pixels[i] = GammaDarken(pixels[i]);
                pixels[i + 1] = GammaDarken(pixels[i + 1]);
                pixels[i + 2] = GammaDarken(pixels[i + 2]);
            }
        }

        var bitmap = new WriteableBitmap(width, height, content.DpiX, content.DpiY, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Example: 128 -&gt; 55, 200 -&gt; 149; 0 and 255 stay put. The cast truncates.
    /// </summary>
    private static byte GammaDarken(byte value) =>
        (byte)Math.Clamp(Math.Pow(value / 255.0, TextDarkenGamma) * 255, 0, 255);

    /// <summary>Paints opaque white squares of <paramref name="patchSizePx"/> over each corner of the image.</summary>
    public static BitmapSource MaskCorners(BitmapSource source, int patchSizePx)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        int stride = width * 4;
        var pixels = new byte[height * stride];
        converted.CopyPixels(pixels, stride, 0);

        // Patches larger than half the image overlap, and ones larger than the image are clipped
        // by PaintWhiteSquare. Alpha is set to 255, so corners masked after RemoveWhiteBackground
        // become opaque again.
        PaintWhiteSquare(pixels, stride, width, height, 0, 0, patchSizePx);
        PaintWhiteSquare(pixels, stride, width, height, width - patchSizePx, 0, patchSizePx);
        PaintWhiteSquare(pixels, stride, width, height, 0, height - patchSizePx, patchSizePx);
        PaintWhiteSquare(pixels, stride, width, height, width - patchSizePx, height - patchSizePx, patchSizePx);

        var bitmap = new WriteableBitmap(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        bitmap.Freeze();
        return bitmap;
    }

    private static void PaintWhiteSquare(byte[] pixels, int stride, int imageWidth, int imageHeight, int left, int top, int size)
    {
        int xStart = Math.Max(0, left);
        int yStart = Math.Max(0, top);
        int xEnd = Math.Min(imageWidth, left + size);
        int yEnd = Math.Min(imageHeight, top + size);

        for (int y = yStart; y < yEnd; y++)
        {
            int rowStart = y * stride;
            for (int x = xStart; x < xEnd; x++)
            {
                int i = rowStart + x * 4;
                pixels[i] = 255;
                pixels[i + 1] = 255;
                pixels[i + 2] = 255;
                pixels[i + 3] = 255;
            }
        }
    }

    private static BitmapSource AdjustRegion(BitmapSource content, int brightness, int contrast, int left, int top, int width, int height)
    {
        // Returns the same instance unchanged, with no pixel copy and its DPI as it was.
        if (brightness == 0 && contrast == 0) return content;

        var converted = new FormatConvertedBitmap(content, PixelFormats.Bgra32, null, 0);
        int imageWidth = converted.PixelWidth;
        int imageHeight = converted.PixelHeight;
        int stride = imageWidth * 4;
        var pixels = new byte[imageHeight * stride];
        converted.CopyPixels(pixels, stride, 0);

        int xStart = Math.Max(0, left);
        int yStart = Math.Max(0, top);
        // The end is measured from the clamped start, and the region is clipped to the image.
        int xEnd = Math.Min(imageWidth, xStart + width);
        int yEnd = Math.Min(imageHeight, yStart + height);

        // Classic brightness/contrast formula; fully transparent pixels are left untouched, and pixels
        // outside the region are never visited.
        double F = (259.0 * (contrast + 255)) / (255.0 * (259 - contrast));

        for (int y = yStart; y < yEnd; y++)
        {
            int rowStart = y * stride;
            for (int x = xStart; x < xEnd; x++)
            {
                int i = rowStart + x * 4;
                if (pixels[i + 3] == 0) continue;

                pixels[i] = AdjustChannel(pixels[i], F, brightness);
                pixels[i + 1] = AdjustChannel(pixels[i + 1], F, brightness);
                pixels[i + 2] = AdjustChannel(pixels[i + 2], F, brightness);
            }
        }

        var bitmap = new WriteableBitmap(imageWidth, imageHeight, content.DpiX, content.DpiY, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, imageWidth, imageHeight), pixels, stride, 0);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Adjusts brightness/contrast for the photo region only, the rectangle (60,10)-(285,280), leaving
    /// the rest of the image unchanged.
    /// </summary>
    public static BitmapSource AdjustPhotoRegion(BitmapSource content, int brightness, int contrast) =>
        AdjustRegion(content, brightness, contrast, PhotoLeftPx, PhotoTopPx, PhotoWidthPx, PhotoHeightPx);

    /// <summary>Adjusts brightness/contrast for the whole image.</summary>
    public static BitmapSource AdjustWholeImage(BitmapSource content, int brightness, int contrast) =>
        AdjustRegion(content, brightness, contrast, 0, 0, content.PixelWidth, content.PixelHeight);

    /// <summary>
    /// Example: contrast 100 gives factor 259 * 355 / (255 * 159) = 2.27, so 100 -&gt; 64 and 200
    /// -&gt; 291 clamped to 255. Contrast -100 gives 0.44. With contrast 0 the factor is 1 and
    /// brightness 15 turns 128 into 143. The cast truncates.
    /// </summary>
    private static byte AdjustChannel(byte value, double contrastFactor, int brightness)
    {
        var adjusted = contrastFactor * (value - 128) + 128 + brightness;
        return (byte)Math.Clamp(adjusted, 0, 255);
    }

    public sealed record BackgroundOption(string Name, string Language, string ResourcePath, bool IsDefault);

    public sealed record ContentPlacement(double TopMm, double LeftMm, double RightMm, double HeightMm);

    private sealed record LayoutElement(Int32Rect SourceRect, Point SourceAnchor, Point TargetAnchor, double Scale,
        double? MaxRightPx = null);

    private static void PaintWhiteRect(byte[] pixels, int stride, int imageWidth, int left, int top, int rectWidth, int rectHeight)
    {
        // No bounds clamping: callers must pass a rectangle inside the image. A zero width or
        // height paints nothing.
        for (int y = top; y < top + rectHeight; y++)
        {
            int rowStart = y * stride;
            for (int x = left; x < left + rectWidth; x++)
            {
                int i = rowStart + x * 4;
                pixels[i] = 255;
                pixels[i + 1] = 255;
                pixels[i + 2] = 255;
                pixels[i + 3] = 255;
            }
        }
    }

    /// <summary>Per-side background choices for every supported format.</summary>
    private static readonly Dictionary<string, (List<BackgroundOption> Front, List<BackgroundOption> Back)> BackgroundOptionsByFormat = new()
    {
        ["Aadhaar"] = (new List<BackgroundOption>
        {
            new BackgroundOption("Color", "Telugu", "Resources/images/backgrounds/aadhaar-color-front-telugu.jpeg", false),
            new BackgroundOption("White", "Telugu", "Resources/images/backgrounds/aadhaar-white-front-telugu.jpeg", true),
            new BackgroundOption("Color", "Hindi", "Resources/images/backgrounds/aadhaar-color-front-hindi.jpeg", false),
            new BackgroundOption("White", "Hindi", "Resources/images/backgrounds/aadhaar-white-front-hindi.jpeg", false),
        },
        new List<BackgroundOption>
        {
            new BackgroundOption("Color", "Telugu", "Resources/images/backgrounds/aadhaar-color-back-telugu.jpeg", false),
            new BackgroundOption("White", "Telugu", "Resources/images/backgrounds/aadhaar-white-back-telugu.jpeg", true),
            new BackgroundOption("Color", "Hindi", "Resources/images/backgrounds/aadhaar-color-back-hindi.jpeg", false),
            new BackgroundOption("White", "Hindi", "Resources/images/backgrounds/aadhaar-white-back-hindi.jpeg", false),
        }),
        ["VoterId"] = (new List<BackgroundOption>
        {
            new BackgroundOption("Default", "", "Resources/images/backgrounds/voterid-front-1.jpeg", true),
        },
        new List<BackgroundOption>
        {
            new BackgroundOption("Default", "", "Resources/images/backgrounds/voterid-back-1.jpeg", true),
        }),
    };

    /// <summary>
    /// Keys must match BackgroundOptionsByFormat: once a background option is found, the placement
    /// is read without a check.
    /// </summary>
    private static readonly Dictionary<string, (ContentPlacement Front, ContentPlacement Back)> ContentPlacementByFormat = new()
    {
        ["Aadhaar"] = (
            new ContentPlacement(TopMm: 12, LeftMm: 2, RightMm: 4, HeightMm: 36.2),
            new ContentPlacement(TopMm: 12, LeftMm: 2, RightMm: 6, HeightMm: 37.15)),
        ["VoterId"] = (
            new ContentPlacement(TopMm: 12.9, LeftMm: 1.6, RightMm: 2.32, HeightMm: 37.2),
            new ContentPlacement(TopMm: 1.65, LeftMm: 3.1, RightMm: 1.05, HeightMm: 46.2)),
    };

    /// <summary>Upgraded front backgrounds, filtered by <see cref="BackgroundOption.Language"/> like
    /// <see cref="BackgroundOptionsByFormat"/>' front list — see <see cref="ComposeBetaLayoutFront"/>.</summary>
    private static readonly Dictionary<string, List<BackgroundOption>> BetaLayoutFrontBackgroundsByFormat = new()
    {
        ["Aadhaar"] = new()
        {
            new BackgroundOption("Color", "Telugu", "Resources/images/backgrounds/aadhaar-color-front-telugu-v2.jpeg", false),
            new BackgroundOption("White", "Telugu", "Resources/images/backgrounds/aadhaar-white-front-telugu-v2.jpeg", true),
            new BackgroundOption("Color", "Hindi", "Resources/images/backgrounds/aadhaar-color-front-hindi-v2.jpeg", false),
            new BackgroundOption("White", "Hindi", "Resources/images/backgrounds/aadhaar-white-front-hindi-v2.jpeg", false),
        },
    };

    /// <summary>
    /// Content groups of the upgraded front layout: source rectangle in the captured content, source and
    /// target anchors, scale, and an optional right-edge cap — see <see cref="ComposeBetaLayoutFront"/>.
    /// </summary>
    private static readonly LayoutElement[] AadhaarBetaFrontElements =
    {
        new(new Int32Rect(4, 0, 32, 334), new Point(11.8, 3.6), new Point(52, 140), Scale: 1.15),
        new(new Int32Rect(58, 4, 230, 280), new Point(65.5, 11.4), new Point(96, 148), Scale: 1.14), // photo
        new LayoutElement(new Int32Rect(310, 12, 690, 168), new Point(318.5, 21.4), new Point(387, 156), Scale: 1.155, MaxRightPx: 1015), // address block, capped at the right edge
        new LayoutElement(new Int32Rect(295, 414, 425, 61), new Point(307.2, 424.7), new Point(366, 509), Scale: 1.06),
    };

    /// <summary>Formats whose scanned content gets its white background made transparent.</summary>
    private static readonly HashSet<string> FormatsNeedingWhiteRemoval = new()
    {
        "Aadhaar",
    };

    /// <summary>
    /// Formats whose scanned text is darkened.
    /// </summary>
    private static readonly HashSet<string> FormatsNeedingTextDarkening = new()
    {
        "Aadhaar",
    };

    /// <summary>Formats whose four corners are covered with white patches.</summary>
    private static readonly HashSet<string> FormatsNeedingCornerMask = new()
    {
        "KpkbAssist",
    };

    private static readonly Dictionary<string, (double Front, double Back)> RotationDegreesByFormat = new()
    {
        ["AadhaarFull"] = (Front: 90, Back: -90),
        ["EhsHealthCard"] = (Front: 90, Back: -90),
    };

    /// <summary>Width/height aspect ratio of the scanned frame for formats that use full-page scanning.</summary>
    private static readonly Dictionary<string, double> FullPageAspectRatioByFormat = new()
    {
        ["AadhaarFull"] = 0.40444274224435084,
    };

    /// <summary>Formats whose full-page scan offers removing the surrounding dark border.</summary>
    private static readonly HashSet<string> FormatsWithBorderRemoval = new()
    {
        "AadhaarFull",
    };

    /// <summary>
    /// Private and only ever added to, so every background stays loaded for the life of the
    /// process.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> BackgroundCache = new();

    /// <summary>
    /// Passport photo cell dimensions, in mm, by size key.
    /// </summary>
    public static readonly Dictionary<string, (double WidthMm, double HeightMm)> PassportPhotoSizesMm = new()
    {
        ["35x45"] = (35, 45),
        ["25x35"] = (25, 35),
        ["25x30"] = (25, 30),
    };

    // Frozen once and shared across renders.
    private static readonly Pen PassportBorderPen = CreatePassportBorderPen();

    /// <summary>Composes one side's content onto the named background option, falling back to that
    /// side's default option (or its first) when no option has that name.</summary>
    public static void ApplyBackgroundOption(CardPreviewItem item, bool isFront, string optionName)
    {
        if (string.IsNullOrEmpty(item.ApiCardFormat))
        {
            return;
        }

        var options = GetBackgroundOptions(item.ApiCardFormat, isFront, item.SelectedLanguage);
        var chosen = options.FirstOrDefault(o => o.Name == optionName)
                     ?? options.FirstOrDefault(o => o.IsDefault)
                     ?? options.FirstOrDefault();
        var source = isFront ? item.FrontContent : item.BackContent;
        if (chosen == null || source == null)
        {
            return;
        }

        var background = LoadBackground(chosen.ResourcePath);
        // Composed as scanned, with no brightness or contrast applied.
        var placement = GetContentPlacement(item.ApiCardFormat, isFront);
        var composite = ComposeOnBackground(background, source,
            placement.LeftMm * PxPerMm, placement.TopMm * PxPerMm, placement.HeightMm * PxPerMm, placement.RightMm * PxPerMm);
        if (isFront)
        {
            item.FrontImage = composite;
        }
        else
        {
            item.BackImage = composite;
        }
    }

    /// <summary>Switches a format's preview to one of its language variants and re-renders both sides
    /// with that language's backgrounds.</summary>
    public static void ApplyLanguageOption(CardPreviewItem item, string language)
    {
        if (string.IsNullOrEmpty(item.ApiCardFormat))
        {
            return;
        }

        // Set first: RenderFrontImage and the back render both filter options by SelectedLanguage.
        item.SelectedLanguage = language;

        // Carry the current background choice forward when it has a counterpart in the new language;
        // fall back to that language's default front option otherwise.
        var frontOptions = GetBackgroundOptions(item.ApiCardFormat, isFront: true, language: language);
        // Aadhaar option names match across languages and layouts, so a chosen Color or White
        // carries over.
        var chosen = frontOptions.FirstOrDefault(o => o.Name == item.SelectedBackgroundName)
                     ?? frontOptions.FirstOrDefault(o => o.IsDefault)
                     ?? frontOptions.FirstOrDefault();
        item.SelectedBackgroundName = chosen?.Name;
        // The background choice is only offered when a side has more than one option.
        item.HasBackgroundChoice = frontOptions.Count > 1 || GetBackgroundOptions(item.ApiCardFormat, isFront: false, language: language).Count > 1;
        item.HasLayoutChoice = false;

        // Resolve the layout before rendering the front.
        item.SelectedLayout = ResolveLayout(item.ApiCardFormat, language, item.SelectedLayout);
        RenderFrontImage(item);
        // The back is re-rendered only when a front option exists for the language, using the
        // front's option name.
        if (item.SelectedBackgroundName != null)
        {
            ApplyBackgroundOption(item, isFront: false, optionName: item.SelectedBackgroundName);
        }
    }

    /// <summary>Renders one scanned side as is, with that side's brightness/contrast applied to the whole
    /// image.</summary>
    public static void RenderScannedSide(CardPreviewItem item, bool isFront)
    {
        var source = isFront ? item.FrontContent : item.BackContent;
        if (source == null) return;

        var brightness = isFront ? item.FrontBrightness : item.BackBrightness;
        var contrast = isFront ? item.FrontContrast : item.BackContrast;
        var adjusted = AdjustWholeImage(source, brightness, contrast);

        if (isFront) item.FrontImage = adjusted;
        else item.BackImage = adjusted;
    }

    /// <summary>Renders the front: the photo region adjusted, then composed onto the chosen background in
    /// the selected layout.</summary>
    public static void RenderFrontImage(CardPreviewItem item)
    {
        if (string.IsNullOrEmpty(item.ApiCardFormat) || item.FrontContent == null)
        {
            return;
        }

        // The upgraded front is used only when it was picked and exists for this format-language pair.
        var isBetaLayout = item.SelectedLayout == BetaLayout && HasBetaLayout(item.ApiCardFormat, item.SelectedLanguage);
        var frontOptions = isBetaLayout
            ? GetBetaLayoutFrontOptions(item.ApiCardFormat, item.SelectedLanguage)
            : GetBackgroundOptions(item.ApiCardFormat, isFront: true, language: item.SelectedLanguage);
        var chosen = frontOptions.FirstOrDefault(o => o.Name == item.SelectedBackgroundName)
                     ?? frontOptions.FirstOrDefault(o => o.IsDefault)
                     ?? frontOptions.FirstOrDefault();
        if (chosen == null)
        {
            return;
        }

        // Only the photo region is adjusted here, before composing, so the background art is never
        // touched.
        var adjustedFront = AdjustPhotoRegion(item.FrontContent, item.FrontBrightness, item.FrontContrast);
        var background = LoadBackground(chosen.ResourcePath);

        if (isBetaLayout)
        {
            item.FrontImage = ComposeBetaLayoutFront(background, adjustedFront);
            return;
        }

        var placement = GetContentPlacement(item.ApiCardFormat, isFront: true);
        item.FrontImage = ComposeOnBackground(background, adjustedFront,
            placement.LeftMm * PxPerMm, placement.TopMm * PxPerMm, placement.HeightMm * PxPerMm, placement.RightMm * PxPerMm);
    }

    public static void RenderPassportPhotoSheet(CardPreviewItem item)
    {
        if (item.FrontContent == null)
        {
            return;
        }

        var adjustedSource = AdjustWholeImage(item.FrontContent, item.FrontBrightness, item.FrontContrast);
        // An unknown size key throws; it must come from PassportPhotoSizesMm.
        var (targetWidthMm, targetHeightMm) = PassportPhotoSizesMm[item.PassportSizeKey ?? DefaultPassportSizeKey];
        // Anything other than "A4" is treated as 4x6.
        item.FrontImage = ComposePassportPhotoSheet(adjustedSource, targetWidthMm, targetHeightMm,
            item.PassportPrinterType ?? "FourBySix", item.PassportColumnsPerRow,
            item.PassportRowCount, item.PassportStartRow);
    }

    /// <summary>Paints the dark border detected along each edge white; each edge is measured on its own.</summary>
    public static BitmapSource RemoveOuterBlackBorder(BitmapSource source)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth;
        int height = converted.PixelHeight;
        int stride = width * 4;
        var pixels = new byte[height * stride];
        converted.CopyPixels(pixels, stride, 0);

        // Capped at half the shorter side so opposite edges can never overlap. A 1011x638 scan
        // gets 20, a 30px-tall image gets 15, and a 1px image gets 0, so nothing is painted.
        int maxDepth = Math.Min(MaxBorderScanDepthPx, Math.Min(width, height) / 2);

        // Tests colour only, so transparent pixels with dark colour also count as border.
        bool IsDark(int i) =>
            pixels[i] < BorderDarkThreshold && pixels[i + 1] < BorderDarkThreshold && pixels[i + 2] < BorderDarkThreshold;

        bool IsBorderRow(int y)
        {
            int rowStart = y * stride;
            int darkCount = 0;
            for (int x = 0; x < width; x++)
            {
                if (IsDark(rowStart + x * 4))
                {
                    darkCount++;
                }
            }

            return (double)darkCount / width >= BorderDarkFraction;
        }

        bool IsBorderColumn(int x)
        {
            int darkCount = 0;
            for (int y = 0; y < height; y++)
            {
                if (IsDark(y * stride + x * 4))
                {
                    darkCount++;
                }
            }

            return (double)darkCount / height >= BorderDarkFraction;
        }

        // Keeps the deepest border line found, not the first, so a lighter line between dark ones
        // does not stop the scan. Rows 0 to 5 dark gives 6; no dark line gives -1 + 1 = 0.
        int FindDepth(Func<int, bool> isBorderAt)
        {
            int deepest = -1;
            for (int i = 0; i < maxDepth; i++)
            {
                if (isBorderAt(i))
                {
                    deepest = i;
                }
            }

            return deepest + 1;
        }

        // Pads past the detected edge but never beyond maxDepth. A depth of 6 becomes 9, a depth
        // of 19 becomes 20 (not 22), and 0 stays 0 so a clean edge is left untouched.
        int PadDepth(int depth) => depth <= 0 ? 0 : Math.Min(maxDepth, depth + BorderEdgePaddingPx);

        int top = PadDepth(FindDepth(IsBorderRow));
        int bottom = PadDepth(FindDepth(i => IsBorderRow(height - 1 - i)));
        int left = PadDepth(FindDepth(IsBorderColumn));
        int right = PadDepth(FindDepth(i => IsBorderColumn(width - 1 - i)));

        // Every depth is at most half the shorter side, so these strips stay in bounds; the side
        // strips repaint the corners already covered by top and bottom.
        PaintWhiteRect(pixels, stride, width, 0, 0, width, top);
        PaintWhiteRect(pixels, stride, width, 0, height - bottom, width, bottom);
        PaintWhiteRect(pixels, stride, width, 0, 0, left, height);
        PaintWhiteRect(pixels, stride, width, width - right, 0, right, height);

        var bitmap = new WriteableBitmap(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null);
        bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Shows both sides as scanned when <paramref name="withBorder"/> is true, otherwise with the
    /// outer dark border removed.</summary>
    public static void ApplyBorderOption(CardPreviewItem item, bool withBorder)
    {
        // Does nothing unless both sides have content.
        if (item.FrontContent == null || item.BackContent == null)
        {
            return;
        }

        // With the border kept, the raw content is shown, without brightness or contrast.
        item.FrontImage = withBorder ? item.FrontContent : RemoveOuterBlackBorder(item.FrontContent);
        item.BackImage = withBorder ? item.BackContent : RemoveOuterBlackBorder(item.BackContent);
    }
}
