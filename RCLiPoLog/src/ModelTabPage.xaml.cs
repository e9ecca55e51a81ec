/*
 * Shows the user's models as a list, filtered by type, power, retired state and a model limit from
 * Data, then sorted by the picked key with favourites first and retired models last. The sort
 * picker and reverse button store their choice in Data.options and rebuild the list through
 * Refresh, which OnAppearing also calls on every return to the page. The first appearance may run
 * the due-task and backup-reminder dialogs, and without the full version a one-shot timer
 * refreshes the list again a second later. QR scans and NFC tag ids, passed in through callbacks
 * the constructor registers with Data, are matched against model fields to open ModelDetailsPage.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Essentials;
using Xamarin.Forms;

using ZXing.Net.Mobile.Forms;

namespace RCLiPoLog
{
    public partial class ModelTabPage : ContentPage
    {
        /// <summary>
        /// Only handed on to each ModelDetailsPage this page opens.
        /// </summary>
        private readonly MainPage mainPage;
        /// <summary>
        /// Set when a row is tapped; OnAppearing scrolls back to it on return and then clears it.
        /// </summary>
        private Model selectedModel;
        private bool sortAscending = true;
        /// <summary>
        /// Starts true and is cleared on the first OnAppearing, so the task and backup checks run
        /// at most once for each instance of this page.
        /// </summary>
        private bool checkTasksRequired = true;
        /// <summary>
        /// Created only on the first appearance without the full version; see OnAppearing.
        /// </summary>
        private System.Timers.Timer RefreshTimer;
        private bool FirstShowRefresh = true;

        public ModelTabPage(MainPage page)
        {
            InitializeComponent();
            mainPage = page;
            if (Device.RuntimePlatform == Device.iOS) Title = Data.Translate("Models");
            IconImageSource = "Plane";
            // The order these items are added fixes the picker indices that the switch in Refresh
            // relies on: 0 alphabetical through 7 tasks.
            sortOrder.Items.Add(Data.Translate("SortAlphabetical"));
            sortOrder.Items.Add(Data.Translate("SortType"));
            sortOrder.Items.Add(Data.Translate("SortFuelType"));
            sortOrder.Items.Add(Data.Translate("SortRecentFlight"));
            sortOrder.Items.Add(Data.Translate("SortFlightCount"));
            sortOrder.Items.Add(Data.Translate("SortFlightTime"));
            sortOrder.Items.Add(Data.Translate("SortModelCondition"));
            sortOrder.Items.Add(Data.Translate("Tasks"));

            // Assigns rather than adds, so tag events go to the most recently built ModelTabPage.
            Data.modelTagCallback = ProcessTag;
            Data.showNFCPageCallback = DisplayNFCPage;

            // Returning from the filter page raises OnAppearing, which calls Refresh, so filter
            // changes show at once.
            ToolbarItems.Add(new ToolbarItem("Filter", "Filter.png", async () => await Navigation.PushAsync(new ModelFilterPage()), ToolbarItemOrder.Default));
            SizeChanged += ModelTabPage_SizeChanged;
        }

        /// <summary>
        /// Portrait means Height &gt; Width: at 400 wide by 800 high the main stack is vertical and
        /// the buttons run side by side; at 800 by 400 this flips and the sort group is hidden. The
        /// sender and args are unused, so OnAppearing calls it with nulls.
        /// </summary>
        private void ModelTabPage_SizeChanged(object sender, EventArgs e)
        {
            bool OrientationPortrait = Height > Width;
            sortGroup.IsVisible = OrientationPortrait && Data.GetModels().Count > 0;
            mainStack.Orientation = OrientationPortrait ? StackOrientation.Vertical : StackOrientation.Horizontal;
            buttons.Orientation = OrientationPortrait ? StackOrientation.Horizontal : StackOrientation.Vertical;
            buttons.VerticalOptions = OrientationPortrait ? LayoutOptions.Fill : LayoutOptions.Center;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            modelList.HeightRequest = DeviceDisplay.MainDisplayInfo.Height;
            // Only one of the two QR buttons shows, on the side set in the options; Refresh also
            // hides both when there are no models.
            barcodeLeftButton.IsVisible = Data.options.ShowQRCodeButton && !Data.options.QRButtomOnRight;
            barcodeRightButton.IsVisible = Data.options.ShowQRCodeButton && Data.options.QRButtomOnRight;
            // Clears the tag-related values in Data each time the page appears, so a temporary
            // callback or flag set elsewhere does not persist after returning here.
            Data.tempTagCallback = null;
            Data.disableTagCallback = false;
            Data.NFCPageOpen = false;

            sortOrder.SelectedIndex = Data.options.ModelSortOrder;
            sortAscending = Data.options.ModelSortAscending;
            sortReverse.ImageSource = sortAscending ? "Down" : "Up";

            // Refresh runs before the size handler because Refresh shows the sort group whenever
            // models exist, and the size handler must then hide it again in landscape.
            Refresh();
            ModelTabPage_SizeChanged(null, null);

            if (selectedModel != null)
            {
                modelList.ScrollTo(selectedModel, position: ScrollToPosition.Center, animated: true);
                selectedModel = null;
            }

            // check for due tasks if required
            if (checkTasksRequired)
            {
                checkTasksRequired = false;
                if (Data.options.CheckTasksOnStart) CheckTasks();
                if (Data.options.BackupReminder) CheckBackupReminder();
            }

            // AutoReset is false, so the timer fires once, one second after the first appearance.
            if (!Data.FullVersion && FirstShowRefresh)
            {
                FirstShowRefresh = false;
                RefreshTimer = new System.Timers.Timer(1000) { AutoReset = false };
                RefreshTimer.Elapsed += RefreshTimer_Elapsed;
                RefreshTimer.Enabled = true;
            }
        }

        private void RefreshTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Timer events arrive off the UI thread, so the refresh is marshalled to the main
            // thread.
            Device.BeginInvokeOnMainThread(() => Refresh());
        }

        private async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Becomes null if the tapped item is not a Model.
            selectedModel = e.Item as Model;
            await Navigation.PushAsync(new ModelDetailsPage(mainPage, selectedModel));
        }

        protected void OnChangeSortOrder(object sender, EventArgs e)
        {
            Data.options.ModelSortOrder = sortOrder.SelectedIndex;
            Data.SaveOptions();
            Refresh();
        }

        protected void OnReverseSort(object sender, EventArgs e)
        {
            // Flips the direction and stores it in the options in one step, so it survives
            // restarts.
            Data.options.ModelSortAscending = sortAscending = !sortAscending;
            Data.SaveOptions();
            sortReverse.ImageSource = sortAscending ? "Down" : "Up";
            Refresh();
        }

        /// <summary>
        /// Rebuilds the list from the stored models on every call; apart from the list, it only
        /// changes the visibility of the empty message, sort group, QR buttons and log button.
        /// </summary>
        public void Refresh()
        {
            List<Model> listModels = Data.GetModels();

            emptyMessage.IsVisible = listModels.Count == 0;
            sortGroup.IsVisible = listModels.Count > 0;
            barcodeLeftButton.IsVisible = listModels.Count > 0 && Data.options.ShowQRCodeButton && !Data.options.QRButtomOnRight;
            barcodeRightButton.IsVisible = listModels.Count > 0 && Data.options.ShowQRCodeButton && Data.options.QRButtomOnRight;
            LogButton.IsVisible = (listModels.Count > 0) && Data.GetFlights().Count > 0;
            // Models whose ID is at or above this limit are left out; with a limit of 5, only IDs
            // 0 to 4 can appear.
            int limitModels = Data.ModelLimit;
            List<Model.type> enabledModelTypes = GetEnabledModelTypeList();
            List<Model.power> enabledModelPower = GetEnabledModelPowerList();

            // Retired models are kept unless HideRetiredModels is set, and a model must match both
            // an enabled type and an enabled power. Ordering by name first supplies the tie-break
            // for the sort below.
            IOrderedEnumerable<Model> modelQuery = listModels.Where(m => (m.ID < limitModels) && ((m.State != Model.state.Retired) || !Data.options.HideRetiredModels) && enabledModelTypes.Contains(m.ModelType) && enabledModelPower.Contains(m.Power)).OrderBy(m => m.Name);

            // Each case starts a fresh OrderBy, and LINQ's OrderBy is stable, so models with equal
            // keys keep alphabetical order; index 0 or any unmatched index leaves pure name order.
            switch(sortOrder.SelectedIndex)
            {
                case 1: // sort by model type
                    modelQuery = modelQuery.OrderBy(m => m.ModelType).ThenBy(m => m.SubType);
                    break;
                case 2: // sort by fuel type
                    modelQuery = modelQuery.OrderByDescending(m => m.Power);
                    break;
                case 3: // sort by recent flight
                    modelQuery = modelQuery.OrderByDescending(m => m.LastFlightDate);
                    break;
                case 4: // sort by flight count
                    modelQuery = modelQuery.OrderBy(m => m.FlightCount);
                    break;
                case 5: // sort by flight time
                    modelQuery = modelQuery.OrderBy(m => m.TotalFlightTime);
                    break;
                case 6: // sort by condition/state
                    modelQuery = modelQuery.OrderBy(m => m.State);
                    break;
                case 7: // sort by tasks
                    // A null TaskList gives a null key, which sorts before models with zero tasks.
                    modelQuery = modelQuery.OrderBy(m => m.TaskList?.Count);
                    break;
            }
            // Retired go at the end of the list, favourites before the others; a reverse order is
            // applied first, so it keeps them there.
            modelQuery = (sortAscending ? modelQuery : modelQuery.Reverse()).OrderBy(m => m.State == Model.state.Retired).ThenBy(m => !m.Favourite);

            // Clearing the source first makes the list rebind even when items are unchanged; the
            // query is deferred and runs again whenever the list enumerates it.
            modelList.ItemsSource = null;
            modelList.ItemsSource = modelQuery;
        }

        protected async void OnLogAllModels(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new FlightLogTabPage(null));
        }

        /// <summary>
        /// Asks about each elapsed task one dialog at a time, in model then task order. Accept
        /// resets the task's due date and appends a maintenance entry to the flight log; Ignore
        /// leaves the task due, so it is asked again on a later check.
        /// </summary>
        protected async void CheckTasks()
        {
            List<Model> listModels = Data.GetModels();
            bool maintenancePerformed = false;
            foreach (Model m in listModels)
            {
                foreach (ModelTask t in m.TaskList ?? new List<ModelTask>())
                {
                    if (t.HasDueDateElapsed)
                    {
                        if (await DisplayAlert(Data.Translate("TaskRequiresAction"), m.Name + Environment.NewLine + t.text, Data.Translate("Accept"), Data.Translate("Ignore")))
                        {
                            t.ResetDueDate();
                            List<Flight> listFlights = Data.GetFlights();
                            // The new entry's ID is the current flight count; with 12 logged
                            // flights it gets 12.
                            Flight f = new Flight(listFlights.Count);
                            f.Date = DateTime.Now;
                            f.Reason = Flight.LogReason.Maintenance;
                            f.ModelName = m.Name;
                            f.Details = t.text;
                            listFlights.Add(f);
                            // Flights are saved after each accepted task, but models only once at
                            // the end, since the reset due dates live in listModels.
                            Data.SaveFlights(listFlights);
                            maintenancePerformed = true;
                        }
                    }
                }
            }
            if (maintenancePerformed)
            {
                Data.SaveModels(listModels);
                Refresh();
            }
        }

        /// <summary>
        /// The day threshold is checked before the flight threshold, so when both are reached only
        /// the days message is shown. Choosing "NoWarnings" turns the reminder off and saves the
        /// options.
        /// </summary>
        private async void CheckBackupReminder()
        {
            int flightCount = Data.LoadFlightList().Count - Data.options.BackupLastFlightCount;
            // Days counts whole days only: 29 days and 23 hours gives 29.
            int daysSinceBackup = (DateTime.Now - Data.options.LastBackup).Days;
            bool RemindBackup = false;
            string backupMessage = "";

            if (daysSinceBackup >= Data.options.ReminderAfterDays)
            {
                RemindBackup = true;
                backupMessage = string.Format(Data.Translate("BackupDays"), daysSinceBackup);
            }
            else if (flightCount >= Data.options.ReminderFlightCount)
            {
                RemindBackup = true;
                backupMessage = string.Format(Data.Translate("BackupFlights"), flightCount);
            }

            if (RemindBackup)
            {
                if (await DisplayAlert(Data.Translate("RemindBackups"), backupMessage, Data.Translate("Ok"), Data.Translate("NoWarnings")))
                {
                    await Navigation.PushAsync(new DropboxPage());
                }
                else
                {
                    Data.options.BackupReminder = false;
                    Data.SaveOptions();
                }
            }
        }

        /// <summary>
        /// With every type option off the list is empty, so Refresh shows no rows while the empty
        /// message stays hidden because stored models still exist.
        /// </summary>
        private List<Model.type> GetEnabledModelTypeList()
        {
            List<Model.type> enabledModelTypes = new List<Model.type>();
            if (Data.options.ModelShowPlanes) enabledModelTypes.Add(Model.type.Plane);
            if (Data.options.ModelShowHelis) enabledModelTypes.Add(Model.type.Heli);
            if (Data.options.ModelShowDrones) enabledModelTypes.Add(Model.type.Drone);
            if (Data.options.ModelShowGlider) enabledModelTypes.Add(Model.type.Glider);
            if (Data.options.ModelShowWings) enabledModelTypes.Add(Model.type.Wing);
            if (Data.options.ModelShowJets) enabledModelTypes.Add(Model.type.Jet);
            if (Data.options.ModelShowCars) enabledModelTypes.Add(Model.type.Car);
            if (Data.options.ModelShowBoats) enabledModelTypes.Add(Model.type.Boat);
            if (Data.options.ModelShowOther) enabledModelTypes.Add(Model.type.Other);
            return enabledModelTypes;
        }

        private List<Model.power> GetEnabledModelPowerList()
        {
            List<Model.power> enabledModelPower = new List<Model.power>();
            if (Data.options.ModelShowElectric) enabledModelPower.Add(Model.power.Electric);
            if (Data.options.ModelShowNitro) enabledModelPower.Add(Model.power.Nitro);
            if (Data.options.ModelShowGas) enabledModelPower.Add(Model.power.Gas);
            if (Data.options.ModelShowKerosene) enabledModelPower.Add(Model.power.Kerosene);
            if (Data.options.ModelShowDiesel) enabledModelPower.Add(Model.power.Diesel);
            if (Data.options.ModelShowJetA) enabledModelPower.Add(Model.power.JetA);
            if (Data.options.ModelShowBenzine) enabledModelPower.Add(Model.power.Benzine);
            if (Data.options.ModelShowNone) enabledModelPower.Add(Model.power.None);

            return enabledModelPower;
        }

        protected async void OnScan(object sender, EventArgs e)
        {
            if (await Data.GetCameraPermission(this))
            {
                try
                {
                    var options = new ZXing.Mobile.MobileBarcodeScanningOptions
                    {
                        AutoRotate = true,
                        TryHarder = true,
                        DelayBetweenContinuousScans = 1000 //in milliseconds
                    };

                    // Without ReadOnlyQRCode, PossibleFormats is left unset, so the scanner keeps
                    // its default set of barcode formats.
                    if (Data.options.ReadOnlyQRCode) options.PossibleFormats = new List<ZXing.BarcodeFormat>
                    {
                        ZXing.BarcodeFormat.QR_CODE
                    };

                    bool gotScan = false;
                    var scanPage = new ZXingScannerPage(options) { Title = "QR Code" };
                    // The flag ignores results that arrive after the first one before scanning has
                    // actually stopped.
                    scanPage.OnScanResult += (result) =>
                    {
                        // Stop analysis until we navigate away so we don't keep processing more scans
                        if (gotScan) return;

                        gotScan = true; // disable further processing
                        scanPage.IsScanning = false; // stop further scanning
                        try
                        {
                            Vibration.Vibrate(TimeSpan.FromMilliseconds(500));
                        }
                        catch
                        {
                            // Probably on the Simulator
                        }

                        // Pop the page and display the result
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PopAsync();  // pop scanner so can open model details
                            // "A,B" is looked up as "A" and "B"; nothing is trimmed, so "A, B"
                            // looks up " B". Each code that matches opens its model's details and
                            // each one that does not shows an alert.
                            List<string> barcodes = result.Text.Split(',').ToList();    // allow multiple strings separated by commas
                            foreach (string barcode in barcodes)
                            {
                                string modelName = GetModelFromBarcode(barcode);
                                if (modelName != null)
                                {
                                    List<Model> listModels = Data.GetModels();
                                    foreach (Model m in listModels)
                                    {
                                        if (m.Name == modelName)
                                        {
                                            // A details page is pushed for every model carrying
                                            // that name.
                                            await Navigation.PushAsync(new ModelDetailsPage(mainPage, m));
                                        }
                                    }
                                }
                                else
                                    await DisplayAlert("QR Code:" + barcode, Data.Translate("QRNotFound"), Data.Translate("Ok"));
                            }
                        });
                    };

                    await Navigation.PushAsync(scanPage);
                }
                catch
                {

                }
            }
            else
            {
                await DisplayAlert("Permissions Denied", "Unable to use camera.", "OK");
            }
        }

        /// <summary>
        /// Returns the name of the first model whose QRCode equals the scanned text exactly, or
        /// null when none does; callers then look the model up again by name.
        /// </summary>
        protected static string GetModelFromBarcode(string qrcode)
        {
            List<Model> listModels = Data.GetModels();
            foreach (Model m in listModels)
                if (m.QRCode == qrcode) return m.Name;
            return null;
        }

        protected static string GetModelFromTag(string id)
        {
            List<Model> listModels = Data.GetModels();
            foreach (Model m in listModels)
                if (m.TagID == id) return m.Name;
            return null;
        }

        /// <summary>
        /// Receives tag ids through Data.modelTagCallback, resolves them to a model name and opens
        /// that model's details, skipping the push when the top page already shows that model.
        /// </summary>
        public async void ProcessTag(string id)
        {
            string modelName = GetModelFromTag(id);
            if (modelName != null)
            {
                List<Model> listModels = Data.GetModels();
                foreach (Model m in listModels)
                {
                    if (m.Name == modelName)
                    {
                        bool valid = true;
                        // The top page is the last entry of the navigation stack.
                        int pageIndex = Navigation.NavigationStack.Count - 1;
                        // Matched by type name, then cast to read which model it shows.
                        if (Navigation.NavigationStack[pageIndex].GetType().Name == "ModelDetailsPage")
                        { // check we aren't already on the model's details page
                            valid = ((ModelDetailsPage)Navigation.NavigationStack[pageIndex]).ModelName != m.Name;
                        }

                        if (valid)
                        {
                            await Navigation.PushAsync(new ModelDetailsPage(mainPage, m));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Registered as Data.showNFCPageCallback in the constructor; pushes the help page with the
        /// given tag id.
        /// </summary>
        public async void DisplayNFCPage(string tagID)
        {
            await Navigation.PushAsync(new NFCHelpPage(tagID));
        }
    }
}
