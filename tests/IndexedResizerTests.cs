using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Xunit;
namespace BetterImageProcessorIndexedResizing.Tests
{
    /// <summary>
    /// Tests for <see cref="IndexedResizer"/>.
    /// </summary>
    public class IndexedResizerTests
    {
        /// <summary>
        /// Each output pixel keeps the source's format and palette and takes the source index at
        /// floor(x * source width / output width), floor(y * source height / output height).
        /// </summary>
        [Theory]
        // 8 bpp: the one-byte-per-pixel path, with padding after each output row.
        [InlineData(PixelFormat.Format8bppIndexed, "Gif", 40, 32, 30, 0, 30, 24)]
        // 4 bpp and 1 bpp: the packed path, each with a last byte only partly filled.
        [InlineData(PixelFormat.Format4bppIndexed, "Bmp", 36, 20, 0, 15, 27, 15)]
        [InlineData(PixelFormat.Format1bppIndexed, "Png", 40, 24, 25, 0, 25, 15)]
        public void Resize_SamplesNearestSourceIndex(PixelFormat Format, string FileFormat, int Width, int Height, int MaxWidth, int MaxHeight, int ExpectedWidth, int ExpectedHeight)
        {
            var stream = new MemoryStream();
            using (Bitmap image = CreateIndexedImage(Width, Height, Format))
                image.Save(stream, (ImageFormat)typeof(ImageFormat).GetProperty(FileFormat).GetValue(null));

            using (var source = new Bitmap(new MemoryStream(stream.ToArray())))
            using (Bitmap resized = IndexedResizer.Resize(new MemoryStream(stream.ToArray()), MaxWidth, MaxHeight))
            {
                Assert.Equal(Format, source.PixelFormat);
                Assert.Equal(new Size(ExpectedWidth, ExpectedHeight), resized.Size);
                Assert.Equal(Format, resized.PixelFormat);
                Assert.Equal(source.Palette.Entries, resized.Palette.Entries);
                int[,] sourceIndices = GetIndices(source);
                int[,] resizedIndices = GetIndices(resized);
                for (int y = 0; y < ExpectedHeight; y++)
                    for (int x = 0; x < ExpectedWidth; x++)
                        Assert.Equal(sourceIndices[x * Width / ExpectedWidth, y * Height / ExpectedHeight], resizedIndices[x, y]);
            }
        }

        /// <summary>
        /// The fitted size keeps the aspect ratio, treats a limit of 0 or less as no limit and never
        /// enlarges.
        /// </summary>
        [Theory]
        [InlineData(1000, 500, 300, 300, 300, 150)]
        [InlineData(500, 1000, 300, 300, 150, 300)]
        [InlineData(40, 30, 0, 15, 20, 15)]
        [InlineData(40, 30, 20, -1, 20, 15)]
        [InlineData(40, 30, 0, 0, 40, 30)]
        [InlineData(40, 30, 100, 100, 40, 30)]
        [InlineData(1000, 2, 100, 0, 100, 1)]
        public void CalculateSize_FitsWithoutEnlarging(int Width, int Height, int MaxWidth, int MaxHeight, int ExpectedWidth, int ExpectedHeight)
        {
            Assert.Equal(new Size(ExpectedWidth, ExpectedHeight), IndexedResizer.CalculateSize(Width, Height, MaxWidth, MaxHeight));
        }

        /// <summary>
        /// Makes an indexed image whose bytes, and so its indices, vary over x and y, with a palette
        /// of distinct colours.
        /// </summary>
        private static Bitmap CreateIndexedImage(int Width, int Height, PixelFormat Format)
        {
            var image = new Bitmap(Width, Height, Format);
            int colours = 1 << Image.GetPixelFormatSize(Format);
            ColorPalette palette = image.Palette;
            for (int i = 0; i < colours; i++)
                palette.Entries[i] = Color.FromArgb(i * 255 / (colours - 1), i * 97 % 256, 255 - i * 255 / (colours - 1));
            image.Palette = palette;

            BitmapData data = image.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, Format);
            for (int y = 0; y < Height; y++)
                for (int b = 0; b < data.Stride; b++)
                    Marshal.WriteByte(data.Scan0, y * data.Stride + b, (byte)(b * 7 + y * 13 + b * y));
            image.UnlockBits(data);
            return image;
        }

        /// <summary>
        /// Reads the palette index of each pixel, packed most significant bits first.
        /// </summary>
        private static int[,] GetIndices(Bitmap Image)
        {
            int bitsPerPixel = System.Drawing.Image.GetPixelFormatSize(Image.PixelFormat);
            var indices = new int[Image.Width, Image.Height];
            BitmapData data = Image.LockBits(new Rectangle(0, 0, Image.Width, Image.Height), ImageLockMode.ReadOnly, Image.PixelFormat);
            for (int y = 0; y < Image.Height; y++)
                for (int x = 0; x < Image.Width; x++)
                {
                    int bit = x * bitsPerPixel;
                    byte value = Marshal.ReadByte(data.Scan0, y * data.Stride + bit / 8);
                    indices[x, y] = value >> (8 - bitsPerPixel - bit % 8) & (1 << bitsPerPixel) - 1;
                }
            Image.UnlockBits(data);
            return indices;
        }
    }
}
