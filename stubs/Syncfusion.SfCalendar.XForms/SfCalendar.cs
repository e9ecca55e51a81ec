// Stand-in for the vendor's calendar control (Syncfusion.SfCalendar.XForms): a view holding its data source, view mode
// and shown month; draws nothing. The text screen taps a date through TapDate, which raises the control's events.
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfCalendar.XForms
{
    public enum ViewMode
    {
        MonthView,
        YearView
    }

    /// <summary>
    /// An entry shown on the calendar's days.
    /// </summary>
    public class CalendarInlineEvent
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsAllDay { get; set; }
        public string Subject { get; set; }
        public Color Color { get; set; }
    }

    public class CalendarEventCollection : ObservableCollection<CalendarInlineEvent>
    {
    }

    public class CalendarTappedEventArgs : EventArgs
    {
        public CalendarTappedEventArgs(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        public DateTime DateTime { get; }
    }

    public class MonthChangedEventArgs : EventArgs
    {
        public MonthChangedEventArgs(DateTime currentValue)
        {
            CurrentValue = currentValue;
        }

        public DateTime CurrentValue { get; }
    }

    public class ViewModeChangedEventArgs : EventArgs
    {
        public ViewModeChangedEventArgs(ViewMode viewMode, DateTime dateTime)
        {
            ViewMode = viewMode;
            DateTime = dateTime;
        }

        public ViewMode ViewMode { get; }
        public DateTime DateTime { get; }
    }

    /// <summary>
    /// The calendar view. It starts on the current month.
    /// </summary>
    public class SfCalendar : View
    {
        ViewMode viewMode;

        public event EventHandler<CalendarTappedEventArgs> OnCalendarTapped;
        public event EventHandler<MonthChangedEventArgs> MonthChanged;
        public event EventHandler<ViewModeChangedEventArgs> OnViewModeChanged;

        public bool ShowInlineEvents { get; set; }
        public CalendarEventCollection DataSource { get; set; }

        /// <summary>
        /// The first day of the month shown.
        /// </summary>
        public DateTime DisplayDate { get; private set; } = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        /// <summary>
        /// A change raises OnViewModeChanged with the month shown.
        /// </summary>
        public ViewMode ViewMode
        {
            get { return viewMode; }
            set
            {
                if (viewMode == value)
                    return;
                viewMode = value;
                OnViewModeChanged?.Invoke(this, new ViewModeChangedEventArgs(value, DisplayDate));
            }
        }

        /// <summary>
        /// Stand-in for a tap on a day: moves to its month first (raising MonthChanged when the month changes), then
        /// raises OnCalendarTapped with the date.
        /// </summary>
        public void TapDate(DateTime date)
        {
            var month = new DateTime(date.Year, date.Month, 1);
            if (month != DisplayDate)
            {
                DisplayDate = month;
                MonthChanged?.Invoke(this, new MonthChangedEventArgs(month));
            }
            OnCalendarTapped?.Invoke(this, new CalendarTappedEventArgs(date));
        }

        /// <summary>
        /// One line for the text screen: view mode, month shown and how many of its days hold entries, and which.
        /// </summary>
        public string Summary
        {
            get
            {
                var marked = DataSource == null ? new int[0] : DataSource.Select(e => e.StartTime.Date)
                    .Where(d => d.Year == DisplayDate.Year && d.Month == DisplayDate.Month).Distinct().Select(d => d.Day).OrderBy(d => d).ToArray();
                return ViewMode + " " + DisplayDate.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) + ", " + marked.Length + " marked days"
                    + (marked.Length > 0 ? " (" + string.Join(", ", marked) + ")" : "");
            }
        }
    }
}
