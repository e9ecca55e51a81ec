/*
 * Shows logged flights on a month calendar as colored events, filtered to one model when a model
 * is given and to the pilot and location chosen in the options. Month changes, switches out of
 * year view, page appearance and Refresh all go through UpdateCalendar. That method saves the year
 * and month it was given, so later redraws reuse them. Tapping a day passes that date to the
 * parent tab page.
 */
using Xamarin.Forms;
using System;
using System.Linq;
using System.Collections.Generic;
using Syncfusion.SfCalendar.XForms;

namespace RCLiPoLog
{
	public partial class FlightCalendarPage : ContentPage
	{
		Model model;
		/// <summary>
		/// Reused on every update: it is cleared, refilled and assigned again as the calendar's
		/// data source.
		/// </summary>
		CalendarEventCollection Events = new CalendarEventCollection ();
		FlightLogTabPage parentPage;
		int currentYear;
		int currentMonth;
		List<Pilot> pilots = Data.GetPilots();
		public FlightCalendarPage (FlightLogTabPage parent, Model m)
		{
			InitializeComponent ();
			this.parentPage = parent;

			if( Device.RuntimePlatform == Device.iOS) {
				this.IconImageSource = "Log";
			}
			this.Title = Data.Translate ("Calendar");
			this.model = m;
			this.currentYear = DateTime.Now.Year;
			this.currentMonth = DateTime.Now.Month;

			calendar.OnCalendarTapped += this.Calendar_OnCalendarTapped;
			calendar.MonthChanged += this.Calendar_MonthChanged;
			calendar.OnViewModeChanged += this.Calendar_OnViewModeChanged;
		}

		void Calendar_OnViewModeChanged(object sender, ViewModeChangedEventArgs args) {
			// UpdateCalendar also does nothing in year view, so events reload when the view
			// changes back, using the date in the event args.
			if (args.ViewMode == ViewMode.YearView) {
				return;
			}
			UpdateCalendar (args.DateTime.Year, args.DateTime.Month);
		}
		void Calendar_MonthChanged(object sender, MonthChangedEventArgs args) {
			UpdateCalendar (args.CurrentValue.Year, args.CurrentValue.Month);
		}

		void Calendar_OnCalendarTapped(object sender, CalendarTappedEventArgs args) {
			DateTime inputDate = args.DateTime;
			if (parentPage != null) {
				parentPage.SetDate (inputDate);
			}
		}

		protected override void OnAppearing() {
			base.OnAppearing ();
			UpdateCalendar (currentYear, currentMonth);
		}

		public void Refresh() {
			UpdateCalendar (currentYear, currentMonth);
		}

		protected void UpdateCalendar( int year, int month )
		{
			if (calendar.ViewMode == ViewMode.YearView) {
				return;
			}
			currentYear = year;
			currentMonth = month;

			// The query window runs from 10 days before the 1st to 10 days after the 28th. For
			// example, month 3 covers the last 10 days of month 2 up to about the 7th of month 4.
			TimeSpan tenDays = new TimeSpan (10, 0, 0, 0);
			DateTime startDate = new DateTime (currentYear, currentMonth, 1)-tenDays;
			DateTime endDate = new DateTime (currentYear, currentMonth, 28)+tenDays;
			var flights = Data.GetFlights ().Where (delegate(Flight f) {
				if (model != null && f.ModelName != model.Name) {
					return false;
				}
				if (f.Date < startDate) {
					return false;
				}
				if (f.Date > endDate) {
					return false;
				}
				return true;
			});
			if (!string.IsNullOrEmpty (Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All") {
				int i = pilots.FindIndex (p => p.Name == Data.options.FlightLogPilot);
				// A pilot name that is not in the list gives ID 0, so only flights with PilotID 0
				// remain.
				int pilotID = i < 0 ? 0 : pilots [i].ID;
				flights = flights.Where (f => f.PilotID == pilotID);
			}

			if (!string.IsNullOrEmpty (Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All") {
				flights = flights.Where (f => f.LocationName == Data.options.FlightLogLocation);
			}

			Events.Clear ();
			foreach (Flight f in flights) {
				var e = new CalendarInlineEvent {
					StartTime = f.Date
				};
				
				// With time logging on, the event spans the flight's duration; otherwise it is a
				// single all-day marker.
				if (Data.options.LogTime) {
					e.EndTime = f.Date + f.Duration;
					e.IsAllDay = false;
				}
				else {
					e.EndTime = f.Date;
					e.IsAllDay = true;
				}

				// Without a model, flights of every model appear, so the model name is added to
				// tell them apart.
				if (model == null) {
					e.Subject = f.ModelName + " " + f.Description;
				} else {
					e.Subject = f.Description;
				}

				if (f.Reason == Flight.LogReason.Crash) {
					e.Color = Color.Red;
				}
				else if( f.Reason == Flight.LogReason.Flight ) {
					e.Color = Color.Green;
				}
				else {
					e.Color = Color.Blue;
				}			
				Events.Add(e);
			}

			// The purchase date is added whether or not it falls inside the query window.
			if (model != null) {
				
				var e = new CalendarInlineEvent {
					StartTime = model.PurchaseDate,
					EndTime = model.PurchaseDate,
					Subject = Data.Translate("Purchase"),
					IsAllDay=true,
					Color = Color.Silver,
				};			
				Events.Add(e);
			}
			calendar.DataSource = Events;
		}
	}
}
