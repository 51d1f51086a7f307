using System;
using System.Globalization;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;

namespace VELTAREX.Converters
{
    /// <summary>
    /// Hands the calendar's AppointmentTapped event on as the tapped appointment.
    /// </summary>
    public class AppointementTappedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as AppointmentTappedEventArgs)?.Appointment;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
