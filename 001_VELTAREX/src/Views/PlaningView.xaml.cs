/*
 * Shows a RadCalendar in multi-day mode, announces its creation via MessagingCenter, blocks back
 * navigation, and, once the native calendar loads, limits browsing to three weeks around the
 * displayed week.
 */
using System;
using VELTAREX.Messages;
using Telerik.XamarinForms.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace VELTAREX.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlaningView : ContentPage
    {
        public PlaningView()
        {
            InitializeComponent();
            // Sent after InitializeComponent so subscribers receive a fully built page.
            MessagingCenter.Send(new ViewsLoadedMessages(), "PlaningViewLoaded");
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the press as handled, so the page is never popped.
            return true;
        }

        private DateTime GetFirstDayInWeek(DateTime date)
        {
            // Steps back a day at a time: a Wednesday moves back two days, and a Monday is
            // returned unchanged.
            while (date.DayOfWeek != DayOfWeek.Monday)
                date = date.AddDays(-1);

            return date;
        }

        private DateTime GetLastDayInWeek(DateTime date)
        {
            while (date.DayOfWeek != DayOfWeek.Sunday)
                date = date.AddDays(1);

            return date;
        }

        private void Calendar_NativeControlLoaded(object sender, System.EventArgs e)
        {
            // Week bounds use the display date before it is reset to now below.
            var firstDayInWeek = GetFirstDayInWeek(calendar.DisplayDate);
            var lastDayInWeek = GetLastDayInWeek(calendar.DisplayDate);
            (sender as RadCalendar).TrySetViewMode(CalendarViewMode.MultiDay, false);
            calendar.DisplayDate = DateTime.Now;
            // Monday one week earlier to Sunday one week later spans three weeks.
            calendar.MinDate = firstDayInWeek.AddDays(-7);
            calendar.MaxDate = lastDayInWeek.AddDays(7);
        }
    }
}
