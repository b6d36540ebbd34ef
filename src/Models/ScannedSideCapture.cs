/*
 * Records one scanned side: the source file, the full page bitmap it came from, the cropped
 * result, and the crop rectangle and rotation used to cut it.
 */
using System.Windows.Media.Imaging;

namespace NorroRex.Models
{
    public class ScannedSideCapture
    {
        public required string SourceFilePath { get; set; }
        public required string SourceFileName { get; set; }
        public required BitmapSource SourcePageBitmap { get; set; }
        public required BitmapSource CroppedImage { get; set; }
        public double CropRectX { get; set; }
        public double CropRectY { get; set; }
        public double CropRectWidth { get; set; }
        public double CropRectHeight { get; set; }
        public double CropRotationDegrees { get; set; }
    }
}
