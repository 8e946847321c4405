/*
 * One-way binding converter that HTML-decodes the bound value's string form, so "&amp;" displays
 * as "&". A null value yields null, and converting back throws NotSupportedException.
 */
using System.Globalization;

namespace Pelrevio.App.Controls
{
    public class EncodedToDecodedTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Net.WebUtility.HtmlDecode(value?.ToString());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
