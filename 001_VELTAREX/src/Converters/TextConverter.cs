using System;
using System.Globalization;
using Xamarin.Forms;

namespace VELTAREX.Converters
{
    /// <summary>
    /// Text of a group header: a date key as dd/MM/yyyy, any other key as it is.
    /// </summary>
    public class TextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime date)
                return date.ToString("dd/MM/yyyy");
            return value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
