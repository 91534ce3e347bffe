/*
 * Turns a card's back image, bound as LINQ to SQL Binary data, into a BitmapImage for display. A
 * null value yields a placeholder image shared by all instances, and a value of any other type is
 * passed through unchanged. ConvertBack always returns null.
 */
using System;
using System.Data.Linq;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;

namespace CardsWithMe
{
    //
    // Value converter implementation.
    //
    public class BackImageConverter : System.Windows.Data.IValueConverter
    {
        public BackImageConverter()
        {
        }

        //
        // Convert binary image to BitmapImage.
        //
        public object Convert(object value, Type targetType,
                              object parameter, System.Globalization.CultureInfo culture)
        {
            // A card with no stored back image shows the placeholder instead of nothing.
            if (null == value) return _defaultImage;

            if (value is Binary)
            {
                var bitmap = new BitmapImage();
                // The Binary's bytes are copied into a memory stream that the bitmap decodes from.
                using (var stream = new MemoryStream((value as Binary).ToArray()))
                {
                    bitmap.SetSource(stream);
                }

                return bitmap;
            }
            else
            {
                return value;
            }
        }

        //
        // This method will not be called for one-way bindings.
        //
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        private static BitmapImage _defaultImage = new BitmapImage(new Uri("/Images/no_back_image.jpg", UriKind.Relative));
    }
}
