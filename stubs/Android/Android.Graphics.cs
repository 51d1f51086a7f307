// Stands in for Mono.Android's Android.Graphics: Bitmap and BitmapFactory hand on to Magick.NET; RectF, Path and Canvas only for CircleViewRenderer (nothing is drawn here).
using System;
using System.IO;
using ImageMagick;

namespace Android.Graphics
{
    public class Bitmap
    {
        private MagickImage _image;

        internal Bitmap(MagickImage image)
        {
            _image = image;
        }

        public enum CompressFormat
        {
            Jpeg,
            Png,
            Webp
        }

        public int Width => (int)_image.Width;

        public int Height => (int)_image.Height;

        public bool IsRecycled => _image == null;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            var image = (MagickImage)src._image.Clone();
            if (filter)
                image.Resize(new MagickGeometry((uint)dstWidth, (uint)dstHeight) { IgnoreAspectRatio = true });
            else
                image.Sample(new MagickGeometry((uint)dstWidth, (uint)dstHeight) { IgnoreAspectRatio = true });
            return new Bitmap(image);
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            _image.Quality = (uint)quality;
            _image.Write(stream, format == CompressFormat.Jpeg ? MagickFormat.Jpeg : format == CompressFormat.Png ? MagickFormat.Png : MagickFormat.WebP);
            return true;
        }

        public void Recycle()
        {
            _image?.Dispose();
            _image = null;
        }
    }

    public static class BitmapFactory
    {
        public class Options
        {
            public bool InPurgeable { get; set; }
        }

        /// <summary>Null when the file cannot be decoded, as on Android.</summary>
        public static Bitmap DecodeFile(string pathName, Options opts)
        {
            try
            {
                return new Bitmap(new MagickImage(pathName));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class RectF
    {
        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; }
        public float Top { get; }
        public float Right { get; }
        public float Bottom { get; }
    }

    /// <summary>
    /// Records no shape here: the methods are empty, while Android's Path stores the rounded
    /// rectangle added to it.
    /// </summary>
    public class Path
    {
        public enum Direction
        {
            Cw,
            Ccw
        }

        public void Reset()
        {
        }

        public void AddRoundRect(RectF rect, float rx, float ry, Direction dir)
        {
        }

        public void Close()
        {
        }
    }

    public class Canvas
    {
        /// <summary>
        /// Save always returns 1 and ClipPath clips nothing here; Android returns the save count
        /// and limits later drawing to the path.
        /// </summary>
        public int Save() => 1;

        public bool ClipPath(Path path) => true;

        public void Restore()
        {
        }
    }
}
