using System;
using System.Globalization;
using Xamarin.Forms;

namespace VELTAREX.Converters
{
    /// <summary>
    /// Hands a list's ItemTapped event on as the tapped item.
    /// </summary>
    public class ItemTappedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as ItemTappedEventArgs)?.Item;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
