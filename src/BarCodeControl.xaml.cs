/*
 * Renders the BarCode text, in the format named by CodeFormat, into a bitmap shown by the image
 * element. It redraws whenever either property or the control's size changes. For non-QR formats
 * it first encodes at minimal size to learn the module count, then caps the width so modules stay
 * bounded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using com.google.zxing.common;
using System.Windows.Media.Imaging;

namespace CardsWithMe
{
	public partial class BarCodeControl : UserControl
	{
		private const double XDimension = 0.013;
		private const double XPpi = 233.463;
		
		public static readonly DependencyProperty BarCodeProperty =
			DependencyProperty.Register("BarCode", typeof(string), typeof(BarCodeControl),
			new PropertyMetadata(OnBarCodeChanged));

		public static readonly DependencyProperty CodeFormatProperty =
			DependencyProperty.Register("CodeFormat", typeof(string), typeof(BarCodeControl),
			new PropertyMetadata(OnCodeFormatChanged));

		public BarCodeControl()
		{
			D.Func();
			InitializeComponent();
		}
		
		private void UpdateImage()
		{
			D.Func();
			// Until layout gives the root a size, or while either property is empty, there is
			// nothing to draw, so the image is cleared.
			if (LayoutRoot.ActualWidth == 0 || LayoutRoot.ActualHeight == 0 || 
				String.IsNullOrEmpty(BarCode) || string.IsNullOrEmpty(CodeFormat))
			{
				image.Source = null;
				return;
			}
			try
			{
				com.google.zxing.MultiFormatWriter writer = new com.google.zxing.MultiFormatWriter();
				
				int requiredHeight = (int)(LayoutRoot.ActualHeight - Padding.Top - Padding.Bottom);
				int requiredWidth = (int)(LayoutRoot.ActualWidth - Padding.Left - Padding.Right);
				// QR codes skip the cap and are asked for the full padded area.
				if (CodeFormat != "QR_CODE")
				{
					ByteMatrix minimalEncoded = writer.encode(BarCode, com.google.zxing.BarcodeFormat.valueOf(CodeFormat), 0, 0);
					int minWidth = minimalEncoded.Width;
					// Ceiling(0.013 * 233.463) is 4, so each module gets at most 4 pixels. For
					// example, 95 modules in 600 available pixels yields min(600, 380) = 380, and
					// Max keeps the width from dropping below 95.
					int defaultWidth = (int)Math.Ceiling(XDimension * XPpi);
					requiredWidth = Math.Max(minWidth, Math.Min(requiredWidth, minWidth * defaultWidth));
					D.Print("minWidth=" + minWidth + " width=" + requiredWidth);
				}
				
				ByteMatrix encoded = writer.encode(BarCode, com.google.zxing.BarcodeFormat.valueOf(CodeFormat), requiredWidth, requiredHeight);

				D.Print("width=" + encoded.Width + " height=" + encoded.Height);
				WriteableBitmap bitmap = new WriteableBitmap(encoded.Width, encoded.Height);
				for (int y = 0; y < encoded.Height; y++)
				{
					for (int x = 0; x < encoded.Width; x++)
					{
						// A matrix value of 0 becomes opaque black and anything else opaque white,
						// stored row by row as the bitmap expects.
						bitmap.Pixels[y * encoded.Width + x] = encoded.get_Renamed(x, y) == 0 ? unchecked((int)0xFF000000) : unchecked((int)0xFFFFFFFF);
					}
				}
				image.Source = bitmap;
			}
			catch (Exception e)
			{
				D.Print(e.Message);
				// Any encoding failure leaves the image blank rather than propagating.
				image.Source = null;
			}
		}
		
		public string BarCode
		{
			get { return (string)GetValue(BarCodeProperty); }
			set { SetValue(BarCodeProperty, value); }
		}
		
		private static void OnBarCodeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			(obj as BarCodeControl).UpdateImage();
		}
		
		public string CodeFormat
		{
			get { return (string)GetValue(CodeFormatProperty); }
			set { SetValue(CodeFormatProperty, value); }
		}
		
		private static void OnCodeFormatChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
		{
			(obj as BarCodeControl).UpdateImage();
		}
		
		private void OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			D.Func();
			UpdateImage();
		}
	}
}
