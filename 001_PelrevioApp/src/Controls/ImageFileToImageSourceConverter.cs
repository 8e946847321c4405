using System.Globalization;
using Pelrevio.Core.Services.DataService;
using Pelrevio.Core.Utilities;

namespace Pelrevio.App.Controls;

/// <summary>
/// Turns a LogoId into the stored logo's image; -1, or a logo that is not stored, shows none.
/// </summary>
public class ImageFileToImageSourceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not long logoId || logoId < 0)
            return null;

        var logo = ServiceContainer.Resolve<LogoDataService>("logoDataService", false)?.Find(logoId);
        if (logo?.LogoByteArray == null)
            return null;

        var bytes = logo.LogoByteArray;
        return ImageSource.FromStream(() => new MemoryStream(bytes));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
