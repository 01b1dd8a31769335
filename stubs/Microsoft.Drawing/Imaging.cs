// Stand-in for the Windows Mobile imaging library (outside code; see README): the imaging
// factory loads an image file through System.Drawing and draws it into a device context.
using System;
using System.Drawing;
using System.IO;

namespace Microsoft.Drawing
{
    public struct ImageInfo
    {
        public uint Width;
        public uint Height;
    }

    public interface IImage
    {
        /// <summary>dstRect holds left, top, right and bottom, as the imaging library takes them.</summary>
        void Draw(IntPtr hdc, ref Rectangle dstRect, IntPtr srcRect);

        void GetImageInfo(out ImageInfo info);
    }

    public interface IImagingFactory
    {
        void CreateImageFromFile(string filename, out IImage image);
    }

    public class ImagingFactory : IImagingFactory
    {
        public void CreateImageFromFile(string filename, out IImage image)
        {
            using (var stream = File.OpenRead(filename))
                image = new BitmapImage(new Bitmap(stream));
        }

        private class BitmapImage : IImage
        {
            private readonly Bitmap bitmap;

            public BitmapImage(Bitmap bitmap)
            {
                this.bitmap = bitmap;
            }

            public void Draw(IntPtr hdc, ref Rectangle dstRect, IntPtr srcRect)
            {
                using (Graphics g = Graphics.FromHdc(hdc))
                    g.DrawImage(bitmap, dstRect.X, dstRect.Y, dstRect.Width - dstRect.X, dstRect.Height - dstRect.Y);
            }

            public void GetImageInfo(out ImageInfo info)
            {
                info = new ImageInfo { Width = (uint)bitmap.Width, Height = (uint)bitmap.Height };
            }
        }
    }

    public static class GraphicsExtension
    {
        /// <summary>Fills the rectangle with the colour at the given alpha (0-255) and draws its border.</summary>
        public static void DrawRectandleAlpha(this Graphics g, Color borderColor, int borderWidth, Color fillColor, Rectangle rect, int alpha)
        {
            using (var fill = new SolidBrush(Color.FromArgb(alpha, fillColor)))
                g.FillRectangle(fill, rect);
            using (var border = new Pen(borderColor, borderWidth))
                g.DrawRectangle(border, rect);
        }
    }
}
