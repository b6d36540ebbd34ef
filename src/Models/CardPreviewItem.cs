/*
 * Holds the display state for one card preview: front and back images, per-side brightness and
 * contrast, background, language, layout and border choices, and passport photo sheet settings.
 * Properties with backing fields route their setters through SetField, which raises
 * PropertyChanged only when the value changes, so bound views refresh without redundant
 * notifications. The auto-properties (content bitmaps, capability flags, passport values,
 * AvailableLanguages) raise no notification, so a view reads them as they stand when it binds, and
 * later changes to them are not pushed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace NorroRex.Models
{
    public class CardPreviewItem : INotifyPropertyChanged
    {
        private BitmapSource? _frontImage;
        private BitmapSource? _backImage;
        private string? _selectedBackgroundName;
        private string? _selectedLanguage;
        private bool _hasBackgroundChoice;
        private string? _selectedLayout;
        private bool _hasLayoutChoice;
        private string? _borderChoiceName;
        private int _frontBrightness;
        private int _frontContrast;
        private int _backBrightness;
        private int _backContrast;

        /// <summary>
        /// Required, so every object initializer must set it or creation fails to compile.
        /// </summary>
        public required string FileName { get; set; }

        public BitmapSource? FrontImage
        {
            get => _frontImage;
            set => SetField(ref _frontImage, value);
        }

        public BitmapSource? BackImage
        {
            get => _backImage;
            set => SetField(ref _backImage, value);
        }

        public string? ApiCardFormat { get; set; }
        public BitmapSource? FrontContent { get; set; } 
        public BitmapSource? BackContent { get; set; } 
        public bool HasBackgroundChoice
        {
            get => _hasBackgroundChoice;
            set => SetField(ref _hasBackgroundChoice, value);
        }

        public bool HasLanguageChoice { get; set; }
        public bool HasPhotoAdjustControls { get; set; }
        public bool IsScannedCopy { get; set; } = false;
        public bool HasWholeImageAdjustControls { get; set; }
        public bool IsFullPageLayout { get; set; }
        public bool HasBorderChoice { get; set; }

        public bool IsPassportPhotoSheet { get; set; }
        public string? PassportPrinterType { get; set; }
        public string? PassportSizeKey { get; set; }
        public int PassportColumnsPerRow { get; set; }
        public int PassportRowCount { get; set; }
        /// <summary>
        /// Starts at 1 rather than 0 unless an initializer sets it.
        /// </summary>
        public int PassportStartRow { get; set; } = 1;
        /// <summary>
        /// Derived with no notification of its own, so changing IsPassportPhotoSheet after binding
        /// does not update views bound to this.
        /// </summary>
        public bool ShowBackSide => !IsPassportPhotoSheet;

        public string? BorderChoiceName
        {
            get => _borderChoiceName;
            set => SetField(ref _borderChoiceName, value);
        }   
        public string? SelectedBackgroundName
        {
            get => _selectedBackgroundName;
            set => SetField(ref _selectedBackgroundName, value);
        }

        public string? SelectedLanguage
        {
            get => _selectedLanguage;
            set => SetField(ref _selectedLanguage, value);
        }

        public IReadOnlyList<string> AvailableLanguages { get; set; } = Array.Empty<string>();

        public string? SelectedLayout
        {
            get => _selectedLayout;
            set => SetField(ref _selectedLayout, value);
        }

        public bool HasLayoutChoice
        {
            get => _hasLayoutChoice;
            set => SetField(ref _hasLayoutChoice, value);
        }

        public int FrontBrightness
        {
            get => _frontBrightness;
            set => SetField(ref _frontBrightness, value);
        }

        public int FrontContrast
        {
            get => _frontContrast;
            set => SetField(ref _frontContrast, value);
        }

        public int BackBrightness
        {
            get => _backBrightness;
            set => SetField(ref _backBrightness, value);
        }

        public int BackContrast
        {
            get => _backContrast;
            set => SetField(ref _backContrast, value);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // Uses object.Equals, so setting the same bitmap instance again, an equal number, or
            // null over null raises no event.
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            // The name comes from CallerMemberName, so each property setter reports its own name
            // without passing it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
