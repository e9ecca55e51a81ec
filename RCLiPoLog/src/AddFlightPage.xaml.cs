/*
 * Builds a flight log entry for a model. The entry is either new (the constructors taking a repair
 * flag) or an edit of an existing flight (the constructor taking a Flight). Each constructor sets
 * packCount before InitPage, because the per-flight battery picker grid is sized from it. InitPage
 * fills the shared pickers and the weather defaults, SetupPage loads values from the model
 * defaults or the edited flight, and SetupPacks fills the battery or fuel choices for the model's
 * power type. Setup only raises flags; OnAppearing later shows the awaited alerts for them, and
 * OnDisappearing saves only when save was clicked and the save button is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace RCLiPoLog
{
    public partial class AddFlightPage : ContentPage
    {
        Model model;
        /// <summary>
        /// Stored from the constructor argument on the new-flight path; the edit constructor leaves
        /// it false.
        /// </summary>
        bool AddRepairRecord = false;

        /// <summary>
        /// Null for a new flight; SetupPage and SetupPacks branch on this to choose between model
        /// defaults and the stored flight's values.
        /// </summary>
        Flight editedFlight = null;
        bool startedAsNewFlight = false;
        /// <summary>
        /// When set, OnDisappearing returns before any save is attempted.
        /// </summary>
        bool cancelClicked = false;
        bool saveClicked = false;
        bool newLocationAdded = false;
        /// <summary>
        /// Set during setup when pickers find nothing usable; OnAppearing shows one alert for each
        /// flag and then clears it, so each alert appears once per setup.
        /// </summary>
        bool dispNoCompPackMsg = false;
        bool dispNoRxPackMsg = false;

        List<Battery> batteries = null;
        List<Location> locations = null;
        List<Pilot> pilots = null;
        /// <summary>
        /// As a field initializer, this runs before any constructor body, including before
        /// InitializeComponent.
        /// </summary>
        List<Transmitter> transmitters = Data.GetTransmitters();
        List<Battery> batteryCopies = null;

        /// <summary>
        /// Rows index the flight (up to maxFlightCount) and columns index the pack slot
        /// (packCount), e.g. [2,1] is the second pack of flight 3.
        /// </summary>
        Picker[,] selectPack = null;
        /// <summary>
        /// Filled in InitPage from eight page labels, so editing shows at most eight packs.
        /// </summary>
        Label[] usedPack = null;
        Picker[] selectFuel = null;

        double totalPackmAh = 0;
        string batNameAutoAdd = string.Empty;

        /// <summary>
        /// Sets the number of rows in selectPack and selectFuel and the number of choices (1 to 20)
        /// in the flight count picker.
        /// </summary>
        const int maxFlightCount = 20;
        bool updating = false;
        int mAhOrPercentChanged = 0;

        /// <summary>
        /// Default of 1 is overwritten from the model before InitPage builds the arrays.
        /// </summary>
        int packCount = 1;
        int fCount = 1;

        /// <summary>
        /// The two-argument constructor runs first, so the battery name is stored only after setup
        /// finishes; OnAppearing then selects it.
        /// </summary>
        public AddFlightPage(Model m, bool addRepairRecord, string batName) : this(m, addRepairRecord)
        {
            this.batNameAutoAdd = batName;
        }

        public AddFlightPage(Model m, bool addRepairRecord)
        {
            InitializeComponent();

            // Must precede InitPage, which allocates selectPack with this many columns.
            packCount = m.PackCount;
            InitPage();

            this.model = m;

            startedAsNewFlight = true;

            // Create a copy of the batteries in the database.
            batteryCopies = new List<Battery>();
            var batList = Data.GetBatteries();
            foreach (Battery b in batList)
            {
                batteryCopies.Add(new Battery(b));
            }

            this.Title = Data.Translate("Flight");

            packsUsedGroup.IsVisible = false;
            flightDelete.IsVisible = false;

            AddRepairRecord = addRepairRecord;

            SetupPage();
            // Runs the shared change handler once with no sender after all fields are filled, the
            // same handler every picker fires.
            OnChanged(null, null);

            // Overrides any visibility set earlier, so the option alone decides whether the
            // battery section appears for a new flight.
            batUsedGroup.IsVisible = Data.options.LogBatteryOnFlight;
        }

        /// <summary>
        /// Editing path: the model may be null when the flight was reloaded, so the model is found
        /// again by the flight's ModelName.
        /// </summary>
        public AddFlightPage(Model m, Flight f)
        {
            InitializeComponent();

            model = m;
            editedFlight = f;

            //
            // The flight and model have just been restored from the data base.
            // Make sure the model is visible
            //
            if (model == null && f != null)
            {
                // Matches on name only; the first match wins when several models share the name.
                IEnumerable<Model> models = from mm in Data.GetModels() where mm.Name == editedFlight.ModelName select mm;
                if (models.Count() > 0)
                {
                    model = models.ElementAt(0);
                }
                else
                {   // the model is gone, so the flight is shown under its name alone
                    // The placeholder model has only a name, so PackCount and Power come from
                    // Model's defaults.
                    model = new Model { Name = editedFlight.ModelName };
                }
            }

            packCount = model.PackCount;
            InitPage();

            flightDelete.IsVisible = true;
            // Charge-and-fly, storage, pack selection and flight count apply only when logging new
            // flights, so they are hidden while editing.
            chargeAndFlyGroup.IsVisible = false;
            flyToStorageGroup.IsVisible = false;
            packGroup.IsVisible = false;
            flightCount.IsVisible = false;
            // Electric models show the recorded pack names as read-only labels instead of pickers.
            packsUsedGroup.IsVisible = (model.Power == Model.power.Electric);

            SetupPage();
        }

        /// <summary>
        /// Builds every picker the page needs, whatever the model's power type; SetupPacks later
        /// decides which ones to fill and show.
        /// </summary>
        protected void InitPage()
        {
            // Setup the array of battery pickers
            selectPack = new Picker[maxFlightCount, packCount];
            for (int i = 0; i < maxFlightCount; i++)
            {
                for (int j = 0; j < packCount; j++)
                {
                    // Titles are numbered from 1, e.g. row i = 0 reads "Flight 1: " followed by
                    // the translated prompt.
                    selectPack[i, j] = new Picker
                    {
                        Title = Data.Translate("Flight") + " " + (i + 1).ToString() + ": " + Data.Translate("SelectPack"),
                        Style = (Style)Xamarin.Forms.Application.Current.Resources["PickerStyle"],
                        TitleColor = Color.Red
                    };
                    // Battery pickers go through a forwarding handler, while fuel pickers call
                    // OnChanged directly; both end in the same recalculation.
                    selectPack[i, j].SelectedIndexChanged += AddFlightPage_SelectedIndexChanged;
                }
            }

            // Setup the array of fuel usage pickers
            {
                selectFuel = new Picker[maxFlightCount];
                for (int i = 0; i < maxFlightCount; i++)
                {
                    selectFuel[i] = new Picker
                    {
                        Title = Data.Translate("Flight") + " " + (i + 1).ToString() + ": " + Data.Translate("SelectFuelUsed"),
                        Style = (Style)Xamarin.Forms.Application.Current.Resources["PickerStyle"],
                        TitleColor = Color.Red
                    };
                    selectFuel[i].SelectedIndexChanged += OnChanged;
                }
            }

            // Link the series of labels into an array that can be iterated on
            usedPack = new[] { usedPack1, usedPack2, usedPack3, usedPack4, usedPack5, usedPack6, usedPack7, usedPack8 };

            this.Title = Data.Translate("Flight");
            SetupCrashReasonList();
            SetupFlightStyles();
            // Passing false here contrasts with OnAppearing, which calls it with true after a
            // location has been added elsewhere.
            SetupLocations(false);
            SetupTransmitters();

            time.IsVisible = Data.options.LogTime;

            // Show most recent temp and wind speed
            if (Data.options.LastTemperature > -100.0)
            {
                temperature.Text = (Util.ConvertTempFromC(Data.options.LastTemperature, Data.options.TempUnits)).ToString("N1");
            }
            if (Data.options.LastWindSpeed > -100.0)
            {
                windSpeed.Text = Util.ConvertSpeedFromKPH(Data.options.LastWindSpeed, Data.options.WSUnits).ToString("N1");
            }

            // Setup multiple flight options
            flightCount.Items.Clear();
            // Item text "1" sits at index 0, so a selected index n means n + 1 flights.
            for (int i = 1; i <= maxFlightCount; i++)
            {
                flightCount.Items.Add(i.ToString());
            }

            pilots = Data.GetPilots();
            pilot.Items.Clear();
            // With one pilot, that pilot is chosen and the picker is hidden; with two or more, the
            // full list shows and nothing is preselected.
            if (Data.FullVersion || Data.Unlocked)
            {
                foreach (Pilot pl in pilots)
                {
                    pilot.Items.Add(pl.Name);
                }
                if (pilots.Count < 2)
                {
                    pilot.IsVisible = false;
                    if (pilots.Count == 1)
                    {
                        pilot.SelectedIndex = 0;
                        if (!String.IsNullOrEmpty(pilots[0].DefFlightStyle))
                        {
                            // Applies the pilot's default style only when one is set; SetupPage
                            // overwrites it with the stored style when editing.
                            flightStyle.SelectedItem = pilots[0].DefFlightStyle;
                        }
                    }
                }
            }
            else    // Free version without export available so only show the top pilot name in the list if any
            {
                pilot.IsVisible = false;
                if (pilots.Count > 0)
                {
                    // Only the first pilot is offered, and it is auto-selected even when more
                    // exist.
                    pilot.Items.Add(pilots[0].Name);
                    pilot.SelectedIndex = 0;
                    if (!String.IsNullOrEmpty(pilots[0].DefFlightStyle))
                    {
                        flightStyle.SelectedItem = pilots[0].DefFlightStyle;
                    }
                }
            }
        }

        private void AddFlightPage_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Lets every battery picker in the grid share one subscription target; the sender is
            // passed on unchanged.
            OnChanged(sender, e);
        }

        /// <summary>
        /// Async void, so the alerts are awaited in sequence while the base appearance logic has
        /// already run.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            weatherLabel.IsVisible = weatherGrid.IsVisible = Data.options.LogWeather;

            // Registered again each time the page appears, so tag callbacks reach this page while
            // it is in front.
            Data.tempTagCallback = ProcessTag;

            if (Data.options.LargeText)
            {
                Notes.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Editor));
            }

            if (dispNoCompPackMsg)
            {
                dispNoCompPackMsg = false;
                await DisplayAlert(Data.Translate("Packs"), Data.Translate("MsgNoChargedPacks"), Data.Translate("Ok"));
            }

            if (dispNoRxPackMsg)
            {
                dispNoRxPackMsg = false;
                await DisplayAlert(Data.Translate("Packs"), Data.Translate("MsgNoChargedRxPack"), Data.Translate("Ok"));
            }

            if (!string.IsNullOrEmpty(batNameAutoAdd))
            {
                // The auto-add name from the three-argument constructor is tried once; on failure
                // the name is shown in the alert, and either way it is cleared so the attempt does
                // not repeat.
                if (!SelectBattery(batNameAutoAdd, false))
                {
                    await DisplayAlert(batNameAutoAdd, Data.Translate("NotValidBattery"), Data.Translate("Ok"));
                }
                batNameAutoAdd = string.Empty;
            }

            if (newLocationAdded)
            {
                // Reloads locations after returning from another page that added one; the flag is
                // cleared so the reload happens once.
                SetupLocations(true);
                newLocationAdded = false;
            }
        }

        /// <summary>
        /// Saving is tied to the page closing, not to the button press itself.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Only occurs for a brand new flight
            if (cancelClicked)
            {
                return;
            }

            // Save the new or updated flight data
            if (flightSave.IsEnabled && saveClicked)
            {
                Save();
            }
        }

        // Sets up the "Add Flight Data" page
        private void SetupPage()
        {
            modelName.Text = model.Name;

            if (editedFlight == null)
            {
                // Setup flight duration start value
                durMinutes.Text = Math.Floor(model.FlightDuration.TotalMinutes).ToString();
                durSeconds.Text = model.FlightDuration.Seconds.ToString();

                date.Date = DateTime.Now;

                if (Data.options.LogTime)
                {
                    time.Time = DateTime.Now.TimeOfDay;
                }

                chargeAndFly.IsToggled = Data.options.AlwaysEnableChargeAndFly;

                // Setup default transmitter
                if (transmitters.Count > 0 && model.TransmitterID > 0)
                {
                    // The loop does not stop at a match, so if IDs repeat the last match sets the
                    // selection.
                    foreach (Transmitter tx in transmitters)
                    {
                        if (tx.ID == model.TransmitterID)
                        {
                            txList.SelectedItem = tx.ListDescription;
                        }
                    }
                }
            }
            else
            {
                // Setup flight duration start value
                durMinutes.Text = Math.Floor(editedFlight.Duration.TotalMinutes).ToString();
                durSeconds.Text = editedFlight.Duration.Seconds.ToString();

                date.Date = editedFlight.Date;

                if (Data.options.LogTime)
                {
                    time.Time = editedFlight.Date.TimeOfDay;
                }

                Notes.Text = editedFlight.Details;

                if (editedFlight.Reason == Flight.LogReason.Crash)
                {
                    SetCrashReason(editedFlight.CrashReason);
                }
                else
                {
                    // Non-crash flights map to index 0 (good) or 1 (aborted), matching the order
                    // built in SetupCrashReasonList.
                    crashReasonList.SelectedIndex = (editedFlight.FlightResult == Flight.FlightType.Aborted) ? 1 : 0;
                }

                if (editedFlight.PilotID > 0)
                {
                    foreach (Pilot pl in pilots)
                    {
                        if (editedFlight.PilotID == pl.ID)
                        {
                            pilot.SelectedItem = pl.Name;
                        }
                    }
                }

                flightStyle.SelectedItem = editedFlight.Style;

                // Setup location list
                if (!string.IsNullOrEmpty(editedFlight.LocationName))
                {
                    int inx = locationPicker.Items.IndexOf(editedFlight.LocationName);
                    if (inx < 0)
                    {
                        // The editedFlight location is not in the list so add it temporarily
                        locationPicker.Items.Insert(0, editedFlight.LocationName);
                    }

                    // Now set the location picker
                    inx = locationPicker.Items.IndexOf(editedFlight.LocationName);
                    locationPicker.SelectedIndex = inx;
                }

                // Setup transmitter list
                if (transmitters.Count > 0 && editedFlight.TransmitterID > 0)
                {
                    foreach (Transmitter tx in transmitters)
                    {
                        if (tx.ID == editedFlight.TransmitterID)
                        {
                            txList.SelectedItem = tx.ListDescription;
                        }
                    }
                }

                if (editedFlight.TemperatureC > -100)
                {
                    temperature.Text = Util.ConvertTempFromC(editedFlight.TemperatureC, Data.options.TempUnits).ToString("N1");
                }

                if (editedFlight.WindSpeedKPH > -100)
                {
                    windSpeed.Text = Util.ConvertSpeedFromKPH(editedFlight.WindSpeedKPH, Data.options.WSUnits).ToString("N1");
                }

            }

            SetupPacks();

            // Called with no sender to apply the initial flight count to the picker rows.
            OnFlightCountChange(null, null);

            // Setup the Rx battery pack if used by the model (an emmitter like a phone using a battery pack)
            rxPackGroup.IsVisible = false;
            rxPacksUsedGroup.IsVisible = false;
            rxPack2Group.IsVisible = false;
            // Rx packs are separate from the drive packs: a new flight offers compatible packs in
            // pickers, while an edit shows the recorded names as text.
            if (model.RxPackRequired)
            {
                if (editedFlight == null)
                {
                    rxPackGroup.IsVisible = true;
                    List<Battery> bats = GetCompatibleRxPackList();
                    if (bats.Count > 0)
                    {
                        foreach (Battery bat in bats)
                        {
                            rxPack.Items.Add(bat.Name);
                        }
                    }
                    else
                    {
                        dispNoRxPackMsg = true;
                    }
                    if (!string.IsNullOrEmpty(model.DefaultRxPack))
                    {
                        // IndexOf returns -1 when the default pack is not in the compatible list,
                        // which leaves nothing selected and raises the same no-pack alert.
                        rxPack.SelectedIndex = rxPack.Items.IndexOf(model.DefaultRxPack);
                        if (rxPack.SelectedIndex < 0)
                        {
                            dispNoRxPackMsg = true;
                        }
                    }
                }
                else
                {
                    rxPacksUsedGroup.IsVisible = true;
                    usedRxPack.Text = editedFlight.RxPack;
                }
            }
            if (model.RxPack2Required)
            {
                if (editedFlight == null)
                {
                    rxPack2Group.IsVisible = true;
                    List<Battery> bats = GetCompatibleRxPackList();
                    if (bats.Count > 0)
                    {
                        foreach (Battery bat in bats)
                        {
                            rxPack2.Items.Add(bat.Name);
                        }
                    }
                    else
                    {
                        dispNoRxPackMsg = true;
                    }
                    if (!string.IsNullOrEmpty(model.DefaultRxPack2))
                    {
                        rxPack2.SelectedIndex = rxPack2.Items.IndexOf(model.DefaultRxPack2);
                        if (rxPack2.SelectedIndex < 0)
                        {
                            dispNoRxPackMsg = true;
                        }
                    }
                }
                else    // Should not happen because editing a flight does not add a new rx2 pack
                {
                    if (!string.IsNullOrEmpty(editedFlight.RxPack2))
                    {
                        // Appends to the first Rx pack's text, e.g. "RxA & RxB"; this branch runs
                        // only for an edit.
                        usedRxPack.Text = usedRxPack.Text + " & " + editedFlight.RxPack2;
                    }
                }
            }

            temperatureLabel.Text = Data.Translate("Temperature") + "(" + Data.options.TempUnits.ToString() + ")";
            windSpeedLabel.Text = Data.Translate("WindSpeed") + "(" + Util.WSUnitsString + ")";
        }

        /// <summary>
        /// Item order sets the index mapping used by SetCrashReason, GetCrashReason and SetupPage:
        /// 0 good, 1 aborted, 2 to 9 crash kinds.
        /// </summary>
        protected void SetupCrashReasonList()
        {
            crashReasonList.Items.Clear();
            crashReasonList.Items.Add(Data.Translate("StatusGoodFlight"));
            crashReasonList.Items.Add(Data.Translate("StatusAbortedFlight"));
            crashReasonList.Items.Add(Data.Translate("StatusCrashPower"));
            crashReasonList.Items.Add(Data.Translate("StatusCrashDumb"));
            crashReasonList.Items.Add(Data.Translate("StatusCrashExternal"));
            crashReasonList.Items.Add(Data.Translate("StatusCrashMech"));
            crashReasonList.Items.Add(Data.Translate("StatusCrashUnknown"));
            crashReasonList.Items.Add(Data.Translate("StatusCrashOrient"));
            crashReasonList.Items.Add(Data.Translate("StatusCrashRadio"));
            crashReasonList.Items.Add(Data.Translate("StatusCrashTooLow"));
            crashReasonList.SelectedIndex = 0;
        }

        /// <summary>
        /// Any crash type without its own case, including Unknown, selects index 6.
        /// </summary>
        protected void SetCrashReason(Flight.CrashType t)
        {
            switch (t)
            {
                case Flight.CrashType.OutOfPower:
                    crashReasonList.SelectedIndex = 2;
                    break;
                case Flight.CrashType.DumbThumb:
                    crashReasonList.SelectedIndex = 3;
                    break;
                case Flight.CrashType.External:
                    crashReasonList.SelectedIndex = 4;
                    break;
                case Flight.CrashType.Mechanical:
                    crashReasonList.SelectedIndex = 5;
                    break;
                case Flight.CrashType.Orientation:
                    crashReasonList.SelectedIndex = 7;
                    break;
                case Flight.CrashType.RadioProblem:
                    crashReasonList.SelectedIndex = 8;
                    break;
                case Flight.CrashType.TooLow:
                    crashReasonList.SelectedIndex = 9;
                    break;
                default:
                    crashReasonList.SelectedIndex = 6;
                    break;
            }
        }

        /// <summary>
        /// Indexes 0, 1 and 6 all return Unknown, so a caller must check the index itself to tell a
        /// good or aborted flight from an unknown crash.
        /// </summary>
        protected Flight.CrashType GetCrashReason()
        {
            switch (crashReasonList.SelectedIndex)
            {
                case 2:
                    return Flight.CrashType.OutOfPower;
                case 3:
                    return Flight.CrashType.DumbThumb;
                case 4:
                    return Flight.CrashType.External;
                case 5:
                    return Flight.CrashType.Mechanical;
                case 7:
                    return Flight.CrashType.Orientation;
                case 8:
                    return Flight.CrashType.RadioProblem;
                case 9:
                    return Flight.CrashType.TooLow;
                default:
                    return Flight.CrashType.Unknown;
            }
        }

        protected void SetupFlightStyles()
        {
            // The picker is hidden when no styles are defined but is still cleared and refilled.
            flightStyle.IsVisible = Data.options.Styles.Count > 0;

            flightStyle.Items.Clear();

            foreach (FlightStyle fs in Data.options.Styles)
            {
                flightStyle.Items.Add(fs.style);
            }
        }

        protected void SetupPacks()
        {
            if (model.Power == Model.power.Electric)
            {
                fuelGroup.IsVisible = false;

                if (editedFlight == null)
                {
                    // Every one of the 20 rows is filled, not just the chosen flight count, so
                    // changing the count needs no reload.
                    for (int i = 0; i < maxFlightCount; i++)
                    {
                        for (int j = 0; j < packCount; j++)
                        {
                            selectPack[i, j].Items.Clear();
                        }

                        // Fetched once per row, so the same list fills every pack column of that
                        // row.
                        var batList = GetCompatibleBatteryList(model, chargeAndFly.IsToggled);
                        if (batList != null && batList.Count > 0)
                        {
                            foreach (Battery b in batList)
                            {
                                for (int j = 0; j < packCount; j++)
                                {
                                    selectPack[i, j].Items.Add(b.Name);
                                }
                            }
                        }
                        else
                        {
                            // Gets called multiple times but we just want the alert to show once
                            dispNoCompPackMsg = true;
                        }

                        // Add an "unlisted" battery option
                        for (int j = 0; j < packCount; j++)
                        {
                            // Added after the compatible packs, so "unlisted" is always the last
                            // item and is present even when no pack matches.
                            selectPack[i, j].Items.Add(Data.Translate("UnlistedPack"));
                        }
                    }
                }
                else
                {
                    // Capped at eight by the label array; labels beyond packCount are hidden, and
                    // those beyond the recorded batteries keep their old text.
                    for (int i = 0; i < 8; i++)
                    {
                        usedPack[i].IsVisible = packCount > i;
                        if (editedFlight.Batteries.Count > 0 && editedFlight.Batteries.Count > i)
                        {
                            usedPack[i].Text = editedFlight.Batteries[i];
                        }
                    }
                }
            }
            else if (model.IsWetFuel)
            {
                packGroup.IsVisible = false;
                chargeAndFlyGroup.IsVisible = false;
                flyToStorageGroup.IsVisible = false;

                string s = string.Empty;
                switch (Data.options.WetUnits)
                {
                    case Options.Units.Metric:
                        // FuelUsage is in millilitres here, e.g. 500 becomes "0.500L".
                        s = (model.FuelUsage / 1000.0).ToString("F3") + "L";
                        break;
                    case Options.Units.USImperial:
                        s = Util.ConvertmlToGallons(model.FuelUsage, Options.Units.USImperial).ToString("F3") + " gal";
                        break;
                    case Options.Units.UKImperial:
                        s = Util.ConvertmlToGallons(model.FuelUsage, Options.Units.UKImperial).ToString("F3") + " gal";
                        break;
                }
                labelFuel.Text = Data.Translate("FuelUsed") + " (" + string.Format(Data.Translate("PercentOfTank"), s) + ")";

                for (int j = 0; j < maxFlightCount; j++)
                {
                    selectFuel[j].Items.Clear();
                    // Eleven choices, 0% to 100% in steps of 10, so SelectedIndex equals percent /
                    // 10.
                    for (int i = 0; i <= 100; i = i + 10)
                    {
                        selectFuel[j].Items.Add(i.ToString() + "%");
                    }

                    if (editedFlight != null)
                    {
                        // Rounds to the nearest whole percent and then drops to the lower tenth,
                        // e.g. 230 of 500 gives 46 and index 4 (40%).
                        int p = (int)(0.5 + (((100.0 * editedFlight.FuelUsed) / model.FuelUsage)));
                        selectFuel[j].SelectedIndex = p / 10;
                    }
                    else if (Data.options.DefaultFuelUsed > 0)
                    {
                        // Integer division rounds to the nearest ten, e.g. 34 gives 30 and 35
                        // gives 40, capped at 100 (index 10).
                        int p = 10 * ((Data.options.DefaultFuelUsed + 5) / 10);
                        p = Math.Min(100, p);
                        selectFuel[j].SelectedIndex = p / 10;
                    }
                }
            }
            else // dry air
            {
                // Models that are neither electric nor wet fuel log no packs or fuel, so every
                // consumable section is hidden.
                packGroup.IsVisible = false;
                chargeAndFlyGroup.IsVisible = false;
                flyToStorageGroup.IsVisible = false;
                fuelGroup.IsVisible = false;
            }

            // Recalculates once after the pickers are refilled, because filling them may not have
            // raised selection events.
            OnChanged(null, null);
        }
    }
}
