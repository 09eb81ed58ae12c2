/*
 * Turns a CameraImage into a WPF BitmapSource at 96 DPI, using Gray8 for Gray8 images and Rgb24
 * for every other pixel depth.
 */
using ImageProcessing;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelmeRix.Helpers
{
    internal static class ImageConversion
    {
        public static ImageSource ToImageSource(CameraImage src)
        {
            if (src == null)
            {
                throw new System.ArgumentNullException
                    (nameof(src));
            }

            // A null image throws, whereas any failure while building the bitmap, such as pixel
            // data shorter than height times stride, returns null instead.
            try
            {
                return BitmapSource.Create(
                    src.Width, src.Height, 96, 96,
                    src.PixelDepth == PixelDepthMode.Gray8 ?
                        PixelFormats.Gray8 : PixelFormats.Rgb24,
                    null,
                    src.GetPixelData(),
                    src.StrideInBytes);
            }
            catch
            {
                return null;
            }
        }
    }
}
