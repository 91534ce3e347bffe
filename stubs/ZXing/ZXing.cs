// Stands in for the old `com.google.zxing` port (the Java port the phone app was built against):
// only the types and members that ScanBarCodePage and BarCodeControl use, each handing on to ZXing.Net.
using System;
using System.Collections.Generic;

namespace com.google.zxing
{
    /// <summary>A barcode format, named as ZXing.Net's enum names it (QR_CODE, EAN_13, CODE_128, ...).</summary>
    public sealed class BarcodeFormat
    {
        internal readonly global::ZXing.BarcodeFormat Value;

        internal BarcodeFormat(global::ZXing.BarcodeFormat value)
        {
            Value = value;
        }

        public string Name
        {
            get { return Value.ToString(); }
        }

        public static BarcodeFormat valueOf(string name)
        {
            return new BarcodeFormat(Enum.Parse<global::ZXing.BarcodeFormat>(name));
        }
    }

    public sealed class MultiFormatWriter
    {
        /// <summary>Encodes at least width x height; 0 gives the code's minimal size (quiet zone included).</summary>
        public common.ByteMatrix encode(string contents, BarcodeFormat format, int width, int height)
        {
            return new common.ByteMatrix(new global::ZXing.MultiFormatWriter().encode(contents, format.Value, width, height));
        }
    }

    /// <summary>A decode hint key; each maps to the ZXing.Net hint that does its work.</summary>
    public sealed class DecodeHintType
    {
        public static readonly DecodeHintType LOW_QUALITY_IMAGE = new DecodeHintType(global::ZXing.DecodeHintType.TRY_HARDER);

        internal readonly global::ZXing.DecodeHintType Target;

        private DecodeHintType(global::ZXing.DecodeHintType target)
        {
            Target = target;
        }

        /// <summary>The hints ZXing.Net understands; keys that are not a DecodeHintType are ignored.</summary>
        internal static IDictionary<global::ZXing.DecodeHintType, object> Map(Dictionary<object, object> hints)
        {
            if (hints == null)
            {
                return null;
            }
            var mapped = new Dictionary<global::ZXing.DecodeHintType, object>();
            foreach (var pair in hints)
            {
                var key = pair.Key as DecodeHintType;
                if (key != null)
                {
                    mapped[key.Target] = pair.Value;
                }
            }
            return mapped;
        }
    }

    /// <summary>Gray 8-bit luminance, as the app gives it (isGray).</summary>
    public sealed class RGBLuminanceSource
    {
        internal readonly global::ZXing.RGBLuminanceSource Target;

        public RGBLuminanceSource(byte[] bytes, int width, int height, bool isGray)
        {
            Target = new global::ZXing.RGBLuminanceSource(bytes, width, height, global::ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
        }
    }

    public sealed class BinaryBitmap
    {
        internal readonly global::ZXing.BinaryBitmap Target;

        public BinaryBitmap(common.HybridBinarizer binarizer)
        {
            Target = new global::ZXing.BinaryBitmap(binarizer.Target);
        }
    }

    public sealed class Result
    {
        internal Result(global::ZXing.Result result)
        {
            Text = result.Text;
            BarcodeFormat = new BarcodeFormat(result.BarcodeFormat);
        }

        public string Text { get; private set; }

        public BarcodeFormat BarcodeFormat { get; private set; }
    }

    public interface Reader
    {
        /// <summary>The code found in the image; throws ZXing.ReaderException when there is none.</summary>
        Result decode(BinaryBitmap image, Dictionary<object, object> hints);
    }

    internal static class Decoded
    {
        /// <summary>ZXing.Net answers null where the port threw; throw as the port did.</summary>
        internal static Result OrThrow(global::ZXing.Result result)
        {
            if (result == null)
            {
                throw new global::ZXing.ReaderException("No barcode found");
            }
            return new Result(result);
        }
    }
}

namespace com.google.zxing.common
{
    /// <summary>A rendered code: get_Renamed(x, y) is 0 for a dark module and -1 (0xFF) for a light one, as in the port.</summary>
    public sealed class ByteMatrix
    {
        private readonly global::ZXing.Common.BitMatrix _bits;

        internal ByteMatrix(global::ZXing.Common.BitMatrix bits)
        {
            _bits = bits;
        }

        public int Width
        {
            get { return _bits.Width; }
        }

        public int Height
        {
            get { return _bits.Height; }
        }

        public sbyte get_Renamed(int x, int y)
        {
            return _bits[x, y] ? (sbyte)0 : (sbyte)-1;
        }
    }

    /// <summary>The binarized image; the app only keeps it.</summary>
    public sealed class BitMatrix
    {
    }

    public sealed class HybridBinarizer
    {
        internal readonly global::ZXing.Common.HybridBinarizer Target;

        public HybridBinarizer(RGBLuminanceSource source)
        {
            Target = new global::ZXing.Common.HybridBinarizer(source.Target);
        }

        /// <summary>Throws ZXing.ReaderException where ZXing.Net gives no matrix (the port threw there too).</summary>
        public BitMatrix BlackMatrix
        {
            get
            {
                var matrix = Target.BlackMatrix;
                if (matrix == null)
                {
                    throw new global::ZXing.ReaderException("Image cannot be binarized");
                }
                return new BitMatrix();
            }
        }
    }
}

namespace com.google.zxing.qrcode
{
    public sealed class QRCodeReader : Reader
    {
        public Result decode(BinaryBitmap image, Dictionary<object, object> hints)
        {
            return Decoded.OrThrow(new global::ZXing.QrCode.QRCodeReader().decode(image.Target, DecodeHintType.Map(hints)));
        }
    }
}

namespace com.google.zxing.oned
{
    /// <summary>Reads the one-dimensional formats ZXing.Net's MultiFormatOneDReader reads (all of them when hints is null).</summary>
    public sealed class MultiFormatOneDReader : Reader
    {
        private readonly global::ZXing.OneD.MultiFormatOneDReader _reader;

        public MultiFormatOneDReader(Dictionary<object, object> hints)
        {
            _reader = new global::ZXing.OneD.MultiFormatOneDReader(DecodeHintType.Map(hints));
        }

        public Result decode(BinaryBitmap image, Dictionary<object, object> hints)
        {
            return Decoded.OrThrow(_reader.decode(image.Target, DecodeHintType.Map(hints)));
        }
    }
}
