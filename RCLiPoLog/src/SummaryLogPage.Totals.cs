/*
 * Builds the summary page for a chosen period. Refresh reads the year, month and day pickers and
 * hands them to ShowDate, which scans the stored flights and charges for each section and fills
 * the total labels and the model, battery, pilot, transmitter and location grids. A month or day
 * of 0 widens the match to the whole year or month, and the same year/month/day test is repeated
 * in every section. ShowDate passes the fuel sums for each fuel type to UpdateFuel, which formats
 * them in the unit set in options. Each grid whose list is not empty is cleared and rebuilt on
 * every call, with its header count written last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    public partial class SummaryLogPage : ContentPage
    {
        /// <summary>
        /// Fills every summary section for one period. year must be a real year; month 0 means the
        /// whole year and day 0 means every day, so (2023, 0, 0) covers all of 2023 and (2023, 5,
        /// 0) covers May 2023. A day without a month matches that day number in every month of the
        /// year.
        /// </summary>
        protected void ShowDate(int year, int month, int day)
        {
            // Running totals for the period; the fuel sums are kept per fuel type in the same unit
            // as Flight.FuelUsed and are later passed to UpdateFuel.
            int flights = 0;
            TimeSpan duration = new TimeSpan();
            int crashes = 0;
            int nitroused = 0;
            int petrolused = 0;
            int keroseneused = 0;
            int dieselused = 0;
            int jetaused = 0;
            int benzineused = 0;

            List<Flight> flightslist = Data.GetFlights();
            // 1900-01-01 means nothing found yet; any real date in the period is later, and the
            // label code below tests Year <= 1900 to show N/A.
            DateTime lastCrashDate = new DateTime(1900, 1, 1);
            DateTime lastFlightDate = new DateTime(1900, 1, 1);
            // Models with an ID at or above Data.ModelLimit are left out, and so are retired
            // models when HideRetiredModelsInLog is set. Sorting by name orders the model grid
            // alphabetically. The query is lazy and is evaluated again when the per-model loop
            // enumerates it.
            IOrderedEnumerable<Model> modelList = from m in Data.GetModels() where m.ID < Data.ModelLimit && (m.State != Model.state.Retired || Data.options.HideRetiredModelsInLog == false) orderby m.Name select m;
            // Flights are matched to models by name, so a flight whose model was filtered out
            // above is left out of every total in this pass and out of the model grid.
            List<string> models = new List<string>();
            foreach (Model model in modelList)
            {
                models.Add(model.Name);
            }
            foreach (Flight flight in flightslist)
            {
                // Period test: a flight on 2023-05-14 passes for (2023,0,0), (2023,5,0),
                // (2023,0,14) and (2023,5,14), but not for (2023,6,0).
                if (flight.Date.Year == year && (month == 0 || flight.Date.Month == month) && (day == 0 || flight.Date.Day == day) && models.Contains(flight.ModelName))
                {
                    // A crash also passes the next test, so it is counted both in crashes and as a
                    // flight, with its duration.
                    if (flight.Reason == Flight.LogReason.Crash)
                    {
                        if (flight.Date > lastCrashDate)
                            lastCrashDate = flight.Date;
                        crashes++;
                    }
                    if (flight.Reason == Flight.LogReason.Crash || flight.Reason == Flight.LogReason.Flight)
                    {
                        flights++;
                        duration = duration.Add(flight.Duration);
                        if (flight.Date > lastFlightDate)
                            lastFlightDate = flight.Date;
                    }
                    // Fuel is summed for every matched entry whatever its Reason, not only for
                    // flights and crashes; a FuelType outside these six adds nothing.
                    if (flight.FuelType == Model.power.Nitro)
                        nitroused += flight.FuelUsed;
                    else if (flight.FuelType == Model.power.Gas)
                        petrolused += flight.FuelUsed;
                    else if (flight.FuelType == Model.power.Kerosene)
                        keroseneused += flight.FuelUsed;
                    else if (flight.FuelType == Model.power.Diesel)
                        dieselused += flight.FuelUsed;
                    else if (flight.FuelType == Model.power.JetA)
                        jetaused += flight.FuelUsed;
                    else if (flight.FuelType == Model.power.Benzine)
                        benzineused += flight.FuelUsed;
                }
            }
            Flights.Text = flights.ToString();
            Duration.Text = Util.TimeSpanToString(duration);
            Crashes.Text = crashes.ToString();
            // Shows N/A when no flight or crash matched. LogTime selects the full date and time;
            // otherwise the current culture's long date pattern "D" is used.
            if (lastFlightDate.Year <= 1900)
                lastFlight.Text = "N/A";
            else if (Data.options.LogTime)
                lastFlight.Text = lastFlightDate.ToString();
            else
                lastFlight.Text = lastFlightDate.ToString("D");
            // Also true when no crash fell in the period, because lastCrashDate still holds the 1900
            // sentinel.
            if (lastCrashDate.Year <= 1900)
            {
                lastCrash.Text = "N/A";
            }
            else
            {
                if (Data.options.LogTime)
                    lastCrash.Text = lastCrashDate.ToString();
                else
                    lastCrash.Text = lastCrashDate.ToString("D");
            }
            // The int sums widen to double in this call.
            UpdateFuel(nitroused, petrolused, keroseneused, dieselused, jetaused, benzineused);

            // The total counts each battery in a full charge, so a Full charge that lists two
            // batteries adds 2. Charges in other states are ignored, and no model filter applies
            // here.
            int batterycycles = 0;
            List<Charge> chargelist = Data.GetCharges();
            foreach (Charge charge in chargelist)
            {
                if (charge.Date.Year == year && (month == 0 || charge.Date.Month == month) && (day == 0 || charge.Date.Day == day) && charge.State == Battery.chargeState.Full)
                    batterycycles += charge.Batteries.Count;
            }
            BatteryCycles.Text = batterycycles.ToString();

            // Row 0 holds the headers, with flight time in column 1 and the count in column 2.
            // Cell (0,0) is filled after the loop, once the number of rows is known.
            modelGrid.Children.Clear();
            modelGrid.Children.Add(new Label { Text = Data.Translate("TotalFlightTime"), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 1, 0);
            modelGrid.Children.Add(new Label { Text = "#", FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"], HorizontalTextAlignment = TextAlignment.Center }, 2, 0);
            int row = 1;
            // The flights are rescanned for each listed model, and only models with at least one
            // flight or crash in the period get a row.
            foreach (Model model in modelList)
            {
                // These reuse the overall counters, which were already written to the labels
                // above, so resetting them here leaves those labels unchanged.
                flights = 0;
                duration = new TimeSpan();
                foreach (Flight flight in flightslist)
                {
                    if (flight.Date.Year == year && (month == 0 || flight.Date.Month == month) && (day == 0 || flight.Date.Day == day) && models.Contains(flight.ModelName) &&
                    model.Name == flight.ModelName)
                    {
                        if (flight.Reason == Flight.LogReason.Crash)
                        {
                            if (flight.Date > lastCrashDate)
                                lastCrashDate = flight.Date;
                            crashes++;
                        }
                        if (flight.Reason == Flight.LogReason.Crash || flight.Reason == Flight.LogReason.Flight)
                        {
                            flights++;
                            duration = duration.Add(flight.Duration);
                        }
                    }
                }
                if (flights > 0)
                {
                    modelGrid.Children.Add(new Label { Text = model.Name, TextColor = Color.Gray }, 0, row);
                    modelGrid.Children.Add(new Label { Text = Util.TimeSpanToString(duration), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                    modelGrid.Children.Add(new Label { Text = flights.ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 2, row);
                    row++;
                }
            }
            // row starts at 1 and grows once per shown model, so row - 1 is the number of models
            // with activity; for example, three such models leave row at 4 and the header reads
            // "Models 3".
            modelGrid.Children.Add(new Label { Text = Data.Translate("Models") + " " + (row - 1).ToString(), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 0, 0);

            // All batteries are considered, sorted by name, with no retired filter.
            IOrderedEnumerable<Battery> batteryList = from b in Data.GetBatteries() orderby b.Name select b;
            batteryGrid.Children.Clear();
            batteryGrid.Children.Add(new Label { Text = Data.Translate("ChargeCycles"), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 1, 0);
            row = 1;
            foreach (Battery battery in batteryList)
            {
                batterycycles = 0;
                foreach (Charge charge in chargelist)
                {
                    // A battery is matched by name in the charge's Batteries list, and each Full
                    // charge that contains it adds one cycle; batteries with no cycles in the
                    // period get no row.
                    if (charge.Date.Year == year && (month == 0 || charge.Date.Month == month) && (day == 0 || charge.Date.Day == day) && charge.Batteries.Contains(battery.Name) && charge.State == Battery.chargeState.Full)
                        batterycycles++;
                }
                if (batterycycles > 0)
                {
                    batteryGrid.Children.Add(new Label { Text = battery.Name, TextColor = Color.Gray, }, 0, row);
                    batteryGrid.Children.Add(new Label { Text = batterycycles.ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                    row++;
                }
            }
            batteryGrid.Children.Add(new Label { Text = Data.Translate("Batteries") + " " + (row - 1).ToString(), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 0, 0);

            //Pilots
            List<Pilot> pilots = Data.GetPilots();
            // The label and grid are shown only when pilots exist, and the grid is also hidden
            // unless pilotSwitch is on; the grid is still rebuilt while hidden.
            pilotLabel.IsVisible = pilotGrid.IsVisible = pilots.Count > 0;
            pilotGrid.IsVisible &= pilotSwitch.IsToggled;
            if (pilots.Count > 0)
            {
                pilotGrid.Children.Clear();
                pilotGrid.Children.Add(new Label { Text = Data.Translate("TotalFlightTime"), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 1, 0);
                pilotGrid.Children.Add(new Label { Text = "#", FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"], HorizontalTextAlignment = TextAlignment.Center }, 2, 0);
                row = 1;
                // Every pilot gets a row, even with no flights, in the order Data.GetPilots
                // returns them; flights are matched by PilotID.
                foreach (Pilot pilot in pilots)
                {
                    pilotGrid.Children.Add(new Label { Text = pilot.Name, TextColor = Color.Gray }, 0, row);
                    // Unlike the model totals, this ignores the model filter, so per-pilot numbers
                    // can differ from the overall flight count.
                    IEnumerable<Flight> pilotFlights = from f in flightslist where f.PilotID == pilot.ID && f.FlightOrCrash && f.Date.Year == year && (month == 0 || f.Date.Month == month) && (day == 0 || f.Date.Day == day) select f;
                    TimeSpan totalflighttime = new TimeSpan();
                    foreach (Flight flight in pilotFlights)
                    {
                        totalflighttime += flight.Duration;
                    }

                    pilotGrid.Children.Add(new Label { Text = Util.TimeSpanToString(totalflighttime), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                    // Count() runs the lazy query over flightslist again, giving the same set the
                    // loop above summed.
                    pilotGrid.Children.Add(new Label { Text = pilotFlights.Count().ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 2, row);
                    row++;
                }
                pilotGrid.Children.Add(new Label { Text = Data.Translate("Pilots") + " " + (row - 1).ToString(), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 0, 0);
            }

            //Transmitters
            List<Transmitter> transmitters = Data.GetTransmitters();
            // The transmitter table follows the same rules as the pilot table: every transmitter
            // is listed and only flights and crashes count.
            txHeader.IsVisible = txGrid.IsVisible = transmitters.Count > 0;
            // Unlike the location section, this code does not change txSwitch's own visibility.
            txGrid.IsVisible &= txSwitch.IsToggled;
            if (transmitters.Count > 0)
            {
                txGrid.Children.Clear();
                txGrid.Children.Add(new Label { Text = Data.Translate("TotalFlightTime"), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 1, 0);
                txGrid.Children.Add(new Label { Text = "#", FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"], HorizontalTextAlignment = TextAlignment.Center }, 2, 0);
                row = 1;
                foreach (Transmitter transmitter in transmitters)
                {
                    txGrid.Children.Add(new Label { Text = transmitter.Name, TextColor = Color.Gray }, 0, row);
                    // Flights are matched by TransmitterID, and transmitters appear in the order
                    // Data.GetTransmitters returns them.
                    IEnumerable<Flight> txFlights = from f in flightslist where f.TransmitterID == transmitter.ID && f.FlightOrCrash && f.Date.Year == year && (month == 0 || f.Date.Month == month) && (day == 0 || f.Date.Day == day) select f;
                    TimeSpan totalflighttime = new TimeSpan();
                    foreach (Flight flight in txFlights)
                    {
                        totalflighttime += flight.Duration;
                    }

                    txGrid.Children.Add(new Label { Text = Util.TimeSpanToString(totalflighttime), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                    txGrid.Children.Add(new Label { Text = txFlights.Count().ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 2, row);
                    row++;
                }
                txGrid.Children.Add(new Label { Text = Data.Translate("Transmitters") + " " + (row - 1).ToString(), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 0, 0);
            }

            //Locations
            List<Location> locations = Data.GetLocations();
            // When there are no locations, the switch is hidden as well as the label and grid.
            locationLabel.IsVisible = locationGrid.IsVisible = locationSwitch.IsVisible = locations.Count > 0;
            locationGrid.IsVisible &= locationSwitch.IsToggled;
            if (locations.Count > 0)
            {
                locationGrid.Children.Clear();
                locationGrid.Children.Add(new Label { Text = Data.Translate("TotalFlightTime"), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 1, 0);
                locationGrid.Children.Add(new Label { Text = "#", FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"], HorizontalTextAlignment = TextAlignment.Center }, 2, 0);
                // Locations are sorted by name and matched to flights by LocationName with an
                // exact, case-sensitive string comparison rather than by an ID.
                IOrderedEnumerable<Location> locationList = from l in locations orderby l.Name select l;
                row = 1;
                foreach (Location location in locationList)
                {
                    locationGrid.Children.Add(new Label { Text = location.Name, TextColor = Color.Gray }, 0, row);
                    IEnumerable<Flight> locationFlights = from f in flightslist where f.LocationName == location.Name && f.FlightOrCrash && f.Date.Year == year && (month == 0 || f.Date.Month == month) && (day == 0 || f.Date.Day == day) select f;
                    TimeSpan totalflighttime = new TimeSpan();
                    foreach (Flight flight in locationFlights)
                    {
                        totalflighttime += flight.Duration;
                    }

                    locationGrid.Children.Add(new Label { Text = Util.TimeSpanToString(totalflighttime), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 1, row);
                    locationGrid.Children.Add(new Label { Text = locationFlights.Count().ToString(), TextColor = Color.Gray, HorizontalTextAlignment = TextAlignment.Center }, 2, row);
                    row++;
                }
                locationGrid.Children.Add(new Label { Text = Data.Translate("Locations") + " " + (row - 1).ToString(), FontSize = 10, TextColor = (Color)Application.Current.Resources["PrimaryTextColor"] }, 0, 0);
            }
        }
        /// <summary>
        /// Takes fuel amounts in millilitres, the unit implied by the metric branch dividing by
        /// 1000 to get litres, and writes each amount to its label with three decimals; for
        /// example, 2500 shows as 2.500L in a culture that uses a dot. Imperial units go through
        /// Util.ConvertmlToGallons with US or UK gallons. Any other WetUnits value matches no case
        /// and leaves the labels as they were.
        /// </summary>
        protected void UpdateFuel(double nitro, double petrol, double kerosene, double diesel, double jeta, double benzine)
        {
            switch (Data.options.WetUnits)
            {
                case Options.Units.Metric:
                    FuelUsedNitro.Text = (nitro / 1000d).ToString("F3") + "L";
                    FuelUsedPetrol.Text = (petrol / 1000d).ToString("F3") + "L";
                    FuelUsedKerosene.Text = (kerosene / 1000d).ToString("F3") + "L";
                    FuelUsedDiesel.Text = (diesel / 1000d).ToString("F3") + "L";
                    FuelUsedJetA.Text = (jeta / 1000d).ToString("F3") + "L";
                    FuelUsedBenzine.Text = (benzine / 1000d).ToString("F3") + "L";
                    break;
                case Options.Units.USImperial:
                    FuelUsedNitro.Text = Util.ConvertmlToGallons(nitro, Options.Units.USImperial).ToString("F3") + " gal";
                    FuelUsedPetrol.Text = Util.ConvertmlToGallons(petrol, Options.Units.USImperial).ToString("F3") + " gal";
                    FuelUsedKerosene.Text = Util.ConvertmlToGallons(kerosene, Options.Units.USImperial).ToString("F3") + " gal";
                    FuelUsedDiesel.Text = Util.ConvertmlToGallons(diesel, Options.Units.USImperial).ToString("F3") + " gal";
                    FuelUsedJetA.Text = Util.ConvertmlToGallons(jeta, Options.Units.USImperial).ToString("F3") + " gal";
                    FuelUsedBenzine.Text = Util.ConvertmlToGallons(benzine, Options.Units.USImperial).ToString("F3") + " gal";
                    break;
                case Options.Units.UKImperial:
                    FuelUsedNitro.Text = Util.ConvertmlToGallons(nitro, Options.Units.UKImperial).ToString("F3") + " gal";
                    FuelUsedPetrol.Text = Util.ConvertmlToGallons(petrol, Options.Units.UKImperial).ToString("F3") + " gal";
                    FuelUsedKerosene.Text = Util.ConvertmlToGallons(kerosene, Options.Units.UKImperial).ToString("F3") + " gal";
                    FuelUsedDiesel.Text = Util.ConvertmlToGallons(diesel, Options.Units.UKImperial).ToString("F3") + " gal";
                    FuelUsedJetA.Text = Util.ConvertmlToGallons(jeta, Options.Units.UKImperial).ToString("F3") + " gal";
                    FuelUsedBenzine.Text = Util.ConvertmlToGallons(benzine, Options.Units.UKImperial).ToString("F3") + " gal";
                    break;
            }
        }
        /// <summary>
        /// Event handler that rebuilds the whole summary for the current picker values through
        /// Refresh.
        /// </summary>
        protected void OnDateChange(object sender, EventArgs e)
        {
            Refresh();
        }
        public void Refresh()
        {
            // Index 0 of yearSelect is the all-years entry: AllYears is called, and month and day
            // are reset to 0 and disabled because ShowDate needs a real year to use them. A
            // SelectedIndex of -1 (nothing selected) matches neither branch, and nothing is
            // redrawn.
            if (yearSelect.SelectedIndex == 0)
            {
                AllYears();
                monthSelect.SelectedIndex = 0;
                daySelect.SelectedIndex = 0;
                monthSelect.IsEnabled = false;
                daySelect.IsEnabled = false;
            }
            else if (yearSelect.SelectedIndex > 0)
            {
                monthSelect.IsEnabled = true;
                daySelect.IsEnabled = true;
                // The year is parsed from the selected item's text, while the month and day
                // indexes are passed as numbers. Month index 0 therefore means all months and
                // index 5 means May, which relies on each picker listing an all entry first and
                // then its values in order.
                ShowDate(Convert.ToInt32(yearSelect.Items[yearSelect.SelectedIndex]), monthSelect.SelectedIndex, daySelect.SelectedIndex);
            }
        }
    }
}
