// Stand-in for Android's bitmap classes (Android.Graphics): decode, scale and JPEG-compress a picture,
// doing the real work through SkiaSharp.
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    /// <summary>
    /// A decoded picture.
    /// </summary>
    public sealed class Bitmap : Java.Lang.Object
    {
        readonly SKBitmap bitmap;

        internal Bitmap(SKBitmap bitmap)
        {
            this.bitmap = bitmap;
        }

        public int Width => bitmap.Width;

        public int Height => bitmap.Height;

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
            new Bitmap(src.bitmap.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? new SKSamplingOptions(SKFilterMode.Linear) : SKSamplingOptions.Default));

        public bool Compress(CompressFormat format, int quality, Stream stream) => bitmap.Encode(stream, format.Format, quality);

        /// <summary>
        /// The file formats a bitmap is written in.
        /// </summary>
        public sealed class CompressFormat : Java.Lang.Object
        {
            internal readonly SKEncodedImageFormat Format;

            CompressFormat(SKEncodedImageFormat format)
            {
                Format = format;
            }

            public static readonly CompressFormat Jpeg = new CompressFormat(SKEncodedImageFormat.Jpeg);
        }
    }

    /// <summary>
    /// Reads pictures from files.
    /// </summary>
    public static class BitmapFactory
    {
        /// <summary>
        /// The picture in the file, or null when the file can't be read or decoded.
        /// </summary>
        public static Bitmap DecodeFile(string pathName)
        {
            SKBitmap bitmap = File.Exists(pathName) ? SKBitmap.Decode(pathName) : null;
            return bitmap == null ? null : new Bitmap(bitmap);
        }
    }
}
