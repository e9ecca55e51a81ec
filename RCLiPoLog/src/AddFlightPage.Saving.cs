/*
 * Handles the saving side of the flight entry page. It checks pack, fuel and receiver-pack
 * choices, writes new or edited flight records, deletes entries, and keeps each model's totals,
 * crash counts and last dates in step with the stored flight list. OnChanged turns the save button
 * on or off as pickers change. OnSave validates and pops the page with saveClicked set, and Save
 * then goes to UpdateExistingFlight when editedFlight is set or to SaveNewFlight otherwise. Saving
 * a new flight also marks battery, receiver and transmitter packs as used and may add charge
 * records. The batteries field is shared: it is loaded on first use and written back through
 * Data.SaveBatteries.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.SfCalendar.XForms;

namespace RCLiPoLog
{
    public partial class AddFlightPage : ContentPage
    {
        /// <summary>
        /// Works out whether the save button is enabled whenever a selection changes. For a new
        /// electric flight, every picker in the fCount by packCount grid must have a choice. For
        /// wet fuel, every fuel picker must have one. Other power types are always allowed.
        /// Required receiver packs are then ANDed in for new flights only, so editing an existing
        /// flight skips the pack and receiver checks.
        /// </summary>
        protected void OnChanged(object sender, EventArgs e)
        {
            if (model.Power == Model.power.Electric && editedFlight == null)
            {
                // Once any pack picker in the grid has no choice, blank stays true for the rest of
                // the loop.
                bool blank = false;
                // Read fresh from Data here instead of through the shared batteries field.
                List<Battery> batteries = Data.GetBatteries();

                // Initialize totalPackmAh to calculate average
                totalPackmAh = 0;
                int count = 0;

                // The total is reset at the start of each flight, so the value left after the loop
                // belongs to the last flight. The mAh or percent handler is called inside the
                // loop, so it sees each flight's total in turn.
                for (int flights = 0; flights < fCount; flights++)
                {
                    // Each flight's packs are totalled on their own.
                    totalPackmAh = 0;
                    count = 0;
                    for (int i = 0; i < packCount; i++)
                    {
                        // SelectedIndex is -1 when nothing is chosen, which marks the grid as
                        // incomplete.
                        blank |= (selectPack[flights, i]).SelectedIndex < 0;

                        if ((selectPack[flights, i]).SelectedIndex >= 0)
                        {
                            // Pack selected, find selected batteries in list of batteries and total up capacity
                            string batName = (string)(selectPack[flights, i].SelectedItem);
                            // Matches by name. If several stored batteries share a name, each one
                            // adds its capacity and bumps the count.
                            foreach (Battery b in from Battery b in batteries
                                        where b.Name == batName
                                        select b)
                            {
                                totalPackmAh += b.Capacity;
                                count++;
                            }
                        }
                    }

                    // Only find average of totalPackmAh if we have a series config
                    if ((count > 0) && (model.PackConfiguration == Model.packsConfig.Series))
                    {
                        // Example: two 5000 mAh packs in series give a total of 10000 with count
                        // 2, which becomes 5000. In parallel the summed 10000 is kept.
                        totalPackmAh /= count;
                    }

                    // Update mAh or Percentage as required
                    if (mAhOrPercentChanged == 1)
                    {
                        // A value of 1 reruns the mAh handler and 2 reruns the percentage handler,
                        // so the dependent field follows the new pack total. Any other value
                        // updates neither.
                        OnmAhChanged(null, null);
                    }
                    else if (mAhOrPercentChanged == 2)
                    {
                        OnPercentChanged(null, null);
                    }
                }

                // Only reached for new electric flights, so the button follows the pack grid alone
                // before the receiver check below.
                flightSave.IsEnabled = !blank;
            }
            else if (model.IsWetFuel)
            {
                bool blank = false;
                for (int i = 0; i < fCount; i++)
                {
                    // There is one fuel picker per flight, indexed like the first dimension of the
                    // pack grid.
                    blank |= selectFuel[i].SelectedIndex < 0;
                }
                flightSave.IsEnabled = !blank;
            }
            else
            {
                // This case covers edited flights of any power type as well as new flights with no
                // fuel or pack choice to make.
                flightSave.IsEnabled = true;
            }
            if (model.RxPackRequired && editedFlight == null)
            {
                // Uses &= so that a missing receiver pack disables saving even when the pack or
                // fuel checks passed.
                flightSave.IsEnabled &= (rxPack.SelectedIndex >= 0);
                if (model.RxPack2Required)
                {
                    flightSave.IsEnabled &= (rxPack2.SelectedIndex >= 0);
                }
            }
        }

        /// <summary>
        /// Rebuilds the pack pickers whenever the charge-and-fly toggle changes.
        /// </summary>
        protected void OnChargeAndFly(object sender, EventArgs e)
        {
            SetupPacks();
        }

        /// <summary>
        /// A page started as a new flight has editedFlight set only after SaveNewFlight has stored
        /// it. In that case cancel deletes the stored entry through DeleteEntry, which also pops
        /// the page. It then writes batteryCopies back so battery states return to what they were
        /// before.
        /// </summary>
        protected async void OnCancel(object sender, EventArgs e)
        {
            // Set first so the flag holds on both branches, including the delete path.
            cancelClicked = true;
            if ((startedAsNewFlight) && (editedFlight != null))
            {
                DeleteEntry();
                Data.SaveBatteries(batteryCopies);
            }
            else
            {
                await Navigation.PopAsync();
            }
        }

        /// <summary>
        /// Validates only pages started as new flights and writes nothing itself. It sets
        /// saveClicked and pops the page, leaving the write to Save.
        /// </summary>
        protected async void OnSave(object sender, EventArgs e)
        {
            // Check that all packs have been selected and that no packs have been duplicated
            if (startedAsNewFlight)
            {
                if (model.Power == Model.power.Electric)
                {
                    // empty becomes true if any picker in any flight's row has no choice.
                    bool empty = false;
                    for (int flights = 0; flights < fCount; flights++)
                    {
                        for (int i = 0; i < packCount; i++)
                        {
                            empty |= (selectPack[flights, i]).SelectedIndex < 0;
                        }
                    }
                    if (empty)
                    {
                        await DisplayAlert(Data.Translate("Packs"), Data.Translate("ErrSelectAllPacks"), Data.Translate("Ok"));
                        // Returning here keeps the page open with saveClicked unset.
                        return;
                    }
                    else
                    {
                        bool duplicated = false;
                        // The last picker item is treated as None. Its index is taken from the
                        // first picker and used for all of them, so the check relies on every
                        // picker sharing one item list.
                        int lastIndex = selectPack[0, 0].Items.Count - 1;
                        for (int flights = 0; flights < fCount; flights++)
                        {
                            for (int i = 0; i < packCount; i++)
                            {
                                for (int j = i + 1; j < packCount; j++)
                                {
                                    // Compares each pair once within a single flight. With
                                    // packCount 3 the pairs are (0,1), (0,2) and (1,2). The same
                                    // pack chosen for two different flights is not compared.
                                    if (selectPack[flights, i].SelectedIndex == selectPack[flights, j].SelectedIndex)
                                    {
                                        // Allow setting two packs to "None"
                                        if ((selectPack[flights, i].SelectedIndex != lastIndex) ||
                                            (selectPack[flights, j].SelectedIndex != lastIndex))
                                        {
                                            // The pair only counts as a duplicate if at least one
                                            // of the two indexes is not the None item.
                                            duplicated = true;
                                        }
                                    }
                                }
                            }
                        }
                        // Compares indexes rather than names, which holds because both receiver
                        // pickers are compared position by position.
                        if (model.RxPackRequired && model.RxPack2Required && (rxPack.SelectedIndex == rxPack2.SelectedIndex))
                        {
                            duplicated = true;
                        }
                        if (duplicated)
                        {
                            await DisplayAlert(Data.Translate("Packs"), Data.Translate("ErrChargeDuplicate"), Data.Translate("Ok"));
                            return;
                        }
                    }
                }
            }
            // The flag is set before popping so that it is already true when the page is left.
            saveClicked = true;
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Edits are always written. A new flight is written only when flightSave is enabled, which
        /// means the conditions last checked by OnChanged held.
        /// </summary>
        protected void Save()
        {
            if (editedFlight != null)
            {
                UpdateExistingFlight();
                return;
            }
            if (flightSave.IsEnabled)
            {
                SaveNewFlight();
            }
        }

        protected async void OnDelete(object sender, EventArgs e)
        {
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
            {
                DeleteEntry();
            }
        }

        /// <summary>
        /// Removes the first stored flight whose ID matches editedFlight and saves the list. For a
        /// flight or crash, it then rolls back the model totals before popping the page.
        /// editedFlight must not be null here.
        /// </summary>
        protected async void DeleteEntry()
        {
            cancelClicked = true;
            List<Flight> flights = Data.GetFlights();
            for (int i = 0; i < flights.Count; i++)
            {
                if (flights[i].ID == editedFlight.ID)
                {
                    flights.RemoveAt(i);
                    break;
                }
            }

            // Saved before the model update, which needs the list without the deleted entry so it
            // can rebuild the last dates.
            Data.SaveFlights(flights);
            // If we've deleted a flight, recalculate Total Flight Time for the model
            if ((editedFlight.Reason == Flight.LogReason.Crash) || (editedFlight.Reason == Flight.LogReason.Flight))
            {
                UpdateModelFlightInfo(editedFlight.ModelName, flights);
            }
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Takes editedFlight's duration, count, fuel and crash off the first model with the given
        /// name. It then rebuilds the last flight date and last crash date from flights, which must
        /// already exclude the deleted entry. Models are saved even when no name matches.
        /// </summary>
        private void UpdateModelFlightInfo(string modelName, List<Flight> flights)
        {
            List<Model> models = Data.GetModels();
            var mod = from m in models
                where m.Name == modelName
                select m;
            if (mod.Count() > 0)
            {
                // mod is a deferred query, and each ElementAt(0) runs it again. The model objects
                // come from the same models list, so each call returns the same model that is
                // later saved.
                mod.ElementAt(0).TotalFlightTime -= editedFlight.Duration;
                mod.ElementAt(0).FlightCount--;

                if (mod.ElementAt(0).IsWetFuel)
                {
                    mod.ElementAt(0).TotalFuelUsage -= editedFlight.FuelUsed;
                }

                if (editedFlight.Reason == Flight.LogReason.Crash)
                {
                    mod.ElementAt(0).CrashCount--;
                }

                // The remaining flights decide the date, so deleting the latest flight moves the
                // date back to the next newest one.
                UpdateLastFlightDate(mod.ElementAt(0), flights);

                // Update last crash date for the model
                var sortedFlights = from Flight f in flights
                                    where ((f.Reason == Flight.LogReason.Crash) && (f.ModelName == mod.ElementAt(0).Name))
                                    orderby f.Date descending
                                    select f;
                // Sorting is descending, so the first match is the most recent crash left for this
                // model.
                if (sortedFlights.Count() > 0)
                {
                    mod.ElementAt(0).LastCrashDate = sortedFlights.ElementAt(0).Date;
                }
                else
                {
                    // When no crash remains, the model is given the same fixed placeholder date
                    // used elsewhere for "none".
                    mod.ElementAt(0).LastCrashDate = new DateTime(1900, 1, 1);
                }
            }
            Data.SaveModels(models);
        }

        /// <summary>
        /// Rebuilds the model's last flight date from its flights and crashes in the list.
        /// </summary>
        private static void UpdateLastFlightDate(Model model, List<Flight> flights)
        {
            // Counts only Flight and Crash entries, so repair records and other reasons never set
            // the last flight date. With dates sorted newest first, the first match is the latest
            // one.
            var sortedFlights = from Flight f in flights
                where (((f.Reason == Flight.LogReason.Flight) || (f.Reason == Flight.LogReason.Crash)) && (f.ModelName == model.Name))
                orderby f.Date descending
                select f;
            if (sortedFlights.Count() > 0)
            {
                model.LastFlightDate = sortedFlights.ElementAt(0).Date;
            }
            else
            {
                // This placeholder date is stored when the model has no flights or crashes left.
                model.LastFlightDate = new DateTime(1900, 1, 1);
            }
        }

        // Save a new flight
        protected void SaveNewFlight()
        {
            // Creates one record for each of the fCount flights, with IDs continuing from the
            // highest stored ID. Each pass saves flights, options and models, and marks the packs
            // used. A non-numeric duration falls back to zero.
            TimeSpan flightDuration;
            try
            {
                // TimeSpan normalises the seconds. For example, 3 minutes and 75 seconds give
                // 4:15.
                flightDuration = new TimeSpan(0, Convert.ToInt32(durMinutes.Text), Convert.ToInt32(durSeconds.Text));
            }
            catch
            {
                flightDuration = new TimeSpan();
            }

            List<Flight> flights = Data.GetFlights();
            int i = 1;
            if (flights.Count > 0)
            {
                // New IDs continue from the highest existing one. With stored IDs 4 and 9, the
                // first new flight gets 10.
                i = flights.OrderByDescending(l => l.ID).ElementAt(0).ID + 1;
            }

            for (int flightIndex = 0; flightIndex < fCount; flightIndex++)
            {
                Flight flight = new Flight(i);
                if (Data.options.LogTime)
                {
                    flight.Date = date.Date + time.Time;
                }
                else
                {
                    flight.Date = date.Date;
                }
                // If we are repairing a crashed model, add a repair record for that too
                if (AddRepairRecord)
                {
                    // ++i gives the repair record the ID after the flight's, and the i++ at the
                    // end of the loop moves past both. Starting at 10, the flight gets 10, the
                    // repair 11, and the next pass starts at 12. The check runs on every pass, so
                    // each flight gets its own repair record.
                    Flight repairLog = new Flight(++i);
                    repairLog.ModelName = model.Name;
                    repairLog.Reason = Flight.LogReason.Repaired;
                    repairLog.Details = Data.Translate("AutoRepairLog");
                    repairLog.Date = flight.Date;
                    flights.Add(repairLog);
                }
                flight.ModelName = model.Name;
                flight.Duration = flightDuration;
                // Index 0 means a good flight and 1 an aborted one. Every index above 1 is a crash
                // reason. An index of -1 falls through to Aborted.
                if (crashReasonList.SelectedIndex > 1)
                {
                    flight.Reason = Flight.LogReason.Crash;
                    flight.CrashReason = GetCrashReason();
                }
                else
                {
                    flight.Reason = Flight.LogReason.Flight;
                    if (crashReasonList.SelectedIndex == 0)
                    {
                        flight.FlightResult = Flight.FlightType.Good;
                    }
                    else
                    {
                        flight.FlightResult = Flight.FlightType.Aborted;
                    }
                }
                flight.PilotID = GetPilotID();
                flight.Style = ((flightStyle.SelectedIndex < 0) ? String.Empty : (string)(flightStyle.SelectedItem));
                flight.Details = Notes.Text;

                // Rx and Tx packs
                if (model.RxPackRequired)
                {
                    // Indexes straight into the items. OnChanged keeps saving disabled until a
                    // receiver pack is chosen, so a choice exists here.
                    flight.RxPack = rxPack.Items[rxPack.SelectedIndex];
                }
                if (model.RxPack2Required)
                {
                    flight.RxPack2 = rxPack2.Items[rxPack2.SelectedIndex];
                }
                if (transmitters.Count > 0)
                {
                    // Matches the picker text against ListDescription. The matched transmitter's
                    // default pack is marked used once per flight.
                    foreach (Transmitter t in transmitters)
                    {
                        if ((string)txList.SelectedItem == t.ListDescription)
                        {
                            flight.TransmitterID = t.ID;
                            MarkRxTxPacksUsed(t.DefaultPack, flight.Date, model.Name);
                        }
                    }
                }

                // Need to fill in battery and fuel used before saving
                if (model.Power == Model.power.Electric)
                {
                    // Combined packs that have SubBatteries are expanded to their members' names,
                    // so the record lists physical packs. This uses the shared batteries field.
                    flight.Batteries = new List<string>();
                    for (int j = 0; j < packCount; j++)
                    {
                        string batName = (string)(selectPack[flightIndex, j].SelectedItem);
                        foreach (Battery b in from Battery b in batteries
                            where b.Name == batName
                            select b)
                        {
                            if (b.SubBatteries == null)
                            {
                                flight.Batteries.Add(b.Name);
                            }
                            else
                            {
                                foreach (Battery subBat in from Battery sb in batteries
                                                              where b.SubBatteries.Contains(sb.Name)
                                                              select sb)
                                {
                                    flight.Batteries.Add(subBat.Name);
                                }
                            }
                        }
                    }
                }
                else if (model.IsWetFuel)
                {
                    // Each fuel picker step is 10 percent. For example, index 4 gives 40 percent,
                    // and a FuelUsage of 500 gives 500 * 40 / 100 = 200.
                    int percentUsed = selectFuel[flightIndex].SelectedIndex * 10;
                    flight.FuelUsed = model.FuelUsage * percentUsed / 100;
                }

                // Records the model's power type with the flight.
                flight.FuelType = model.Power;

                if (locationPicker.SelectedIndex >= 0)
                {
                    flight.LocationName = locationPicker.Items[locationPicker.SelectedIndex];
                    // Remembered as the default that SetupLocations selects the next time the page
                    // opens.
                    Data.options.LastFlightLocation = flight.LocationName;
                }

                // -100 marks both values as unknown. They stay at -100 when the text is blank or
                // not a number.
                flight.TemperatureC = flight.WindSpeedKPH = -100;
                try
                {
                    if (!String.IsNullOrEmpty(temperature.Text))
                    {
                        // If parsing throws, the catch leaves the flight at -100 and
                        // LastTemperature unchanged. Only blank text resets the remembered value.
                        double tempC = Convert.ToDouble(temperature.Text);
                        Data.options.LastTemperature = flight.TemperatureC = Util.ConvertTempToC(tempC, Data.options.TempUnits);
                    }
                    else
                    {
                        Data.options.LastTemperature = -100;
                    }
                }
                catch
                {
                }
                try
                {
                    // Wind Speed
                    if (!String.IsNullOrEmpty(windSpeed.Text))
                    {
                        double wsKPH = Convert.ToDouble(windSpeed.Text);
                        Data.options.LastWindSpeed = flight.WindSpeedKPH = Util.ConvertSpeedToKPH(wsKPH, Data.options.WSUnits);
                    }
                    else
                    {
                        Data.options.LastWindSpeed = -100;
                    }
                }
                catch
                {
                }

                flights.Add(flight);
                // Points at the last flight saved. OnCancel deletes this entry, so with several
                // flights only the last one is tracked.
                editedFlight = flight;
                // Saved inside the loop, so each pass writes the whole list again, including
                // flights added on earlier passes.
                Data.SaveFlights(flights);
                Data.SaveOptions();

                // Update last used
                List<Model> models = Data.GetModels();

                // Linear search by name. If the loop ends with selIndex equal to models.Count, no
                // model matched and the model updates are skipped.
                int selIndex = 0;
                foreach (Model m in models)
                {
                    if (m.Name == model.Name)
                    {
                        break;
                    }
                    selIndex++;
                }
                if (selIndex < models.Count)
                {
                    models[selIndex].FlightCount++;
                    models[selIndex].TotalFlightTime += flightDuration;

                    if (flight.Date > models[selIndex].LastFlightDate)
                    {
                        models[selIndex].LastFlightDate = flight.Date;
                    }

                    if (crashReasonList.SelectedIndex > 1)
                    {
                        models[selIndex].State = Model.state.Crashed;
                        // The crash date compares date.Date with no time, while LastFlightDate
                        // above uses flight.Date, which may include the time.
                        if (date.Date > models[selIndex].LastCrashDate)
                        {
                            models[selIndex].LastCrashDate = date.Date;
                        }
                        models[selIndex].CrashCount++;
                    }
                    else
                    {
                        // A non-crash entry sets the model back to Working, which clears any
                        // Crashed state.
                        models[selIndex].State = Model.state.Working;
                    }
                    if (models[selIndex].IsWetFuel)
                    {
                        // Uses the same tenths-of-usage formula as the flight record, so the model
                        // total grows by that flight's fuel.
                        int percentUsed = selectFuel[flightIndex].SelectedIndex * 10;
                        models[selIndex].TotalFuelUsage += models[selIndex].FuelUsage * percentUsed / 100;
                    }
                    // Called once per flight, with that flight's duration.
                    UpdateTasks(flightDuration);
                    Data.SaveModels(models);
                }

                if (model.Power == Model.power.Electric)
                {
                    // With charge-and-fly on, the packs are first counted as charged. flyToStorage
                    // decides whether they end in Storage or Empty.
                    MarkPacksUsed(flight.Batteries, flight.Date, chargeAndFly.IsToggled, flyToStorage.IsToggled, model.Name);
                }

                if (model.RxPackRequired)
                {
                    MarkRxTxPacksUsed(flight.RxPack, flight.Date, model.Name);
                }
                if (model.RxPack2Required)
                {
                    MarkRxTxPacksUsed(flight.RxPack2, flight.Date, model.Name);
                }
                i++;
            }
        }

        // Update an existing flight
        protected void UpdateExistingFlight()
        {
            // Finds the stored entry by ID and captures its original duration, fuel and crash
            // state before overwriting its fields. It then applies only the differences to the
            // model totals. Unlike a new flight, pack states and the remembered location,
            // temperature and wind are left alone. ElementAt(0) throws if no entry has
            // editedFlight's ID.
            List<Flight> flights = Data.GetFlights();
            var foundFlights = from Flight f in flights
                where f.ID == editedFlight.ID
                select f;
            // foundFlights is deferred and the loop below changes the entries, so the originals
            // must be read first.
            TimeSpan originalFlightDuration = foundFlights.ElementAt(0).Duration;
            int originalFlightFuelUsed = foundFlights.ElementAt(0).FuelUsed;
            bool originalFlightCrashType = (foundFlights.ElementAt(0).Reason == Flight.LogReason.Crash);

            // If the duration text does not parse, the original duration is kept, unlike a new
            // flight, which falls back to zero.
            TimeSpan flightDuration = originalFlightDuration;
            try
            {
                flightDuration = new TimeSpan(0, Convert.ToInt32(durMinutes.Text), Convert.ToInt32(durSeconds.Text));
            }
            catch
            {
            }

            // Updates every stored entry that carries this ID.
            foreach (Flight f in foundFlights)
            {
                if (Data.options.LogTime)
                {
                    f.Date = date.Date + time.Time;
                }
                else
                {
                    f.Date = date.Date;
                }
                if (crashReasonList.SelectedIndex > 1)
                {
                    f.Reason = Flight.LogReason.Crash;
                    f.CrashReason = GetCrashReason();
                }
                else
                {
                    f.Reason = Flight.LogReason.Flight;
                    if (crashReasonList.SelectedIndex == 0)
                    {
                        f.FlightResult = Flight.FlightType.Good;
                    }
                    else
                    {
                        f.FlightResult = Flight.FlightType.Aborted;
                    }
                }
                f.PilotID = GetPilotID();
                f.Style = ((flightStyle.SelectedIndex < 0) ? String.Empty : (string)(flightStyle.SelectedItem));
                f.Details = Notes.Text;
                f.Duration = flightDuration;

                if (transmitters.Count > 0)
                {
                    foreach (Transmitter t in transmitters)
                    {
                        if ((string)txList.SelectedItem == t.ListDescription)
                        {
                            f.TransmitterID = t.ID;
                        }
                    }
                }

                if (locationPicker.SelectedIndex >= 0)
                {
                    f.LocationName = locationPicker.Items[locationPicker.SelectedIndex];
                }

                if (model.IsWetFuel)
                {
                    // Uses the first fuel picker only. For example, index 4 with FuelUsage 500
                    // gives 4 * 500 / 10 = 200, the same value as the new-flight formula.
                    f.FuelUsed = (selectFuel[0].SelectedIndex * model.FuelUsage / 10);
                }

                f.WindSpeedKPH = f.TemperatureC = -100; // Used to indicate unknown wind speed
                try
                {
                    if (!String.IsNullOrEmpty(temperature.Text))
                    {
                        double tempC = Convert.ToDouble(temperature.Text);
                        f.TemperatureC = Util.ConvertTempToC(tempC, Data.options.TempUnits);
                    }
                }
                catch
                {
                }
                try
                {
                    // Wind Speed
                    if (!String.IsNullOrEmpty(windSpeed.Text))
                    {
                        double wsKPH = Convert.ToDouble(windSpeed.Text);
                        f.WindSpeedKPH = Util.ConvertSpeedToKPH(wsKPH, Data.options.WSUnits);
                    }
                }
                catch
                {
                }
            }
            // Saved before the date rebuild below so that the rebuild sees the edited date and
            // reason.
            Data.SaveFlights(flights);

            // Update flight times
            List<Model> models = Data.GetModels();
            var mdl = from m in models
                where m.Name == model.Name
                select m;
            if (mdl.Count() > 0)
            {
                // Applies only the change. For example, an edit from 5:00 to 6:30 adds 1:30 to the
                // model total.
                mdl.ElementAt(0).TotalFlightTime += (flightDuration - originalFlightDuration);
                bool countCrashes = false;
                // Changing a crash to a flight lowers CrashCount, but never below zero. Changing a
                // flight to a crash raises it. The model's State is not touched either way.
                if (originalFlightCrashType && (foundFlights.ElementAt(0).Reason == Flight.LogReason.Flight))
                {
                    if (mdl.ElementAt(0).CrashCount > 0)
                    {
                        mdl.ElementAt(0).CrashCount--;
                    }
                    countCrashes = true;
                }
                else if (!originalFlightCrashType && (foundFlights.ElementAt(0).Reason == Flight.LogReason.Crash))
                {
                    mdl.ElementAt(0).CrashCount++;
                    countCrashes = true;
                }
                // The entry may have moved to another date.
                UpdateLastFlightDate(mdl.ElementAt(0), flights);
                // The last crash date is rebuilt when the entry is or was a crash, so a crash
                // moved to another date moves it too.
                if (countCrashes || originalFlightCrashType)
                {
                    // Update last crash date for the model
                    var sortedFlights = from Flight f in flights
                                        where (f.Reason == Flight.LogReason.Crash) && (f.ModelName == mdl.ElementAt(0).Name)
                                        orderby f.Date descending
                                        select f;
                    if (sortedFlights.Count() > 0)
                    {
                        mdl.ElementAt(0).LastCrashDate = sortedFlights.ElementAt(0).Date;
                    }
                    else
                    {
                        mdl.ElementAt(0).LastCrashDate = new DateTime(1900, 1, 1);
                    }
                }
            }


            // Update wet fuel usage
            if (model.IsWetFuel)
            {
                // Worked out again with the same formula. If the original was 200 and the new
                // value is 300, the model total grows by 100.
                int fuelUsed = (selectFuel[0].SelectedIndex * model.FuelUsage / 10);
                // mdl is queried again here, so a missing model skips the fuel update.
                if ((fuelUsed != originalFlightFuelUsed) && (mdl.Count() > 0))
                {
                    mdl.ElementAt(0).TotalFuelUsage += (fuelUsed - originalFlightFuelUsed);
                }
            }
            Data.SaveModels(models);
        }

        /// <summary>
        /// Filters the shared batteries: cell count must lie between CellsPerPack and the larger of
        /// that and MaxCellsPerPack, and the pack must not be retired. It must be Full unless
        /// allowEmpty is set, at least minMAH and at most maxMAH (a maxMAH of 0 means no upper
        /// limit), and its ID must be below Data.BatteryLimit. The result is sorted by the chosen
        /// option, reversed for descending order, and then reordered so favourites come first.
        /// Returns null if no batteries load.
        /// </summary>
        List<Battery> GetCompatibleBatteryList(Model m, bool allowEmpty)
        {
            if (batteries == null)
            {
                batteries = Data.GetBatteries();
            }
            if (batteries != null)
            {
                int minCells = m.CellsPerPack;

                // With CellsPerPack 6 and MaxCellsPerPack 0, both limits are 6, so only 6-cell
                // packs pass.
                int maxCells = Math.Max(minCells, m.MaxCellsPerPack);
                var batteriesForModel = from Battery b in batteries
                    where (b.CellCount >= minCells) && (b.CellCount <= maxCells) && !b.Retired &&
                    ((b.ChargeState == Battery.chargeState.Full) | allowEmpty) &&
                    (b.Capacity >= m.minMAH) && ((m.maxMAH == 0) || (b.Capacity <= m.maxMAH)) &&
                    (b.ID < Data.BatteryLimit)
                    select b;

                // Sets Favourite on every stored battery, not just the filtered ones, which
                // changes the shared objects.
                foreach (Battery b in batteries)
                {
                    b.Favourite = m.FavouriteBatteries.Contains(b.Name);
                }

                switch (Data.options.BatterySortOrder)
                {
                case Util.sortOrder.Name:
                    batteriesForModel = from Battery b in batteriesForModel
                            orderby b.Name.ToLower()
                            select b;
                    break;

                case Util.sortOrder.Cells:
                    batteriesForModel = from Battery b in batteriesForModel
                            orderby b.CellCount, b.Capacity
                            select b;
                    break;

                case Util.sortOrder.Capacity:
                    batteriesForModel = from Battery b in batteriesForModel
                            orderby b.Capacity, b.CellCount
                            select b;
                    break;

                case Util.sortOrder.DateLastUsed:
                    batteriesForModel = from Battery b in batteriesForModel
                            orderby b.DateLastUsed
                            select b;
                    break;

                case Util.sortOrder.PurchaseDate:
                    batteriesForModel = from Battery b in batteriesForModel
                            orderby b.PurchaseDate
                            select b;
                    break;

                case Util.sortOrder.ChargeCycles:
                    batteriesForModel = from Battery b in batteriesForModel
                            orderby b.ChargeCount
                            select b;
                    break;

                case Util.sortOrder.Chemistry:
                    batteriesForModel = from Battery b in batteriesForModel
                            orderby b.Chemistry, b.CellCount
                            select b;
                    break;

                case Util.sortOrder.IR:
                    batteriesForModel = from Battery b in batteriesForModel
                            orderby b.LastIR + ((b.LastIR == 0) ? 1000000 : 0)
                            select b;
                    break;

                default:
                    // Any order not listed above sorts by Level.
                    batteriesForModel = from Battery b in batteriesForModel
                            orderby b.Level
                            select b;
                    break;
                }
                if (Data.options.BatterySortAscending == false)
                {
                    // Reverses the sort from the switch. The favourites pass below still puts
                    // favourites first.
                    batteriesForModel = batteriesForModel.Reverse();
                }
                // OrderBy is stable and false sorts before true, so favourites come first. Each
                // group keeps the order from the sort above.
                batteriesForModel = from Battery b in batteriesForModel
                            orderby !b.Favourite
                            select b;

                return batteriesForModel.ToList();
            }
            return null;
        }

        /// <summary>
        /// Returns receiver packs in stored order, with no sorting.
        /// </summary>
        List<Battery> GetCompatibleRxPackList()
        {
            if (batteries == null)
            {
                batteries = Data.GetBatteries();
            }
            if (batteries != null)
            {
                // Only return RxPacks that are not retired, fully or partially charged
                return (from Battery b in batteries
                    where !b.Retired && b.RxPack && ((b.ChargeState == Battery.chargeState.Full) || (b.ChargeState == Battery.chargeState.Partial))
                    select b).ToList();
            }
            return null;
        }

        /// <summary>
        /// Expands combined packs into their members. Each physical pack is counted as charged if
        /// needed, set to Storage or Empty, and stamped with the date, and then all batteries are
        /// saved. Up to two charge records are added: a Full one for packs charged before flying,
        /// and an Empty one for usage.
        /// </summary>
        void MarkPacksUsed(List<string> batteriesUsed, DateTime date, bool addCharge, bool toStorage, string modelName)
        {
            if (batteries == null)
            {
                batteries = Data.GetBatteries();
            }
            List<string> batteriesCharged = new List<string>();
            List<Battery> flattenedBatteries = new List<Battery>();
            foreach (string name in batteriesUsed)
            {
                foreach (Battery b in from Battery b in batteries
                        where b.Name == name
                        select b)
                {
                    if (b.SubBatteries == null)
                    {
                        flattenedBatteries.Add(b);
                    }
                    else
                    {
                        foreach (Battery subBat in from Battery sb in batteries
                                                              where b.SubBatteries.Contains(sb.Name)
                                                              select sb)
                        {
                            flattenedBatteries.Add(subBat);
                        }
                    }
                }
            }
            foreach (Battery b in flattenedBatteries)
            {
                // The caller passes chargeAndFly.IsToggled as addCharge, so this test and the next
                // one follow the same toggle here. Packs that are already Full are not counted
                // again.
                if (addCharge && (b.ChargeState != Battery.chargeState.Full))
                {
                    batteriesCharged.Add(b.Name);
                    b.ChargeCount++;
                }
                if (chargeAndFly.IsToggled && (b.ChargeState != Battery.chargeState.Full))
                {
                    b.DateLastCharged = date;
                }
                // Storage or Empty replaces any earlier state, whatever it was.
                if (toStorage)
                {
                    b.ChargeState = Battery.chargeState.Storage;
                }
                else
                {
                    b.ChargeState = Battery.chargeState.Empty;
                }
                b.DateLastUsed = date;
            }
            Data.SaveBatteries(batteries);
            if (addCharge && (batteriesCharged.Count > 0))
            {
                // Add a charge record for the packs charged before flying
                List<Charge> charges = Data.GetCharges();
                Charge charge = new Charge();
                charge.Batteries = batteriesCharged;
                charge.Date = date;
                // Details uses the page's model field, while FlownModel uses the modelName
                // parameter.
                charge.Details = Data.Translate("ChargeAndFly") + " " + model.Name;
                charge.State = Battery.chargeState.Full;
                charge.FlownModel = modelName;
                charges.Add(charge);
                Data.SaveCharges(charges);
            }
            // Written when an mAh value was entered or when the option to log discharge is set.
            if (!String.IsNullOrEmpty(mAhUsed.Text) || Data.options.LogDischargeWhenFlown)
            {
                // Add a charge record to record usage
                List<Charge> charges = Data.GetCharges();
                Charge charge = new Charge();
                // Lists the names as flown, so combined packs are not expanded here, unlike in the
                // charge record above.
                charge.Batteries = batteriesUsed;
                charge.Date = date;
                charge.Details = Data.Translate("Flown") + " " + model.Name;
                charge.State = Battery.chargeState.Empty;
                charge.FlownModel = modelName;
                if (model?.PackConfiguration == Model.packsConfig.Series)
                {
                    charge.InSeries = true;
                }
                else
                {
                    charge.InSeries = false;
                }
                try
                {
                    // If the text is not a number, the exception is swallowed and mAH keeps
                    // whatever value Charge sets by default.
                    charge.mAH = Convert.ToInt32(mAhUsed.Text);
                }
                catch
                {
                }

                charges.Add(charge);
                Data.SaveCharges(charges);
            }
        }

        /// <summary>
        /// Each use adds to RxFlightCount. The pack becomes Empty, with an alert, when the count
        /// reaches RxFlightsPerCharge, and Partial before that. With RxFlightsPerCharge 3, flights
        /// 1 and 2 leave it Partial and flight 3 empties it. The method is async void and awaits
        /// the alert inside the loop, so callers carry on at once and the batteries are saved only
        /// after the alert closes.
        /// </summary>
        async void MarkRxTxPacksUsed(string batteryUsed, DateTime date, string modelName)
        {
            if (batteries == null)
            {
                batteries = Data.GetBatteries();
            }
            if (batteries != null)
            {
                foreach (Battery b in batteries)
                {
                    if (batteryUsed == b.Name)
                    {
                        b.RxFlightCount++;
                        if (b.RxFlightCount >= b.RxFlightsPerCharge)
                        {
                            b.ChargeState = Battery.chargeState.Empty;
                            await DisplayAlert(Data.Translate("Packs"), Data.Translate("RxPackEmpty"), Data.Translate("Ok"));
                        }
                        else
                        {
                            b.ChargeState = Battery.chargeState.Partial;
                        }
                        b.DateLastUsed = date;
                    }
                }
                Data.SaveBatteries(batteries);
                if (Data.options.LogDischargeWhenFlown)
                {
                    // Add a charge record to record usage
                    List<Charge> charges = Data.GetCharges();
                    Charge charge = new Charge();
                    // Adds to the list that Charge already holds rather than assigning a new one.
                    charge.Batteries.Add(batteryUsed);
                    charge.Date = date;
                    charge.Details = Data.Translate("Flown") + " " + model.Name;
                    charge.State = Battery.chargeState.Partial;
                    charge.FlownModel = modelName;
                    charges.Add(charge);
                    Data.SaveCharges(charges);
                }
            }
        }

        /// <summary>
        /// Rebuilds the location picker as sorted names followed by an Unknown entry and a New
        /// entry. The group is hidden when no locations exist. The last location used is selected
        /// first. If setToLastEntry is true, the last location in the stored list then overrides
        /// that choice.
        /// </summary>
        void SetupLocations(bool setToLastEntry = false)
        {
            locations = Data.GetLocations();
            locationPicker.Items.Clear();

            if (locations.Count == 0)
            {
                locationGroup.IsVisible = false;
                return;
            }
            foreach (Location l in locations.OrderBy(l => l.Name))
            {
                locationPicker.Items.Add(l.Name);
            }
            // The two extra items go last so the stored names keep their sorted positions ahead of
            // them.
            locationPicker.Items.Add(Data.Translate("UnknownLocation"));
            locationPicker.Items.Add(Data.Translate("NewLocation"));

            if (!String.IsNullOrEmpty(Data.options.LastFlightLocation))
            {
                int index = locationPicker.Items.IndexOf(Data.options.LastFlightLocation);
                if (index >= 0)
                {
                    locationPicker.SelectedIndex = index;
                }
            }
            if (setToLastEntry && (locations.Count > 0))
            {
                // Picks the last location in stored order, not the alphabetically last one.
                locationPicker.SelectedItem = locations[locations.Count - 1].Name;
            }
        }

        /// <summary>
        /// Picking the New entry sets newLocationAdded and opens LocationSetupPage with null. Any
        /// other choice does nothing here.
        /// </summary>
        private async void OnLocationChange(object sender, EventArgs e)
        {
            if ((string)locationPicker.SelectedItem == Data.Translate("NewLocation"))
            {
                newLocationAdded = true;
                // "Add New" item added, launch the new location page
                await Navigation.PushAsync(new LocationSetupPage(null));
            }
        }
    }
}
