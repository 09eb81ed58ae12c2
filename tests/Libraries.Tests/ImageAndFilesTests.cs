/*
 * Tests the image saving, settings and file saving libraries against a fresh temporary data folder
 * for each test. xUnit creates a new instance for every test, so the constructor points
 * CALRELOR_DATA_FOLDER at a new folder, and Dispose clears the variable and deletes whatever was
 * written.
 */
using System;
using System.IO;
using BitMiracle.LibJpeg;
using CalreLor.LuxLogic.Files;
using ImageProcessing;
using Xunit;

namespace Libraries.Tests
{
    public class ImageAndFilesTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "lux-lib-" + Guid.NewGuid());

        public ImageAndFilesTests() => Environment.SetEnvironmentVariable("CALRELOR_DATA_FOLDER", _folder);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("CALRELOR_DATA_FOLDER", null);
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Builds a test image with one byte per pixel for Gray8 and three otherwise, so 64 by 48
        /// in Rgb24 takes 9216 bytes. The fixed seed gives the same pixels on every run.
        /// </summary>
        private static CameraImage Image(int width, int height, PixelDepthMode depth)
        {
            var pixels = new byte[width * height * (depth == PixelDepthMode.Gray8 ? 1 : 3)];
            new Random(1).NextBytes(pixels);
            return new CameraImage(width, height, depth, pixels);
        }

        [Theory]
        [InlineData(PixelDepthMode.Gray8)]
        [InlineData(PixelDepthMode.Rgb24)]
        public void Jpeg_decodes_back_to_its_size(PixelDepthMode depth)
        {
            using var stream = new MemoryStream();
            ImageSaver.SaveToMemoryStream(Image(64, 48, depth), stream, ImageProcessingFormat.JPEG, 0.93);
            var bytes = stream.ToArray();

            // Decoding with LibJpeg checks, apart from the saver, that the bytes form a readable
            // JPEG with the right size and channel count.
            using var decoded = new JpegImage(new MemoryStream(bytes));
            Assert.Equal(64, decoded.Width);
            Assert.Equal(48, decoded.Height);
            Assert.Equal(depth == PixelDepthMode.Gray8 ? 1 : 3, decoded.ComponentsPerSample);
        }

        [Fact]
        public void Settings_survive_a_new_settings_manager()
        {
            new SettingsManager().ChangeSettingsAndSave(s => { s.IsFluoConfigEnabled = true; s.FluoConfigValues = "{\"a\":1}"; }, "LUX/123");
            // Settings are stored per key, so saving under OTHER must leave LUX/123 unchanged, and
            // a key that was never saved loads with fluo config off.
            new SettingsManager().ChangeSettingsAndSave(s => s.IsFluoConfigEnabled = false, "OTHER");

            var loaded = new SettingsManager().LoadSettings("LUX/123");
            Assert.True(loaded.IsFluoConfigEnabled);
            Assert.Equal("{\"a\":1}", loaded.FluoConfigValues);
            Assert.False(new SettingsManager().LoadSettings("NEW").IsFluoConfigEnabled);
        }

        [Fact]
        public void Manual_snapshot_lands_as_a_jpeg_file()
        {
            var path = new FileSaver().SaveManualSnapshot(Image(32, 16, PixelDepthMode.Rgb24));

            // The snapshot goes straight into ImageFolderPath, not into a subfolder.
            Assert.Equal(FileSaver.ImageFolderPath, Path.GetDirectoryName(path));
            Assert.Equal(".jpg", Path.GetExtension(path));
            using var decoded = new JpegImage(File.OpenRead(path));
            Assert.Equal(32, decoded.Width);
        }
    }
}
