/*
 * Turns a bound barcode value into display text, showing the NoBarCodeText resource when the value
 * is null, empty or not a string.
 */
using System;
using System.Windows.Data;
using CardsWithMe;

namespace CardsWithMe
{
    public class BarCodeTextConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string text = value as string;
            if (string.IsNullOrEmpty(text))
            {
                return AppResources.NoBarCodeText;
            }
            return text;
        }

        /// <summary>
        /// Converting back is not supported and always yields null.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
