using System;
using System.Globalization;
using Xamarin.Forms;

namespace VELTAREX.Converters
{
    /// <summary>
    /// The header icon shows only on the first-level groups, whose key is a title; the date
    /// subgroups hide it.
    /// </summary>
    public class InvisibleImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string key && key.Length > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
