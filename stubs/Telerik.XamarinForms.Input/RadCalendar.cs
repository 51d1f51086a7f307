// Stands in for Telerik UI for Xamarin's RadCalendar (Telerik.XamarinForms.Input) with the members the
// planning page uses. What it shows is ordinary Xamarin.Forms views: a title with buttons to the previous
// and next period (kept within MinDate..MaxDate), then each displayed day (the month of DisplayDate, or
// its Monday-to-Sunday week in MultiDay mode) as a Label followed by one Button per appointment of that
// day; a click on it raises AppointmentTapped. NativeControlLoaded is raised once it has been attached.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Input
{
    public enum CalendarViewMode
    {
        Month,
        MultiDay
    }

    /// <summary>
    /// What the calendar reads of an appointment.
    /// </summary>
    public interface IAppointment
    {
        DateTime StartDate { get; }

        DateTime EndDate { get; }

        string Title { get; }

        string Detail { get; }

        Color Color { get; }

        bool IsAllDay { get; }
    }

    public class AppointmentTappedEventArgs : EventArgs
    {
        public AppointmentTappedEventArgs(IAppointment appointment)
        {
            Appointment = appointment;
        }

        public IAppointment Appointment { get; }
    }

    public class RadCalendar : ContentView
    {
        public static readonly BindableProperty AppointmentsSourceProperty = BindableProperty.Create(nameof(AppointmentsSource),
            typeof(IEnumerable<IAppointment>), typeof(RadCalendar), null, propertyChanged: (b, o, n) => ((RadCalendar)b).Render());

        private readonly Label title = new Label { VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.CenterAndExpand };
        private readonly StackLayout days = new StackLayout();
        private DateTime displayDate = DateTime.Today;
        private CalendarViewMode viewMode = CalendarViewMode.Month;
        private bool loaded;

        public RadCalendar()
        {
            var previous = new Button { Text = "<" };
            previous.Clicked += (s, e) => Move(-1);
            var next = new Button { Text = ">" };
            next.Clicked += (s, e) => Move(1);
            Content = new StackLayout
            {
                Children =
                {
                    new StackLayout { Orientation = StackOrientation.Horizontal, Children = { previous, title, next } },
                    days
                }
            };
            Render();
        }

        public event EventHandler NativeControlLoaded;

        public event EventHandler<AppointmentTappedEventArgs> AppointmentTapped;

        public IEnumerable<IAppointment> AppointmentsSource
        {
            get { return (IEnumerable<IAppointment>)GetValue(AppointmentsSourceProperty); }
            set { SetValue(AppointmentsSourceProperty, value); }
        }

        public DateTime DisplayDate
        {
            get { return displayDate; }
            set
            {
                displayDate = value;
                Render();
            }
        }

        public DateTime MinDate { get; set; } = DateTime.MinValue;

        public DateTime MaxDate { get; set; } = DateTime.MaxValue;

        /// <summary>
        /// This stub ignores isAnimated and always returns true, even when the mode is unchanged.
        /// Telerik's method animates the switch and can return false when the mode cannot be set.
        /// </summary>
        public bool TrySetViewMode(CalendarViewMode view, bool isAnimated = true)
        {
            viewMode = view;
            Render();
            return true;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent != null && !loaded)
            {
                loaded = true;
                Device.BeginInvokeOnMainThread(() => NativeControlLoaded?.Invoke(this, EventArgs.Empty));
            }
        }

        // Goes to the previous or next week (MultiDay) or month, unless that leaves MinDate..MaxDate.
        private void Move(int direction)
        {
            var date = viewMode == CalendarViewMode.MultiDay ? DisplayDate.AddDays(7 * direction) : DisplayDate.AddMonths(direction);
            if (date.Date >= MinDate.Date && date.Date <= MaxDate.Date)
                DisplayDate = date;
        }

        private void Render()
        {
            DateTime first;
            int count;
            if (viewMode == CalendarViewMode.MultiDay)
            {
                first = DisplayDate.Date.AddDays(-(((int)DisplayDate.DayOfWeek + 6) % 7));
                count = 7;
                title.Text = first.ToString("d") + " - " + first.AddDays(6).ToString("d");
            }
            else
            {
                first = new DateTime(DisplayDate.Year, DisplayDate.Month, 1);
                count = DateTime.DaysInMonth(first.Year, first.Month);
                title.Text = first.ToString("MMMM yyyy");
            }

            days.Children.Clear();
            var appointments = (AppointmentsSource ?? Enumerable.Empty<IAppointment>()).OrderBy(a => a.StartDate).ToList();
            for (int i = 0; i < count; i++)
            {
                var day = first.AddDays(i);
                days.Children.Add(new Label { Text = day.ToString("dddd d MMMM"), FontAttributes = FontAttributes.Bold });
                foreach (var appointment in appointments.Where(a => a.StartDate < day.AddDays(1) && a.EndDate >= day))
                {
                    var button = new Button
                    {
                        Text = appointment.IsAllDay ? appointment.Title : appointment.StartDate.ToString("HH:mm") + "-" + appointment.EndDate.ToString("HH:mm") + " " + appointment.Title,
                        BackgroundColor = appointment.Color
                    };
                    button.Clicked += (s, e) => AppointmentTapped?.Invoke(this, new AppointmentTappedEventArgs(appointment));
                    days.Children.Add(button);
                }
            }
        }
    }
}
