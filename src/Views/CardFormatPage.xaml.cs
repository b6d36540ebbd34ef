/*
 * Builds print-ready card previews from uploaded PDFs, scanned images or a photo, then hands them
 * to PrintPreviewPage. The upload-mode and printer-type radios choose which panel is visible,
 * whether several PDFs may be pending and whether a card format is required. For PDFs,
 * AddFilesToPreview_Click either composes ration-style cards locally from parsed data, or fetches
 * the format's crop rectangles and cuts Front and Back from 300 DPI renders. Scanned sides and
 * photos go through an in-page crop editor. OpenCropper or OpenCropperForPassportPhoto sets its
 * _crop fields, mouse handlers edit them in source pixels, and CropProceed_Click then
 * CropConfirmProceed_Click commit the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorroRex.Models;
using NorroRex.Services;
using Microsoft.Win32;
using PDFtoImage;

namespace NorroRex.Views
{
    public partial class CardFormatPage : Page
    {
        // Maps the "Card format" radio options (their Tag) to the API's card format names.
        private static readonly Dictionary<string, string> CardFormatApiNames = new()
        {
            ["Aadhaar Card"] = "Aadhaar",
            ["PAN Card (NSDL)"] = "PanNsdl",
            ["PAN Card (UTI)"] = "PanUti",
            ["Voter ID Card"] = "VoterId",
            ["UMID Health Card"] = "UmidHealthCard",
            ["ABHA Card"] = "Abha",
            ["APAAR Card"] = "Apaar",
            ["EPF Card"] = "Epf",
            ["eSHRAM Card"] = "EShram",
            ["KPKB-Assist ID Card"] = "KpkbAssist",
            ["PM-JAY Card"] = "PmJay",
            ["CGHS Health Card"] = "Cghs",
            ["EHS Health Card"] = "EhsHealthCard",
            ["Passport Size Photo"] = "PassportPhoto",
            ["TG Ration Card(Old)"] = "RationCard",
            ["Arogya Sree Card"] = "ArogyaSreeCard",
            ["TG Ration Card(New)"] = "RationCardNew",
        };

        // Cards whose PDF has the Front and Back on two SEPARATE pages (page 0 = Front, page 1
        // = Back). Every other card format keeps both sides on the same page, cropped by two
        // regions - for these cards the Back is cropped from page 1.
        private static readonly HashSet<string> FormatsWithFrontBackOnSeparatePages = new()
        {
            "UmidHealthCard", "KpkbAssist", "Cghs", "EhsHealthCard",
        };

        // Cards whose PDF has no Back content at all - the Back side stays a plain white
        // card-sized image, never cropped from the PDF.
        private static readonly HashSet<string> FormatsWithBlankBack = new()
        {
            "Apaar",
        };

        /// <summary>
        /// Format names that AddFilesToPreview_Click sends down the local parse-and-compose path
        /// instead of the crop-rectangle API. Each must equal the value CardFormatApiNames maps its
        /// radio option to, or that option would be sent to the API crop path instead.
        /// </summary>
        private const string RationCardApiCardFormat = "RationCard";
        private const string ArogyaSreeCardApiCardFormat = "ArogyaSreeCard";
        private const string RationCardNewApiCardFormat = "RationCardNew";
        /// <summary>
        /// Render resolution for every PDF page read here: thumbnails, scanned-copy pages and card
        /// captures. The pixel rectangles fetched for a card format are cut from pages rendered at
        /// this value, so changing it moves every crop.
        /// </summary>
        private const int CaptureDpi = 300;
        /// <summary>
        /// Format names stamped on preview items that skip the card-format radio: scanned copies,
        /// full-print mode and passport photo sheets. Print_Click groups items by this value to
        /// choose between a single format name and "Mixed".
        /// </summary>
        private const string ScannedCopyApiCardFormat = "Other";
        private const string FullAadhaarPrintApiCardFormat = "AadhaarFull";
        private const string PassportPhotoApiCardFormat = "PassportPhoto";

        /// <summary>
        /// Holds the Tag of the checked card-format radio, which is a key of CardFormatApiNames
        /// rather than an API name. It is null when no format is chosen, which is the case after
        /// Reset and in every mode that hides the format section.
        /// </summary>
        private string _selectedFormat;
        /// <summary>
        /// Tag of the checked printer radio, compared throughout as "Card", "A4" or "FourBySix". It
        /// is null until a printer radio is checked, and RefreshUploadUiState keeps the add-files
        /// button disabled while it is null.
        /// </summary>
        private string _selectedPrinterType;
        private string _selectedUploadMode = "SourcePdf"; // "SourcePdf", "ScannedCopy", "FullAadhaarPrint" or "PassportPhoto"
        /// <summary>
        /// True only when the printer type is A4. It controls multi-select in the file dialog,
        /// whether AddFiles_Click replaces or appends, and the singular or plural wording in
        /// RefreshUploadUiState.
        /// </summary>
        private bool _allowMultipleFiles;
        /// <summary>
        /// PDFs waiting to become previews. The list is cleared once a batch is processed, and
        /// files that failed are dropped along with the rest. It is kept when the positioning-data
        /// request fails.
        /// </summary>
        private readonly ObservableCollection<UploadedFileItem> _uploadedFiles = [];
        /// <summary>
        /// Finished previews bound to the preview list; a new list of them is passed to
        /// PrintPreviewPage. Their count is added to the pending count when enforcing the
        /// one-document limit for Card and FourBySix printers.
        /// </summary>
        private readonly ObservableCollection<CardPreviewItem> _previewItems = [];

        /// <summary>
        /// Scanned-copy drafts, each holding a cropped Front and Back. The list is non-empty only
        /// in ScannedCopy mode, where UploadModeSelected_Checked seeds one empty draft.
        /// </summary>
        private readonly ObservableCollection<ScannedCardDraft> _scannedCards = [];

        /// <summary>
        /// Passport photo drafts. Like _scannedCards, the list is seeded with one empty draft in
        /// PassportPhoto mode and emptied in every other mode. AddPassportPhotosToPreview only ever
        /// reads the first entry.
        /// </summary>
        private readonly ObservableCollection<PassportPhotoDraft> _passportPhotos = [];

        // Crop editor state.
        private ScannedCardDraft _cropTargetDraft;
        /// <summary>
        /// While the cropper is open exactly one of _cropTargetDraft and _cropTargetPassportPhoto
        /// is set. CropProceed_Click and CropConfirmProceed_Click check this one first to choose
        /// passport output over card-side output.
        /// </summary>
        private PassportPhotoDraft _cropTargetPassportPhoto;
        /// <summary>
        /// Which side a confirmed card crop is written to. OpenCropper sets it, and the Front/Back
        /// radios inside the cropper change it, so a crop can be redirected to the other side
        /// before confirming.
        /// </summary>
        private bool _cropIsFrontSide;
        /// <summary>
        /// The image shown in the cropper; uploads arrive here as plain 96 DPI pixels (see
        /// NormalizeDpi). A null value marks the cropper as closed and makes every crop handler
        /// return early.
        /// </summary>
        private BitmapSource _cropSourceBitmap;
        private string _cropSourceFilePath;
        private string _cropSourceFileName;
        /// <summary>
        /// Result of CropProceed_Click, held while the confirmation popup is shown. It only reaches
        /// a draft when CropConfirmProceed_Click runs; Edit Again and CloseCropper discard it.
        /// </summary>
        private ScannedSideCapture _pendingCropCapture;
        private double _cropViewZoom = 1;      // 1 = image fits the stage; >1 = zoomed in, panning clamped to the stage bounds
        /// <summary>
        /// Scale at which the whole image fits the stage, fixed when the cropper opens. The view
        /// zoom multiplies it.
        /// </summary>
        private double _cropFitScale;
        private double _cropImageDisplayScale; // screen px per source-image px = _cropFitScale * _cropViewZoom
        /// <summary>
        /// Stage coordinates of the image element's top-left corner. They go negative when a zoomed
        /// image is panned, and the scroll bars show their negation.
        /// </summary>
        private double _cropImageLeft;
        private double _cropImageTop;
        /// <summary>
        /// Crop rectangle in source-image pixels of the unrotated image, not in screen units, so it
        /// is unchanged by zoom and pan. UpdateCropVisuals converts it to screen positions.
        /// </summary>
        private double _cropRectX;
        private double _cropRectY;
        private double _cropRectWidth;
        private double _cropRectHeight;
        /// <summary>
        /// _cropHasSelection marks a committed box that can be moved or resized, and
        /// _cropDrawingNew marks a box still being dragged out. When both are false no box is shown
        /// and a left press starts drawing one.
        /// </summary>
        private bool _cropHasSelection;
        private bool _cropDrawingNew;
        /// <summary>
        /// Source-pixel point where the current draw started. Each mouse move rebuilds the
        /// rectangle from this point and the cursor.
        /// </summary>
        private Point _cropDrawStartSource;
        /// <summary>
        /// Tilt applied to the source before cropping, kept within
        /// CropRotationMin..CropRotationMax. Opening a new image resets it to 0, while
        /// ClearCropSelection keeps it.
        /// </summary>
        private double _cropRotationDegrees;
        private bool _cropDragging;
        private bool _cropPanning;
        /// <summary>
        /// Tag of the handle being dragged ("TL", "T", "R" and so on, as read by ResizeCropRect). A
        /// null value while _cropDragging is set means the whole box is being moved.
        /// </summary>
        private string _cropActiveHandle;
        /// <summary>
        /// Last stage position seen during a move, resize or pan. Each mouse move applies only the
        /// delta since this point and then replaces it.
        /// </summary>
        private Point _cropDragLastPoint;
        /// <summary>
        /// Fixed output sizes for a card-side crop, whatever size the user's box had. The Card
        /// printer gets the first pair and every other printer type gets the second.
        /// </summary>
        private const int CardCropWidthPx = 1016;
        private const int CardCropHeightPx = 638;
        private const int A4CropWidthPx = 1039;
        private const int A4CropHeightPx = 661;
        /// <summary>
        /// Stage size in DIPs. The fit, centring, pan-clamp, scroll-bar and mask calculations all
        /// use it.
        /// </summary>
        private const double CropStageWidth = 740;
        private const double CropStageHeight = 440;
        /// <summary>
        /// Minimum box size in source pixels, not screen pixels: at a fit scale of 0.125 a 40-pixel
        /// box is only 5 screen pixels across. ClampCropRect lowers the minimum to the image size
        /// for images smaller than this.
        /// </summary>
        private const double CropRectMinWidthPx = 40;
        private const double CropRectMinHeightPx = 40;
        /// <summary>
        /// The view zoom multiplies _cropFitScale. Stepping by 1.25 from 1 reaches about 4.77 after
        /// seven steps, and the eighth step is clamped to 5.
        /// </summary>
        private const double CropViewZoomMin = 1;
        private const double CropViewZoomMax = 5;
        private const double CropViewZoomStep = 1.25;
        private const double CropRotationStep = 1;   // degrees per "Rotate Left"/"Rotate Right" click
        private const double CropRotationMin = -45;
        private const double CropRotationMax = 45;

        /// <summary>
        /// Preview zoom moves through nine levels, 1, 1.25 and so on up to 3. It is applied through
        /// PreviewZoomTransform, and HidePreview sets it back to 1.
        /// </summary>
        private const double PreviewZoomStep = 0.25;
        private const double PreviewZoomMin = 1;
        private const double PreviewZoomMax = 3;
        private double _previewZoomLevel = 1;

        public CardFormatPage()
        {
            // InitializeComponent must come first, because the IsChecked assignments below raise
            // Checked handlers that read and write named controls.
            InitializeComponent();
            UploadedFilesList.ItemsSource = _uploadedFiles;
            PreviewItemsList.ItemsSource = _previewItems;
            ScannedCardsList.ItemsSource = _scannedCards;
            PassportPhotosList.ItemsSource = _passportPhotos;
            // Checking these radios runs UploadModeSelected_Checked and
            // PrinterTypeSelected_Checked at once. The initial SourcePdf mode and FourBySix
            // printer state therefore come from the same handlers as user clicks.
            SourcePdfOption.IsChecked = true;
            FourBySixPrinterOption.IsChecked = true;   // 4x6 is the default printer type
            // A final refresh covers the case where a radio was already checked, so setting it
            // raised no Checked event.
            RefreshUploadUiState();
        }

        private void FormatSelected_Checked(object sender, RoutedEventArgs e)
        {
            // The Tag is kept as the display key that AddFilesToPreview_Click later maps through
            // CardFormatApiNames. A radio without a string Tag leaves the format null.
            if (sender is RadioButton radio)
            {
                _selectedFormat = radio.Tag as string;
            }
        }

        private void PrinterTypeSelected_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton radio)
            {
                _selectedPrinterType = radio.Tag as string;
                // Only the A4 printer accepts several PDFs at once.
                _allowMultipleFiles = _selectedPrinterType == "A4";

                // Switching away from A4 trims the pending list to its first file. Removing from
                // the end keeps the earliest added file.
                if (!_allowMultipleFiles && _uploadedFiles.Count > 1)
                {
                    while (_uploadedFiles.Count > 1) _uploadedFiles.RemoveAt(_uploadedFiles.Count - 1);
                    MessageBox.Show("Card printing supports only one document at a time. The extra files you'd added were removed.", "Files removed", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // No "Full Aadhaar Print" toggle exists for 4x6 output - only A4/Card use it.
                bool isFourBySix = _selectedPrinterType == "FourBySix";
                // Disabling the option alone would leave it checked. Falling back to SourcePdf
                // raises UploadModeSelected_Checked, which shows the PDF panel and the format
                // section again.
                FullAadhaarPrintOption.IsEnabled = !isFourBySix;
                if (isFourBySix && FullAadhaarPrintOption.IsChecked == true)
                    SourcePdfOption.IsChecked = true;

                RefreshUploadUiState();
            }
        }

        private void UploadModeSelected_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton radio) return;

            // The code below compares the Tag with "ScannedCopy", "FullAadhaarPrint" and
            // "PassportPhoto". Any other value, including "SourcePdf", is treated as the plain PDF
            // mode.
            _selectedUploadMode = radio.Tag as string;

            bool scannedCopy = _selectedUploadMode == "ScannedCopy";
            bool fullAadhaarPrint = _selectedUploadMode == "FullAadhaarPrint";
            bool passportPhoto = _selectedUploadMode == "PassportPhoto";

            // The PDF panel stays visible in both the plain PDF and full-print modes; only scanned
            // copies and photos have their own panels.
            SourcePdfUploadPanel.Visibility = (scannedCopy || passportPhoto) ? Visibility.Collapsed : Visibility.Visible;
            ScannedCopyUploadPanel.Visibility = scannedCopy ? Visibility.Visible : Visibility.Collapsed;
            PassportPhotoUploadPanel.Visibility = passportPhoto ? Visibility.Visible : Visibility.Collapsed;

            // A passport photo sheet can't go to the card printer.
            A4PrinterOption.IsEnabled = true;
            // Moving off the Card printer is done by checking the FourBySix radio. That runs
            // PrinterTypeSelected_Checked, which also resets the multi-file flag.
            CardPrinterOption.IsEnabled = !passportPhoto;
            if (passportPhoto && _selectedPrinterType == "Card")
            {
                FourBySixPrinterOption.IsChecked = true;
            }

            bool hideCardFormat = scannedCopy || fullAadhaarPrint || passportPhoto;
            CardFormatSection.Visibility = hideCardFormat ? Visibility.Collapsed : Visibility.Visible;
            // Clearing _selectedFormat alone would leave a radio visibly checked. Unchecking every
            // option forces a fresh choice on return to PDF mode before AddFilesToPreview_Click
            // accepts one.
            if (hideCardFormat)
            {
                _selectedFormat = null;
                AadhaarOption.IsChecked = false;
                PanNsdlOption.IsChecked = false;
                PanUtiOption.IsChecked = false;
                VoterIdOption.IsChecked = false;
                UmidHealthCardOption.IsChecked = false;
                AbhaOption.IsChecked = false;
                ApaarOption.IsChecked = false;
                EpfOption.IsChecked = false;
                EShramOption.IsChecked = false;
                KpkbAssistOption.IsChecked = false;
                PmJayOption.IsChecked = false;
                CghsOption.IsChecked = false;
                EhsHealthCardOption.IsChecked = false;
                RationCardOption.IsChecked = false;
                ArogyaSreeCardOption.IsChecked = false;
                RationCardNewOption.IsChecked = false;
            }

            // Scanned mode never uses the pending PDF list, so it is emptied. An empty draft is
            // added only when the draft list is empty.
            if (scannedCopy)
            {
                _uploadedFiles.Clear();
                if (_scannedCards.Count == 0) _scannedCards.Add(new ScannedCardDraft());
            }
            else
            {
                // Leaving scanned mode discards every draft and its crops without asking.
                _scannedCards.Clear();
            }

            // Same pattern as the scanned branch. Because each branch clears the other mode's
            // list, at most one of _scannedCards and _passportPhotos is non-empty after this
            // handler.
            if (passportPhoto)
            {
                _uploadedFiles.Clear();
                if (_passportPhotos.Count == 0) _passportPhotos.Add(new PassportPhotoDraft());
            }
            else
            {
                _passportPhotos.Clear();
            }

            RefreshUploadUiState();
        }

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            // Several selections are allowed only on A4. On other printers a new pick replaces the
            // pending file.
            var dialog = new OpenFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf",
                Title = _allowMultipleFiles ? "Select source PDF(s)" : "Select source PDF",
                Multiselect = _allowMultipleFiles
            };

            if (dialog.ShowDialog() != true) return;

            if (!_allowMultipleFiles) _uploadedFiles.Clear();
            // AddFile handles duplicates, password prompts and thumbnails for each path. A
            // cancelled password prompt simply skips that path.
            foreach (var path in dialog.FileNames) AddFile(path);
            RefreshUploadUiState();
        }

        private void AddFile(string filePath)
        {
            // Paths are compared case-insensitively, so the same file picked again with different
            // casing is ignored rather than listed twice.
            if (_uploadedFiles.Any(f => string.Equals(f.FilePath, filePath, StringComparison.OrdinalIgnoreCase))) return;

            // The size text is fixed when the file is added. Example: 512000 bytes shows as 500.0
            // KB.
            var info = new FileInfo(filePath);
            var file = new UploadedFileItem
            {
                FilePath = filePath,
                FileName = info.Name,
                SizeText = FormatFileSize(info.Length)
            };

            byte[] pdfBytes;
            // When the bytes can't be read the item is still listed, but with no resolved password
            // or thumbnail.
            try { pdfBytes = File.ReadAllBytes(filePath); }
            catch (Exception) { _uploadedFiles.Add(file); return; } // can't read it now - still add it; the failure surfaces when the preview is generated

            // The resolved password is stored on the item, so generating the preview later reuses
            // it without prompting again. Only a password-protected error leads to a prompt inside
            // ResolvePdfPassword; any other exception from its probe is not caught here.
            string password = ResolvePdfPassword(filePath, pdfBytes);
            if (password == null) return; // user cancelled the password prompt
            file.ResolvedPassword = password;

            // Render a small thumbnail of page 0 with the resolved password.
            try
            {
                using var ms = new MemoryStream();
                // Page 0 is rendered with the password just resolved. A render failure leaves the
                // item without a thumbnail instead of rejecting the file.
                Conversion.SavePng(ms, pdfBytes, 0, password, new PDFtoImage.RenderOptions(
                    CaptureDpi, 140, null, false, false, true,
                    PdfRotation.Rotate0, PdfAntiAliasing.All, null, null, false, false));
                // The stream is rewound before decoding because writing the PNG left its position
                // at the end.
                ms.Position = 0;

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad makes the decoder read the whole stream during EndInit, so the bitmap
                // does not depend on the MemoryStream disposed at the end of this block. Freeze
                // then makes the bitmap immutable.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
                bitmap.Freeze();
                file.Thumbnail = bitmap;
            }
            catch (Exception) { /* leave Thumbnail null */ }

            _uploadedFiles.Add(file);
        }

        // Keeps asking for a password until one works, or the user cancels (returns null).
        // The file name (without extension) is tried first.
        private string ResolvePdfPassword(string filePath, byte[] pdfBytes)
        {
            // The probe is a page-count call, and the first candidate it accepts is returned.
            // isRetry tells the prompt window that a typed password was rejected; it is false for
            // the first prompt, which follows the file-name attempt.
            string candidate = Path.GetFileNameWithoutExtension(filePath);
            bool isRetry = false;

            while (true)
            {
                try
                {
                    Conversion.GetPageCount(pdfBytes, candidate);
                    return candidate;
                }
                catch (PDFtoImage.Exceptions.PdfPasswordProtectedException)
                {
                    // The prompt is modal and owned by this page's window. Closing it without a
                    // true dialog result returns null, which both callers treat as a cancel.
                    var prompt = new PasswordPromptWindow(Path.GetFileName(filePath), isRetry) { Owner = Window.GetWindow(this) };
                    if (prompt.ShowDialog() != true) return null;
                    candidate = prompt.EnteredPassword;
                    isRetry = true;
                }
            }
        }

        private void RemoveFile_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag carries the file item it belongs to; any other sender or Tag
            // is ignored.
            if (sender is not FrameworkElement fe) return;
            if (fe.Tag is not UploadedFileItem file) return;

            _uploadedFiles.Remove(file);
            RefreshUploadUiState();
        }

        /// <summary>
        /// Both side buttons share BeginAddScannedSide; only the side flag differs.
        /// </summary>
        private void AddFrontSide_Click(object sender, RoutedEventArgs e) => BeginAddScannedSide(sender, isFront: true);
        private void AddBackSide_Click(object sender, RoutedEventArgs e) => BeginAddScannedSide(sender, isFront: false);

        private void BeginAddScannedSide(object sender, bool isFront)
        {
            // The draft comes from the button's Tag; a missing or wrong Tag ends the handler.
            if (sender is not FrameworkElement fe || fe.Tag is not ScannedCardDraft draft) return;

            var existing = isFront ? draft.Front : draft.Back;
            if (existing != null)
            {
                // Already cropped once -> reopen the crop editor on the SAME source image with the
                // SAME crop region restored, rather than making the user re-pick the file and
                // redraw the crop box from scratch.
                OpenCropper(draft, isFront, existing.SourcePageBitmap, existing.SourceFilePath, existing.SourceFileName);
                return;
            }

            // Scanned sides accept images or PDFs, while passport photos, further down, accept
            // images only.
            var dialog = new OpenFileDialog
            {
                Filter = "Images and PDF (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.pdf)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.pdf",
                Title = isFront ? "Select the front image/PDF" : "Select the back image/PDF"
            };
            if (dialog.ShowDialog() != true) return;

            // A null result with a null error means the PDF password prompt was cancelled, so no
            // message is shown. A null result with an error text is a real failure.
            var loaded = LoadScannedSourceBitmap(dialog.FileName, out string error);
            if (loaded == null)
            {
                if (error != null) MessageBox.Show(error, "Upload failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only the bare file name is stored for display; the preview item is labelled with it
            // later.
            OpenCropper(draft, isFront, loaded, dialog.FileName, Path.GetFileName(dialog.FileName));
        }

        private void AddPassportPhoto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not PassportPhotoDraft draft) return;

            // A photo that was already cropped reopens on its original bitmap.
            // OpenCropperForPassportPhoto matches that bitmap by reference and restores the
            // previous box and rotation.
            if (draft.Photo != null)
            {
                OpenCropperForPassportPhoto(draft, draft.Photo.SourcePageBitmap, draft.Photo.SourceFilePath, draft.Photo.SourceFileName);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
                Title = "Select the photo"
            };
            if (dialog.ShowDialog() != true) return;

            var loaded = LoadScannedSourceBitmap(dialog.FileName, out string error);
            if (loaded == null)
            {
                if (error != null) MessageBox.Show(error, "Upload failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            OpenCropperForPassportPhoto(draft, loaded, dialog.FileName, Path.GetFileName(dialog.FileName));
        }

        // Loads a scanned copy locally: a single-page PDF is rendered at 300 DPI, an image file
        // is decoded directly.
        private BitmapSource LoadScannedSourceBitmap(string filePath, out string error)
        {
            // The extension check is case-insensitive. Every file that is not .pdf goes to the WPF
            // image decoder, whatever its extension.
            error = null;
            string extension = Path.GetExtension(filePath).ToLowerInvariant();

            try
            {
                if (extension == ".pdf")
                {
                    byte[] pdfBytes = File.ReadAllBytes(filePath);
                    // Returning null while the error is still null tells the caller the user
                    // cancelled, so it shows no message.
                    string password = ResolvePdfPassword(filePath, pdfBytes);
                    if (password == null) return null; // user cancelled the password prompt

                    // Multi-page PDFs are refused because only page 0 is ever rendered and cropped
                    // here.
                    if (Conversion.GetPageCount(pdfBytes, password) > 1)
                    {
                        error = "This PDF has multiple pages - only single-page scans are supported for Scanned Copy.";
                        return null;
                    }

                    using var ms = new MemoryStream();
                    Conversion.SavePng(ms, pdfBytes, 0, password, new PDFtoImage.RenderOptions(
                        CaptureDpi, null, null, false, false, false,
                        PdfRotation.Rotate0, PdfAntiAliasing.All, null, null, false, false));
                    ms.Position = 0;

                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                    // Both branches end in NormalizeDpi, so the cropper's fit-scale and
                    // ScreenToSource math can treat one bitmap pixel as one unit.
                    return NormalizeDpi(bmp);
                }

                using var fs = File.OpenRead(filePath);
                // PreservePixelFormat keeps the decoded pixel format, and OnLoad reads everything
                // before the FileStream is disposed. Only the first frame is used, so later frames
                // of a multi-frame TIFF are ignored.
                var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var frame = ApplyExifOrientation(decoder.Frames[0]);
                frame.Freeze();
                return NormalizeDpi(frame);
            }
            catch (Exception ex)
            {
                // Any failure, such as a decode error or an unreadable file, becomes a message
                // that names only the file.
                error = $"Couldn't open '{Path.GetFileName(filePath)}': {ex.Message}";
                return null;
            }
        }

        // WPF sizes images by their DPI, so a 300 DPI source would be drawn at 96/300 of its
        // pixel size. Re-rasterizing the pixel data into a 96 DPI bitmap keeps all crop math
        // and drawing in plain source pixels.
        private static BitmapSource NormalizeDpi(BitmapSource source)
        {
            const double wpfDefaultDpi = 96.0;
            // Bitmaps already at 96 DPI are returned as they are. Otherwise, a 2480-pixel-wide
            // render tagged 300 DPI would lay out at 2480 × 96 / 300 = 793.6 DIPs; after
            // conversion it lays out at 2480.
            if (Math.Abs(source.DpiX - wpfDefaultDpi) < 0.01 && Math.Abs(source.DpiY - wpfDefaultDpi) < 0.01) return source;

            // Converting to Bgra32 fixes 4 bytes per pixel, so the stride is simply width × 4. A
            // 2480 × 3508 page needs about 34.8 MB for this buffer.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int w = converted.PixelWidth;
            int h = converted.PixelHeight;
            int stride = w * 4;
            var pixels = new byte[h * stride];
            converted.CopyPixels(pixels, stride, 0);

            // The new bitmap keeps the pixel size but is tagged 96 DPI, so its layout size in DIPs
            // equals its pixel size.
            var normalized = new WriteableBitmap(w, h, wpfDefaultDpi, wpfDefaultDpi, PixelFormats.Bgra32, null);
            normalized.WritePixels(new Int32Rect(0, 0, w, h), pixels, stride, 0);
            normalized.Freeze();
            return normalized;
        }

        // Camera/phone photos often store rotation as EXIF metadata rather than physically
        // rotating the pixels - without this every crop downstream (which reads the plain
        // source bitmap) lands in the wrong place.
        private static BitmapSource ApplyExifOrientation(BitmapFrame frame)
        {
            int orientation;
            try
            {
                // Missing metadata, metadata of another type and a non-ushort value all fall back
                // to orientation 1. Only an exception thrown by the query itself returns early.
                orientation = frame.Metadata is BitmapMetadata m && m.GetQuery("/app1/{ushort=0}/{ushort=274}") is ushort o ? o : 1;
            }
            catch (Exception)
            {
                return frame; // no readable metadata - use the image as it is
            }

            if (orientation == 1) return frame;

            // 3, 6 and 8 are the rotated-only orientations; 4, 5 and 7 are the same rotations
            // followed by a horizontal mirror. Values outside 1..8 give angle 0 and no mirror, so
            // the frame is returned unchanged.
            double angle = orientation switch { 3 or 4 => 180, 6 or 5 => 90, 8 or 7 => 270, _ => 0 };
            // The mirror is applied after the rotation. Orientation 5 becomes a 90° turn followed
            // by a left-right flip, and orientation 2 is a flip alone because its angle is 0.
            bool mirrorHorizontal = orientation is 2 or 4 or 5 or 7; // the mirrored orientations

            BitmapSource transformed = frame;
            // A 90° or 270° TransformedBitmap swaps width and height. Every crop is therefore
            // taken from this result, not from the raw frame.
            if (angle != 0) transformed = new TransformedBitmap(transformed, new RotateTransform(angle));
            if (mirrorHorizontal) transformed = new TransformedBitmap(transformed, new ScaleTransform(-1, 1));
            return transformed;
        }

        private void OpenCropper(ScannedCardDraft draft, bool isFront, BitmapSource sourceBitmap, string sourceFilePath, string sourceFileName)
        {
            // All crop state is overwritten here, so a crop session already open on another draft
            // is replaced.
            _cropTargetDraft = draft;
            _cropTargetPassportPhoto = null;
            _cropIsFrontSide = isFront;
            _cropSourceBitmap = sourceBitmap;
            _cropSourceFilePath = sourceFilePath;
            _cropSourceFileName = sourceFileName;

            // The fit scale is the smaller of the two stage-to-image ratios. Example: a 2480 ×
            // 3508 page gives min(0.298, 0.125) = 0.125, so it shows at about 311 × 440 and is
            // centred with a left offset of about 214.5 and a top of 0.
            _cropFitScale = Math.Min(CropStageWidth / sourceBitmap.PixelWidth, CropStageHeight / sourceBitmap.PixelHeight);
            _cropViewZoom = 1;
            _cropImageDisplayScale = _cropFitScale;
            double imageW = sourceBitmap.PixelWidth * _cropImageDisplayScale;
            double imageH = sourceBitmap.PixelHeight * _cropImageDisplayScale;
            _cropImageLeft = (CropStageWidth - imageW) / 2;
            _cropImageTop = (CropStageHeight - imageH) / 2;
            CropImage.Source = sourceBitmap;
            // ApplyCropImagePosition also re-syncs the scroll bars. At zoom 1 both are disabled
            // because the image fits.
            ApplyCropImagePosition();

            var existing = isFront ? draft.Front : draft.Back;
            // Reuse needs the very same bitmap instance, which BeginAddScannedSide passes when
            // reopening a side. A freshly loaded file never matches, so its crop starts empty.
            bool hasExisting = existing != null && ReferenceEquals(existing.SourcePageBitmap, sourceBitmap);
            // Restore the previous crop when reopening the same source image; otherwise start
            // with no crop box until the user clicks+drags one.
            _cropDrawingNew = false;
            if (hasExisting)
            {
                _cropRectX = existing.CropRectX;
                _cropRectY = existing.CropRectY;
                _cropRectWidth = existing.CropRectWidth;
                _cropRectHeight = existing.CropRectHeight;
                _cropRotationDegrees = existing.CropRotationDegrees;
                _cropHasSelection = true;
                // Clamping keeps the restored box within the image and at least the minimum size.
                ClampCropRect();
            }
            else
            {
                _cropRectX = _cropRectY = _cropRectWidth = _cropRectHeight = 0;
                _cropRotationDegrees = 0;
                _cropHasSelection = false;
            }

            // Checking these radios raises CropSideSelected_Checked, which sets _cropIsFrontSide
            // to the value already assigned above.
            CropFrontOption.IsChecked = isFront;
            CropBackOption.IsChecked = !isFront;
            // The side selector is shown for cards; the passport variant hides it.
            CropSideSelectorPanel.Visibility = Visibility.Visible;

            // UpdateCropVisuals runs before the overlay appears, so the rotation text, mask and
            // handles show the new state rather than the previous session's.
            UpdateCropVisuals();
            CropperOverlay.Visibility = Visibility.Visible;
        }

        // Opening the cropper for a passport photo - kept separate from OpenCropper since the
        // "Front/Back" side selector wired into OpenCropper has no meaning here.
        private void OpenCropperForPassportPhoto(PassportPhotoDraft draft, BitmapSource sourceBitmap, string sourceFilePath, string sourceFileName)
        {
            // Same set-up as OpenCropper. _cropIsFrontSide is given a defined value, but
            // CropConfirmProceed_Click checks the passport target before it.
            _cropTargetDraft = null;
            _cropTargetPassportPhoto = draft;
            _cropIsFrontSide = true;
            _cropSourceBitmap = sourceBitmap;
            _cropSourceFilePath = sourceFilePath;
            _cropSourceFileName = sourceFileName;

            _cropFitScale = Math.Min(CropStageWidth / sourceBitmap.PixelWidth, CropStageHeight / sourceBitmap.PixelHeight);
            _cropViewZoom = 1;
            _cropImageDisplayScale = _cropFitScale;
            double imageW = sourceBitmap.PixelWidth * _cropImageDisplayScale;
            double imageH = sourceBitmap.PixelHeight * _cropImageDisplayScale;
            _cropImageLeft = (CropStageWidth - imageW) / 2;
            _cropImageTop = (CropStageHeight - imageH) / 2;
            CropImage.Source = sourceBitmap;
            ApplyCropImagePosition();

            // Unlike a double-sided card (which starts with NO crop box), a passport photo opens
            // with a crop already applied: the previous crop if reopening the same draft's photo,
            // otherwise the largest centred crop at the standard 35x45 photo's aspect ratio.
            bool hasExisting = draft.Photo != null && ReferenceEquals(draft.Photo.SourcePageBitmap, sourceBitmap);
            _cropDrawingNew = false;
            if (hasExisting)
            {
                _cropRectX = draft.Photo.CropRectX;
                _cropRectY = draft.Photo.CropRectY;
                _cropRectWidth = draft.Photo.CropRectWidth;
                _cropRectHeight = draft.Photo.CropRectHeight;
                _cropRotationDegrees = draft.Photo.CropRotationDegrees;
                _cropHasSelection = true;
                ClampCropRect();
            }
            else
            {
                // The default box is the largest centred rectangle with the table's
                // width-to-height ratio. Example: for a 4000 × 3000 image and a ratio below 4/3,
                // the height stays 3000, the width becomes 3000 × ratio, and the box is centred
                // horizontally at Y = 0.
                var (targetW, targetH) = CardImageCompositor.PassportPhotoSizesMm["35x45"];
                double targetRatio = targetW / targetH;
                double cropW = sourceBitmap.PixelWidth;
                double cropH = sourceBitmap.PixelHeight;
                if (cropW / cropH > targetRatio) cropW = cropH * targetRatio;
                else cropH = cropW / targetRatio;
                _cropRectX = (sourceBitmap.PixelWidth - cropW) / 2;
                _cropRectY = (sourceBitmap.PixelHeight - cropH) / 2;
                _cropRectWidth = cropW;
                _cropRectHeight = cropH;
                _cropRotationDegrees = 0;
                _cropHasSelection = true;
                // Clamping also applies the 40-pixel minimum, so even a tiny image gets a box that
                // can be used.
                ClampCropRect();
            }

            CropSideSelectorPanel.Visibility = Visibility.Collapsed;

            UpdateCropVisuals();
            CropperOverlay.Visibility = Visibility.Visible;
        }

        private void CloseCropper()
        {
            // Hides the confirmation popup and the editor together and drops the pending capture,
            // so an unconfirmed result is lost. Zoom, pan and rotation fields stay as they are
            // until the next OpenCropper call resets them.
            CropConfirmOverlay.Visibility = Visibility.Collapsed;
            CropConfirmImage.Source = null;
            _pendingCropCapture = null;

            CropperOverlay.Visibility = Visibility.Collapsed;
            CropImage.Source = null;
            _cropTargetDraft = null;
            _cropTargetPassportPhoto = null;
            _cropSourceBitmap = null;
            _cropSourceFilePath = null;
            _cropSourceFileName = null;
            _cropDragging = false;
            _cropPanning = false;
            _cropDrawingNew = false;
            _cropHasSelection = false;
            _cropActiveHandle = null;
        }

        // Sizes and places the image on the stage for the current zoom/pan.
        private void ApplyCropImagePosition()
        {
            // The element's width and height are set from pixel size × display scale, so zooming
            // changes its layout size.
            if (_cropSourceBitmap == null) return;
            CropImage.Width = _cropSourceBitmap.PixelWidth * _cropImageDisplayScale;
            CropImage.Height = _cropSourceBitmap.PixelHeight * _cropImageDisplayScale;
            Canvas.SetLeft(CropImage, _cropImageLeft);
            Canvas.SetTop(CropImage, _cropImageTop);
            SyncCropScrollBars();
        }

        // Sync both scrollbars' Maximum/Value/ViewportSize to the current image size and pan.
        // _cropSuppressScrollBarSync makes the ValueChanged handlers ignore the changes made here.
        private void SyncCropScrollBars()
        {
            // The scroll range is the overflow beyond the stage. Example: an image shown 1000 DIPs
            // wide gives a Maximum of 260, and _cropImageLeft = -100 shows as Value 100.
            // ViewportSize is the visible span, so the thumb size reflects the visible share.
            if (_cropSourceBitmap == null) return;

            double imgW = _cropSourceBitmap.PixelWidth * _cropImageDisplayScale;
            double imgH = _cropSourceBitmap.PixelHeight * _cropImageDisplayScale;
            double maxScrollX = Math.Max(0, imgW - CropStageWidth);
            double maxScrollY = Math.Max(0, imgH - CropStageHeight);

            // Without the suppress flag, setting Value here would raise ValueChanged. That handler
            // would write the position back and call UpdateCropVisuals in the middle of this
            // update.
            _cropSuppressScrollBarSync = true;
            CropHorizontalScrollBar.Maximum = maxScrollX;
            CropHorizontalScrollBar.ViewportSize = Math.Min(CropStageWidth, imgW);
            CropHorizontalScrollBar.Value = Math.Clamp(-_cropImageLeft, 0, maxScrollX);
            CropHorizontalScrollBar.IsEnabled = maxScrollX > 0;
            CropVerticalScrollBar.Maximum = maxScrollY;
            CropVerticalScrollBar.ViewportSize = Math.Min(CropStageHeight, imgH);
            CropVerticalScrollBar.Value = Math.Clamp(-_cropImageTop, 0, maxScrollY);
            CropVerticalScrollBar.IsEnabled = maxScrollY > 0;
            _cropSuppressScrollBarSync = false;
        }

        private bool _cropSuppressScrollBarSync;

        private void CropHorizontalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_cropSuppressScrollBarSync || _cropSourceBitmap == null) return;
            // A scroll value is the distance panned, so the image's left edge moves to its
            // negation. The crop box follows because UpdateCropVisuals works out its screen
            // position from _cropImageLeft.
            _cropImageLeft = -e.NewValue;
            Canvas.SetLeft(CropImage, _cropImageLeft);
            UpdateCropVisuals();
        }

        private void CropVerticalScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_cropSuppressScrollBarSync || _cropSourceBitmap == null) return;
            _cropImageTop = -e.NewValue;
            Canvas.SetTop(CropImage, _cropImageTop);
            UpdateCropVisuals();
        }

        // Pan is only ever free when the image is larger than the stage - when it all fits,
        // snap it back to centered rather than letting it sit half off-stage.
        private void ClampCropPan()
        {
            if (_cropSourceBitmap == null) return;

            double imageW = _cropSourceBitmap.PixelWidth * _cropImageDisplayScale;
            double imageH = _cropSourceBitmap.PixelHeight * _cropImageDisplayScale;

            // For an oversized image the clamp range is [stage - image, 0]. With an image 1000
            // DIPs wide, the left edge may go from -260 to 0, so no gap opens at either side of
            // the stage.
            _cropImageLeft = imageW <= CropStageWidth
                ? (CropStageWidth - imageW) / 2
                : Math.Clamp(_cropImageLeft, CropStageWidth - imageW, 0);

            _cropImageTop = imageH <= CropStageHeight
                ? (CropStageHeight - imageH) / 2
                : Math.Clamp(_cropImageTop, CropStageHeight - imageH, 0);
        }

        // Zoom resizes the image element itself (_cropImageDisplayScale = _cropFitScale *
        // _cropViewZoom) rather than stretching it with a render transform, so zooming in
        // shows the source image's own detail.
        private void ZoomCropView(double factor)
        {
            if (_cropSourceBitmap == null) return;

            // Pivot on the crop rect's center when a box exists, otherwise on the image center -
            // that point stays where it is on screen while the scale changes.
            bool useRect = _cropHasSelection || _cropDrawingNew;
            // A box still being drawn counts too, so a wheel zoom during a draw pivots on the
            // partial rectangle.
            double pivotSourceX = useRect ? _cropRectX + _cropRectWidth / 2 : _cropSourceBitmap.PixelWidth / 2.0;
            double pivotSourceY = useRect ? _cropRectY + _cropRectHeight / 2 : _cropSourceBitmap.PixelHeight / 2.0;

            // Screen position of the pivot before the scale changes. Solving left + source ×
            // newScale = this position gives the new offsets below.
            double pivotScreenX = _cropImageLeft + pivotSourceX * _cropImageDisplayScale;
            double pivotScreenY = _cropImageTop + pivotSourceY * _cropImageDisplayScale;

            // Clamping can leave the zoom unchanged, for example zooming out at 1 or in at 5; the
            // offsets then come out the same.
            _cropViewZoom = Math.Clamp(_cropViewZoom * factor, CropViewZoomMin, CropViewZoomMax);
            _cropImageDisplayScale = _cropFitScale * _cropViewZoom;

            // ClampCropPan may still move the image afterwards, so near an edge the pivot can
            // shift on screen. At zoom 1 the image snaps back to the centre.
            _cropImageLeft = pivotScreenX - pivotSourceX * _cropImageDisplayScale;
            _cropImageTop = pivotScreenY - pivotSourceY * _cropImageDisplayScale;
            ClampCropPan();
            ApplyCropImagePosition();
            UpdateCropVisuals();
        }

        private void CropZoom_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string action) return;
            if (_cropSourceBitmap == null) return;
            // Any Tag other than "ZoomIn" zooms out.
            ZoomCropView(action == "ZoomIn" ? CropViewZoomStep : 1 / CropViewZoomStep);
        }

        private void CropRotate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string action) return;
            if (_cropSourceBitmap == null) return;
            // Any Tag other than "RotateLeft" rotates right. Steps are 1°, so going from 0 to ±45°
            // takes 45 clicks, and further clicks are clamped away.
            double delta = action == "RotateLeft" ? -CropRotationStep : CropRotationStep;
            _cropRotationDegrees = Math.Clamp(_cropRotationDegrees + delta, CropRotationMin, CropRotationMax);
            UpdateCropVisuals();
        }

        private void CropStage_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (_cropSourceBitmap == null) return;
            // Wheel up zooms in by one step and wheel down zooms out by one, however large Delta
            // is. Marking the event handled stops the page from scrolling as well.
            ZoomCropView(e.Delta > 0 ? CropViewZoomStep : 1 / CropViewZoomStep);
            e.Handled = true;
        }

        // _cropImageDisplayScale already includes the zoom, so this one inversion
        // (screen px -> physical image px) stays correct at any zoom level.
        private Point ScreenToSource(Point screen)
        {
            // Inverse of left + source × scale. Example: with a left of 214.5 and a scale of
            // 0.125, stage X 300 maps to (300 - 214.5) / 0.125 = 684 source pixels. Points outside
            // the image clamp to its edges, so a drag past the image stops at its border.
            double x = (screen.X - _cropImageLeft) / _cropImageDisplayScale;
            double y = (screen.Y - _cropImageTop) / _cropImageDisplayScale;
            x = Math.Clamp(x, 0, _cropSourceBitmap.PixelWidth);
            y = Math.Clamp(y, 0, _cropSourceBitmap.PixelHeight);
            return new Point(x, y);
        }

        private void CropStage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_cropSourceBitmap == null || _cropHasSelection) return; // a box already exists - use Reset to draw a new one
            // Drawing starts with a zero-sized box at the pressed point. Capturing the mouse keeps
            // move and release events coming to the stage while the button is held.
            _cropDrawingNew = true;
            _cropDrawStartSource = ScreenToSource(e.GetPosition(CropStage));
            _cropRectX = _cropDrawStartSource.X;
            _cropRectY = _cropDrawStartSource.Y;
            _cropRectWidth = 0;
            _cropRectHeight = 0;
            CropStage.CaptureMouse();
            UpdateCropVisuals();
            e.Handled = true;
        }

        private void CropStage_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_cropSourceBitmap == null) return;
            // Right-button panning works at any time, even with a committed box, because it moves
            // the image rather than the rectangle.
            _cropPanning = true;
            _cropDragLastPoint = e.GetPosition(CropStage);
            CropStage.CaptureMouse();
            e.Handled = true;
        }

        private void CropSideSelected_Checked(object sender, RoutedEventArgs e)
        {
            // Only CropFrontOption means front; any other radio routed here selects the back.
            if (sender is RadioButton radio) _cropIsFrontSide = ReferenceEquals(radio, CropFrontOption);
        }

        private void ClampCropRect()
        {
            if (_cropSourceBitmap == null) return;

            // Size is clamped before position, so the position range uses the final size. Example:
            // on a 1000-pixel-wide image, a box at X 980 with width 100 keeps its width and moves
            // to X 900. On a 30-pixel-wide image the minimum width drops to 30.
            _cropRectWidth = Math.Clamp(_cropRectWidth, Math.Min(CropRectMinWidthPx, _cropSourceBitmap.PixelWidth), _cropSourceBitmap.PixelWidth);
            _cropRectHeight = Math.Clamp(_cropRectHeight, Math.Min(CropRectMinHeightPx, _cropSourceBitmap.PixelHeight), _cropSourceBitmap.PixelHeight);
            _cropRectX = Math.Clamp(_cropRectX, 0, _cropSourceBitmap.PixelWidth - _cropRectWidth);
            _cropRectY = Math.Clamp(_cropRectY, 0, _cropSourceBitmap.PixelHeight - _cropRectHeight);
        }

        private void UpdateCropVisuals()
        {
            if (_cropSourceBitmap == null) return;

            // The mask, box, and resize handles all stay hidden until there's actually something
            // to show - either a drag is in progress right now (_cropDrawingNew) or a committed
            // selection exists (_cropHasSelection).
            bool showBox = _cropHasSelection || _cropDrawingNew;
            var overlayVisibility = showBox ? Visibility.Visible : Visibility.Collapsed;
            CropBoxVisual.Visibility = overlayVisibility;
            CropHandleTL.Visibility = overlayVisibility;
            CropHandleTR.Visibility = overlayVisibility;
            CropHandleBL.Visibility = overlayVisibility;
            CropHandleBR.Visibility = overlayVisibility;
            CropHandleT.Visibility = overlayVisibility;
            CropHandleB.Visibility = overlayVisibility;
            CropHandleL.Visibility = overlayVisibility;
            CropHandleR.Visibility = overlayVisibility;
            CropMaskTop.Visibility = overlayVisibility;
            CropMaskBottom.Visibility = overlayVisibility;
            CropMaskLeft.Visibility = overlayVisibility;
            CropMaskRight.Visibility = overlayVisibility;

            // The image rotates around the crop box's center (or the image center when there's
            // no box) - the same point CropProceed_Click rotates the source around.
            double boxCenterSourceX = showBox ? _cropRectX + _cropRectWidth / 2 : _cropSourceBitmap.PixelWidth / 2.0;
            double boxCenterSourceY = showBox ? _cropRectY + _cropRectHeight / 2 : _cropSourceBitmap.PixelHeight / 2.0;
            // RenderTransform works in the image element's own coordinates, so the centre is
            // source × display scale without adding _cropImageLeft or _cropImageTop.
            double centerScreenX = boxCenterSourceX * _cropImageDisplayScale;
            double centerScreenY = boxCenterSourceY * _cropImageDisplayScale;

            // A zero angle uses the identity transform instead of a 0° rotation.
            CropImage.RenderTransform = _cropRotationDegrees == 0
                ? Transform.Identity
                : new RotateTransform(_cropRotationDegrees, centerScreenX, centerScreenY);
            // The angle label rounds to whole degrees.
            RotationAngleText.Text = $"{_cropRotationDegrees:0}°";

            if (!showBox) return;

            // The box's stage position is the image offset plus source position × display scale.
            // This is the only place the source-pixel rectangle becomes screen units.
            double left = _cropImageLeft + _cropRectX * _cropImageDisplayScale;
            double top = _cropImageTop + _cropRectY * _cropImageDisplayScale;
            double w = _cropRectWidth * _cropImageDisplayScale;
            double h = _cropRectHeight * _cropImageDisplayScale;

            CropBoxVisual.Width = w;
            CropBoxVisual.Height = h;
            Canvas.SetLeft(CropBoxVisual, left);
            Canvas.SetTop(CropBoxVisual, top);

            PositionHandle(CropHandleTL, left, top);
            PositionHandle(CropHandleTR, left + w, top);
            PositionHandle(CropHandleBL, left, top + h);
            PositionHandle(CropHandleBR, left + w, top + h);
            PositionHandle(CropHandleT, left + w / 2, top);
            PositionHandle(CropHandleB, left + w / 2, top + h);
            PositionHandle(CropHandleL, left, top + h / 2);
            PositionHandle(CropHandleR, left + w, top + h / 2);

            // Mask: four strips around the rect, across the whole stage.
            CropMaskTop.Width = CropStageWidth;
            // The top and bottom strips span the full stage width, while the left and right strips
            // cover only the box's height, so the four never overlap. Math.Max stops sizes going
            // negative when the box reaches past the stage after a zoom or pan.
            CropMaskTop.Height = Math.Max(0, top);
            Canvas.SetLeft(CropMaskTop, 0);
            Canvas.SetTop(CropMaskTop, 0);

            CropMaskBottom.Width = CropStageWidth;
            CropMaskBottom.Height = Math.Max(0, CropStageHeight - (top + h));
            Canvas.SetLeft(CropMaskBottom, 0);
            Canvas.SetTop(CropMaskBottom, top + h);

            CropMaskLeft.Width = Math.Max(0, left);
            CropMaskLeft.Height = h;
            Canvas.SetLeft(CropMaskLeft, 0);
            Canvas.SetTop(CropMaskLeft, top);

            CropMaskRight.Width = Math.Max(0, CropStageWidth - (left + w));
            CropMaskRight.Height = h;
            Canvas.SetLeft(CropMaskRight, left + w);
            Canvas.SetTop(CropMaskRight, top);
        }

        private static void PositionHandle(System.Windows.Shapes.Rectangle handle, double centerX, double centerY)
        {
            // Canvas positions are top-left corners, so half the handle's size is subtracted to
            // centre it on the point.
            Canvas.SetLeft(handle, centerX - handle.Width / 2);
            Canvas.SetTop(handle, centerY - handle.Height / 2);
        }

        private void CropBoxVisual_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a committed box can be dragged. The mouse is captured on the box, and handling
            // the event stops it bubbling further.
            if (_cropSourceBitmap == null || !_cropHasSelection) return;
            _cropDragging = true;
            _cropActiveHandle = null;
            _cropDragLastPoint = e.GetPosition(CropStage);
            CropBoxVisual.CaptureMouse();
            e.Handled = true;
        }

        private void CropHandle_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_cropSourceBitmap == null || !_cropHasSelection) return;
            // The handle's Tag names which edges move, as read by ResizeCropRect.
            if (sender is not FrameworkElement handle || handle.Tag is not string handleTag) return;

            _cropDragging = true;
            _cropActiveHandle = handleTag;
            _cropDragLastPoint = e.GetPosition(CropStage);
            handle.CaptureMouse();
            e.Handled = true;
        }

        private void CropStage_MouseMove(object sender, MouseEventArgs e)
        {
            if (_cropSourceBitmap == null) return;

            Point screen = e.GetPosition(CropStage);

            // While drawing, the rectangle is rebuilt from the start point and the clamped cursor
            // on every move. Min picks the origin and Abs the size, so dragging up or left of the
            // start works. No minimum size applies until the button is released.
            if (_cropDrawingNew)
            {
                Point current = ScreenToSource(screen);
                _cropRectX = Math.Min(_cropDrawStartSource.X, current.X);
                _cropRectY = Math.Min(_cropDrawStartSource.Y, current.Y);
                _cropRectWidth = Math.Abs(current.X - _cropDrawStartSource.X);
                _cropRectHeight = Math.Abs(current.Y - _cropDrawStartSource.Y);
                UpdateCropVisuals();
                e.Handled = true;
                return;
            }

            // Right-button drag pans the image; the left button only draws, moves or resizes
            // the crop box.
            if (_cropPanning)
            {
                // Panning moves the image by the raw screen delta, without scaling, because it
                // shifts the element on the stage.
                _cropImageLeft += screen.X - _cropDragLastPoint.X;
                _cropImageTop += screen.Y - _cropDragLastPoint.Y;
                _cropDragLastPoint = screen;
                ClampCropPan();
                ApplyCropImagePosition();
                UpdateCropVisuals();
                e.Handled = true;
                return;
            }

            if (!_cropDragging) return;

            // Drag deltas are converted to source pixels. Example: at a display scale of 0.25, a
            // 10-pixel mouse move shifts the box by 40 source pixels.
            double dxSource = (screen.X - _cropDragLastPoint.X) / _cropImageDisplayScale;
            double dySource = (screen.Y - _cropDragLastPoint.Y) / _cropImageDisplayScale;
            _cropDragLastPoint = screen;

            if (_cropActiveHandle == null)
            {
                // Moving the whole rect (the middle box itself, not a resize handle).
                _cropRectX += dxSource;
                _cropRectY += dySource;
            }
            else
            {
                ResizeCropRect(_cropActiveHandle, dxSource, dySource);
            }

            // Clamping after each step keeps a moved box inside the image and a resized box at
            // least the minimum size.
            ClampCropRect();
            UpdateCropVisuals();
            e.Handled = true;
        }

        private void CropStage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Any button release ends every gesture. Mouse.Capture(null) releases capture from
            // whichever element took it: the stage, the box or a handle.
            FinishDrawingNewSelection();
            _cropDragging = false;
            _cropPanning = false;
            _cropActiveHandle = null;
            Mouse.Capture(null);
            e.Handled = true;
        }

        private void CropStage_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the stage ends a gesture the same way a release does, committing a box being
            // drawn if it is large enough.
            FinishDrawingNewSelection();
            _cropDragging = false;
            _cropPanning = false;
            _cropActiveHandle = null;
            Mouse.Capture(null);
        }

        private void FinishDrawingNewSelection()
        {
            if (!_cropDrawingNew) return;
            _cropDrawingNew = false;

            // A plain click with no real drag leaves a tiny/degenerate region - treat anything
            // below the usable minimum as "no selection yet" rather than committing garbage.
            if (_cropRectWidth >= CropRectMinWidthPx && _cropRectHeight >= CropRectMinHeightPx)
            {
                _cropHasSelection = true;
                // Example: at a fit scale of 0.125, a drag must span at least 5 screen pixels each
                // way (40 source pixels) to be committed.
                ClampCropRect();
            }
            else
            {
                _cropHasSelection = false;
                _cropRectWidth = 0;
                _cropRectHeight = 0;
            }

            UpdateCropVisuals();
        }

        private void ResizeCropRect(string handle, double dxSource, double dySource)
        {
            // A corner handle sets one horizontal and one vertical flag, and an edge handle sets
            // just one. An unknown tag sets none and leaves the box unchanged.
            bool moveLeft = handle is "TL" or "BL" or "L";
            bool moveRight = handle is "TR" or "BR" or "R";
            bool moveTop = handle is "TL" or "TR" or "T";
            bool moveBottom = handle is "BL" or "BR" or "B";

            if (moveLeft || moveRight)
            {
                // Keep the OPPOSITE edge fixed as an absolute coordinate, move the dragged edge,
                // then recompute origin/width from both edges - dragging past the opposite edge
                // flips the box cleanly.
                double anchor = moveLeft ? _cropRectX + _cropRectWidth : _cropRectX;
                // Example: a box at X 100 with width 200, dragged by its left handle 250 pixels to
                // the right, has anchor 300 and moving edge 350. That gives X 300 and width 50:
                // the box has flipped, and the fixed edge at 300 is now its left side.
                double moving = (moveRight ? _cropRectX + _cropRectWidth : _cropRectX) + dxSource;
                _cropRectX = Math.Min(anchor, moving);
                _cropRectWidth = Math.Abs(moving - anchor);
            }

            if (moveTop || moveBottom)
            {
                double anchor = moveTop ? _cropRectY + _cropRectHeight : _cropRectY;
                double moving = (moveBottom ? _cropRectY + _cropRectHeight : _cropRectY) + dySource;
                _cropRectY = Math.Min(anchor, moving);
                _cropRectHeight = Math.Abs(moving - anchor);
            }
        }

        private void ClearCropSelection()
        {
            // Only the size is zeroed; the old X and Y, rotation, zoom and pan stay. The next left
            // press on the stage starts a fresh box.
            _cropHasSelection = false;
            _cropDrawingNew = false;
            _cropRectWidth = 0;
            _cropRectHeight = 0;
            UpdateCropVisuals();
        }

        private void CropReset_Click(object sender, RoutedEventArgs e) => ClearCropSelection();

        // Keyboard shortcuts on the cropper screen - Escape clears the current selection (same
        // as "Reset"), Enter proceeds to the confirmation popup.
        // While the confirmation popup itself is open, Enter means "Proceed" and Escape means
        // "Edit Again" instead (checked first).
        private void CardFormatPage_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (CropConfirmOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Enter)
                {
                    CropConfirmProceed_Click(sender, e);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    CropConfirmEditAgain_Click(sender, e);
                    e.Handled = true;
                }
                return;
            }

            // Keys are left alone when the cropper is closed, so Enter and Escape keep their
            // normal meaning elsewhere on the page.
            if (CropperOverlay.Visibility != Visibility.Visible) return;

            if (e.Key == Key.Escape)
            {
                ClearCropSelection();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter without a committed box is consumed without showing the no-selection
                // warning.
                if (_cropHasSelection) CropProceed_Click(sender, e);
                e.Handled = true;
            }
        }

        private void CropProceed_Click(object sender, RoutedEventArgs e)
        {
            // Returns quietly when no crop session is open, for example after CloseCropper has
            // cleared the fields.
            if ((_cropTargetDraft == null && _cropTargetPassportPhoto == null) || _cropSourceBitmap == null || _cropSourceFilePath == null || _cropSourceFileName == null) return;

            if (!_cropHasSelection)
            {
                MessageBox.Show("Please draw a crop area around the card first.", "No selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A passport photo keeps the crop's own size; the sheet layout scales it later.
            int outWidth, outHeight;
            if (_cropTargetPassportPhoto != null)
            {
                // Example: a 2333.3 × 3000 box becomes a 2333 × 3000 output; the floor of 1 only
                // matters for boxes under a pixel.
                outWidth = Math.Max(1, (int)Math.Round(_cropRectWidth));
                outHeight = Math.Max(1, (int)Math.Round(_cropRectHeight));
            }
            else
            {
                // Fixed output size per printer type, independent of the crop region the user
                // actually drew.
                outWidth = _selectedPrinterType == "Card" ? CardCropWidthPx : A4CropWidthPx;
                outHeight = _selectedPrinterType == "Card" ? CardCropHeightPx : A4CropHeightPx;
            }
            // Rounding can push the box one pixel past the image edge, so width and height are
            // trimmed to what remains after the rounded origin. The region is expressed in the
            // unrotated image's coordinates.
            int cropX = Math.Max(0, (int)Math.Round(_cropRectX));
            int cropY = Math.Max(0, (int)Math.Round(_cropRectY));
            int cropWidth = Math.Min((int)Math.Round(_cropRectWidth), _cropSourceBitmap.PixelWidth - cropX);
            int cropHeight = Math.Min((int)Math.Round(_cropRectHeight), _cropSourceBitmap.PixelHeight - cropY);
            if (cropWidth <= 0 || cropHeight <= 0)
            {
                MessageBox.Show("Couldn't crop that region - try repositioning the box.", "Crop failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Rotation rotates the SOURCE image around the crop box center (the same center the
            // editor rotates the preview around - see UpdateCropVisuals) BEFORE cropping out the
            // final, axis-aligned region.
            double rotationCenterX = _cropRectX + _cropRectWidth / 2;
            double rotationCenterY = _cropRectY + _cropRectHeight / 2;
            // RotateBitmapAroundPoint returns the source unchanged at 0° and otherwise keeps the
            // image size, so the unrotated rectangle can be cut straight from its result. Corners
            // rotated in from outside the image come out transparent.
            var rotatedSource = RotateBitmapAroundPoint(_cropSourceBitmap, _cropRotationDegrees, rotationCenterX, rotationCenterY);
            var cropped = new CroppedBitmap(rotatedSource, new Int32Rect(cropX, cropY, cropWidth, cropHeight));

            // Resample the crop to the output size with high-quality scaling.
            var drawingVisual = new DrawingVisual();
            // The scaling mode set on the visual makes DrawImage resample with high quality when
            // it stretches the crop to the output size. The aspect ratio is not kept, so a box of
            // another shape is stretched to fit.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(drawingVisual, BitmapScalingMode.HighQuality);
            using (var dc = drawingVisual.RenderOpen())
                dc.DrawImage(cropped, new Rect(0, 0, outWidth, outHeight));
            // At 96 DPI one output pixel equals one DIP, so the outWidth × outHeight rect fills
            // the bitmap exactly.
            var resized = new RenderTargetBitmap(outWidth, outHeight, 96, 96, PixelFormats.Pbgra32);
            resized.Render(drawingVisual);
            resized.Freeze();

            // The capture keeps the source bitmap along with the unrounded box and angle, which
            // lets a later reopen restore this exact crop.
            _pendingCropCapture = new ScannedSideCapture
            {
                SourceFilePath = _cropSourceFilePath,
                SourceFileName = _cropSourceFileName,
                SourcePageBitmap = _cropSourceBitmap,
                CroppedImage = resized,
                CropRectX = _cropRectX,
                CropRectY = _cropRectY,
                CropRectWidth = _cropRectWidth,
                CropRectHeight = _cropRectHeight,
                CropRotationDegrees = _cropRotationDegrees
            };

            // Show the result on a confirmation popup before letting the user confirm or go back
            // and keep editing.
            CropConfirmImage.Source = resized;
            CropConfirmOverlay.Visibility = Visibility.Visible;
        }

        private void CropConfirmProceed_Click(object sender, RoutedEventArgs e)
        {
            // A card crop goes to Front or Back by the side radio checked at confirm time,
            // replacing any earlier capture on that side.
            if (_pendingCropCapture == null || (_cropTargetDraft == null && _cropTargetPassportPhoto == null)) return;

            if (_cropTargetPassportPhoto != null)
            {
                _cropTargetPassportPhoto.Photo = _pendingCropCapture;
            }
            else if (_cropIsFrontSide)
            {
                _cropTargetDraft.Front = _pendingCropCapture;
            }
            else
            {
                _cropTargetDraft.Back = _pendingCropCapture;
            }

            CloseCropper();
        }

        private void CropConfirmEditAgain_Click(object sender, RoutedEventArgs e)
        {
            // Dropping the pending capture leaves the draft untouched, and the cropper keeps its
            // box, zoom and rotation for further edits.
            _pendingCropCapture = null;
            CropConfirmImage.Source = null;
            CropConfirmOverlay.Visibility = Visibility.Collapsed;
            Keyboard.Focus(this); // keep the cropper's keyboard shortcuts (Enter/Escape) alive after hiding this popup
        }

        // Rotates the whole source image around (centerX, centerY), keeping its size, so the
        // axis-aligned crop can be cut from the rotated result.
        private static BitmapSource RotateBitmapAroundPoint(BitmapSource source, double angleDegrees, double centerX, double centerY)
        {
            if (angleDegrees == 0) return source;

            // The transform is pushed before drawing so it applies to the image, and popped
            // afterwards. The image is drawn at its pixel size in DIPs, which equals its layout
            // size for the 96 DPI bitmaps the cropper uses.
            var drawingVisual = new DrawingVisual();
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(drawingVisual, BitmapScalingMode.HighQuality);
            using (var dc = drawingVisual.RenderOpen())
            {
                dc.PushTransform(new RotateTransform(angleDegrees, centerX, centerY));
                dc.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
                dc.Pop();
            }

            // The output keeps the source's pixel size, so content rotated past the edges is cut
            // off.
            var rotated = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
            rotated.Render(drawingVisual);
            rotated.Freeze();
            return rotated;
        }

        /// <summary>
        /// Cancel discards the box and any pending capture; the draft keeps whatever it held for
        /// that side before.
        /// </summary>
        private void CropCancel_Click(object sender, RoutedEventArgs e) => CloseCropper();

        private void RemovePreviewItem_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag is the item. Removal asks for confirmation first, and the section
            // is hidden once the last item is gone.
            if (sender is not FrameworkElement fe || fe.Tag is not CardPreviewItem item) return;

            if (MessageBox.Show($"Remove '{item.FileName}' from the preview? This can't be undone.", "Remove card", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            _previewItems.Remove(item);
            if (_previewItems.Count == 0)
                PreviewSection.Visibility = Visibility.Collapsed;
        }

        private void AddMoreFiles_Click(object sender, RoutedEventArgs e)
        {
            // Only pending uploads are cleared and existing preview items stay. On Card or
            // FourBySix printers, any further file exceeds the one-document limit while a preview
            // exists.
            _uploadedFiles.Clear();
            RefreshUploadUiState();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // Pending files, drafts and any open crop session are dropped first; HidePreview
            // clears the preview list last.
            _uploadedFiles.Clear();
            _scannedCards.Clear();
            _passportPhotos.Clear();
            CloseCropper();
            _selectedFormat = null;
            _selectedPrinterType = null;
            _selectedUploadMode = "SourcePdf";
            _allowMultipleFiles = false;
            AadhaarOption.IsChecked = false;
            PanNsdlOption.IsChecked = false;
            PanUtiOption.IsChecked = false;
            VoterIdOption.IsChecked = false;
            UmidHealthCardOption.IsChecked = false;
            AbhaOption.IsChecked = false;
            ApaarOption.IsChecked = false;
            EpfOption.IsChecked = false;
            EShramOption.IsChecked = false;
            KpkbAssistOption.IsChecked = false;
            PmJayOption.IsChecked = false;
            CghsOption.IsChecked = false;
            EhsHealthCardOption.IsChecked = false;
            RationCardOption.IsChecked = false;
            ArogyaSreeCardOption.IsChecked = false;
            RationCardNewOption.IsChecked = false;
            CardPrinterOption.IsChecked = false;
            A4PrinterOption.IsChecked = false;
            // FourBySix is unchecked here and checked again below so that its Checked event fires.
            // PrinterTypeSelected_Checked then restores _selectedPrinterType, which was just set
            // to null, along with the multi-file flag.
            FourBySixPrinterOption.IsChecked = false;
            PassportPhotoOption.IsChecked = false;
            A4PrinterOption.IsEnabled = true;
            CardPrinterOption.IsEnabled = true;
            // Checking SourcePdf raises UploadModeSelected_Checked only if it was not already
            // checked. The panel and section visibility set below cover the case where no event
            // fires.
            SourcePdfOption.IsChecked = true;
            ScannedCopyOption.IsChecked = false;
            FullAadhaarPrintOption.IsChecked = false;
            FullAadhaarPrintOption.IsEnabled = true;
            FourBySixPrinterOption.IsChecked = true;
            SourcePdfUploadPanel.Visibility = Visibility.Visible;
            ScannedCopyUploadPanel.Visibility = Visibility.Collapsed;
            PassportPhotoUploadPanel.Visibility = Visibility.Collapsed;
            CardFormatSection.Visibility = Visibility.Visible;
            RefreshUploadUiState();
            HidePreview();
        }

        // The uploaded-file list scrolls sideways - turn the mouse wheel into horizontal
        // scrolling over it.
        private void UploadedFilesScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Subtracting Delta makes wheel-down, which has a negative Delta, scroll to the right.
            if (sender is not ScrollViewer viewer) return;
            viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        // Mouse wheel over the preview scrolls the page rather than the preview panel itself.
        private void PreviewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The page's outer scroll viewer is moved directly by the wheel delta, and handling
            // the event keeps the inner preview viewer from scrolling.
            PageScrollViewer.ScrollToVerticalOffset(PageScrollViewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }

        private void RefreshUploadUiState()
        {
            // Rebuilds every upload label from the current fields. It needs to run after any
            // change to the printer type, upload mode or pending list.
            bool hasPrinterSelection = _selectedPrinterType != null;
            bool isScannedCopy = _selectedUploadMode == "ScannedCopy";
            bool isFullAadhaarPrint = _selectedUploadMode == "FullAadhaarPrint";
            bool isPassportPhoto = _selectedUploadMode == "PassportPhoto";
            AddFilesButton.IsEnabled = hasPrinterSelection;
            AddFilesButton.Content = _allowMultipleFiles ? "Add Files" : "Add File";
            UploadHintText.Text = !hasPrinterSelection
                ? "Select a printer type above to enable uploads"
                : _allowMultipleFiles ? "Drag & drop PDFs here, or" : "Drag & drop a PDF here, or";

            // Step numbering drops to 3 in the modes that hide the card-format section, so the
            // visible steps stay consecutive.
            UploadSectionTitleText.Text = isScannedCopy
                ? "3. Upload the scanned copy"
                : isFullAadhaarPrint
                    ? (_allowMultipleFiles ? "3. Upload the full Aadhaar PDFs" : "3. Upload the full Aadhaar PDF")
                    : isPassportPhoto
                        ? "3. Upload the photo"
                        : (_allowMultipleFiles ? "4. Upload the source PDFs" : "4. Upload the source PDF");

            // The file list card appears only when a file is pending.
            FileListCard.Visibility = _uploadedFiles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            AddFilesToPreviewButton.Content = isScannedCopy ? "Add Cards to Preview"
                : isPassportPhoto ? "Add Photo to Preview" : "Add Files to Preview";
        }

        private void HidePreview()
        {
            // Clearing the items and restoring 100% zoom together means the next preview starts
            // unzoomed.
            _previewItems.Clear();
            PreviewSection.Visibility = Visibility.Collapsed;
            _previewZoomLevel = 1.0;
            PreviewZoomTransform.ScaleX = _previewZoomLevel;
            PreviewZoomTransform.ScaleY = _previewZoomLevel;
            PreviewZoomPercentText.Text = "100%";
        }

        /// <summary>
        /// Below 1 MiB the size shows in KB with one decimal, otherwise in MB. Example: 1048575
        /// bytes shows as 1024.0 KB and 2097152 bytes as 2.0 MB.
        /// </summary>
        private static string FormatFileSize(long bytes) => bytes < 1048576 ? $"{bytes / 1024.0:0.0} KB" : $"{bytes / 1048576.0:0.0} MB";

        private async void AddFilesToPreview_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: printer type, then the scanned and photo branches, then card
            // format, pending files and the one-document limit. The first failure shows a warning
            // and stops.
            if (string.IsNullOrEmpty(_selectedPrinterType))
            {
                MessageBox.Show("Please select a printer type.", "Missing selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Scanned copy path: everything is already cropped/resized/rotated exactly as the
            // user left it - build preview items straight from the captured images.
            if (_selectedUploadMode == "ScannedCopy")
            {
                // Scanned copies and photos return before the busy-button state and the finally
                // block below; they do no PDF rendering or network call.
                AddScannedCardsToPreview(ScannedCopyApiCardFormat);
                return;
            }

            if (_selectedUploadMode == "PassportPhoto")
            {
                AddPassportPhotosToPreview();
                return;
            }

            string apiCardFormat;
            if (_selectedUploadMode == "FullAadhaarPrint")
            {
                apiCardFormat = FullAadhaarPrintApiCardFormat;
            }
            else
            {
                if (string.IsNullOrEmpty(_selectedFormat))
                {
                    MessageBox.Show("Please select a card format.", "Missing selection", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A format radio whose Tag is not in CardFormatApiNames is rejected here.
                if (!CardFormatApiNames.TryGetValue(_selectedFormat, out apiCardFormat))
                {
                    MessageBox.Show("This card format isn't supported yet.", "Unsupported format", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (_uploadedFiles.Count == 0)
            {
                MessageBox.Show("Please upload at least one source PDF.", "Missing file", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Example: with one card already in the preview and one PDF pending, 1 + 1 = 2 exceeds
            // the limit, so the request is rejected. A4 has no such limit.
            if ((_selectedPrinterType is "Card" or "FourBySix") && _previewItems.Count + _uploadedFiles.Count > 1)
            {
                MessageBox.Show("Card printing supports only one document at a time. Use Reset to start a new Print Card.",
                    "Too many documents", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The button is disabled during the await so a second click cannot start another
            // batch. The finally block re-enables it on every exit from the try.
            AddFilesToPreviewButton.IsEnabled = false;
            AddFilesToPreviewButton.Content = "Generating preview...";

            try
            {
                // The ration card and Arogya Sree designs are composed locally from the data
                // parsed out of the PDF - no positioning data needed.
                if (apiCardFormat is RationCardApiCardFormat or ArogyaSreeCardApiCardFormat or RationCardNewApiCardFormat)
                {
                    // Each file is handled on its own. A failed or cancelled file returns null and
                    // is skipped, and the pending list is cleared afterwards either way. Any
                    // format other than the two named cases goes to the Arogya Sree composer.
                    foreach (var file in _uploadedFiles)
                    {
                        CardPreviewItem item = apiCardFormat switch
                        {
                            RationCardApiCardFormat => CaptureRationCardPreview(file),
                            RationCardNewApiCardFormat => CaptureRationCardNewPreview(file),
                            _ => CaptureArogyaSreeCardPreview(file),
                        };
                        if (item != null) _previewItems.Add(item);
                    }
                    _uploadedFiles.Clear();
                    RefreshUploadUiState();
                    PreviewSection.Visibility = _previewItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    return;
                }

                // Fetch the card format's crop rects, then crop each PDF locally.
                var result = await CardFormatApiClient.GetPixelsAsync(apiCardFormat);
                // On failure the pending files are kept, so the request can be retried.
                if (!result.Succeeded || result.Data == null)
                {
                    MessageBox.Show(result.ErrorMessage ?? "Could not load the card format's positioning data.", "Preview failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                foreach (var file in _uploadedFiles)
                {
                    var item = CaptureCardPreview(file, result.Data, apiCardFormat);
                    if (item != null) _previewItems.Add(item);
                }

                _uploadedFiles.Clear();
                RefreshUploadUiState();
                PreviewSection.Visibility = _previewItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                AddFilesToPreviewButton.IsEnabled = true;
                AddFilesToPreviewButton.Content = "Add Files to Preview";
            }
        }

        private void AddScannedCardsToPreview(string apiCardFormat)
        {
            // The apiCardFormat argument is stamped on each item; scanned items need no
            // positioning data.
            if (_scannedCards.Count == 0)
            {
                MessageBox.Show("Please add at least one scanned card.", "Missing file", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var cardsToAdd = _scannedCards.ToList();
            // The first incomplete draft decides the message: it names Front when NeedsFront is
            // true, otherwise Back.
            int incompleteIndex = cardsToAdd.FindIndex(d => !d.IsComplete);
            if (incompleteIndex >= 0)
            {
                MessageBox.Show($"Still missing its {(cardsToAdd[incompleteIndex].NeedsFront ? "Front" : "Back")} - finish cropping both sides before continuing.",
                    "Incomplete card", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The limit counts drafts, not sides, so one double-sided draft is one document.
            if ((_selectedPrinterType is "Card" or "FourBySix") && _previewItems.Count + _scannedCards.Count > 1)
            {
                MessageBox.Show("Card printing supports only one document at a time. Use Reset to start a new Print Card.",
                    "Too many documents", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            foreach (var draft in cardsToAdd)
            {
                var front = draft.Front;
                var back = draft.Back;
                // The same cropped bitmap serves as both the shown image and the content that
                // brightness and contrast re-renders start from.
                _previewItems.Add(new CardPreviewItem
                {
                    FileName = front.SourceFileName == back.SourceFileName ? front.SourceFileName : $"{front.SourceFileName} / {back.SourceFileName}",
                    ApiCardFormat = apiCardFormat,
                    FrontContent = front.CroppedImage,
                    BackContent = back.CroppedImage,
                    FrontImage = front.CroppedImage,
                    BackImage = back.CroppedImage,
                    IsScannedCopy = true,
                    HasBackgroundChoice = false,
                    HasPhotoAdjustControls = false,
                    HasWholeImageAdjustControls = true,
                });
            }

            // After a successful add the drafts reset to a single empty draft.
            _scannedCards.Clear();
            _scannedCards.Add(new ScannedCardDraft());
            PreviewSection.Visibility = _previewItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddPassportPhotosToPreview()
        {
            // Only the first draft is checked and used, and it must hold a confirmed crop.
            if (_passportPhotos.Count == 0 || _passportPhotos[0].Photo == null)
            {
                MessageBox.Show("Please add a photo first.", "Missing file", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Unlike the card limit, this applies to every printer type: one photo in total,
            // counting any photo already in the preview.
            if (_previewItems.Count + _passportPhotos.Count > 1)
            {
                MessageBox.Show("Passport Size Photo supports only one photo at a time. Use Reset to start a new Print Card.",
                    "Too many documents", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var photo = _passportPhotos[0].Photo;
            // Falls back to FourBySix when no printer is selected.
            string printerType = _selectedPrinterType ?? "FourBySix";

            // Compose the sheet preview from the fresh crop for the chosen printer type.
            var (baseWidthMm, baseHeightMm) = CardImageCompositor.PassportPhotoSizesMm["35x45"];
            // The sheet is composed with the column count that the grid capacity gives for the
            // 35x45 size and this printer. The same size key and column count are stored on the
            // item for later re-renders.
            int cols = CardImageCompositor.ComputePassportGridCapacity(baseWidthMm, baseHeightMm, printerType).Item1;
            var capacityPreview = CardImageCompositor.ComposePassportPhotoSheet(photo.CroppedImage, baseWidthMm, baseHeightMm, printerType, cols, 0, 1);

            _previewItems.Add(new CardPreviewItem
            {
                FileName = photo.SourceFileName,
                ApiCardFormat = PassportPhotoApiCardFormat,
                FrontImage = capacityPreview,
                BackImage = null,
                FrontContent = photo.CroppedImage,
                IsPassportPhotoSheet = true,
                PassportPrinterType = printerType,
                PassportSizeKey = "35x45",
                PassportColumnsPerRow = cols,
                HasBackgroundChoice = false,
                HasPhotoAdjustControls = false,
                HasWholeImageAdjustControls = true,
            });

            _passportPhotos.Clear();
            _passportPhotos.Add(new PassportPhotoDraft());
            PreviewSection.Visibility = _previewItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until there is at least one preview item and a printer type.
            if (_previewItems.Count == 0 || string.IsNullOrEmpty(_selectedPrinterType)) return;

            // If every preview item came from the same card format, name that format on the
            // print page; mixed formats fall back to the combined name instead.
            var distinctFormats = _previewItems.Select(i => i.ApiCardFormat).Where(f => f != null).Distinct().ToList();
            string apiCardFormat = distinctFormats.Count == 1 ? distinctFormats[0] : "Mixed";
            string displayFormatName = distinctFormats.Count == 1
                ? CardFormatCatalog.ApiToDisplayName.GetValueOrDefault(distinctFormats[0], distinctFormats[0])
                : CardFormatCatalog.ApiToDisplayName["Mixed"];
            // A new list of the items is passed, so later changes to this page's collection do not
            // change what the print page received. Navigation is skipped when the page has no
            // navigation service.
            NavigationService?.Navigate(new PrintPreviewPage(displayFormatName, apiCardFormat, _selectedPrinterType, _previewItems.ToList()));
        }

        // Renders the PDF page(s) at 300 DPI and crops the Front and Back by the format's rects.
        private CardPreviewItem CaptureCardPreview(UploadedFileItem file, CardFormatPixelsDto pixels, string apiCardFormat)
        {
            try
            {
                // The password resolved at upload time is reused. If it no longer opens the file,
                // the password-protected catch below reports it.
                string password = file.ResolvedPassword;
                byte[] pdfBytes = File.ReadAllBytes(file.FilePath);
                var frontPage = RenderPdfPage(pdfBytes, 0, password, CaptureDpi);
                // Formats in FormatsWithFrontBackOnSeparatePages take the back from page 1. Every
                // other format crops both sides from the same page bitmap.
                var backPage = FormatsWithFrontBackOnSeparatePages.Contains(apiCardFormat) ? RenderPdfPage(pdfBytes, 1, password, CaptureDpi) : frontPage;

                var front = BuildSideImage(frontPage, pixels.Front, apiCardFormat, isFront: true);
                // Blank-back formats get a white bitmap sized from the compositor's card width and
                // CardCropHeightPx instead of a crop. That back's background and language stay
                // null.
                var back = FormatsWithBlankBack.Contains(apiCardFormat)
                    ? new SideBuildResult(CreateBlankWhiteBitmap(CardImageCompositor.Cr80WidthPx, CardCropHeightPx), null, null, null)
                    : BuildSideImage(backPage, pixels.Back, apiCardFormat, isFront: false);

                // The front's language wins when both sides report one.
                string language = front.SelectedLanguage ?? back.SelectedLanguage;
                // A background choice is offered when either side has more than one background
                // option for the resolved language. The language list, layout and border
                // availability also come from the compositor for this format.
                var item = new CardPreviewItem
                {
                    FileName = file.FileName,
                    ApiCardFormat = apiCardFormat,
                    FrontImage = front.Image,
                    BackImage = back.Image,
                    FrontContent = front.Content,
                    BackContent = back.Content,
                    HasBackgroundChoice = CardImageCompositor.GetBackgroundOptions(apiCardFormat, true, language).Count > 1
                        || CardImageCompositor.GetBackgroundOptions(apiCardFormat, false, language).Count > 1,
                    HasPhotoAdjustControls = apiCardFormat == "Aadhaar",
                    SelectedBackgroundName = front.SelectedBackgroundName ?? back.SelectedBackgroundName,
                    SelectedLanguage = language,
                    HasLanguageChoice = CardImageCompositor.GetLanguages(apiCardFormat).Count > 1,
                    AvailableLanguages = CardImageCompositor.GetLanguages(apiCardFormat),
                    SelectedLayout = CardImageCompositor.ResolveLayout(apiCardFormat, language, "Classic"),
                    HasLayoutChoice = false,
                    IsFullPageLayout = CardImageCompositor.UsesFullPageLayout(apiCardFormat),
                    HasBorderChoice = CardImageCompositor.HasBorderRemovalOption(apiCardFormat),
                    BorderChoiceName = "Without Border",
                };

                // Items whose resolved layout is "New (Beta)" have their front re-rendered through
                // RenderFrontImage right away; other layouts keep the image BuildSideImage
                // produced.
                if (item.SelectedLayout == "New (Beta)")
                    CardImageCompositor.RenderFrontImage(item);

                return item;
            }
            catch (PDFtoImage.Exceptions.PdfPasswordProtectedException)
            {
                MessageBox.Show($"'{file.FileName}' is password protected and couldn't be opened with the password that worked earlier. Remove it and add it again.",
                    "Password mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Couldn't generate a preview for '{file.FileName}': {ex.Message}", "Preview failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        private CardPreviewItem CaptureRationCardPreview(UploadedFileItem file)
        {
            try
            {
                // The ration card is parsed and drawn from the PDF's data rather than cropped.
                // Members beyond the back card's room are reported, but the card is still
                // produced.
                var data = RationCardPdfParser.Parse(File.ReadAllBytes(file.FilePath), file.ResolvedPassword);
                var front = RationCardComposer.ComposeFront(data);
                var back = RationCardComposer.ComposeBack(data, out int membersLeftOut);
                if (membersLeftOut > 0)
                {
                    MessageBox.Show($"'{file.FileName}' has {membersLeftOut} more family member(s) than this card design has room for " +
                        "(max 6) - the extra member(s) were left off the back card.", "Some members not shown", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                return new CardPreviewItem
                {
                    FileName = file.FileName,
                    ApiCardFormat = RationCardApiCardFormat,
                    FrontImage = front,
                    BackImage = back,
                    FrontContent = front,
                    BackContent = back,
                    HasBackgroundChoice = false,
                    HasPhotoAdjustControls = false,
                    HasWholeImageAdjustControls = true,
                    IsFullPageLayout = false,
                    HasBorderChoice = false,
                    HasLanguageChoice = false,
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Couldn't generate a preview for '{file.FileName}': {ex.Message}", "Preview failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        private CardPreviewItem CaptureRationCardNewPreview(UploadedFileItem file)
        {
            try
            {
                var data = RationCardPdfParser.Parse(File.ReadAllBytes(file.FilePath), file.ResolvedPassword);
                // A modal window collects extra details, pre-filled with the parsed district.
                // Cancelling it returns null, so the file is dropped from the batch without a
                // message.
                var detailsWindow = new RationCardNewDetailsWindow(file.FileName, data.District) { Owner = Window.GetWindow(this) };
                if (detailsWindow.ShowDialog() != true || detailsWindow.Result == null) return null;

                var front = RationCardNewComposer.ComposeFront(data);
                var back = RationCardNewComposer.ComposeBack(data, detailsWindow.Result);

                return new CardPreviewItem
                {
                    FileName = file.FileName,
                    ApiCardFormat = RationCardNewApiCardFormat,
                    FrontImage = front,
                    BackImage = back,
                    FrontContent = front,
                    BackContent = back,
                    HasBackgroundChoice = false,
                    HasPhotoAdjustControls = false,
                    HasWholeImageAdjustControls = true,
                    IsFullPageLayout = false,
                    HasBorderChoice = false,
                    HasLanguageChoice = false,
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Couldn't generate a preview for '{file.FileName}': {ex.Message}", "Preview failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        private CardPreviewItem CaptureArogyaSreeCardPreview(UploadedFileItem file)
        {
            try
            {
                // Parsing and composing the front happen in one expression; the back is a fixed
                // design that uses no file data.
                var front = ArogyaSreeCardComposer.ComposeFront(ArogyaSreeCardPdfParser.Parse(File.ReadAllBytes(file.FilePath), file.ResolvedPassword), out int membersLeftOut);
                var back = ArogyaSreeCardComposer.ComposeBack();
                if (membersLeftOut > 0)
                {
                    MessageBox.Show($"'{file.FileName}' has {membersLeftOut} more family member(s) than this card design has room for " +
                        "(max 6) - the extra member(s) were left off the card.", "Some members not shown", MessageBoxButton.OK, MessageBoxImage.Warning);
                }

                return new CardPreviewItem
                {
                    FileName = file.FileName,
                    ApiCardFormat = ArogyaSreeCardApiCardFormat,
                    FrontImage = front,
                    BackImage = back,
                    FrontContent = front,
                    BackContent = back,
                    HasBackgroundChoice = false,
                    HasPhotoAdjustControls = false,
                    HasWholeImageAdjustControls = true,
                    IsFullPageLayout = false,
                    HasBorderChoice = false,
                    HasLanguageChoice = false,
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Couldn't generate a preview for '{file.FileName}': {ex.Message}", "Preview failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
        }

        private static BitmapImage RenderPdfPage(byte[] pdfBytes, int pageIndex, string password, int dpi = CaptureDpi)
        {
            // Unlike the scanned-copy path, the result is not passed through NormalizeDpi.
            // CropRegion works with PixelWidth, PixelHeight and pixel rectangles, so the bitmap's
            // DPI does not affect the crop.
            using var ms = new MemoryStream();
            Conversion.SavePng(ms, pdfBytes, pageIndex, password, new PDFtoImage.RenderOptions(
                dpi, null, null, false, false, false,
                PdfRotation.Rotate0, PdfAntiAliasing.All, null, null, false, false));
            ms.Position = 0;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = ms;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private static BitmapSource CreateBlankWhiteBitmap(int width, int height)
        {
            // The white rectangle covers the full size, so the whole bitmap comes out opaque
            // white.
            var drawingVisual = new DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));

            var blank = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            blank.Render(drawingVisual);
            blank.Freeze();
            return blank;
        }

        /// <summary>
        /// Image is what the preview shows. Content is the layer kept with the item: the processed
        /// crop before compositing, or the bordered crop for border-choice formats. The two names
        /// record the background option picked by default.
        /// </summary>
        private readonly record struct SideBuildResult(BitmapSource Image, BitmapSource Content, string SelectedBackgroundName, string SelectedLanguage);

        // Crops one side out of the rendered page, applies the format's corner mask, rotation
        // and clean-up, then places it on the format's default background (when it has one).
        private static SideBuildResult BuildSideImage(BitmapSource pageBitmap, CardFormatRectDto cardRect, string apiCardFormat, bool isFront)
        {
            // A rectangle entirely off the page gives an all-null result, which leaves that side
            // empty rather than failing the preview.
            var cropped = CropRegion(pageBitmap, cardRect);
            if (cropped == null) return new SideBuildResult(null, null, null, null);

            if (CardImageCompositor.NeedsCornerMask(apiCardFormat))
                cropped = CardImageCompositor.MaskCorners(cropped, CardImageCompositor.CornerMaskSizePx);

            // Corner masking happens before rotation, so the mask is applied to the crop as cut
            // from the page.
            double rotationDegrees = CardImageCompositor.GetRotationDegrees(apiCardFormat, isFront);
            if (rotationDegrees != 0) cropped = CardImageCompositor.RotateImage(cropped, rotationDegrees);

            string defaultLanguage = CardImageCompositor.GetDefaultLanguage(apiCardFormat);
            var backgroundOptions = CardImageCompositor.GetBackgroundOptions(apiCardFormat, isFront, defaultLanguage);
            // Formats without backgrounds return the processed crop itself. Border-removal formats
            // show the borderless image by default and keep the bordered crop as Content.
            if (backgroundOptions.Count == 0)
            {
                bool borderVariant = CardImageCompositor.HasBorderRemovalOption(apiCardFormat);
                var content = borderVariant ? cropped : null;
                var image = borderVariant ? CardImageCompositor.RemoveOuterBlackBorder(cropped) : cropped;
                return new SideBuildResult(image, content, null, null);
            }

            // White removal comes before text darkening, and both come before compositing onto the
            // background.
            var working = CardImageCompositor.NeedsWhiteRemoval(apiCardFormat) ? CardImageCompositor.RemoveWhiteBackground(cropped) : cropped;
            // Formats that need it get their dark text darkened on the front; the back is passed
            // with zero darkening.
            if (CardImageCompositor.NeedsTextDarkening(apiCardFormat))
            {
                working = isFront
                    ? CardImageCompositor.DarkenText(working, CardImageCompositor.PhotoLeftPx, CardImageCompositor.PhotoTopPx, CardImageCompositor.PhotoWidthPx, CardImageCompositor.PhotoHeightPx)
                    : CardImageCompositor.DarkenText(working, 0, 0, 0, 0);
            }

            // The option flagged IsDefault wins, otherwise the first one; the list is known to be
            // non-empty here.
            var selectedOption = backgroundOptions.FirstOrDefault(o => o.IsDefault) ?? backgroundOptions[0];
            var background = CardImageCompositor.LoadBackground(selectedOption.ResourcePath);

            // The format's content placement on the background is given in mm - converted to
            // 300 DPI pixels here.
            var placement = CardImageCompositor.GetContentPlacement(apiCardFormat, isFront);
            // Placement values are in millimetres and are multiplied by PxPerMm. The returned
            // Content is the processed layer before compositing, and Image is the composite.
            var composed = CardImageCompositor.ComposeOnBackground(background, working,
                placement.LeftMm * CardImageCompositor.PxPerMm, placement.TopMm * CardImageCompositor.PxPerMm,
                placement.HeightMm * CardImageCompositor.PxPerMm, placement.RightMm * CardImageCompositor.PxPerMm);

            return new SideBuildResult(composed, working, selectedOption.Name, selectedOption.Language);
        }

        private void BackgroundOption_Click(object sender, RoutedEventArgs e)
        {
            // The item comes from the button's DataContext and the option name from its Tag. The
            // name is stored on the item first; the front is then re-rendered from the item, and
            // the back is given the option name directly.
            if (sender is not FrameworkElement fe || fe.DataContext is not CardPreviewItem item || fe.Tag is not string optionName) return;

            item.SelectedBackgroundName = optionName;
            CardImageCompositor.RenderFrontImage(item);
            CardImageCompositor.ApplyBackgroundOption(item, false, optionName);
        }

        // Layout option change - re-renders the FRONT image for that layout.
        private void LayoutOption_Click(object sender, RoutedEventArgs e)
        {
            // Only the front is re-rendered for a layout change; the back keeps its image.
            if (sender is not FrameworkElement fe || fe.DataContext is not CardPreviewItem item || fe.Tag is not string option) return;

            item.SelectedLayout = option;
            CardImageCompositor.RenderFrontImage(item);
        }

        // Border option change - "With Border" / "Without Border".
        private void BorderOption_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not CardPreviewItem item || fe.Tag is not string option) return;

            // The stored name drives the radio state, and ApplyBorderOption receives a flag that
            // is true only for "With Border".
            item.BorderChoiceName = option;
            CardImageCompositor.ApplyBorderOption(item, option == "With Border");
        }

        private void LanguageOption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not CardPreviewItem item) return;
            // A selection change with nothing removed, such as the first selection when the list
            // binds, is ignored, so opening the preview does not trigger a re-render. Only a real
            // switch from one language to another is applied.
            if (e.RemovedItems.Count == 0 || e.AddedItems.Count == 0 || e.AddedItems[0] is not string language) return;
            CardImageCompositor.ApplyLanguageOption(item, language);
        }

        // Front-side brightness/contrast adjust, in steps of 15 within -100..100.
        private void PhotoAdjust_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not CardPreviewItem item || fe.Tag is not string action) return;

            // Each action moves one value by the compositor's step and clamps it to plus or minus
            // its limit. At the limit, further clicks change nothing but still re-render. Unknown
            // tags return before any rendering.
            switch (action)
            {
                case "BrightnessUp": item.FrontBrightness = Math.Clamp(item.FrontBrightness + CardImageCompositor.BrightnessContrastStep, -CardImageCompositor.BrightnessContrastLimit, CardImageCompositor.BrightnessContrastLimit); break;
                case "BrightnessDown": item.FrontBrightness = Math.Clamp(item.FrontBrightness - CardImageCompositor.BrightnessContrastStep, -CardImageCompositor.BrightnessContrastLimit, CardImageCompositor.BrightnessContrastLimit); break;
                case "ContrastUp": item.FrontContrast = Math.Clamp(item.FrontContrast + CardImageCompositor.BrightnessContrastStep, -CardImageCompositor.BrightnessContrastLimit, CardImageCompositor.BrightnessContrastLimit); break;
                case "ContrastDown": item.FrontContrast = Math.Clamp(item.FrontContrast - CardImageCompositor.BrightnessContrastStep, -CardImageCompositor.BrightnessContrastLimit, CardImageCompositor.BrightnessContrastLimit); break;
                default: return;
            }

            // The re-render path depends on the item type, checked in this order: passport sheet,
            // then scanned or whole-image items, then composed cards.
            if (item.IsPassportPhotoSheet)
            {
                CardImageCompositor.RenderPassportPhotoSheet(item);
                return;
            }

            if (item.IsScannedCopy || item.HasWholeImageAdjustControls)
            {
                // Scanned copies and whole-image cards have no background layers to recompose
                // against - just re-render the front side in place.
                CardImageCompositor.RenderScannedSide(item, true);
                return;
            }

            CardImageCompositor.RenderFrontImage(item);
        }

        // Back-side brightness/contrast adjust, in steps of 15 within -100..100.
        private void BackPhotoAdjust_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not CardPreviewItem item || fe.Tag is not string action) return;

            // Unlike the front handler, the back always re-renders through RenderScannedSide,
            // whatever kind of item it is.
            switch (action)
            {
                case "BrightnessUp": item.BackBrightness = Math.Clamp(item.BackBrightness + CardImageCompositor.BrightnessContrastStep, -CardImageCompositor.BrightnessContrastLimit, CardImageCompositor.BrightnessContrastLimit); break;
                case "BrightnessDown": item.BackBrightness = Math.Clamp(item.BackBrightness - CardImageCompositor.BrightnessContrastStep, -CardImageCompositor.BrightnessContrastLimit, CardImageCompositor.BrightnessContrastLimit); break;
                case "ContrastUp": item.BackContrast = Math.Clamp(item.BackContrast + CardImageCompositor.BrightnessContrastStep, -CardImageCompositor.BrightnessContrastLimit, CardImageCompositor.BrightnessContrastLimit); break;
                case "ContrastDown": item.BackContrast = Math.Clamp(item.BackContrast - CardImageCompositor.BrightnessContrastStep, -CardImageCompositor.BrightnessContrastLimit, CardImageCompositor.BrightnessContrastLimit); break;
                default: return;
            }

            CardImageCompositor.RenderScannedSide(item, false);
        }

        private void PreviewZoom_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string action) return;

            // Unknown tags keep the current level. Example: from 2.75, zooming in gives 3, and
            // zooming in again stays at 3.
            _previewZoomLevel = action switch
            {
                "ZoomIn" => Math.Clamp(_previewZoomLevel + PreviewZoomStep, PreviewZoomMin, PreviewZoomMax),
                "ZoomOut" => Math.Clamp(_previewZoomLevel - PreviewZoomStep, PreviewZoomMin, PreviewZoomMax),
                _ => _previewZoomLevel
            };

            PreviewZoomTransform.ScaleX = _previewZoomLevel;
            PreviewZoomTransform.ScaleY = _previewZoomLevel;
            // "P0" formats the level as a whole percentage in the current culture, so 1.25 shows
            // as 125% with that culture's spacing.
            PreviewZoomPercentText.Text = _previewZoomLevel.ToString("P0");
        }

        private static BitmapSource CropRegion(BitmapSource source, CardFormatRectDto rect)
        {
            // The origin is rounded and floored at 0, then the size is trimmed to the page.
            // Example: Left 2400 and Width 200 on a 2480-pixel-wide page crops only 80 pixels. A
            // Left past the page edge leaves a width of zero or less, which returns null.
            int left = Math.Max(0, (int)Math.Round(rect.Left));
            int top = Math.Max(0, (int)Math.Round(rect.Top));
            int width = (int)Math.Round(rect.Width);
            int height = (int)Math.Round(rect.Height);

            width = Math.Min(width, source.PixelWidth - left);
            height = Math.Min(height, source.PixelHeight - top);
            if (width <= 0 || height <= 0) return null;

            var cropped = new CroppedBitmap(source, new Int32Rect(left, top, width, height));
            // Frozen like every other bitmap built here, so it cannot change afterwards.
            cropped.Freeze();
            return cropped;
        }

        /// <summary>
        /// Each click creates a new DashboardPage instance.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e) => NavigationService?.Navigate(new DashboardPage());
    }
}
