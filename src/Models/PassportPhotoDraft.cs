/*
 * Tracks one passport photo slot and tells bound views whether its photo is present. Assigning
 * Photo is the only way its state changes, and the setter raises notifications for every derived
 * property, since those are computed and cannot raise their own.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorroRex.Models
{
    /// <summary>One passport photo slot: an optional scanned photo and its crop.</summary>
    public class PassportPhotoDraft : INotifyPropertyChanged
    {
        private ScannedSideCapture? _photo;

        public ScannedSideCapture? Photo
        {
            get => _photo;
            set
            {
                _photo = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasPhoto));
                OnPropertyChanged(nameof(NeedsPhoto));
                OnPropertyChanged(nameof(IsComplete));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        /// <summary>True once a photo image exists.</summary>
        public bool HasPhoto => Photo != null;
        public bool NeedsPhoto => Photo == null;

        /// <summary>
        /// Complete means just having a photo, so IsComplete and HasPhoto always agree.
        /// </summary>
        public bool IsComplete => Photo != null;

        public string StatusText => IsComplete ? "Ready" : "Add a photo";

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
