// Stand-in for Kaliko.ImageLibrary (not served by any registry): the members the server calls,
// working on System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Kaliko.ImageLibrary.Filters;

namespace Kaliko.ImageLibrary
{
    public enum ThumbnailMethod
    {
        /// <summary>
        /// Fit is the only value in this stub, and GetThumbnailImage ignores its method argument,
        /// so every thumbnail is fitted. Kaliko.ImageLibrary also offers Crop and Pad.
        /// </summary>
        Fit
    }

    public class KalikoImage : IDisposable
    {
        public Bitmap Image { get; private set; }

        public KalikoImage(string path)
        {
            using (var source = System.Drawing.Image.FromStream(new MemoryStream(File.ReadAllBytes(path))))
            {
                Image = new Bitmap(source);
            }
        }

        private KalikoImage(Bitmap image)
        {
            Image = image;
        }

        /// <summary>
        /// Fit: the largest size with the image's aspect ratio that lies inside width x height.
        /// </summary>
        public KalikoImage GetThumbnailImage(int width, int height, ThumbnailMethod method)
        {
            double scale = Math.Min((double)width / Image.Width, (double)height / Image.Height);
            int w = Math.Max(1, (int)Math.Round(Image.Width * scale));
            int h = Math.Max(1, (int)Math.Round(Image.Height * scale));
            var thumb = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(thumb))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(Image, 0, 0, w, h);
            }
            return new KalikoImage(thumb);
        }

        public void Dispose()
        {
            Image.Dispose();
        }

        public void ApplyFilter(UnsharpMaskFilter filter)
        {
            filter.Run(this);
        }

        public void SaveJpg(Stream stream, long quality)
        {
            var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
            Image.Save(stream, codec, parameters);
        }
    }
}

namespace Kaliko.ImageLibrary.Filters
{
    /// <summary>
    /// Unsharp mask: each channel becomes original + amount * (original - gaussian blur of radius).
    /// </summary>
    public class UnsharpMaskFilter
    {
        private readonly double _radius;
        private readonly double _amount;

        public UnsharpMaskFilter(double radius, double amount)
        {
            _radius = radius;
            _amount = amount;
        }

        public void Run(KalikoImage image)
        {
            Bitmap bmp = image.Image;
            var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            var pixels = new byte[data.Stride * bmp.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

            int r = Math.Max(1, (int)Math.Ceiling(_radius * 2));
            var kernel = Enumerable.Range(-r, 2 * r + 1).Select(i => Math.Exp(-i * i / (2 * _radius * _radius))).ToArray();
            double sum = kernel.Sum();
            var blurred = Blur(Blur(pixels, data.Stride, bmp.Width, bmp.Height, kernel, sum, 1, 0), data.Stride, bmp.Width, bmp.Height, kernel, sum, 0, 1);
            for (int y = 0; y < bmp.Height; y++)
            {
                for (int i = y * data.Stride; i < y * data.Stride + bmp.Width * 3; i++)
                {
                    double v = pixels[i] + _amount * (pixels[i] - blurred[i]);
                    pixels[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
                }
            }
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bmp.UnlockBits(data);
        }

        /// <summary>
        /// One pass of the separable gaussian, along x (dx) or along y (dy), edges clamped.
        /// </summary>
        private static byte[] Blur(byte[] src, int stride, int width, int height, double[] kernel, double sum, int dx, int dy)
        {
            int r = kernel.Length / 2;
            var dst = new byte[src.Length];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        double acc = 0;
                        for (int k = -r; k <= r; k++)
                        {
                            int sx = dx != 0 ? Math.Max(0, Math.Min(width - 1, x + k)) : x;
                            int sy = dy != 0 ? Math.Max(0, Math.Min(height - 1, y + k)) : y;
                            acc += kernel[k + r] * src[sy * stride + sx * 3 + c];
                        }
                        dst[y * stride + x * 3 + c] = (byte)Math.Round(acc / sum);
                    }
                }
            }
            return dst;
        }
    }
}
