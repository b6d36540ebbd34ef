using System.Windows.Media.Imaging;

namespace NorroRex.Models
{
    public class UploadedFileItem
    {
        /// <summary>
        /// Nothing here keeps FileName in step with FilePath.
        /// </summary>
        public required string FilePath { get; set; }
        public required string FileName { get; set; }
        public required string SizeText { get; set; }
        /// <summary>
        /// May be null when no thumbnail was made.
        /// </summary>
        public BitmapImage? Thumbnail { get; set; }

        // Password to open a password-protected PDF. String.Empty means none.
        public string ResolvedPassword { get; set; } = string.Empty;
    }
}
