// Stand-in for Silverlight's bitmaps (ImageSource, BitmapImage, WriteableBitmap, SaveJpeg) and the
// phone's PictureDecoder (DESIGN 3.10). SkiaSharp decodes and encodes; nothing is drawn.
using System;
using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>
    /// Has only two of Silverlight's four values; DelayCreation and IgnoreImageCache are missing.
    /// </summary>
    public enum BitmapCreateOptions { None, BackgroundCreation }

    // Keeps what it was given: a URI, or the bytes of the picture.
    public class BitmapImage : ImageSource
    {
        public BitmapImage() { }
        /// <summary>
        /// Only stores the URI, unlike Silverlight, which loads the picture it names; here a file
        /// is read only when the screen's show or snap commands need it.
        /// </summary>
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        public Uri UriSource { get; set; }
        /// <summary>
        /// Only stored: it changes nothing in this stub, while in Silverlight it decides when the
        /// picture is decoded.
        /// </summary>
        public BitmapCreateOptions CreateOptions { get; set; }
        internal byte[] Bytes { get; private set; }

        /// <summary>
        /// Copies the stream from its current position without decoding it, unlike Silverlight,
        /// which decodes here; bad data shows up only later, in Describe and SavePng.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            var copy = new MemoryStream();
            streamSource.CopyTo(copy);
            Bytes = copy.ToArray();
        }
    }

    // Pixels are premultiplied ARGB, one int each, row by row.
    public class WriteableBitmap : ImageSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public int[] Pixels { get; private set; }

        // An ARGB int is laid out in memory as BGRA bytes (little-endian), Skia's Bgra8888.
        internal SKBitmap ToSkia()
        {
            var bitmap = new SKBitmap(new SKImageInfo(PixelWidth, PixelHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
            Marshal.Copy(Pixels, 0, bitmap.GetPixels(), Pixels.Length);
            return bitmap;
        }

        internal static WriteableBitmap FromSkia(SKBitmap bitmap)
        {
            var result = new WriteableBitmap(bitmap.Width, bitmap.Height);
            using (var bgra = bitmap.Copy(SKColorType.Bgra8888))
                Marshal.Copy(bgra.GetPixels(), result.Pixels, 0, result.Pixels.Length);
            return result;
        }
    }

    public static class Extensions
    {
        internal static readonly SKSamplingOptions Smooth = new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);

        // Encodes the bitmap as JPEG at targetWidth x targetHeight. Orientation is not applied.
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight,
            int orientation, int quality)
        {
            using (SKBitmap source = bitmap.ToSkia())
            using (SKBitmap sized = targetWidth == bitmap.PixelWidth && targetHeight == bitmap.PixelHeight
                ? source.Copy() : source.Resize(new SKImageInfo(targetWidth, targetHeight), Smooth))
            using (SKData data = sized.Encode(SKEncodedImageFormat.Jpeg, quality))
                data.SaveTo(targetStream);
        }
    }

    // Used by the screen's show and snap commands (DESIGN 3.7).
    internal static class Pictures
    {
        // Writes the picture that the source shows as PNG.
        public static void SavePng(ImageSource source, string file)
        {
            using (SKBitmap bitmap = Load(source))
            {
                if (bitmap == null)
                    throw new InvalidOperationException("no picture: " + Describe(source));
                using (SKData data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                using (FileStream stream = File.Create(file))
                    data.SaveTo(stream);
            }
        }

        // A short text: "jpeg 320x200", "file /Images/x.jpg", "bitmap 240x240", "empty", "none".
        public static string Describe(ImageSource source)
        {
            var writeable = source as WriteableBitmap;
            if (writeable != null)
                return "bitmap " + writeable.PixelWidth + "x" + writeable.PixelHeight;
            var image = source as BitmapImage;
            if (image == null)
                return source == null ? "none" : source.GetType().Name;
            if (image.Bytes != null)
            {
                using (SKCodec codec = SKCodec.Create(new SKMemoryStream(image.Bytes)))
                    return codec == null ? "unreadable " + image.Bytes.Length + " bytes"
                        : codec.EncodedFormat.ToString().ToLowerInvariant() + " " + codec.Info.Width + "x" + codec.Info.Height + " " + image.Bytes.Length + " bytes";
            }
            return image.UriSource != null ? "file " + image.UriSource.OriginalString : "empty";
        }

        static SKBitmap Load(ImageSource source)
        {
            var writeable = source as WriteableBitmap;
            if (writeable != null)
                return writeable.ToSkia();
            var image = source as BitmapImage;
            if (image == null)
                return null;
            if (image.Bytes != null)
                return SKBitmap.Decode(image.Bytes);
            if (image.UriSource == null)
                return null;
            string path = Path.Combine(AppContext.BaseDirectory, image.UriSource.OriginalString.TrimStart('/'));
            return File.Exists(path) ? SKBitmap.Decode(path) : null;
        }
    }
}

namespace Microsoft.Phone
{
    using System.Windows.Media.Imaging;

    public static class PictureDecoder
    {
        // Decodes a picture and scales it down (never up) to fit maxPixelWidth x maxPixelHeight,
        // keeping its aspect ratio.
        public static WriteableBitmap DecodeJpeg(Stream source, int maxPixelWidth, int maxPixelHeight)
        {
            using (SKBitmap decoded = SKBitmap.Decode(source))
            {
                if (decoded == null)
                    throw new ArgumentException("The picture could not be decoded.");
                double scale = Math.Min(1.0, Math.Min((double)maxPixelWidth / decoded.Width, (double)maxPixelHeight / decoded.Height));
                if (scale >= 1.0)
                    return WriteableBitmap.FromSkia(decoded);
                var info = new SKImageInfo(Math.Max(1, (int)Math.Round(decoded.Width * scale)),
                    Math.Max(1, (int)Math.Round(decoded.Height * scale)));
                using (SKBitmap scaled = decoded.Resize(info, Extensions.Smooth))
                    return WriteableBitmap.FromSkia(scaled);
            }
        }
    }
}
