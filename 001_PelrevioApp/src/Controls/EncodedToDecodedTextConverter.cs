using System.Globalization;

namespace Pelrevio.App.Controls
{
    public class EncodedToDecodedTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value becomes a null string before decoding.
            string decodedValue = System.Net.WebUtility.HtmlDecode(value?.ToString());
            return decodedValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: display text is never re-encoded.
            throw new NotSupportedException();
        }
    }
}
