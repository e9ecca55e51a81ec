/*
 * Builds a summary page for the flight log from the shared Data store: year, month and day
 * pickers, seven switches that show or hide statistic grids, and the grids themselves. Switch
 * states come from Data.options when the page appears and are written back and saved when it
 * disappears, so the choices carry over between visits. AllYears totals flights, flight time,
 * crashes, fuel and charge cycles over every recorded year. It then rebuilds the model, battery,
 * pilot, transmitter and location grids as label rows. AllYears also reads the pilot, transmitter
 * and location switches when setting grid visibility, so it shows current choices only once those
 * switches hold their restored values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace RCLiPoLog
{
    public partial class SummaryLogPage : ContentPage
    {
        /// <summary>
        /// Fills the three pickers and selects each one's leading "all" entry; no statistics are
        /// computed here.
        /// </summary>
        public SummaryLogPage()
        {
            InitializeComponent();
            if (Device.RuntimePlatform == Device.iOS)
                IconImageSource = "Log";

            // Data.Translate turns a key into display text, so the title and the "all" entries
            // follow the app's language.
            Title = Data.Translate("Summary");

            // Populate year picker
            int now = DateTime.Now.Year;
            // Starts at the current year and lowers it to the earliest flight year, so with no
            // flights the list holds only "all" plus this year. Example: flights from 2019 with
            // the clock in 2024 give "all", then 2019 through 2024, seven items.
            int min = now;
            foreach (Flight f in Data.GetFlights())
                if (f.Date.Year < min)
                    min = f.Date.Year;
            yearSelect.Items.Clear();
            yearSelect.Items.Add(Data.Translate("AllYears"));
            for (int y = min; y <= now; y++)
                yearSelect.Items.Add(y.ToString());

            // Populate month picker
            monthSelect.Items.Add(Data.Translate("AllMonths"));
            // Month names come from a date in the current year formatted with "MMMM", so they
            // follow the current culture; index m lines up with month m because index 0 is the
            // "all" entry.
            for (int m = 1; m <= 12; m++)
                monthSelect.Items.Add(new DateTime(now, m, 1).ToString("MMMM"));

            // Populate day picker
            daySelect.Items.Add(Data.Translate("AllDays"));
            // Always offers days 1 to 31, whatever month is chosen.
            for (int d = 1; d <= 31; d++)
                daySelect.Items.Add(d.ToString());

            // Set defaults
            yearSelect.SelectedIndex = 0;
            // Index 0 in each picker is the translated "all" entry added before the numbered
            // items.
            monthSelect.SelectedIndex = 0;
            daySelect.SelectedIndex = 0;
        }    

        /// <summary>
        /// Restores the seven switch states from the saved options each time the page is shown.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            generalSwitch.IsToggled = Data.options.LogShowSummary;
            batterySwitch.IsToggled = Data.options.LogShowBatteries;
            txSwitch.IsToggled = Data.options.LogShowTransmitters;
            modelSwitch.IsToggled = Data.options.LogShowModels;
            pilotSwitch.IsToggled = Data.options.LogShowPilots;
            locationSwitch.IsToggled = Data.options.LogShowLocations;
            fuelSwitch.IsToggled = Data.options.LogShowFuel;
        }

        /// <summary>
        /// Copies the switch states back into options and persists them with Data.SaveOptions, the
        /// reverse of OnAppearing.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Data.options.LogShowSummary = generalSwitch.IsToggled;
            Data.options.LogShowBatteries = batterySwitch.IsToggled;
            Data.options.LogShowTransmitters = txSwitch.IsToggled;
            Data.options.LogShowModels = modelSwitch.IsToggled;
            Data.options.LogShowPilots = pilotSwitch.IsToggled;
            Data.options.LogShowLocations = locationSwitch.IsToggled;
            Data.options.LogShowFuel = fuelSwitch.IsToggled;
            Data.SaveOptions();
        }

        /// <summary>
        /// One shared handler: whichever switch changed, every grid's visibility is reset to match
        /// its own switch.
        /// </summary>
        protected void OnSwitch(object sender, EventArgs e)
        {
            generalGrid.IsVisible = generalSwitch.IsToggled;
            batteryGrid.IsVisible = batterySwitch.IsToggled;
            fuelGrid.IsVisible = fuelSwitch.IsToggled;
            modelGrid.IsVisible = modelSwitch.IsToggled;
            pilotGrid.IsVisible = pilotSwitch.IsToggled;
            locationGrid.IsVisible = locationSwitch.IsToggled;
            txGrid.IsVisible = txSwitch.IsToggled;
        }

        /// <summary>
        /// Computes all-time totals and rebuilds every statistic grid; each section clears its grid
        /// before adding rows, so calling it again replaces the old rows.
        /// </summary>
        protected void AllYears()
        {
            int flightCount = 0;
            // A new TimeSpan is zero, the starting point for summing model flight times.
            TimeSpan flightTime = new TimeSpan();
            int crashCount = 0;
            int fuelNitro = 0;
            int fuelPetrol = 0;
            int fuelKerosene = 0;
            int fuelDiesel = 0;
            int fuelJetA = 0;
            int fuelBenzine = 0;

            List<Flight> flights = Data.GetFlights();
            // 1 January 1900 is a sentinel: any real flight date is later and replaces it, and a
            // year still at or below 1900 afterwards means nothing was found.
            DateTime lastCrashDate = new DateTime(1900, 1, 1);
            DateTime lastFlightDate = new DateTime(1900, 1, 1);
            // Last-flight and last-crash dates are taken from every flight, including flights of
            // models that the model filter below leaves out.
            foreach (Flight f in flights)
            {
                if (f.Reason == Flight.LogReason.Crash && f.Date > lastCrashDate)
                    lastCrashDate = f.Date;
                if (f.FlightOrCrash && f.Date > lastFlightDate)
                    lastFlightDate = f.Date;
            }

            // Keeps models whose ID is below Data.ModelLimit, and drops retired ones only when the
            // HideRetiredModelsInLog option is set. The query is deferred, so it is evaluated
            // again when sorted for the model grid.
            var models = from m in Data.GetModels() where m.ID < Data.ModelLimit && (m.State != Model.state.Retired || !Data.options.HideRetiredModelsInLog) select m;
            foreach (Model m in models)
            {
                flightCount += m.FlightCount;
                flightTime += m.TotalFlightTime;
                crashCount += m.CrashCount;

                // Each model's fuel usage goes into the total for its power type; any power value
                // not listed here adds nothing.
                if (m.Power == Model.power.Nitro)
                    fuelNitro+=m.TotalFuelUsage;
                else if(m.Power == Model.power.Gas)
                    fuelPetrol += m.TotalFuelUsage;
                else if (m.Power == Model.power.Kerosene)
                    fuelKerosene += m.TotalFuelUsage;
                else if (m.Power == Model.power.Diesel)
                    fuelDiesel += m.TotalFuelUsage;
                else if (m.Power == Model.power.JetA)
                    fuelJetA += m.TotalFuelUsage;
                else if (m.Power == Model.power.Benzine)
                    fuelBenzine += m.TotalFuelUsage;
            }

            // LogTime chooses the full date and time; otherwise the "D" long-date pattern shows
            // the date alone.
            if (lastFlightDate.Year <= 1900)
                lastFlight.Text = "N/A";
            else if(Data.options.LogTime)
                lastFlight.Text = lastFlightDate.ToString();
            else
                lastFlight.Text = lastFlightDate.ToString("D");
            Flights.Text = flightCount.ToString();
            Duration.Text = Util.TimeSpanToString(flightTime);
            Crashes.Text = crashCount.ToString();
            if (lastCrashDate.Year <= 1900)
                lastCrash.Text = "N/A";
            else if (Data.options.LogTime)
                lastCrash.Text = lastCrashDate.ToString();
            else
                lastCrash.Text = lastCrashDate.ToString("D");
            UpdateFuel(fuelNitro, fuelPetrol, fuelKerosene, fuelDiesel, fuelJetA, fuelBenzine);

            // Counts one cycle per battery in each charge whose state is Full. Example: two Full
            // charges with 2 and 3 batteries give 5.
            int cycles = 0;
            var charges = Data.GetCharges();
            foreach (Charge charge in charges)
                if (charge.State == Battery.chargeState.Full)
                    cycles += charge.Batteries.Count;
            BatteryCycles.Text = cycles.ToString();

            var orderedModels = models.OrderBy(m => m.Name);
            modelGrid.Children.Clear();
            // Row 0 is the header; its column 0 label is added after the loop, once the row count
            // is known.
            modelGrid.Children.Add(new Label() { Text = Data.Translate("TotalFlightTime"), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 1, 0);
            modelGrid.Children.Add(new Label() { Text = "#", FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"], HorizontalTextAlignment = TextAlignment.Center }, 2, 0);
            // Data rows start at 1, so after the loop row - 1 is the number of models listed.
            // Example: three models leave row at 4 and the header reads "Models 3".
            int row = 1;
            foreach (Model m in orderedModels)
            {
                modelGrid.Children.Add(new Label() { Text = m.Name, TextColor = Color.Gray }, 0, row);
                modelGrid.Children.Add(new Label() { Text = Util.TimeSpanToString(m.TotalFlightTime), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                modelGrid.Children.Add(new Label() { Text = m.FlightCount.ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 2, row);
                row++;
            }
            modelGrid.Children.Add(new Label() { Text = Data.Translate("Models") + " " + (row - 1).ToString(), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 0, 0);

            // Batteries with an ID below Data.BatteryLimit are listed, sorted by name, each with
            // its own charge count.
            var orderedBatteries = from b in Data.GetBatteries() where b.ID < Data.BatteryLimit orderby b.Name select b;
            batteryGrid.Children.Clear();
            batteryGrid.Children.Add(new Label() { Text = Data.Translate("ChargeCycles"), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 1, 0);
            row = 1;
            foreach (Battery b in orderedBatteries)
            {
                batteryGrid.Children.Add(new Label() { Text = b.Name, TextColor = Color.Gray }, 0, row);
                batteryGrid.Children.Add(new Label() { Text = b.ChargeCount.ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                row++;
            }
            batteryGrid.Children.Add(new Label() { Text = Data.Translate("Batteries") + " " + (row - 1).ToString(), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 0, 0);

            var pilots = Data.GetPilots();
            // Hides the label, grid and switch together when there are no pilots. The next line
            // then keeps the grid shown only if its switch is on.
            pilotLabel.IsVisible = pilotGrid.IsVisible = pilotSwitch.IsVisible = pilots.Count > 0;
            pilotGrid.IsVisible &= pilotSwitch.IsToggled;
            // With no pilots the grid is not cleared, so it keeps any earlier rows but stays
            // hidden.
            if (pilots.Count > 0)
            {
                pilotGrid.Children.Clear();
                pilotGrid.Children.Add(new Label() { Text = Data.Translate("TotalFlightTime"), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 1, 0);
                pilotGrid.Children.Add(new Label() { Text = "#", FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"], HorizontalTextAlignment = TextAlignment.Center }, 2, 0);
                row = 1;
                // Pilots appear in the order Data.GetPilots returns them, unsorted.
                foreach (Pilot p in pilots)
                {
                    pilotGrid.Children.Add(new Label() { Text = p.Name, TextColor = Color.Gray }, 0, row);
                    // Counts only entries where FlightOrCrash is true. The query is deferred, so
                    // it runs once to sum durations and again for Count().
                    var pilotFlights = from f in flights where f.PilotID == p.ID && f.FlightOrCrash select f;

                    TimeSpan duration = new TimeSpan();
                    foreach (Flight f in pilotFlights)
                        duration += f.Duration;

                    pilotGrid.Children.Add(new Label() { Text = Util.TimeSpanToString(duration), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                    pilotGrid.Children.Add(new Label() { Text = pilotFlights.Count().ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 2, row);
                    row++;
                }
                pilotGrid.Children.Add(new Label() { Text = Data.Translate("Pilots") + " " + (row - 1).ToString(), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 0, 0);
            }

            var transmitters = Data.GetTransmitters();
            // Only the transmitter header and grid depend on the count; no transmitter switch
            // visibility is set here, unlike the pilot and location sections.
            txHeader.IsVisible = txGrid.IsVisible = transmitters.Count > 0;
            txGrid.IsVisible &= txSwitch.IsToggled;
            if (transmitters.Count > 0)
            {
                txGrid.Children.Clear();
                txGrid.Children.Add(new Label() { Text = Data.Translate("TotalFlightTime"), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"]  }, 1, 0);
                txGrid.Children.Add(new Label() { Text = "#", FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"], HorizontalTextAlignment = TextAlignment.Center }, 2, 0);
                row = 1;
                // Transmitters appear unsorted and are matched to flights by TransmitterID.
                foreach (Transmitter t in transmitters)
                {
                    txGrid.Children.Add(new Label() { Text = t.Name, TextColor = Color.Gray }, 0, row);
                    var txFlights = from f in flights where f.TransmitterID == t.ID && f.FlightOrCrash select f;

                    TimeSpan duration = new TimeSpan();
                    foreach (Flight f in txFlights)
                        duration += f.Duration;
                    txGrid.Children.Add(new Label() { Text = Util.TimeSpanToString(duration), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                    txGrid.Children.Add(new Label() { Text = txFlights.Count().ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 2, row);
                    row++;
                }
                txGrid.Children.Add(new Label() { Text = Data.Translate("Transmitters") + " " + (row - 1).ToString(), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 0, 0);
            }

            var locations = Data.GetLocations();
            // Same visibility rule as for pilots: hidden with no locations, then shown only if the
            // location switch is on.
            locationLabel.IsVisible = locationGrid.IsVisible = locationSwitch.IsVisible = locations.Count > 0;
            locationGrid.IsVisible &= locationSwitch.IsToggled;
            if (locations.Count > 0)
            {
                locationGrid.Children.Clear();
                // Unlike the other grids, the location header labels get no TextColor and keep the
                // default color.
                locationGrid.Children.Add(new Label() { Text = Data.Translate("TotalFlightTime"), FontSize = 10}, 1, 0);
                locationGrid.Children.Add(new Label() { Text = "#", FontSize = 10, HorizontalTextAlignment = TextAlignment.Center }, 2, 0);
                var orderedLocations = locations.OrderBy(l => l.Name);
                row = 1;
                foreach (Location l in orderedLocations)
                {
                    locationGrid.Children.Add(new Label() { Text = l.Name, TextColor = Color.Gray }, 0, row);
                    // Flights are matched to a location by name rather than by ID, so only flights
                    // whose LocationName exactly equals the location's name are counted.
                    var locationFlights = from f in flights where f.LocationName == l.Name && f.FlightOrCrash select f;

                    TimeSpan duration = new TimeSpan();
                    foreach (Flight f in locationFlights)
                        duration += f.Duration;
                    locationGrid.Children.Add(new Label() { Text = Util.TimeSpanToString(duration), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                    locationGrid.Children.Add(new Label() { Text = locationFlights.Count().ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 2, row);
                    row++;
                }
                // Column 0 header carries the location count, row - 1, added last like the other
                // grids.
                locationGrid.Children.Add(new Label() { Text = Data.Translate("Locations") + " " + (row - 1).ToString(), FontSize = 10 }, 0, 0);
            }
        }
    }
}
