/*
 * Shows a filterable log of flights, crashes, maintenance and repairs, for one model or for all
 * models when none is given. OnAppearing rebuilds the filter pickers from the flights' year range
 * and restores the remembered selections. Refresh copies the picker choices into fields, and
 * UpdateLog filters by them and by the pilot, location and retired-model options. The appearing
 * flag makes Refresh do nothing while pickers are filled or set in code, so their change events
 * cannot overwrite the stored selections. SetDate moves the filters to a given day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FlightLogPage : ContentPage
    {
        /// <summary>
        /// Loaded once per page instance and used for the retired-model filter and the pilot-name
        /// lookup.
        /// </summary>
        List<Model> Models = Data.GetModels();
        List<Pilot> Pilots = Data.GetPilots();
        Model model;
        FlightLogTabPage parentPage;

        /// <summary>
        /// Filter state kept across appearances. selectedYear holds the year itself, with 0 meaning
        /// all years, and selectedYearIdx holds its picker position. Month and day indices equal
        /// the month and day numbers because index 0 is the "All" entry.
        /// </summary>
        int selectedData;
        int selectedYear;
        int selectedYearIdx;
        int selectedMonth;
        int selectedDay;
        bool appearing;

        public FlightLogPage(FlightLogTabPage parent, Model m)
        {
            InitializeComponent();
            parentPage = parent;
            if (Device.RuntimePlatform == Device.iOS)
                IconImageSource = "Lines";

            Title = "Log";
            model = m;
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            appearing = true;
            // The year picker runs from the oldest matching flight to the current year. For
            // example, flights from 2019 seen in 2021 give All, 2019, 2020, 2021.
            var flights = Data.GetFlights().Where(f => model == null || f.ModelName == model?.Name);
            var thisYear = DateTime.Now.Year;
            var earliestYear = thisYear;
            foreach (var flight in flights)
                earliestYear = Math.Min(earliestYear, flight.Date.Year);

            filterData.Items.Clear();
            year.Items.Clear();
            month.Items.Clear();
            day.Items.Clear();
            filterData.Items.Add(Data.Translate("All"));
            filterData.Items.Add(Data.Translate("FlightsCrashes"));
            filterData.Items.Add(Data.Translate("MaintenanceRepairs"));
            year.Items.Add(Data.Translate("AllYears"));
            for (int y = earliestYear; y <= thisYear; ++y)
                year.Items.Add(y.ToString());
            month.Items.Add(Data.Translate("AllMonths"));
            for (int m = 1; m <= 12; ++m)
                month.Items.Add(new DateTime(thisYear, m, 1).ToString("MMMM"));
            day.Items.Add(Data.Translate("AllDays"));
            for (int d = 1; d <= 31; ++d)
                day.Items.Add(d.ToString());

            // Setting SelectedIndex can raise change events, but appearing is still true, so
            // Refresh returns before it copies half-restored pickers back into the fields.
            filterData.SelectedIndex = selectedData;
            year.SelectedIndex = selectedYearIdx;
            month.SelectedIndex = selectedMonth;
            day.SelectedIndex = selectedDay;
            UpdateLog();
            appearing = false;
            // Covers SetDate being called before the pickers were filled. In that case only
            // selectedYear was stored and its index stayed 0, so the date is applied now that the
            // year items exist.
            if (selectedYear > 0 && selectedYearIdx < 1)
                SetDate(new DateTime(selectedYear, selectedMonth, selectedDay));
        }
        protected void UpdateLog()
        {
            // Retired models are dropped only when the option is set, and only when showing all
            // models.
            var validModels = Models.Where(m => m.State != Model.state.Retired || !Data.options.HideRetiredModelsInLog).Select(m => m.Name);
            var flights = Data.GetFlights().Where(f => (model == null || f.ModelName == model?.Name) &&
                                                       (selectedYear == 0 || f.Date.Year == selectedYear) &&
                                                       (selectedMonth < 1 || f.Date.Month == selectedMonth) &&
                                                       (selectedDay < 1 || f.Date.Day == selectedDay));
            if (model == null)
                flights = flights.Where(f => validModels.Contains(f.ModelName));

            if (!string.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
            {
                var pilotIdx = Pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
                // A pilot name that is not found maps to ID 0.
                var pilotID = pilotIdx < 0 ? 0 : Pilots[pilotIdx].ID;
                flights = flights.Where(f => f.PilotID == pilotID);
            }
            if (!string.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
                flights = flights.Where(f => f.LocationName == Data.options.FlightLogLocation);

            // Reads the picker directly rather than selectedData.
            if (filterData.SelectedIndex == 1)
                flights = flights.Where(f => f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash);
            else if (filterData.SelectedIndex == 2)
                flights = flights.Where(f => f.Reason == Flight.LogReason.Maintenance || f.Reason == Flight.LogReason.Repaired);

            // The list is sorted oldest first and then reversed so that the newest entry is at the
            // top. Date is the primary key and ID only breaks ties.
            flights = flights.OrderBy(f => f.Date).ThenBy(f => f.ID);

            // Clearing ItemsSource before assigning detaches the previous sequence from the list.
            flightList.ItemsSource = null;
            flightList.ItemsSource = flights.Reverse();
        }
        protected async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Flights and crashes open the flight editor, and maintenance and repair entries open
            // the repair page.
            var flight = e.Item as Flight;
            if (flight.Reason == Flight.LogReason.Crash || flight.Reason == Flight.LogReason.Flight)
            {
                await Navigation.PushAsync(new AddFlightPage(model, flight));
            }
            else
            {
                await Navigation.PushAsync(new RepairPage(model, flight));
            }
        }
        protected void OnDateChange(object sender, EventArgs e)
        {
            Refresh();
        }
        public void Refresh()
        {
            if (appearing)
                return;

            selectedData = filterData.SelectedIndex;
            selectedYearIdx = year.SelectedIndex;
            selectedMonth = month.SelectedIndex;
            selectedDay = day.SelectedIndex;
            // After index 0, year items are year strings, so the selected text is parsed back into
            // the year.
            if (selectedYearIdx > 0)
                selectedYear = Convert.ToInt32(year.Items[selectedYearIdx]);
            else
                selectedYear = 0;

            UpdateLog();
        }
        public void SetDate(DateTime d)
        {
            // Suppresses Refresh while the pickers change in code. SetDate does not call UpdateLog
            // itself.
            appearing = true;
            if (year.Items.Count == 0)
            {
                selectedYear = d.Year;
            }
            else
            {
                // Starts at 1 to skip the "All years" entry. If the year is not listed, the year
                // fields are left unchanged, but month and day are still set.
                for (int y = 1; y < year.Items.Count; ++y)
                {
                    if (year.Items[y] == d.Year.ToString())
                    {
                        selectedYearIdx = y;
                        year.SelectedIndex = y;
                        selectedYear = d.Year;
                    }
                }
            }
            month.SelectedIndex = selectedMonth = d.Month;
            day.SelectedIndex = selectedDay = d.Day;
            appearing = false;
        }
    }
}
