using System;
using System.IO;
using BitMiracle.LibJpeg;

namespace ImageProcessing
{
    public enum PixelDepthMode
    {
        Gray8,
        Rgb24
    }

    public enum ImageProcessingFormat
    {
        JPEG
    }

    /// <summary>
    /// A camera frame: rows of pixels top to bottom, one byte per pixel for Gray8, three (R, G, B) for Rgb24.
    /// </summary>
    public class CameraImage
    {
        private readonly byte[] _pixelData;

        public CameraImage(int width, int height, PixelDepthMode pixelDepth, byte[] pixelData)
        {
            Width = width;
            Height = height;
            PixelDepth = pixelDepth;
            StrideInBytes = width * (pixelDepth == PixelDepthMode.Gray8 ? 1 : 3);
            if (pixelData == null || pixelData.Length < StrideInBytes * height)
            {
                throw new ArgumentException("Too few pixels for the image size", nameof(pixelData));
            }

            _pixelData = pixelData;
        }

        public int Width { get; }
        public int Height { get; }
        public PixelDepthMode PixelDepth { get; }
        public int StrideInBytes { get; }

        public byte[] GetPixelData() => _pixelData;
    }

    public static class ImageSaver
    {
        /// <summary>Writes the image into the stream; quality runs from 0 to 1.</summary>
        public static void SaveToMemoryStream(CameraImage image, Stream stream, ImageProcessingFormat format, double quality)
        {
            var components = (byte)(image.PixelDepth == PixelDepthMode.Gray8 ? 1 : 3);
            var pixels = image.GetPixelData();
            var rows = new SampleRow[image.Height];
            for (int y = 0; y < image.Height; y++)
            {
                var row = new byte[image.StrideInBytes];
                Buffer.BlockCopy(pixels, y * image.StrideInBytes, row, 0, row.Length);
                rows[y] = new SampleRow(row, image.Width, 8, components);
            }

            using (var jpeg = new JpegImage(rows, components == 1 ? Colorspace.Grayscale : Colorspace.RGB))
            {
                jpeg.WriteJpeg(stream, new CompressionParameters { Quality = (int)Math.Round(Math.Max(0, Math.Min(1, quality)) * 100) });
            }
        }
    }
}
