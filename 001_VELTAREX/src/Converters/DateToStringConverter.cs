using System;
using System.Globalization;
using Xamarin.Forms;

namespace VELTAREX.Converters
{
    /// <summary>
    /// A date as text, in the format given as parameter (dd/MM/yyyy without one).
    /// </summary>
    public class DateToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime date)
                return date.ToString(parameter as string ?? "dd/MM/yyyy");
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
