/*
 * Shrinks an indexed bitmap read from a stream by nearest-neighbour sampling, keeping its pixel
 * format and palette. Resize asks CalculateSize for an output size that fits the limits and keeps
 * the aspect ratio. It then locks both bitmaps and copies palette indices directly, either
 * unpacking and repacking sub-byte pixels or copying one byte per pixel. The caller owns the
 * returned bitmap.
 */
using System;
using System.IO;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
namespace BetterImageProcessorIndexedResizing
{
    /// <summary>
    /// Helper class for resizing indexed images.
    /// </summary>
    public class IndexedResizer
    {
        /// <summary>
        /// Resizes an indexed image, so that it's no bigger than MaxWidth/MaxHeight.
        /// </summary>
        public static Bitmap Resize(Stream SourceImage, int MaxWidth, int MaxHeight)
        {
            Bitmap resizedImage = null;
            // The source bitmap is disposed when this block ends, but resizedImage is returned
            // undisposed, so the caller must dispose it.
            using (var source = new Bitmap(SourceImage))
            {
                Size outputSize = CalculateSize(source.Width, source.Height, MaxWidth, MaxHeight);

                resizedImage = new Bitmap(outputSize.Width, outputSize.Height, source.PixelFormat);
                // Copying the palette makes each index mean the same colour in the output as in
                // the source.
                resizedImage.Palette = source.Palette;

                //Copy from one image to the other
                BitmapData sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, source.PixelFormat);
                // The nested try/finally blocks unlock each bitmap even if a later step throws.
                try
                {
                    BitmapData resizedData = resizedImage.LockBits(new Rectangle(0, 0, resizedImage.Width, resizedImage.Height), ImageLockMode.WriteOnly, resizedImage.PixelFormat);
                    try
                    {
                        // This is the number of source pixels per output pixel. For 1000 px shrunk
                        // to 300 px it is 3.33, so output x = 2 samples source x = floor(6.67) =
                        // 6.
                        double scaleFactorX = source.Width / (double)resizedImage.Width;
                        double scaleFactorY = source.Height / (double)resizedImage.Height;

                        IntPtr pSrc = sourceData.Scan0;
                        int srcStride = sourceData.Stride;

                        IntPtr pDest = resizedData.Scan0;
                        int destStride = resizedData.Stride;

                        int bitsPerPixel = Image.GetPixelFormatSize(source.PixelFormat);

                        unsafe
                        {
                            // Formats below 8 bits pack several indices into each byte, high bits
                            // first, so they are unpacked and repacked. Other formats take the
                            // byte-per-pixel branch.
                            if (bitsPerPixel > 0 && bitsPerPixel < 8)
                            {
                                //Pixels are packed several to a byte (1bpp/4bpp)
                                int pixelsPerByte = 8 / bitsPerPixel;
                                // The mask selects one index: 1 for 1bpp and 15 for 4bpp.
                                int mask = (1 << bitsPerPixel) - 1;
                                // This counts the bytes of pixel data per output row, rounded up,
                                // so 10 pixels at 1bpp give 2. Stride padding after them is not
                                // written.
                                int destBytesPerRow = (resizedImage.Width * bitsPerPixel + 7) / 8;
                                for (int y = 0; y < resizedImage.Height; y++)
                                {
                                    // Clamping keeps floating-point rounding from pushing the
                                    // sampled row past the last source row.
                                    int srcY = Math.Min((int)Math.Floor(y * scaleFactorY), source.Height - 1);
                                    byte* pSrcRow = (byte*)(void*)(pSrc.ToInt64() + (long)srcY * srcStride);
                                    byte* pDestRow = (byte*)(void*)(pDest.ToInt64() + (long)y * destStride);
                                    for (int b = 0; b < destBytesPerRow; b++)
                                    {
                                        int value = 0;
                                        for (int k = 0; k < pixelsPerByte; k++)
                                        {
                                            int x = b * pixelsPerByte + k;
                                            // The last byte of a row can be only partly filled,
                                            // and the bits past the width stay zero.
                                            if (x >= resizedImage.Width)
                                                break;
                                            int srcX = Math.Min((int)Math.Floor(x * scaleFactorX), source.Width - 1);
                                            int srcBit = srcX * bitsPerPixel;
                                            // This shift brings the pixel's bits to the bottom. At
                                            // 4bpp, srcX = 3 gives srcBit 12, byte 1 and shift 0,
                                            // which is the low nibble.
                                            int srcShift = 8 - bitsPerPixel - (srcBit % 8);
                                            int pixel = (pSrcRow[srcBit / 8] >> srcShift) & mask;
                                            // This places the index at slot k counting from the
                                            // high end, so at 4bpp k = 0 shifts by 4 and k = 1 by
                                            // 0.
                                            value |= pixel << (8 - bitsPerPixel - k * bitsPerPixel);
                                        }
                                        pDestRow[b] = (byte)value;
                                    }
                                }
                            }
                            else
                            {
                                // Each output byte is the source byte at the floored scaled row
                                // and column.
                                byte* pDestWriter = (byte*)(void*)pDest;
                                // This is the gap from the end of a row's pixels to the start of
                                // the next row, since the stride can be wider than the row.
                                int nOffset = destStride - resizedImage.Width;
                                for (int y = 0; y < resizedImage.Height; y++)
                                {
                                    for (int x = 0; x < resizedImage.Width; x++)
                                    {
                                        *pDestWriter = *(byte*)(pSrc.ToInt64() + (int)Math.Floor(y * scaleFactorY) * srcStride + (int)Math.Floor(x * scaleFactorX));
                                        pDestWriter++;
                                    }
                                    pDestWriter += nOffset;
                                }
                            }
                        }
                    }
                    finally
                    {
                        resizedImage.UnlockBits(resizedData);
                    }
                }
                finally
                {
                    source.UnlockBits(sourceData);
                }
            }
            return resizedImage;
        }

        /// <summary>
        /// Calculates the size of a resized image.
        /// </summary>
        public static Size CalculateSize(int Width, int Height, int MaxWidth, int MaxHeight)
        {
            // A limit of zero or less leaves that axis at its own size, so it does not constrain
            // the fit.
            int outputWidth = MaxWidth > 0 ? MaxWidth : Width;
            int outputHeight = MaxHeight > 0 ? MaxHeight : Height;

            double ratioX = (double)outputWidth / Width;
            double ratioY = (double)outputHeight / Height;
            // The smaller ratio makes both sides fit, and capping it at 1 means an image is only
            // shrunk, never enlarged.
            double ratio = ratioY < ratioX ? ratioY : ratioX;
            ratio = ratio > 1 ? 1 : ratio;

            // Truncation rounds down. For example, 1000x500 fitted into 300x300 gives a ratio of
            // 0.3, so the result is 300x150. Keep at least 1 px so a very thin image still has
            // a size that a bitmap accepts.
            int newWidth = Math.Max(1, (int)(ratio * Width));
            int newHeight = Math.Max(1, (int)(ratio * Height));

            return new Size(newWidth, newHeight);
        }
    }
}
