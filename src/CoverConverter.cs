/*
 * Turns a card image value into a brush for binding. Null becomes a shared default cover, a Binary
 * is decoded into a new bitmap brush, and any other value is returned unchanged. ConvertBack
 * returns null, so the binding works one way only.
 */
using System;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CardsWithMe
{
    public class CoverConverter : IValueConverter
    {
        /// <summary>
        /// Created once for the type and returned for every null value, so all cards without an
        /// image share this one brush instance.
        /// </summary>
        private static ImageBrush _defaultCover =
            new ImageBrush { ImageSource = new BitmapImage(new Uri("/Images/no_front_image.jpg", UriKind.Relative)) };

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return _defaultCover;
            }
            if (value is System.Data.Linq.Binary)
            {
                var bitmapImage = new BitmapImage();
                bitmapImage.CreateOptions = BitmapCreateOptions.BackgroundCreation;
                using (var stream = new MemoryStream((value as System.Data.Linq.Binary).ToArray()))
                {
                    bitmapImage.SetSource(stream);
                }
                return new ImageBrush { ImageSource = bitmapImage };
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
