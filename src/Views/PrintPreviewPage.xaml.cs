/*
 * Builds a preview of a batch of rendered card images laid out for the chosen printer type, then
 * prints the layout or saves it as PDFs or JPEGs. Each layout exists twice: as WPF canvases, built
 * at ScreenPxPerMm for the preview and at PrintDiuPerMm for PrintVisual, and as PdfSharp drawings
 * in millimeters for downloads. A change to a layout must therefore be made in both the
 * Build*Canvas and the Draw* methods. A4 batches split into CR-80 cards, five front/back rows per
 * sheet, and full-page cards, three per sheet with fronts and backs on separate sheets; 4x6 output
 * and card-printer output use only the first item. Every print and download handler first passes
 * EnsureCanPrintAsync, and most finished jobs are then reported through LogPrintJobAsync.
 * Passport-photo batches arrive as one ready-made image, and their combo boxes rewrite the item's
 * settings and re-render it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using NorroRex.Models;
using NorroRex.Services;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace NorroRex.Views
{
    public partial class PrintPreviewPage : Page
    {
        /// <summary>
        /// A4 sheet size and the CR-80 card size drawn on it, in mm. Five CR-80 rows fit because
        /// each row is 56 mm high: 5 × 56 = 280 mm of the 297 mm page, leaving 8.5 mm above and
        /// below the block.
        /// </summary>
        private const double PageWidthMm = 210;
        private const double PageHeightMm = 297;
        private const double CardWidthMm = 88;
        private const double CardHeightMm = 56;
        private const int CardsPerSheet = 5;

        // Scale used to render the on-screen preview.
        private const double ScreenPxPerMm = 1.8095238095238095;

        // Display-only zoom on the preview (the print itself always uses the 100% size).
        private const double ZoomMin = 0.5;
        /// <summary>
        /// Starting from 100%, each press moves 25%, so eight presses of zoom-in reach the 300% cap
        /// and two presses of zoom-out reach the 50% floor; ApplyZoom clamps anything past either
        /// limit.
        /// </summary>
        private const double ZoomMax = 3.0;
        private const double ZoomStep = 0.25;

        // WPF device-independent units are 1/96 inch, so this converts mm into drawing units (96 / 25.4).
        private const double PrintDiuPerMm = 3.7795275590551185;

        /// <summary>
        /// Page size for card-printer front/back printing. ShowFrontBackPrintDialog sets it as the
        /// media size, and BuildFrontBackSideCanvas stretches each side image over exactly this
        /// area, with no margins.
        /// </summary>
        private const double Cr80PageWidthMm = 85.6;
        private const double Cr80PageHeightMm = 53.98;

        /// <summary>
        /// 4x6 geometry in mm. The card spans 7 + 88 = 95 mm of the 102 mm width, leaving 7 mm on
        /// the right as well. The front runs from 10 to 66 mm, and the back starts 20 mm lower at
        /// 86 mm and ends at 142 mm, which leaves the 10 mm bottom margin of the 152 mm sheet.
        /// </summary>
        private const double FourBySixPageWidthMm = 102;
        private const double FourBySixPageHeightMm = 152;
        private const double FourBySixCardWidthMm = 88;
        private const double FourBySixCardHeightMm = 56;
        private const double FourBySixSideMarginMm = 7;
        private const double FourBySixTopBottomMarginMm = 10;
        private const double FourBySixGapMm = 20;

        /// <summary>
        /// Full-page layout on A4, in mm. The usable width is 202 mm (4 mm on each side of 210) and
        /// the first card starts 9 mm down, with its top cut guide at 3 mm. Each card is followed
        /// by 6 mm to its cut line and another 6 mm to the next card. A sheet holds at most three
        /// cards, and no card is taller than 88 mm.
        /// </summary>
        private const double FullPageMarginMm = 4;
        private const double FullPageVerticalMarginMm = 6;
        private const double FullPageCardWidthMm = 202;
        private const double FullPageTopGuideLineMarginMm = 3;
        private const double FullPageTopOfPageMarginMm = 9;
        private const int FullPageCardsPerSheet = 3;
        private const double FullPageMaxCardHeightMm = 88;

        /// <summary>
        /// A value of "Mixed" turns on per-item format names in the file list and the format
        /// breakdown sent with the logged job.
        /// </summary>
        private readonly string _cardFormatApiName;
        /// <summary>
        /// Matched against the literals "A4" and "FourBySix"; any other value is handled as a card
        /// printer throughout the page.
        /// </summary>
        private readonly string _printerType;
        private readonly IReadOnlyList<CardPreviewItem> _previewItems;
        /// <summary>
        /// The passport item that the size/layout combo boxes edit. It is set only by
        /// InitializePassportSizeControls and stays null for every other batch, so the combo
        /// handlers return at once outside a passport batch.
        /// </summary>
        private CardPreviewItem? _passportSizeControlsItem;
        /// <summary>
        /// Raised while the combo boxes are refilled in code. Clearing items and selecting by tag
        /// both raise SelectionChanged, and without this flag each handler would write half-built
        /// values into the item and re-render the sheet in the middle of the update.
        /// </summary>
        private bool _suppressPassportSizeEvents;
        /// <summary>
        /// Preview zoom only; the print and PDF paths never read it.
        /// </summary>
        private double _zoomLevel = 1.0;
        /// <summary>
        /// The darker gray draws dashed cut guides and empty-slot outlines, and the lighter gray
        /// draws the dotted front-edge lines and 4x6 outlines. Both brushes are static and shared
        /// by every canvas the page builds.
        /// </summary>
        private static readonly Brush GuideBrush = new SolidColorBrush(Color.FromRgb(128, 128, 128));
        private static readonly Brush FrontBorderBrush = new SolidColorBrush(Color.FromRgb(192, 192, 192));

        // Where each side's card sits inside its cell on an A4 sheet, in mm. Left/Top shift the
        // card; the front's left+right and top+bottom also widen/heighten every cell.
        private static readonly Thickness FrontCardAdjustmentMm = new Thickness(0, 0, 3, 0);
        /// <summary>
        /// With these values each cell is 88 + 0 + 3 = 91 mm wide. The front card sits flush left
        /// in its cell with a 3 mm white strip to its right, and the back card is shifted 3 mm
        /// right. The cards therefore sit 6 mm apart, on either side of the centre cut line at 91
        /// mm, and the back card ends exactly at the block's right edge, 182 mm.
        /// </summary>
        private static readonly Thickness BackCardAdjustmentMm = new Thickness(3, 0, 0, 0);

        /// <summary>
        /// PDF pen for 4x6 card outlines and the fold line. Its 0.15 width is in millimeters,
        /// because the PDF pages are drawn in millimeter units.
        /// </summary>
        private static readonly XPen FourBySixDottedGuidePen = new XPen(XColor.FromArgb(192, 192, 192), 0.15)
        {
            DashStyle = XDashStyle.Dot,
            LineCap = XLineCap.Round
        };

        // The slot a single full-page card lands in on the A4 sheet (number of empty slots
        // before it); 0 = fill the slots in order (default).
        private int _fullPageSlotIndex;

        /// <summary>
        /// Everything on the page is fixed here from the printer type and the batch. Only the
        /// passport pickers, the 4x6 layout option, the slot option and zoom change it later. The
        /// format argument is display text only; cardFormatApiName and printerType drive both
        /// layout and logging.
        /// </summary>
        public PrintPreviewPage(string format, string cardFormatApiName, string printerType, IReadOnlyList<CardPreviewItem> previewItems)
        {
            InitializeComponent();

            _cardFormatApiName = cardFormatApiName;
            _printerType = printerType;
            _previewItems = previewItems;

            var isA4 = printerType == "A4";
            var isFourBySix = printerType == "FourBySix";
            var isA4Like = isA4 || isFourBySix;
            var isMixed = cardFormatApiName == "Mixed";
            // Whether a batch is full-page is decided from the first item alone, and the flag only
            // matters for card printers. On A4, BuildA4Sheets sorts each item by its own format.
            var isFullPageBatch = !isA4Like && CardImageCompositor.UsesFullPageLayout(previewItems.FirstOrDefault()?.ApiCardFormat ?? "");

            // Card-printer batches print one side at a time, so the single "Print" button only
            // applies to sheet printers; regular cards get the front/back buttons instead.
            PrintButton.Visibility   = (isFullPageBatch || !isA4Like) ? Visibility.Collapsed : Visibility.Visible;
            // The resulting buttons: A4 and 4x6 show the single Print button, and a card printer
            // shows Print Front/Print Back. A card printer with a full-page batch shows neither,
            // so only Download remains.
            FrontBackPrintPanel.Visibility = (!isA4Like && !isFullPageBatch) ? Visibility.Visible : Visibility.Collapsed;

            FormatNameText.Text = format;
            // Any printer type other than A4 and FourBySix is labelled here, and handled
            // everywhere else, as the card printer.
            PrinterTypeText.Text = isA4 ? "A4 Size" : isFourBySix ? "4X6 Print" : "EPSON Card";
            FileNameText.Text = string.Join(Environment.NewLine, previewItems
                .Select((item, index) =>
                {
                    // For a Mixed batch, each item's catalog display name is appended, falling
                    // back to the raw API format name when the catalog has no entry for it.
                    var displayName = isMixed
                        ? $"{item.FileName} — {CardFormatCatalog.ApiToDisplayName.GetValueOrDefault(item.ApiCardFormat ?? "", item.ApiCardFormat ?? "")}"
                        : item.FileName;

                    // Only A4 lists are numbered from 1, matching the order in which CR-80 cards
                    // fill the sheets.
                    return isA4 ? $"{index + 1}. {displayName}" : displayName;
                }));
            PreviewHeaderText.Text = format.ToUpperInvariant() + " - " + (isA4 ? "A4 SHEET" : isFourBySix ? "4X6 SHEET" : "EPSON CARD");

            if (isA4Like)
            {
                A4SheetsPanel.Visibility = Visibility.Visible;
                // The slot picker appears only for an A4 batch of exactly one full-page card,
                // because BuildFullPageSheets applies a chosen slot only to a single image.
                var hasSingleFullPageCard = previewItems.Count == 1 && CardImageCompositor.UsesFullPageLayout(previewItems[0].ApiCardFormat ?? "");
                FullPageSlotPanel.Visibility = (isA4 && hasSingleFullPageCard) ? Visibility.Visible : Visibility.Collapsed;
                if (isA4 && hasSingleFullPageCard)
                {
                    // Default slot — the first one.
                    FullPageSlot1Option.IsChecked = true;
                }
                // BuildA4Sheets clears the panel before adding sheets, so an earlier rebuild
                // started by an option handler is replaced rather than doubled.
                if (isA4)
                {
                    BuildA4Sheets(previewItems);
                }
                DownloadButton.Content = "Download PDF";

                // A passport batch is recognised from the first item. For such a batch the 4x6
                // layout choice is hidden, because the sheet is always one full-bleed image.
                var isPassportBatch = previewItems.FirstOrDefault()?.IsPassportPhotoSheet == true;
                FourBySixLayoutPanel.Visibility = isFourBySix && !isPassportBatch ? Visibility.Visible : Visibility.Collapsed;
                // The constructor builds no 4x6 preview for a non-passport batch.
                // FourBySixLayoutOption_Checked is the method that builds it and sets the buttons
                // and the download label for the chosen layout.
                if (isFourBySix && !isPassportBatch)
                {
                    // Default layout is Separate — front and back each on their own 4x6 sheet.
                    FourBySixSeparateOption.IsChecked = true;
                }

                if (isFourBySix && isPassportBatch)
                {
                    BuildFourBySixSheet(previewItems);
                }

                // The size/layout picker only applies to passport-photo batches.
                PassportSizePanel.Visibility = isPassportBatch ? Visibility.Visible : Visibility.Collapsed;
                if (isPassportBatch)
                {
                    // Only the first item drives the passport pickers and their re-rendering.
                    InitializePassportSizeControls(previewItems[0]);
                }
            }
            else
            {
                PreviewImagesList.Visibility = Visibility.Visible;
                // Card-printer batches show every item's images in a bound list instead of a
                // laid-out sheet.
                PreviewImagesList.ItemsSource = previewItems;
                DownloadButton.Content = "Download Images";
            }
        }

        /// <summary>Full-page card size on the A4 sheet: the usable width at the format's aspect
        /// ratio, scaled down when that would be taller than the maximum card height.</summary>
        private static (double WidthMm, double HeightMm) FullPageCardSizeMmFor(string apiCardFormat)
        {
            // The aspect ratio is height over width, since the height is the width multiplied by
            // it. Example: a ratio of 0.4 gives 202 × 80.8 mm, which is under the cap. A ratio of
            // 0.5 would give 101 mm, so the card is capped at 88 mm high and narrowed to 88 / 0.5
            // = 176 mm. The negated comparison also sends a NaN height into the capped branch.
            var aspectRatio = CardImageCompositor.GetFullPageAspectRatio(apiCardFormat);
            var heightMm = FullPageCardWidthMm * aspectRatio;
            if (!(heightMm <= FullPageMaxCardHeightMm))
            {
                return (FullPageMaxCardHeightMm / aspectRatio, FullPageMaxCardHeightMm);
            }
            return (FullPageCardWidthMm, heightMm);
        }

        /// <summary>
        /// Rebuilds the A4 preview: a passport sheet is shown as-is; CR-80 cards go 5 per sheet
        /// with front and back side by side; full-page cards go 3 per sheet, fronts and backs on
        /// separate sheets.
        /// </summary>
        private void BuildA4Sheets(IReadOnlyList<CardPreviewItem> previewItems)
        {
            // Clearing first lets every option handler call this method again and replace the
            // preview.
            A4SheetsPanel.Children.Clear();

            // Passport-photo batches arrive as a single ready-made A4 sheet — show it as-is.
            var passportSheet = previewItems.FirstOrDefault(i => i.IsPassportPhotoSheet);
            // The first passport item with a front image is shown alone and replaces every other
            // card in the batch, just as the print and PDF paths do.
            if (passportSheet?.FrontImage is not null)
            {
                var canvas = BuildFullBleedCanvas(passportSheet.FrontImage, PageWidthMm, PageHeightMm, ScreenPxPerMm);
                A4SheetsPanel.Children.Add(WrapSheetPreview(canvas, 1, 1, "A4 SHEET"));
                return;
            }

            // Items are split by format, not by position. CR-80 items keep their relative order on
            // the five-row sheets, and full-page items are grouped per format in the order each
            // format first appears. Fronts and backs are filtered separately, so an item missing
            // one side leaves that side's list one image shorter.
            var structuredItems = previewItems.Where(i => !CardImageCompositor.UsesFullPageLayout(i.ApiCardFormat ?? "")).ToList();

            // One set of sheets per distinct full-page format.
            var fullPageFormatGroups = previewItems
                .Where(i => CardImageCompositor.UsesFullPageLayout(i.ApiCardFormat ?? ""))
                .GroupBy(i => i.ApiCardFormat ?? "")
                .Select(g => (
                    format: g.Key,
                    fronts: BuildFullPageSheets(g.Select(i => i.FrontImage).Where(img => img != null).Cast<BitmapSource>().ToList()),
                    backs: BuildFullPageSheets(g.Select(i => i.BackImage).Where(img => img != null).Cast<BitmapSource>().ToList())))
                .ToList();

            // Every sheet in the batch shares one "x of N" count (structured + all full-page groups).
            var structuredSheetChunks = ChunkIntoSheets(structuredItems);
            // Example: 7 CR-80 cards and 4 full-page cards of one format, each with both sides,
            // give 2 + (2 fronts + 2 backs) = 6 sheets. They are labelled SHEET 1 OF 6 through
            // SHEET 6 OF 6.
            var totalSheets = structuredSheetChunks.Count + fullPageFormatGroups.Sum(g => g.fronts.Count + g.backs.Count);
            var sheetNumber = 1;
            foreach (var sheetCards in structuredSheetChunks)
            {
                A4SheetsPanel.Children.Add(BuildSheetPreview(sheetCards, sheetNumber++, totalSheets));
            }

            // Full-page numbering continues from the last CR-80 sheet. With k CR-80 sheets, the
            // pre-increment makes the first full-page front sheet number k + 1.
            var fullPageSheetNumber = structuredSheetChunks.Count;
            foreach (var group in fullPageFormatGroups)
            {
                foreach (var sheet in group.fronts)
                {
                    A4SheetsPanel.Children.Add(BuildFullPageSidePreview(sheet, group.format, ++fullPageSheetNumber, totalSheets));
                }
                foreach (var sheet in group.backs)
                {
                    A4SheetsPanel.Children.Add(BuildFullPageSidePreview(sheet, group.format, ++fullPageSheetNumber, totalSheets));
                }
            }
        }

        /// <summary>Splits a list into consecutive chunks of <paramref name="size"/>.</summary>
        private static List<List<T>> ChunkList<T>(IReadOnlyList<T> items, int size)
        {
            // Example: 7 items in chunks of 3 give [3], [3], [1]. Unlike ChunkIntoSheets, the last
            // chunk is not padded. An empty list gives no chunks.
            var chunks = new List<List<T>>();
            for (var i = 0; i < items.Count; i += size)
            {
                chunks.Add(items.Skip(i).Take(size).ToList());
            }
            return chunks;
        }

        /// <summary>
        /// Splits preview items into sheets of 5, padding the last sheet with nulls for the
        /// empty slots.
        /// </summary>
        private static List<List<CardPreviewItem>> ChunkIntoSheets(IReadOnlyList<CardPreviewItem> previewItems)
        {
            var sheets = new List<List<CardPreviewItem>>();
            // Example: 7 items give two sheets, the second holding 2 items followed by 3 nulls.
            // Nulls only ever appear at the end, which BuildSheetCanvas and DrawA4Sheet rely on
            // when they draw the first cardCount entries. An empty list yields no sheets at all.
            for (var start = 0; start < previewItems.Count; start += CardsPerSheet)
            {
                var chunk = previewItems.Skip(start).Take(CardsPerSheet).Cast<CardPreviewItem?>().ToList();
                while (chunk.Count < CardsPerSheet)
                {
                    chunk.Add(null);
                }
                sheets.Add(chunk);
            }
            return sheets;
        }

        /// <summary>
        /// Builds one CR-80 A4 sheet at any scale: ScreenPxPerMm for the preview or PrintDiuPerMm
        /// for printing. DrawA4Sheet draws the same layout into a PDF.
        /// </summary>
        private Canvas BuildSheetCanvas(List<CardPreviewItem> cards, double pxPerMm)
        {
            var pageWidthPx   = PageWidthMm * pxPerMm;
            var pageHeightPx  = PageHeightMm * pxPerMm;
            var cardWidthPx   = CardWidthMm * pxPerMm;
            var cardHeightPx  = CardHeightMm * pxPerMm;

            // Each cell is a card enlarged by the front adjustment; front and back cells sit
            // side by side.
            var cellWidthPx  = (CardWidthMm + FrontCardAdjustmentMm.Left + FrontCardAdjustmentMm.Right) * pxPerMm;
            var cellHeightPx = (CardHeightMm + FrontCardAdjustmentMm.Top + FrontCardAdjustmentMm.Bottom) * pxPerMm;
            // A front cell and a back cell together make the 182 mm wide block that the cut guides
            // outline.
            var pairWidthPx  = 2 * cellWidthPx;

            // The 5 rows are centered as a whole block on the page.
            var blockStartX = (pageWidthPx - pairWidthPx) / 2;
            // With the constants, blockStartX = (210 − 182) / 2 = 14 mm and blockStartY = (297 −
            // 280) / 2 = 8.5 mm. The block is centred for a full sheet even when fewer rows are
            // filled, so a partial sheet keeps its rows at the top.
            var blockStartY = (pageHeightPx - CardsPerSheet * cellHeightPx) / 2;

            var canvas = new Canvas
            {
                Width = pageWidthPx,
                Height = pageHeightPx,
                Background = Brushes.White
            };

            var cardCount = cards.Count(c => c is not null);
            // A sheet with no cards comes back blank white, with no underlay and no guides.
            if (cardCount == 0) return canvas;

            // This is the bottom edge of the last filled row, measured from the page top; three
            // cards, for example, end at 8.5 + 3 × 56 = 176.5 mm.
            var lastSlotHeightPx = blockStartY + cardCount * cellHeightPx;

            // Light gray underlay across the full page width, from the top of the page down to
            // the last filled row.
            var underlay = new Rectangle
            {
                Width = pageWidthPx,
                Height = lastSlotHeightPx,
                Fill = new SolidColorBrush(Color.FromRgb(242, 242, 242))
            };
            // The underlay is added before the cells, so the white cells from AddCardSlot cover
            // it. What stays gray is the margin beside and above the block, down to the last
            // filled row.
            canvas.Children.Add(underlay);

            var frontOffset = new Point(FrontCardAdjustmentMm.Left * pxPerMm, FrontCardAdjustmentMm.Top * pxPerMm);
            var backOffset = new Point(BackCardAdjustmentMm.Left * pxPerMm, BackCardAdjustmentMm.Top * pxPerMm);

            // Each row draws the front on the left and the back on the right. A card with a
            // missing side gets a dashed empty outline in that cell.
            for (var i = 0; i < cardCount; i++)
            {
                var y = blockStartY + i * cellHeightPx;
                var card = cards[i];

                AddCardSlot(canvas, blockStartX, y, cellWidthPx, cellHeightPx, frontOffset, cardWidthPx, cardHeightPx, card?.FrontImage, showRightBorder: true);
                AddCardSlot(canvas, blockStartX + cellWidthPx, y, cellWidthPx, cellHeightPx, backOffset, cardWidthPx, cardHeightPx, card?.BackImage);
            }

            // Cut guides bound the filled rows: top rule, left/right/center rules down to the
            // last filled row, and a rule under each row.
            var lines = new[]
            {
                CutGuideLine(blockStartX, blockStartY, blockStartX + pairWidthPx, blockStartY),
                CutGuideLine(blockStartX, blockStartY, blockStartX, lastSlotHeightPx),
                CutGuideLine(blockStartX + pairWidthPx, blockStartY, blockStartX + pairWidthPx, lastSlotHeightPx),
                CutGuideLine(blockStartX + cellWidthPx, blockStartY, blockStartX + cellWidthPx, lastSlotHeightPx)
            };
            foreach (var line0 in lines)
            {
                canvas.Children.Add(line0);
            }
            // One rule is drawn under each filled row, for i from 1 to cardCount, so the last rule
            // lies on the underlay's bottom edge.
            for (var i = 1; i <= cardCount; i++)
            {
                var yi = blockStartY + i * cellHeightPx;
                canvas.Children.Add(CutGuideLine(blockStartX, yi, blockStartX + pairWidthPx, yi));
            }

            return canvas;
        }

        private UIElement BuildSheetPreview(List<CardPreviewItem> cards, int sheetNumber, int totalSheets)
        {
            // The preview wrappers always build at ScreenPxPerMm. The print paths call the canvas
            // builders directly with PrintDiuPerMm and skip the border and label.
            return WrapSheetPreview(BuildSheetCanvas(cards, ScreenPxPerMm), sheetNumber, totalSheets);
        }

        private UIElement BuildFullPageSidePreview(IReadOnlyList<BitmapSource> images, string apiCardFormat, int sheetNumber, int totalSheets)
        {
            return WrapSheetPreview(BuildFullPageSideCanvas(images, apiCardFormat, ScreenPxPerMm), sheetNumber, totalSheets);
        }

        /// <summary>Wraps a page-sized canvas with its page border + drop shadow and a label ("SHEET x OF n" when there's more than one sheet).</summary>
        private UIElement WrapSheetPreview(Canvas canvas, int sheetNumber, int totalSheets, string singleSheetLabel = "A4 SHEET")
        {
            // The border, shadow and label are preview decoration only. BorderBrush and
            // TextSecondaryBrush must resolve from the page's resources, because FindResource
            // throws when a key is missing.
            var container = new Border
            {
                Width = canvas.Width,
                Height = canvas.Height,
                Background = Brushes.White,
                BorderBrush = (Brush)FindResource("BorderBrush"),
                BorderThickness = new Thickness(1),
                Child = canvas,
                Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 2, Opacity = 0.15, Color = Colors.Black }
            };

            // Example: the second of three sheets reads SHEET 2 OF 3. A lone sheet shows
            // singleSheetLabel instead, which is how the 4x6 builders get their FRONT/BACK labels.
            var sheetLabel = new TextBlock
            {
                Text = totalSheets > 1 ? $"SHEET {sheetNumber} OF {totalSheets}" : singleSheetLabel,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("TextSecondaryBrush"),
                Margin = new Thickness(0, 0, 0, 8)
            };

            return new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 24),
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    sheetLabel,
                    container
                }
            };
        }

        /// <summary>
        /// Adds one cell to the canvas: a white cell, then either the image or a dashed empty
        /// outline, both sized cardWidth × cardHeight. Stretch.Fill forces the image to that box
        /// regardless of its own aspect ratio.
        /// </summary>
        private void AddCardSlot(Canvas canvas, double cellX, double cellY, double cellWidth, double cellHeight, Point cardOffset, double cardWidth, double cardHeight, BitmapSource? image, bool showRightBorder = false)
        {
            // The cell is filled white over the shared gray underlay.
            var cellBackground = new Rectangle
            {
                Width = cellWidth,
                Height = cellHeight,
                Fill = Brushes.White
            };
            Canvas.SetLeft(cellBackground, cellX);
            Canvas.SetTop(cellBackground, cellY);
            canvas.Children.Add(cellBackground);

            // The card sits inside the cell, shifted by the side's offset.
            var x = cellX + cardOffset.X;
            var y = cellY + cardOffset.Y;
            // An empty slot returns here, so it never gets the dotted front-edge line.
            if (image is null)
            {
                var emptySlot = new Rectangle
                {
                    Width = cardWidth,
                    Height = cardHeight,
                    Stroke = GuideBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 3, 3 },
                    Fill = Brushes.Transparent
                };
                Canvas.SetLeft(emptySlot, x);
                Canvas.SetTop(emptySlot, y);
                canvas.Children.Add(emptySlot);
                return;
            }

            var img = new Image
            {
                Width = cardWidth,
                Height = cardHeight,
                Source = image,
                Stretch = Stretch.Fill
            };

            Canvas.SetLeft(img, x);
            Canvas.SetTop(img, y);
            canvas.Children.Add(img);

            // Dotted guide down the front card's right edge.
            if (showRightBorder)
            {
                var borderLine = new Line
                {
                    X1 = x + cardWidth,
                    Y1 = y,
                    X2 = x + cardWidth,
                    Y2 = y + cardHeight,
                    Stroke = FrontBorderBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 1, 2 },
                    StrokeDashCap = PenLineCap.Round
                };
                canvas.Children.Add(borderLine);
            }
        }

        /// <summary>
        /// One side of a full-page sheet: up to 3 cards stacked down the A4 page, centered
        /// horizontally, with a cut guide above the first card and below each card.
        /// </summary>
        private Canvas BuildFullPageSideCanvas(IReadOnlyList<BitmapSource> images, string apiCardFormat, double pxPerMm)
        {
            var pageWidthPx = PageWidthMm * pxPerMm;
            var pageHeightPx = PageHeightMm * pxPerMm;
            var cutGapPx = FullPageVerticalMarginMm * pxPerMm;
            var topOffsetPx = FullPageTopOfPageMarginMm * pxPerMm;

            // The card spans the usable width at the format's own aspect ratio, centered horizontally.
            var (cardWidthMm, cardHeightMm) = FullPageCardSizeMmFor(apiCardFormat);
            // The card is centred within the 202 mm usable width that starts 4 mm from the page
            // edge; a 176 mm card, for example, starts at 4 + 13 = 17 mm.
            var cardLeftPx = (FullPageMarginMm + (FullPageCardWidthMm - cardWidthMm) / 2) * pxPerMm;
            var cardWidthPx = cardWidthMm * pxPerMm;
            var cardHeightPx = cardHeightMm * pxPerMm;
            // Worked example with an aspect ratio of 0.4, at 1 px per mm: the card is 202 × 80.8
            // at left 4 and the pitch is 92.8. Card tops fall at 9, 101.8 and 194.6, cut lines at
            // 95.8, 188.6 and 281.4, and the top guide at 3.
            var pitchPx = (cardHeightMm + 2 * FullPageVerticalMarginMm) * pxPerMm;

            double CardTopPx(int index) => topOffsetPx + index * pitchPx;

            var canvas = new Canvas
            {
                Width = pageWidthPx,
                Height = pageHeightPx,
                Background = Brushes.White
            };

            // An empty list gives a blank white page with no guides.
            if (images.Count == 0) return canvas;

            for (var i = 0; i < images.Count; i++)
            {
                var image = images[i];
                // Null entries are the empty slots from BuildSingleSlotImages. They keep their
                // position but draw nothing, which is how a single card lands in a later slot.
                if (image is null) continue;
                var img = new Image
                {
                    Width = cardWidthPx,
                    Height = cardHeightPx,
                    Source = image,
                    Stretch = Stretch.Fill
                };
                Canvas.SetLeft(img, cardLeftPx);
                Canvas.SetTop(img, CardTopPx(i));
                canvas.Children.Add(img);
            }

            // The top guide belongs to the first slot only, so it is left out when that slot is
            // empty.
            if (images[0] is not null)
            {
                var topGuideYPx = FullPageTopGuideLineMarginMm * pxPerMm;
                canvas.Children.Add(CutGuideLine(cardLeftPx, topGuideYPx, cardLeftPx + cardWidthPx, topGuideYPx));
            }
            for (var i = 0; i < images.Count; i++)
            {
                if (images[i] is null) continue;
                var cutYPx = CardTopPx(i) + cardHeightPx + cutGapPx;
                canvas.Children.Add(CutGuideLine(cardLeftPx, cutYPx, cardLeftPx + cardWidthPx, cutYPx));
            }

            return canvas;
        }

        /// <summary>
        /// Only the first item is laid out, since a 4x6 sheet holds a single card. The Separate
        /// option gives one labelled 4x6 sheet per side; otherwise front and back share one sheet.
        /// In Separate mode a side with no image is simply omitted, while the combined sheet shows
        /// it as a dashed empty slot.
        /// </summary>
        private void BuildFourBySixSheet(IReadOnlyList<CardPreviewItem> previewItems)
        {
            A4SheetsPanel.Children.Clear();

            var item = previewItems.FirstOrDefault();
            if (item?.IsPassportPhotoSheet == true && item.FrontImage is not null)
            {
                var passportCanvas = BuildFullBleedCanvas(item.FrontImage, FourBySixPageWidthMm, FourBySixPageHeightMm, ScreenPxPerMm);
                A4SheetsPanel.Children.Add(WrapSheetPreview(passportCanvas, 1, 1, "4X6 SHEET"));
                return;
            }

            if (FourBySixSeparateOption.IsChecked == true)
            {
                if (item?.FrontImage is not null)
                {
                    var frontCanvas = BuildFourBySixSideCanvas(item.FrontImage, ScreenPxPerMm);
                    A4SheetsPanel.Children.Add(WrapSheetPreview(frontCanvas, 1, 1, "4X6 SHEET - FRONT"));
                }
                if (item?.BackImage is not null)
                {
                    var backCanvas = BuildFourBySixSideCanvas(item.BackImage, ScreenPxPerMm);
                    A4SheetsPanel.Children.Add(WrapSheetPreview(backCanvas, 1, 1, "4X6 SHEET - BACK"));
                }
            }
            else
            {
                var canvas = BuildFourBySixCanvas(item, ScreenPxPerMm);
                A4SheetsPanel.Children.Add(WrapSheetPreview(canvas, 1, 1, "4X6 SHEET"));
            }
        }

        /// <summary>Front and back on one 4x6 sheet: the back below the front, rotated 180°,
        /// with a dotted fold line halfway between them.</summary>
        private Canvas BuildFourBySixCanvas(CardPreviewItem? item, double pxPerMm)
        {
            var pageWidthPx = FourBySixPageWidthMm * pxPerMm;
            var pageHeightPx = FourBySixPageHeightMm * pxPerMm;
            var cardWidthPx = FourBySixCardWidthMm * pxPerMm;
            var cardHeightPx = FourBySixCardHeightMm * pxPerMm;
            var leftPx = FourBySixSideMarginMm * pxPerMm;
            var frontTopPx = FourBySixTopBottomMarginMm * pxPerMm;
            // The back card's top is 10 + 56 + 20 = 86 mm from the top of the page.
            var backTopPx = (FourBySixTopBottomMarginMm + FourBySixCardHeightMm + FourBySixGapMm) * pxPerMm;

            var canvas = new Canvas
            {
                Width = pageWidthPx,
                Height = pageHeightPx,
                Background = Brushes.White
            };

            AddFourBySixCardSlot(canvas, leftPx, frontTopPx, cardWidthPx, cardHeightPx, item?.FrontImage, rotate180: false);
            // The back is rotated about its own centre, so it keeps its slot position while turned
            // upside down.
            AddFourBySixCardSlot(canvas, leftPx, backTopPx, cardWidthPx, cardHeightPx, item?.BackImage, rotate180: true);

            // The fold line lies halfway between the front's bottom edge and the back's top edge:
            // 66 + (86 − 66) / 2 = 76 mm.
            var foldYPx = frontTopPx + cardHeightPx + (backTopPx - (frontTopPx + cardHeightPx)) / 2;
            var foldLine = new Line
            {
                X1 = 0,
                Y1 = foldYPx,
                X2 = pageWidthPx,
                Y2 = foldYPx,
                Stroke = FrontBorderBrush,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 1, 2 },
                StrokeDashCap = PenLineCap.Round
            };
            canvas.Children.Add(foldLine);

            return canvas;
        }

        /// <summary>
        /// A 4x6 page holding a single unrotated card at the front's position. Separate mode uses
        /// it for both sides.
        /// </summary>
        private Canvas BuildFourBySixSideCanvas(BitmapSource image, double pxPerMm)
        {
            var canvas = new Canvas
            {
                Width = FourBySixPageWidthMm * pxPerMm,
                Height = FourBySixPageHeightMm * pxPerMm,
                Background = Brushes.White
            };

            AddFourBySixCardSlot(canvas, FourBySixSideMarginMm * pxPerMm, FourBySixTopBottomMarginMm * pxPerMm, FourBySixCardWidthMm * pxPerMm, FourBySixCardHeightMm * pxPerMm, image, rotate180: false);
            return canvas;
        }

        /// <summary>
        /// Stretches one image over the whole page, with no margins or guides. It serves ready-made
        /// passport sheets and card-printer sides.
        /// </summary>
        private Canvas BuildFullBleedCanvas(BitmapSource image, double pageWidthMm, double pageHeightMm, double pxPerMm)
        {
            var pageWidthPx = pageWidthMm * pxPerMm;
            var pageHeightPx = pageHeightMm * pxPerMm;

            var canvas = new Canvas
            {
                Width = pageWidthPx,
                Height = pageHeightPx,
                Background = Brushes.White
            };

            var img = new Image
            {
                Width = pageWidthPx,
                Height = pageHeightPx,
                Source = image,
                Stretch = Stretch.Fill
            };
            Canvas.SetLeft(img, 0);
            Canvas.SetTop(img, 0);
            canvas.Children.Add(img);

            return canvas;
        }

        private void AddFourBySixCardSlot(Canvas canvas, double x, double y, double width, double height, BitmapSource? image, bool rotate180)
        {
            // A missing image gets a dashed empty rectangle in place of the card.
            if (image is not null)
            {
                var img = new Image
                {
                    Width = width,
                    Height = height,
                    Source = image,
                    Stretch = Stretch.Fill
                };
                if (rotate180)
                {
                    // The centre origin keeps the rotated image in its own box. With the default
                    // top-left origin, a 180° turn would swing the image up and to the left, out
                    // of its slot.
                    img.RenderTransformOrigin = new Point(0.5, 0.5);
                    img.RenderTransform = new RotateTransform(180);
                }
                Canvas.SetLeft(img, x);
                Canvas.SetTop(img, y);
                canvas.Children.Add(img);
            }
            else
            {
                var emptySlot = new Rectangle
                {
                    Width = width,
                    Height = height,
                    Stroke = GuideBrush,
                    StrokeThickness = 1,
                    StrokeDashArray = new DoubleCollection { 3, 3 },
                    Fill = Brushes.Transparent
                };
                Canvas.SetLeft(emptySlot, x);
                Canvas.SetTop(emptySlot, y);
                canvas.Children.Add(emptySlot);
            }

            // Dotted cut outline around the card.
            var outline = new Rectangle
            {
                Width = width,
                Height = height,
                Stroke = FrontBorderBrush,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 1, 2 },
                StrokeDashCap = PenLineCap.Round,
                Fill = Brushes.Transparent
            };
            Canvas.SetLeft(outline, x);
            Canvas.SetTop(outline, y);
            canvas.Children.Add(outline);
        }

        /// <summary>
        /// A dashed gray 2-on/2-off line. WPF dash lengths are multiples of the stroke thickness,
        /// so at a thickness of 1 the dashes stay 2 units long at both screen and print scale.
        /// </summary>
        private static Line CutGuideLine(double x1, double y1, double x2, double y2)
        {
            return new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = GuideBrush,
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 }
            };
        }

        /// <summary>Next free "IDGEN-yyMMdd-NN" name in the downloads folder.</summary>
        private static string BuildDownloadBaseName(string downloadsFolder)
        {
            // The date part uses the local clock, and the prefix is matched case-insensitively.
            // Example: if the folder holds today's ...-03-front.pdf and ...-07.pdf, the text after
            // the prefix is split at '-' to give 3 and 7, so the result ends in 08. Names whose
            // first part after the prefix isn't a number are ignored, and a missing folder starts
            // at 01.
            var datePart = DateTime.Now.ToString("yyMMdd");
            var prefix = "IDGEN-" + datePart + "-";
            var highest = 0;

            if (Directory.Exists(downloadsFolder))
            {
                foreach (var file in Directory.EnumerateFiles(downloadsFolder))
                {
                    var name = System.IO.Path.GetFileNameWithoutExtension(file);
                    if (name != null
                        && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(name.Substring(prefix.Length).Split('-')[0], out var number)
                        && number > highest)
                    {
                        highest = number;
                    }
                }
            }

            // D2 pads the number to at least two digits: 1 becomes 01, and 123 stays 123.
            return $"{prefix}{highest + 1:D2}";
        }

        private async void Print_Click(object sender, RoutedEventArgs e)
        {
            // The permission check runs before the print dialog, so a refused user is never asked
            // to pick a printer.
            if (!await EnsureCanPrintAsync(_previewItems.Count))
            {
                return;
            }

            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Quality is applied to the ticket first; the layout methods then only change its page
            // size.
            ApplyBestPrintQuality(dialog);
            PrintButton.IsEnabled = false;
            DownloadButton.IsEnabled = false;
            try
            {
                // Any other printer type yields 0 pages here and ends in the nothing-to-print
                // message, because card printers use the front/back buttons instead.
                var pagesPrinted = _printerType switch
                {
                    "A4" => PrintA4Sheets(dialog),
                    "FourBySix" => PrintFourBySixSheet(dialog),
                    _ => 0
                };

                if (pagesPrinted == 0)
                {
                    MessageBox.Show("There's nothing to print.", "Nothing to print", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Print History receives the number of PrintVisual calls made and the chosen
                // queue's full name as the printer name.
                var logError = await LogPrintJobAsync(pagesPrinted, dialog.PrintQueue.FullName);
                var message = "Sent to the printer.";
                if (logError != null)
                {
                    message += "\n\nNote: this job wasn't recorded in Print History (" + logError + "). If this keeps happening, sign out and back in.";
                }
                MessageBox.Show(message, "Print job sent", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Printing failed: " + ex.Message, "Print error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                PrintButton.IsEnabled = true;
                DownloadButton.IsEnabled = true;
            }
        }

        private void PrintNew_Click(object sender, RoutedEventArgs e)
        {
            // Starts a new batch from the format picker rather than returning to the previous
            // page.
            NavigationService?.Navigate(new CardFormatPage());
        }

        /// <summary>Picks the printer's highest resolution and best output quality, if it reports them.</summary>
        private static void ApplyBestPrintQuality(PrintDialog dlg)
        {
            try
            {
                // Resolutions are ranked by X × Y, multiplied as long. A missing axis counts as 0,
                // so such an entry sorts last. Photographic is tried before High, and if neither
                // is offered the ticket's quality is left unchanged.
                var capabilities = dlg.PrintQueue.GetPrintCapabilities(dlg.PrintTicket);
                var bestResolution = capabilities.PageResolutionCapability
                    .OrderByDescending(r => (long)r.X.GetValueOrDefault() * r.Y.GetValueOrDefault())
                    .FirstOrDefault();
                if (bestResolution != null)
                {
                    dlg.PrintTicket.PageResolution = bestResolution;
                }

                foreach (var quality in new[] { OutputQuality.Photographic, OutputQuality.High })
                {
                    if (capabilities.OutputQualityCapability.Contains(quality))
                    {
                        dlg.PrintTicket.OutputQuality = quality;
                        break;
                    }
                }
            }
            catch
            {
                // Keep the driver's defaults when its capabilities can't be read.
            }
        }

        private int PrintA4Sheets(PrintDialog dlg)
        {
            // PageMediaSize takes 1/96-inch units, hence the conversion from mm by PrintDiuPerMm;
            // 210 mm becomes about 793.7 units.
            dlg.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4, PageWidthMm * PrintDiuPerMm, PageHeightMm * PrintDiuPerMm);

            var passportSheet = _previewItems.FirstOrDefault(i => i.IsPassportPhotoSheet);
            // A passport sheet replaces the whole batch, as it does in the preview, and counts as
            // one page.
            if (passportSheet?.FrontImage is not null)
            {
                dlg.PrintVisual(LaidOut(BuildFullBleedCanvas(passportSheet.FrontImage, PageWidthMm, PageHeightMm, PrintDiuPerMm)), "IDGEN Print");
                return 1;
            }

            var pagesPrinted = 0;
            var structuredItems = _previewItems.Where(i => !CardImageCompositor.UsesFullPageLayout(i.ApiCardFormat ?? "")).ToList();
            // CR-80 sheets are printed first, then each full-page format's fronts followed by its
            // backs. This is the order and grouping BuildA4Sheets shows, and each PrintVisual call
            // sends one page.
            foreach (var sheetCards in ChunkIntoSheets(structuredItems))
            {
                var canvas = BuildSheetCanvas(sheetCards, PrintDiuPerMm);
                dlg.PrintVisual(LaidOut(canvas), "IDGEN Print");
                pagesPrinted++;
            }

            var fullPageGroups = _previewItems
                .Where(i => CardImageCompositor.UsesFullPageLayout(i.ApiCardFormat ?? ""))
                .GroupBy(i => i.ApiCardFormat ?? "");
            foreach (var group in fullPageGroups)
            {
                var groupItems = group.ToList();
                var fronts = groupItems.Select(i => i.FrontImage).Where(img => img != null).Cast<BitmapSource>().ToList();
                var backs = groupItems.Select(i => i.BackImage).Where(img => img != null).Cast<BitmapSource>().ToList();

                foreach (var sheet in BuildFullPageSheets(fronts))
                {
                    dlg.PrintVisual(LaidOut(BuildFullPageSideCanvas(sheet, group.Key, PrintDiuPerMm)), "IDGEN Print");
                    pagesPrinted++;
                }
                foreach (var sheet in BuildFullPageSheets(backs))
                {
                    dlg.PrintVisual(LaidOut(BuildFullPageSideCanvas(sheet, group.Key, PrintDiuPerMm)), "IDGEN Print");
                    pagesPrinted++;
                }
            }

            return pagesPrinted;
        }

        private int PrintFourBySixSheet(PrintDialog dlg)
        {
            var item = _previewItems.FirstOrDefault();
            // When the first item has no image on either side, this returns 0 before the ticket is
            // touched, and Print_Click turns that into the nothing-to-print message.
            if (item is null || item.FrontImage is null && item.BackImage is null)
            {
                return 0;
            }

            dlg.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.NorthAmerica4x6, FourBySixPageWidthMm * PrintDiuPerMm, FourBySixPageHeightMm * PrintDiuPerMm);

            if (item.IsPassportPhotoSheet && item.FrontImage is not null)
            {
                dlg.PrintVisual(LaidOut(BuildFullBleedCanvas(item.FrontImage, FourBySixPageWidthMm, FourBySixPageHeightMm, PrintDiuPerMm)), "IDGEN Print");
                return 1;
            }

            if (FourBySixSeparateOption.IsChecked == true)
            {
                // Separate mode sends one or two pages, depending on which sides exist.
                return PrintFourBySixSeparateSheets(dlg, item);
            }

            dlg.PrintVisual(LaidOut(BuildFourBySixCanvas(item, PrintDiuPerMm)), "IDGEN Print");
            return 1;
        }

        private int PrintFourBySixSeparateSheets(PrintDialog dlg, CardPreviewItem item)
        {
            var pagesPrinted = 0;
            // Sides print front first, each on its own 4x6 page, and the count tells Print History
            // how many pages went out.
            if (item.FrontImage is not null)
            {
                dlg.PrintVisual(LaidOut(BuildFourBySixSideCanvas(item.FrontImage, PrintDiuPerMm)), "IDGEN Print");
                pagesPrinted++;
            }
            if (item.BackImage is not null)
            {
                dlg.PrintVisual(LaidOut(BuildFourBySixSideCanvas(item.BackImage, PrintDiuPerMm)), "IDGEN Print");
                pagesPrinted++;
            }
            return pagesPrinted;
        }

        /// <summary>
        /// Shared by both 4x6 layout options. Separate mode swaps the single Print button for Print
        /// Front/Print Back and produces two PDFs; the combined layout goes back to one Print
        /// button and one PDF.
        /// </summary>
        private void FourBySixLayoutOption_Checked(object sender, RoutedEventArgs e)
        {
            BuildFourBySixSheet(_previewItems);

            var isSeparate = FourBySixSeparateOption.IsChecked == true;
            DownloadButton.Content = isSeparate ? "Download PDFs (2 files)" : "Download PDF";
            FrontBackPrintPanel.Visibility = isSeparate ? Visibility.Visible : Visibility.Collapsed;
            PrintButton.Visibility = isSeparate ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. For card printers the PageMediaSize
        /// constructor is given no named size, so the ticket asks for a custom 85.6 × 53.98 mm
        /// page.
        /// </summary>
        private PrintDialog? ShowFrontBackPrintDialog()
        {
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
            {
                return null;
            }

            ApplyBestPrintQuality(dialog);
            dialog.PrintTicket.PageMediaSize = _printerType == "FourBySix"
                ? new PageMediaSize(PageMediaSizeName.NorthAmerica4x6, FourBySixPageWidthMm * PrintDiuPerMm, FourBySixPageHeightMm * PrintDiuPerMm)
                : new PageMediaSize(Cr80PageWidthMm * PrintDiuPerMm, Cr80PageHeightMm * PrintDiuPerMm);
            return dialog;
        }

        private Canvas BuildFrontBackSideCanvas(BitmapSource image)
        {
            // Card printers get the image stretched edge to edge over the CR-80 page; 4x6 keeps
            // its margins and dotted outline.
            if (_printerType != "FourBySix")
            {
                return BuildFullBleedCanvas(image, Cr80PageWidthMm, Cr80PageHeightMm, PrintDiuPerMm);
            }
            return BuildFourBySixSideCanvas(image, PrintDiuPerMm);
        }

        /// <summary>A canvas built in code has no size or render data until it is laid out, and
        /// PrintVisual prints such a canvas as a blank page.</summary>
        private static Canvas LaidOut(Canvas canvas)
        {
            // Measure, Arrange and UpdateLayout size the canvas at its own Width and Height before
            // printing. The canvas is returned so calls can be written inline.
            var size = new Size(canvas.Width, canvas.Height);
            canvas.Measure(size);
            canvas.Arrange(new Rect(size));
            canvas.UpdateLayout();
            return canvas;
        }

        /// <summary>
        /// Permission is requested for the whole batch's item count, but only the first item's
        /// front is printed, as one page, and logged as one page.
        /// </summary>
        private async void PrintFront_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureCanPrintAsync(_previewItems.Count))
            {
                return;
            }

            var item = _previewItems.FirstOrDefault();
            if (item?.FrontImage is null)
            {
                MessageBox.Show("There's nothing to print.", "Nothing to print", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = ShowFrontBackPrintDialog();
            if (dialog is null)
            {
                return;
            }

            // All three buttons stay disabled until the job has been handed to the printer or has
            // failed.
            PrintFrontButton.IsEnabled = false;
            PrintBackButton.IsEnabled = false;
            DownloadButton.IsEnabled = false;
            try
            {
                dialog.PrintVisual(LaidOut(BuildFrontBackSideCanvas(item.FrontImage)), "IDGEN Print - Front");
                var logError = await LogPrintJobAsync(1, dialog.PrintQueue.FullName);
                var message = "Front side sent to the printer.";
                if (logError != null)
                {
                    message += "\n\nNote: this job wasn't recorded in Print History (" + logError + "). If this keeps happening, sign out and back in.";
                }
                MessageBox.Show(message, "Print job sent", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Printing failed: " + ex.Message, "Print error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                PrintFrontButton.IsEnabled = true;
                PrintBackButton.IsEnabled = true;
                DownloadButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Mirrors PrintFront_Click for the first item's back image, using the same page size and
        /// layout.
        /// </summary>
        private async void PrintBack_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureCanPrintAsync(_previewItems.Count))
            {
                return;
            }

            var item = _previewItems.FirstOrDefault();
            if (item?.BackImage is null)
            {
                MessageBox.Show("There's nothing to print.", "Nothing to print", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = ShowFrontBackPrintDialog();
            if (dialog is null)
            {
                return;
            }

            PrintFrontButton.IsEnabled = false;
            PrintBackButton.IsEnabled = false;
            DownloadButton.IsEnabled = false;
            try
            {
                dialog.PrintVisual(LaidOut(BuildFrontBackSideCanvas(item.BackImage)), "IDGEN Print - Back");
                MessageBox.Show("Back side sent to the printer.", "Print job sent", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Printing failed: " + ex.Message, "Print error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                PrintFrontButton.IsEnabled = true;
                PrintBackButton.IsEnabled = true;
                DownloadButton.IsEnabled = true;
            }
        }

        /// <summary>Fills the passport size/layout pickers for the batch's passport sheet.</summary>
        private void InitializePassportSizeControls(CardPreviewItem item)
        {
            // Order matters. The size comes first, because copies per row and start row depend on
            // its grid capacity, and the row count depends on the start row. The suppress flag
            // stays up for the whole fill, so the SelectionChanged handlers don't re-render the
            // sheet for each intermediate selection.
            _passportSizeControlsItem = item;
            _suppressPassportSizeEvents = true;
            PassportSizeComboBox.Items.Clear();
            foreach (var kvp in CardImageCompositor.PassportPhotoSizesMm)
            {
                var (key, (w, h)) = (kvp.Key, kvp.Value);
                // Each size's label shows its full capacity for this printer type; a grid of 4
                // columns by 2 rows, for example, reads "up to 8 copies".
                var (cols, rows) = CardImageCompositor.ComputePassportGridCapacity(w, h, _printerType);
                PassportSizeComboBox.Items.Add(new ComboBoxItem { Tag = key, Content = $"{w:0.#} x {h:0.#} mm (up to {cols * rows} copies)" });
            }
            // An item with no size key falls back to "35x45", and the populate methods below use
            // the same fallback.
            SelectComboBoxItemByTag(PassportSizeComboBox, item.PassportSizeKey ?? "35x45");
            PopulatePassportCopiesPerRowComboBox(item);
            PopulatePassportStartRowComboBox(item);
            PopulatePassportRowCountComboBox(item);
            _suppressPassportSizeEvents = false;
        }

        /// <summary>
        /// Lists 1 through the column count that fits the chosen size.
        /// </summary>
        private void PopulatePassportCopiesPerRowComboBox(CardPreviewItem item)
        {
            var (w, h) = CardImageCompositor.PassportPhotoSizesMm[item.PassportSizeKey ?? "35x45"];
            var (cols, _) = CardImageCompositor.ComputePassportGridCapacity(w, h, _printerType);
            PassportCopiesPerRowComboBox.Items.Clear();
            for (var i = 1; i <= cols; i++)
            {
                PassportCopiesPerRowComboBox.Items.Add(new ComboBoxItem { Tag = i, Content = i.ToString() });
            }
            // The clamped choice is written back into the item. A stored value of 0 or less means
            // as many as fit, and a stored value above the new maximum is cut down to it, so 6
            // becomes 4 when only 4 fit.
            var selectedCols = Math.Clamp(item.PassportColumnsPerRow > 0 ? item.PassportColumnsPerRow : cols, 1, cols);
            item.PassportColumnsPerRow = selectedCols;
            SelectComboBoxItemByTag(PassportCopiesPerRowComboBox, selectedCols);
        }

        /// <summary>
        /// Row capacity of the item's current size for this printer type; both the start row and
        /// the row count are bounded by it.
        /// </summary>
        private int GetPassportMaxRows(CardPreviewItem item)
        {
            var (w, h) = CardImageCompositor.PassportPhotoSizesMm[item.PassportSizeKey ?? "35x45"];
            var (_, rows) = CardImageCompositor.ComputePassportGridCapacity(w, h, _printerType);
            return rows;
        }

        private void PopulatePassportStartRowComboBox(CardPreviewItem item)
        {
            var maxRows = GetPassportMaxRows(item);
            PassportStartRowComboBox.Items.Clear();
            for (var i = 1; i <= maxRows; i++)
            {
                PassportStartRowComboBox.Items.Add(new ComboBoxItem { Tag = i, Content = i.ToString() });
            }
            // A start row beyond the new size's capacity is pulled back to the last row, and
            // anything below 1 becomes 1.
            var selectedStart = Math.Clamp(item.PassportStartRow, 1, maxRows);
            item.PassportStartRow = selectedStart;
            SelectComboBoxItemByTag(PassportStartRowComboBox, selectedStart);
        }

        private void PopulatePassportRowCountComboBox(CardPreviewItem item)
        {
            // Counts the rows from the start row to the bottom: with 6 rows and a start of 3 there
            // are 6 − 3 + 1 = 4 choices. A stored count of 0 or less selects all of them, and a
            // larger count is cut down to 4.
            var maxRowsAvailable = GetPassportMaxRows(item) - item.PassportStartRow + 1;
            PassportRowCountComboBox.Items.Clear();
            for (var i = 1; i <= maxRowsAvailable; i++)
            {
                PassportRowCountComboBox.Items.Add(new ComboBoxItem { Tag = i, Content = i.ToString() });
            }
            var selectedRowCount = Math.Clamp(item.PassportRowCount > 0 ? item.PassportRowCount : maxRowsAvailable, 1, maxRowsAvailable);
            item.PassportRowCount = selectedRowCount;
            SelectComboBoxItemByTag(PassportRowCountComboBox, selectedRowCount);
            // The copy text is refreshed here because each caller has just changed the start row,
            // the size or both.
            UpdatePassportCopyCountText(item);
        }

        private void UpdatePassportCopyCountText(CardPreviewItem item)
        {
            // Example: 4 per row, start row 3 and 2 rows give "4 x 2 = 8 copies total (rows 3-4)";
            // a single row reads "row 3".
            var endRow = item.PassportStartRow + item.PassportRowCount - 1;
            var rangeText = item.PassportRowCount == 1 ? $"row {item.PassportStartRow}" : $"rows {item.PassportStartRow}-{endRow}";
            PassportCopyCountText.Text = $"{item.PassportColumnsPerRow} x {item.PassportRowCount} = {item.PassportColumnsPerRow * item.PassportRowCount} copies total ({rangeText})";
        }

        private static void SelectComboBoxItemByTag(ComboBox comboBox, object tag)
        {
            // Tags are compared with object.Equals, so an int 3 matches a boxed int 3 but not the
            // string "3". When nothing matches, the current selection is left as it was.
            foreach (var item in comboBox.Items)
            {
                if (item is ComboBoxItem comboBoxItem && Equals(comboBoxItem.Tag, tag))
                {
                    comboBox.SelectedItem = comboBoxItem;
                    return;
                }
            }
        }

        private void PassportSizeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern match accepts only a ComboBoxItem whose Tag is a string key. A size
            // change can shrink the grid, so the three dependent lists are refilled, clamping the
            // item's values, before the sheet is re-rendered.
            if (_suppressPassportSizeEvents || _passportSizeControlsItem is null || PassportSizeComboBox.SelectedItem is not ComboBoxItem { Tag: string key }) return;
            _passportSizeControlsItem.PassportSizeKey = key;
            _suppressPassportSizeEvents = true;
            PopulatePassportCopiesPerRowComboBox(_passportSizeControlsItem);
            PopulatePassportStartRowComboBox(_passportSizeControlsItem);
            PopulatePassportRowCountComboBox(_passportSizeControlsItem);
            _suppressPassportSizeEvents = false;
            RebuildPassportSheet(_passportSizeControlsItem);
        }

        private void PassportCopiesPerRowComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Columns don't affect either row list, so only the text and the sheet are refreshed.
            if (_suppressPassportSizeEvents || _passportSizeControlsItem is null || PassportCopiesPerRowComboBox.SelectedItem is not ComboBoxItem { Tag: int cols }) return;
            _passportSizeControlsItem.PassportColumnsPerRow = cols;
            UpdatePassportCopyCountText(_passportSizeControlsItem);
            RebuildPassportSheet(_passportSizeControlsItem);
        }

        private void PassportStartRowComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new start row changes how many rows remain, so the row-count list is rebuilt
            // first, under the suppress flag.
            if (_suppressPassportSizeEvents || _passportSizeControlsItem is null || PassportStartRowComboBox.SelectedItem is not ComboBoxItem { Tag: int startRow }) return;
            _passportSizeControlsItem.PassportStartRow = startRow;
            _suppressPassportSizeEvents = true;
            PopulatePassportRowCountComboBox(_passportSizeControlsItem);
            _suppressPassportSizeEvents = false;
            RebuildPassportSheet(_passportSizeControlsItem);
        }

        private void PassportRowCountComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressPassportSizeEvents || _passportSizeControlsItem is null || PassportRowCountComboBox.SelectedItem is not ComboBoxItem { Tag: int rowCount }) return;
            _passportSizeControlsItem.PassportRowCount = rowCount;
            UpdatePassportCopyCountText(_passportSizeControlsItem);
            RebuildPassportSheet(_passportSizeControlsItem);
        }

        private void RebuildPassportSheet(CardPreviewItem item)
        {
            // RenderPassportPhotoSheet runs on the updated item before the preview is rebuilt from
            // it; print and download later read the same item's FrontImage.
            CardImageCompositor.RenderPassportPhotoSheet(item);
            if (_printerType == "A4")
            {
                BuildA4Sheets(_previewItems);
            }
            else
            {
                BuildFourBySixSheet(_previewItems);
            }
        }

        /// <summary>Picks which slot a single full-page card uses on the sheet.</summary>
        private void FullPageSlotOption_Checked(object sender, RoutedEventArgs e)
        {
            // A Tag that isn't a whole number leaves the current slot in place, but the sheets are
            // rebuilt either way.
            if (sender is RadioButton { Tag: string tag } && int.TryParse(tag, out var index))
            {
                _fullPageSlotIndex = index;
            }

            BuildA4Sheets(_previewItems);
        }

        /// <summary>Chunks a group of same-format full-page images into sheets (3 per A4 sheet)
        /// and, when there's exactly one card and a later slot was picked, places it there
        /// after empty slots.</summary>
        private List<List<BitmapSource>> BuildFullPageSheets(IReadOnlyList<BitmapSource> images)
        {
            // Example: slot index 2 with one image gives a single sheet [empty, empty, card], so
            // the card is drawn in the third position. More than one image, or an index of 0,
            // falls back to plain chunks of three. Fronts and backs call this separately, so each
            // one-image side list follows the slot choice on its own.
            if (images.Count == 1 && _fullPageSlotIndex > 0)
            {
                return [BuildSingleSlotImages(images[0], _fullPageSlotIndex)];
            }

            return ChunkList(images, FullPageCardsPerSheet).Select(chunk => chunk.Cast<BitmapSource>().ToList()).ToList();
        }

        private static List<BitmapSource> BuildSingleSlotImages(BitmapSource image, int slotIndex)
        {
            // Empty (null) slots before the card put it in the chosen slot.
            var images = new List<BitmapSource>();
            for (var i = 0; i < slotIndex; i++)
            {
                // The null! entries are the empty slots that the canvas and PDF drawers skip.
                images.Add(null!);
            }
            images.Add(image);
            return images;
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureCanPrintAsync(_previewItems.Count))
            {
                return;
            }

            // A4 always produces PDFs, and 4x6 produces one or two PDFs depending on the layout
            // option, with a passport batch always giving one. Any other printer type saves JPEG
            // images.
            if (_printerType == "A4")
            {
                await DownloadA4PdfAsync();
                return;
            }

            if (_printerType == "FourBySix")
            {
                var isPassportBatch = _previewItems.FirstOrDefault()?.IsPassportPhotoSheet == true;

                if (!isPassportBatch && FourBySixSeparateOption.IsChecked == true)
                {
                    await DownloadFourBySixSeparatePdfsAsync();
                    return;
                }

                await DownloadFourBySixPdfAsync();
                return;
            }

            await DownloadCardImagesAsync();
        }

        private async Task DownloadFourBySixPdfAsync()
        {
            try
            {
                var item = _previewItems.FirstOrDefault();
                // The check matches PrintFourBySixSheet: no file is written when the first item
                // lacks both images.
                if (item is null || item.FrontImage is null && item.BackImage is null)
                {
                    MessageBox.Show("There's nothing to download.", "Nothing to download", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var folder = DownloadFolderProvider.GetFolder();
                var baseName = BuildDownloadBaseName(folder);
                var path = System.IO.Path.Combine(folder, baseName + ".pdf");

                using (var document = new PdfDocument())
                {
                    var page = document.AddPage();
                    page.Width = XUnit.FromMillimeter(FourBySixPageWidthMm);
                    page.Height = XUnit.FromMillimeter(FourBySixPageHeightMm);
                    // Drawing in millimeter units lets the Draw* helpers use the same mm constants
                    // that define the layout.
                    using (var gfx = XGraphics.FromPdfPage(page, XGraphicsUnit.Millimeter))
                    {
                        // This mirrors the print path: a passport sheet is drawn full-bleed,
                        // otherwise front and back share one page.
                        if (item.IsPassportPhotoSheet && item.FrontImage is not null)
                        {
                            DrawFullBleed(gfx, item.FrontImage, FourBySixPageWidthMm, FourBySixPageHeightMm);
                        }
                        else
                        {
                            DrawFourBySixSheet(gfx, item);
                        }
                    }
                    document.Save(path);
                }

                var logError = await LogPrintJobAsync(1, "PDF Download");
                var message = "Saved:\n" + path;
                if (logError != null)
                {
                    message += "\n\nNote: this job wasn't recorded in Print History (" + logError + "). If this keeps happening, sign out and back in.";
                }
                MessageBox.Show(message, "Download complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Download failed: " + ex.Message, "Download error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task DownloadFourBySixSeparatePdfsAsync()
        {
            try
            {
                var item = _previewItems.FirstOrDefault();
                if (item is null || item.FrontImage is null && item.BackImage is null)
                {
                    MessageBox.Show("There's nothing to download.", "Nothing to download", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var folder = DownloadFolderProvider.GetFolder();
                // Both files share one base name with -front and -back suffixes, and the logged
                // page count is the number of files written, one or two.
                var baseName = BuildDownloadBaseName(folder);
                var savedPaths = new List<string>();

                if (item.FrontImage is not null)
                {
                    using var frontDocument = BuildFourBySixSideDocument(item.FrontImage);
                    var frontPath = System.IO.Path.Combine(folder, baseName + "-front.pdf");
                    frontDocument.Save(frontPath);
                    savedPaths.Add(frontPath);
                }
                if (item.BackImage is not null)
                {
                    using var backDocument = BuildFourBySixSideDocument(item.BackImage);
                    var backPath = System.IO.Path.Combine(folder, baseName + "-back.pdf");
                    backDocument.Save(backPath);
                    savedPaths.Add(backPath);
                }

                var logError = await LogPrintJobAsync(savedPaths.Count, "PDF Download");
                var message = "Saved:\n" + string.Join(Environment.NewLine, savedPaths);
                if (logError != null)
                {
                    message += "\n\nNote: this job wasn't recorded in Print History (" + logError + "). If this keeps happening, sign out and back in.";
                }
                MessageBox.Show(message, "Download complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Download failed: " + ex.Message, "Download error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task DownloadA4PdfAsync()
        {
            try
            {
                var passportSheet = _previewItems.FirstOrDefault(i => i.IsPassportPhotoSheet);
                // A passport sheet alone becomes a single-page PDF and skips the CR-80 and
                // full-page files entirely.
                if (passportSheet?.FrontImage is not null)
                {
                    var passportFolder = DownloadFolderProvider.GetFolder();
                    var passportBaseName = BuildDownloadBaseName(passportFolder);
                    var passportPath = System.IO.Path.Combine(passportFolder, passportBaseName + ".pdf");

                    using (var document = new PdfDocument())
                    {
                        var page = document.AddPage();
                        page.Width = XUnit.FromMillimeter(PageWidthMm);
                        page.Height = XUnit.FromMillimeter(PageHeightMm);
                        using (var gfx = XGraphics.FromPdfPage(page, XGraphicsUnit.Millimeter))
                        {
                            DrawFullBleed(gfx, passportSheet.FrontImage, PageWidthMm, PageHeightMm);
                        }
                        document.Save(passportPath);
                    }

                    var passportLogError = await LogPrintJobAsync(1, "PDF Download");
                    var passportMessage = "Saved:\n" + passportPath;
                    if (passportLogError != null)
                    {
                        passportMessage += "\n\nNote: this job wasn't recorded in Print History (" + passportLogError + "). If this keeps happening, sign out and back in.";
                    }
                    MessageBox.Show(passportMessage, "Download complete", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var structuredItems = _previewItems.Where(i => !CardImageCompositor.UsesFullPageLayout(i.ApiCardFormat ?? "")).ToList();
                var fullPageGroups = _previewItems
                    .Where(i => CardImageCompositor.UsesFullPageLayout(i.ApiCardFormat ?? ""))
                    .GroupBy(i => i.ApiCardFormat ?? "")
                    .ToList();

                var folder = DownloadFolderProvider.GetFolder();
                // One base name serves every file of this download, so they all carry the same
                // running number.
                var baseName = BuildDownloadBaseName(folder);
                var savedPaths = new List<string>();
                var pagesSaved = 0;

                using (var cr80Document = BuildCr80Pdf(structuredItems))
                {
                    var pageCount = cr80Document.PageCount;
                    // The CR-80 file is written only when it has pages: with no CR-80 items,
                    // ChunkIntoSheets returns no sheets and the document stays empty.
                    if (pageCount > 0)
                    {
                        var path = System.IO.Path.Combine(folder, baseName + ".pdf");
                        cr80Document.Save(path);
                        savedPaths.Add(path);
                        pagesSaved += pageCount;
                    }
                }

                // With more than one full-page format, each file name carries its format.
                var useFormatSuffix = fullPageGroups.Count > 1;
                foreach (var group in fullPageGroups)
                {
                    var groupItems = group.ToList();
                    // Example names for one download: base.pdf, base-front.pdf and base-back.pdf.
                    // With two full-page formats, each format gets base-{format}-front.pdf and
                    // base-{format}-back.pdf.
                    var suffix = useFormatSuffix ? "-" + group.Key : "";

                    using (var frontDocument = BuildFullPageDocument(groupItems, true, group.Key))
                    {
                        var pageCount = frontDocument.PageCount;
                        if (pageCount > 0)
                        {
                            var path = System.IO.Path.Combine(folder, baseName + suffix + "-front.pdf");
                            frontDocument.Save(path);
                            savedPaths.Add(path);
                            pagesSaved += pageCount;
                        }
                    }

                    using (var backDocument = BuildFullPageDocument(groupItems, false, group.Key))
                    {
                        var pageCount = backDocument.PageCount;
                        if (pageCount > 0)
                        {
                            var path = System.IO.Path.Combine(folder, baseName + suffix + "-back.pdf");
                            backDocument.Save(path);
                            savedPaths.Add(path);
                            pagesSaved += pageCount;
                        }
                    }
                }

                // Nothing is logged when no file was written.
                if (savedPaths.Count == 0)
                {
                    MessageBox.Show("There's nothing to download.", "Nothing to download", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The page count logged is the sum across every file saved.
                var logError = await LogPrintJobAsync(pagesSaved, "PDF Download");
                var message = "Saved:\n" + string.Join(Environment.NewLine, savedPaths);
                if (logError != null)
                {
                    message += "\n\nNote: this job wasn't recorded in Print History (" + logError + "). If this keeps happening, sign out and back in.";
                }
                MessageBox.Show(message, "Download complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Download failed: " + ex.Message, "Download error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task DownloadCardImagesAsync()
        {
            try
            {
                // Only the first item is saved, each side as its own JPEG. CR-80 sides pass
                // through RenderToCr80Canvas first, while full-page sides are saved as they are.
                var item = _previewItems.FirstOrDefault();
                if (item is null || item.FrontImage is null && item.BackImage is null)
                {
                    MessageBox.Show("There's nothing to download.", "Nothing to download", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var folder = DownloadFolderProvider.GetFolder();
                var baseName = BuildDownloadBaseName(folder);
                var savedPaths = new List<string>();
                var isFullPage = CardImageCompositor.UsesFullPageLayout(item.ApiCardFormat ?? "");

                if (item.FrontImage is not null)
                {
                    savedPaths.Add(isFullPage
                        ? SaveJpeg(item.FrontImage, folder, baseName + "-front.jpg")
                        : SaveCr80Jpeg(item.FrontImage, folder, baseName + "-front.jpg"));
                }
                if (item.BackImage is not null)
                {
                    savedPaths.Add(isFullPage
                        ? SaveJpeg(item.BackImage, folder, baseName + "-back.jpg")
                        : SaveCr80Jpeg(item.BackImage, folder, baseName + "-back.jpg"));
                }

                var logError = await LogPrintJobAsync(savedPaths.Count, "Image Download");
                var message = "Saved:\n" + string.Join(Environment.NewLine, savedPaths);
                if (logError != null)
                {
                    message += "\n\nNote: this job wasn't recorded in Print History (" + logError + "). If this keeps happening, sign out and back in.";
                }
                MessageBox.Show(message, "Download complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Download failed: " + ex.Message, "Download error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private static string SaveCr80Jpeg(BitmapSource image, string folder, string fileName)
        {
            return SaveJpeg(CardImageCompositor.RenderToCr80Canvas(image), folder, fileName);
        }

        private static string SaveJpeg(BitmapSource image, string folder, string fileName)
        {
            var path = System.IO.Path.Combine(folder, fileName);
            // 100 is the encoder's top quality setting. FileMode.Create overwrites any existing
            // file with the same name.
            var encoder = new JpegBitmapEncoder { QualityLevel = 100 };
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(stream);
            }
            return path;
        }

        /// <summary>
        /// Produces one A4 page per chunk of five. The caller owns the returned document and
        /// disposes it.
        /// </summary>
        private PdfDocument BuildCr80Pdf(IReadOnlyList<CardPreviewItem> cr80Items)
        {
            var document = new PdfDocument();
            foreach (var sheetCards in ChunkIntoSheets(cr80Items))
            {
                var page = document.AddPage();
                page.Width = XUnit.FromMillimeter(PageWidthMm);
                page.Height = XUnit.FromMillimeter(PageHeightMm);
                using (var gfx = XGraphics.FromPdfPage(page, XGraphicsUnit.Millimeter))
                {
                    DrawA4Sheet(gfx, sheetCards);
                }
            }
            return document;
        }

        private PdfDocument BuildFullPageDocument(IReadOnlyList<CardPreviewItem> fullPageItems, bool isFront, string apiCardFormat)
        {
            var document = new PdfDocument();
            // One side of one format. An empty side list gives a document with no pages, and the
            // caller checks for that before saving.
            var images = fullPageItems
                .Select(i => isFront ? i.FrontImage : i.BackImage)
                .Where(img => img != null)
                .Cast<BitmapSource>()
                .ToList();

            foreach (var sheet in BuildFullPageSheets(images))
            {
                var page = document.AddPage();
                page.Width = XUnit.FromMillimeter(PageWidthMm);
                page.Height = XUnit.FromMillimeter(PageHeightMm);
                using (var gfx = XGraphics.FromPdfPage(page, XGraphicsUnit.Millimeter))
                {
                    DrawFullPageSheet(gfx, sheet, apiCardFormat);
                }
            }
            return document;
        }

        /// <summary>PDF counterpart of <see cref="BuildSheetCanvas"/>, drawn in millimeters.</summary>
        private void DrawA4Sheet(XGraphics gfx, List<CardPreviewItem> cards)
        {
            // Same numbers as BuildSheetCanvas, already in mm: cells are 91 × 56, and the block
            // starts 14 mm from the left and 8.5 mm from the top.
            var cellWidthMm = CardWidthMm + FrontCardAdjustmentMm.Left + FrontCardAdjustmentMm.Right;
            var cellHeightMm = CardHeightMm + FrontCardAdjustmentMm.Top + FrontCardAdjustmentMm.Bottom;
            var pairWidthMm = 2 * cellWidthMm;
            var blockStartX = (PageWidthMm - pairWidthMm) / 2;
            var blockStartY = (PageHeightMm - CardsPerSheet * cellHeightMm) / 2;

            var cardCount = cards.Count(c => c is not null);
            // A sheet without cards stays a blank page.
            if (cardCount == 0) return;

            var lastSlotBottomMm = blockStartY + cardCount * cellHeightMm;
            gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(242, 242, 242)), 0, 0, PageWidthMm, lastSlotBottomMm);

            for (var i = 0; i < cardCount; i++)
            {
                var y = blockStartY + i * cellHeightMm;
                var card = cards[i];
                DrawCardSlot(gfx, blockStartX, y, cellWidthMm, cellHeightMm, FrontCardAdjustmentMm, card?.FrontImage, showRightBorder: true);
                DrawCardSlot(gfx, blockStartX + cellWidthMm, y, cellWidthMm, cellHeightMm, BackCardAdjustmentMm, card?.BackImage);
            }

            // A 0.15 mm dashed pen in the shade of GuideBrush draws the same five outer rules and
            // per-row rules as the canvas version.
            var guidePen = new XPen(XColor.FromArgb(128, 128, 128), 0.15) { DashStyle = XDashStyle.Dash };
            gfx.DrawLine(guidePen, blockStartX, blockStartY, blockStartX + pairWidthMm, blockStartY);
            gfx.DrawLine(guidePen, blockStartX, blockStartY, blockStartX, lastSlotBottomMm);
            gfx.DrawLine(guidePen, blockStartX + pairWidthMm, blockStartY, blockStartX + pairWidthMm, lastSlotBottomMm);
            gfx.DrawLine(guidePen, blockStartX + cellWidthMm, blockStartY, blockStartX + cellWidthMm, lastSlotBottomMm);
            for (var i = 1; i <= cardCount; i++)
            {
                var yi = blockStartY + i * cellHeightMm;
                gfx.DrawLine(guidePen, blockStartX, yi, blockStartX + pairWidthMm, yi);
            }
        }

        private void DrawCardSlot(XGraphics gfx, double cellX, double cellY, double cellWidth, double cellHeight, Thickness cardAdjustmentMm, BitmapSource? image, bool showRightBorder = false)
        {
            // Takes the side's Thickness directly and uses its Left and Top as the card's offset
            // in mm.
            gfx.DrawRectangle(XBrushes.White, cellX, cellY, cellWidth, cellHeight);

            var x = cellX + cardAdjustmentMm.Left;
            var y = cellY + cardAdjustmentMm.Top;
            if (image is not null)
            {
                // The image is re-encoded to PNG for PdfSharp and drawn without interpolation;
                // both streams are disposed once the image is placed.
                using (var stream = EncodeToPng(image))
                using (var xImage = XImage.FromStream(stream))
                {
                    xImage.Interpolate = false;
                    gfx.DrawImage(xImage, x, y, CardWidthMm, CardHeightMm);
                    if (showRightBorder)
                    {
                        var borderPen = new XPen(XColor.FromArgb(192, 192, 192), 0.15) { DashStyle = XDashStyle.Dot, LineCap = XLineCap.Round };
                        gfx.DrawLine(borderPen, x + CardWidthMm, y, x + CardWidthMm, y + CardHeightMm);
                    }
                }
                return;
            }

            var emptyPen = new XPen(XColor.FromArgb(128, 128, 128), 0.15) { DashStyle = XDashStyle.Dash };
            gfx.DrawRectangle(emptyPen, x, y, CardWidthMm, CardHeightMm);
        }

        /// <summary>PDF counterpart of <see cref="BuildFullPageSideCanvas"/>, drawn in millimeters.</summary>
        private void DrawFullPageSheet(XGraphics gfx, IReadOnlyList<BitmapSource> images, string apiCardFormat)
        {
            // An empty list leaves the page blank.
            if (images.Count == 0) return;

            var (cardWidthMm, cardHeightMm) = FullPageCardSizeMmFor(apiCardFormat);
            var cardLeftMm = FullPageMarginMm + (FullPageCardWidthMm - cardWidthMm) / 2;
            // Same pitch as the canvas version; with an aspect ratio of 0.4 the cards start at 9,
            // 101.8 and 194.6 mm.
            var cellPitchMm = cardHeightMm + 2 * FullPageVerticalMarginMm;

            double CardTopMm(int index) => FullPageTopOfPageMarginMm + index * cellPitchMm;

            for (var i = 0; i < images.Count; i++)
            {
                var image = images[i];
                if (image is null) continue;
                using (var stream = EncodeToPng(image))
                using (var xImage = XImage.FromStream(stream))
                {
                    // Full-page images are interpolated when scaled, unlike the CR-80, 4x6 and
                    // full-bleed PDF drawings.
                    xImage.Interpolate = true;
                    gfx.DrawImage(xImage, cardLeftMm, CardTopMm(i), cardWidthMm, cardHeightMm);
                }
            }

            var guidePen = new XPen(XColor.FromArgb(128, 128, 128), 0.15) { DashStyle = XDashStyle.Dash };
            if (images[0] is not null)
            {
                var topGuideYMm = FullPageTopGuideLineMarginMm;
                gfx.DrawLine(guidePen, cardLeftMm, topGuideYMm, cardLeftMm + cardWidthMm, topGuideYMm);
            }
            for (var i = 0; i < images.Count; i++)
            {
                if (images[i] is null) continue;
                // The cut line sits FullPageVerticalMarginMm below each card, matching cutGapPx in
                // the canvas version.
                var cutYMm = CardTopMm(i) + cardHeightMm + FullPageVerticalMarginMm;
                gfx.DrawLine(guidePen, cardLeftMm, cutYMm, cardLeftMm + cardWidthMm, cutYMm);
            }
        }

        private PdfDocument BuildFourBySixSideDocument(BitmapSource image)
        {
            var document = new PdfDocument();
            var page = document.AddPage();
            page.Width = XUnit.FromMillimeter(FourBySixPageWidthMm);
            page.Height = XUnit.FromMillimeter(FourBySixPageHeightMm);
            using (var gfx = XGraphics.FromPdfPage(page, XGraphicsUnit.Millimeter))
            {
                // Single-card 4x6 page for Separate mode, with the card at the front's position
                // and its dotted outline.
                DrawFourBySixCardSlot(gfx, FourBySixSideMarginMm, FourBySixTopBottomMarginMm, image, rotate180: false);
            }
            return document;
        }

        private void DrawFourBySixSheet(XGraphics gfx, CardPreviewItem? item)
        {
            // The back top is 10 + 56 + 20 = 86 mm and the fold line is 10 + 56 + 10 = 76 mm, the
            // same positions BuildFourBySixCanvas uses.
            var backTopMm = FourBySixTopBottomMarginMm + FourBySixCardHeightMm + FourBySixGapMm;
            DrawFourBySixCardSlot(gfx, FourBySixSideMarginMm, FourBySixTopBottomMarginMm, item?.FrontImage, rotate180: false);
            DrawFourBySixCardSlot(gfx, FourBySixSideMarginMm, backTopMm, item?.BackImage, rotate180: true);

            var foldYMm = FourBySixTopBottomMarginMm + FourBySixCardHeightMm + FourBySixGapMm / 2;
            gfx.DrawLine(FourBySixDottedGuidePen, 0, foldYMm, FourBySixPageWidthMm, foldYMm);
        }

        private void DrawFullBleed(XGraphics gfx, BitmapSource image, double pageWidthMm, double pageHeightMm)
        {
            using (var stream = EncodeToPng(image))
            using (var xImage = XImage.FromStream(stream))
            {
                xImage.Interpolate = false;
                // The image is stretched over the full page with no margins, in the page's
                // millimeter units.
                gfx.DrawImage(xImage, 0, 0, pageWidthMm, pageHeightMm);
            }
        }

        private void DrawFourBySixCardSlot(XGraphics gfx, double x, double y, BitmapSource? image, bool rotate180)
        {
            if (image is null)
            {
                var emptyPen = new XPen(XColor.FromArgb(128, 128, 128), 0.15) { DashStyle = XDashStyle.Dash };
                gfx.DrawRectangle(emptyPen, x, y, FourBySixCardWidthMm, FourBySixCardHeightMm);
            }
            else
            {
                using (var stream = EncodeToPng(image))
                using (var xImage = XImage.FromStream(stream))
                {
                    xImage.Interpolate = false;
                    if (rotate180)
                    {
                        // Save and Restore bracket the rotation, so only this image is turned and
                        // the outline drawn afterwards uses the unrotated state.
                        var state = gfx.Save();
                        // Rotating about the card's centre keeps the turned image inside the same
                        // rectangle.
                        gfx.RotateAtTransform(180, new XPoint(x + FourBySixCardWidthMm / 2, y + FourBySixCardHeightMm / 2));
                        gfx.DrawImage(xImage, x, y, FourBySixCardWidthMm, FourBySixCardHeightMm);
                        gfx.Restore(state);
                    }
                    else
                    {
                        gfx.DrawImage(xImage, x, y, FourBySixCardWidthMm, FourBySixCardHeightMm);
                    }
                }
            }

            // The dotted outline is drawn last, on top of either the image or the empty rectangle.
            gfx.DrawRectangle(FourBySixDottedGuidePen, x, y, FourBySixCardWidthMm, FourBySixCardHeightMm);
        }

        private static MemoryStream EncodeToPng(BitmapSource image)
        {
            // PNG is lossless, so the PDF receives the bitmap's pixels unchanged.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            var stream = new MemoryStream();
            encoder.Save(stream);
            // The stream is rewound to 0 so the reader starts at the beginning; the caller
            // disposes it.
            stream.Position = 0;
            return stream;
        }

        /// <summary>"Format: count" per format for mixed batches; null otherwise.</summary>
        private string? BuildFormatBreakdown()
        {
            if (_cardFormatApiName != "Mixed")
            {
                return null;
            }

            // Example: two items of one format and one of another give "Name A: 2, Name B: 1", in
            // first-appearance order, with catalog display names used where known.
            var parts = _previewItems
                .GroupBy(i => i.ApiCardFormat ?? "")
                .Select(g => $"{CardFormatCatalog.ApiToDisplayName.GetValueOrDefault(g.Key, g.Key)}: {g.Count()}");
            return string.Join(", ", parts);
        }

        /// <summary>Checks the session and asks the server whether the user may print this many
        /// cards; offers renewal or buying credits when not.</summary>
        private async Task<bool> EnsureCanPrintAsync(int cardCount)
        {
            var user = SessionManager.CurrentUser;
            // A local check comes first. An empty token, or one whose expiry is at or before now,
            // stops here without calling the server; a token with no expiry time passes.
            if (string.IsNullOrEmpty(user?.Token) || user.TokenExpiresAtUtc.HasValue && user.TokenExpiresAtUtc.Value <= DateTime.UtcNow)
            {
                MessageBox.Show("Your session has expired. Please sign out and sign back in to print.", "Sign in required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            // The buttons are disabled during the server call and re-enabled in finally on every
            // way out of the try block.
            PrintButton.IsEnabled = false;
            DownloadButton.IsEnabled = false;
            try
            {
                var result = await PrintJobApiClient.GetPrintAuthorizationAsync(user.Token, cardCount);
                // A failed call or an empty payload counts as a refusal, and the server's error
                // text is shown to the user.
                if (!result.Succeeded || result.Data == null)
                {
                    MessageBox.Show("Couldn't verify your subscription/print credits, so nothing was printed.\n\n" + result.ErrorMessage, "Subscription check failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                // A refusal opens a dialog worded either for missing credits or for an ended
                // subscription. Confirming it navigates to buying credits or to plan renewal, and
                // either way the print or download doesn't go ahead.
                if (!result.Data.CanPrint)
                {
                    var window = result.Data.InsufficientCredits
                        ? new SubscriptionExpiredWindow(result.Data.Message ?? "You don't have enough print credits for this.", "Not enough print credits", "Buy Credits")
                        : new SubscriptionExpiredWindow(result.Data.Message ?? "Your subscription has ended. Please renew your plan to print new cards.", "Your subscription has ended", "Renew");
                    window.Owner = Window.GetWindow(this);

                    if (window.ShowDialog() == true)
                    {
                        if (result.Data.InsufficientCredits)
                        {
                            NavigationService?.Navigate(new BuyCreditsPage());
                        }
                        else
                        {
                            NavigationService?.Navigate(new PlanPickerPage("renew"));
                        }
                    }
                    return false;
                }

                return true;
            }
            finally
            {
                PrintButton.IsEnabled = true;
                DownloadButton.IsEnabled = true;
            }
        }

        /// <summary>Records the job in Print History; returns null on success, else the reason it wasn't recorded.</summary>
        private async Task<string?> LogPrintJobAsync(int pagesPrinted, string printerName)
        {
            // Returns a short reason instead of throwing, so callers can append it to their
            // success message; each refusal is also appended to the local error log.
            var user = SessionManager.CurrentUser;
            if (string.IsNullOrEmpty(user?.Token))
            {
                TraceLogFailure("Print job not logged: not signed in");
                return "not signed in";
            }

            // The same expiry rule as EnsureCanPrintAsync: a token whose expiry is at or before
            // now isn't sent.
            if (user.TokenExpiresAtUtc.HasValue && user.TokenExpiresAtUtc.Value <= DateTime.UtcNow)
            {
                const string expiredMessage = "your session expired - sign out and sign back in";
                TraceLogFailure($"Print job not logged: {expiredMessage} (token expired at {user.TokenExpiresAtUtc:u})");
                return expiredMessage;
            }

            // CardsPerSheet records 5 for A4, 1 for 4x6 and null for card printers. CardsPrinted
            // is the whole batch, however many pages were produced.
            var request = new CreatePrintJobRequestDto
            {
                CardFormat = _cardFormatApiName,
                PrinterType = _printerType,
                CardsPrinted = _previewItems.Count,
                PagesPrinted = pagesPrinted,
                CardsPerSheet = _printerType == "A4" ? CardsPerSheet : _printerType == "FourBySix" ? 1 : (int?)null,
                SourceFileNames = string.Join(", ", _previewItems.Select(i => i.FileName)),
                PrinterName = printerName,
                FormatBreakdown = BuildFormatBreakdown()
            };

            var result = await PrintJobApiClient.LogPrintJobAsync(user.Token, request);
            if (!result.Succeeded)
            {
                TraceLogFailure("Print job not logged: " + result.ErrorMessage);
                // A failed result with no message is reported as "unknown error".
                return result.ErrorMessage ?? "unknown error";
            }

            return null;
        }

        private static void TraceLogFailure(string message)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so it runs on every
                // call.
                var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvreZo");
                Directory.CreateDirectory(folder);
                // Failures are appended to EvreZo\print-job-log-errors.log under the user's
                // application data folder, stamped with local time.
                File.AppendAllText(System.IO.Path.Combine(folder, "print-job-log-errors.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch
            {
                // Logging must never break printing.
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            NavigationService?.GoBack();
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            ApplyZoom(_zoomLevel + ZoomStep);
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            ApplyZoom(_zoomLevel - ZoomStep);
        }

        private void ZoomReset_Click(object sender, RoutedEventArgs e)
        {
            ApplyZoom(1.0);
        }

        private void ApplyZoom(double level)
        {
            // Clamping keeps the level between 50% and 300%. At 0.5, for example, another step out
            // stays at 0.5 and zoom-out is disabled. The percentage shown is rounded, so 1.25
            // reads 125%.
            _zoomLevel = Math.Clamp(level, ZoomMin, ZoomMax);
            PreviewZoomTransform.ScaleX = _zoomLevel;
            PreviewZoomTransform.ScaleY = _zoomLevel;
            ZoomPercentText.Text = $"{(int)Math.Round(_zoomLevel * 100)}%";
            ZoomInButton.IsEnabled = _zoomLevel < ZoomMax;
            ZoomOutButton.IsEnabled = _zoomLevel > ZoomMin;
        }
    }
}
