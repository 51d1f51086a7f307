using System;
using System.Globalization;
using Xamarin.Forms;

namespace VELTAREX.Converters
{
    /// <summary>
    /// Background of a group header from its key: the lists' first-level headers ("Liste des
    /// tâches réalisées…", "Documents … - QT: n") are dark blue, their subgroups light blue.
    /// </summary>
    public class BackgroundColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var key = value as string;
            if (key != null && (key.StartsWith("Liste des tâches") || key.StartsWith("Documents ")))
                return Color.FromHex("#336797");
            return Color.FromHex("#81BEF7");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
