using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
namespace BetterImageProcessorIndexedResizing.Example
{
    /// <summary>
    /// Resizes an indexed image file so that it's no bigger than MaxWidth/MaxHeight and saves it as PNG.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Arguments: input image, MaxWidth, MaxHeight, output PNG.
        /// </summary>
        public static int Main(string[] Args)
        {
            if (Args.Length != 4)
            {
                Console.Error.WriteLine("usage: <input image> <maxWidth> <maxHeight> <output.png>");
                return 1;
            }
            using (var sourceImage = File.OpenRead(Args[0]))
            using (Bitmap resizedImage = IndexedResizer.Resize(sourceImage, int.Parse(Args[1]), int.Parse(Args[2])))
            {
                resizedImage.Save(Args[3], ImageFormat.Png);
                Console.WriteLine("{0}x{1} {2}", resizedImage.Width, resizedImage.Height, resizedImage.PixelFormat);
            }
            return 0;
        }
    }
}
