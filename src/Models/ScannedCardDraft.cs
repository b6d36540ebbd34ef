/*
 * Tracks one scanned card that needs both a front and a back capture, and exposes derived flags
 * and a status line for bound views. Each side's setter notifies its own property and every
 * derived property that depends on that side, since those are computed from the fields and raise
 * nothing themselves.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorroRex.Models
{
    public class ScannedCardDraft : INotifyPropertyChanged
    {
        private ScannedSideCapture? _front;
        private ScannedSideCapture? _back;

        public ScannedSideCapture? Front
        {
            get => _front;
            set
            {
                _front = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasFront));
                OnPropertyChanged(nameof(NeedsFront));
                OnPropertyChanged(nameof(IsComplete));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public ScannedSideCapture? Back
        {
            get => _back;
            set
            {
                _back = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasBack));
                OnPropertyChanged(nameof(NeedsBack));
                OnPropertyChanged(nameof(IsComplete));
                OnPropertyChanged(nameof(StatusText));
            }
        }

        public bool HasFront => Front != null;
        public bool HasBack => Back != null;
        public bool NeedsFront => Front == null;
        public bool NeedsBack => Back == null;
        public bool IsComplete => Front != null && Back != null;

        /// <summary>
        /// Checks run in order: both present gives Ready, neither present gives the combined
        /// prompt, a missing front alone gives Needs front, and the only case left is a missing
        /// back.
        /// </summary>
        public string StatusText =>
            IsComplete ? "Ready" :
            NeedsFront && NeedsBack ? "Add front and back" :
            NeedsFront ? "Needs front" :
            "Needs back";

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
