/*
 * Edits one model record on a form, either a new model or an existing one found again by name in
 * the stored model list. The constructor fills pickers in fixed orders, then loads the model into
 * the controls, mapping enums and counts to picker indexes. Change handlers keep visibility and
 * the save button's state in step with the form. SaveForm copies the controls back into a Model,
 * and SaveData places it in the list, keeps the name unique, renames log entries and persists the
 * list. Leaving the page autosaves unless the edit was saved, cancelled or is invalid, or one of
 * the takingPhoto, setupFavPacks and scanningQRCode flags is set, as when the favourite battery
 * page is pushed on top.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ModelSetupPage : ContentPage
    {
        /// <summary>
        /// True until the first save inserts the model; SaveData then clears it, so later saves
        /// update the inserted entry instead of adding another.
        /// </summary>
        private bool NewModel;
        /// <summary>
        /// Read only by SaveData, where together with NewModel it turns the save into a no-op, so a
        /// new model being deleted is never written.
        /// </summary>
        private bool deleteClicked;
        /// <summary>
        /// When set, OnDisappearing skips the autosave, so edits are dropped on leaving.
        /// </summary>
        private bool cancelClicked;
        /// <summary>
        /// Set while the favourite battery page is pushed on top, so OnDisappearing neither saves
        /// nor drops the tag handler; OnAppearing clears it on return.
        /// </summary>
        private bool setupFavPacks;

        /// <summary>
        /// The model being edited. The constructor replaces it with the stored instance of the same
        /// name, and the first save of a new model replaces it with the inserted instance. Its Name
        /// is the key SaveData searches the list with.
        /// </summary>
        private Model oldModel;

        /// <summary>
        /// Name as it was on entry or last saved; the form may rename the model, and RenameInLogs
        /// needs the old name to find existing log entries.
        /// </summary>
        private string oldModelName;
        /// <summary>
        /// Photo path that SaveForm writes into the model; a null or empty value stores an empty
        /// path.
        /// </summary>
        private string newPhotoPath;

        /// <summary>
        /// Like setupFavPacks, these mark that another activity covers the page, so OnDisappearing
        /// returns early without saving.
        /// </summary>
        private bool takingPhoto;
        private bool scanningQRCode;
        /// <summary>
        /// Set by SaveData so that OnDisappearing doesn't save a second time.
        /// </summary>
        private bool savedData;
        /// <summary>
        /// Degrees; the rotate handlers move it in 90 degree steps and wrap it back when it drops
        /// below 0 or reaches 360.
        /// </summary>
        private double photoRotation;
        /// <summary>
        /// The pickers list 1 to maxPacks and 1S to maxCells, so a picker index is always the count
        /// minus one; stored counts outside these ranges leave the picker unselected.
        /// </summary>
        private const int maxPacks = 8;
        private const int maxCells = 16;
        /// <summary>
        /// The constructor replaces this with an electric model's own list; the same list object is
        /// handed to FavouriteBatteryPage and written back into the model by SaveForm.
        /// </summary>
        private List<string> favBats = new List<string>();
        /// <summary>
        /// Loaded once; its order is the order of the txList entries, followed by a final None
        /// entry that matches no transmitter.
        /// </summary>
        private List<Transmitter> transmitters = Data.GetTransmitters();

        /// <summary>
        /// Pickers are filled before the model is loaded because every selection below is set by
        /// index into those lists.
        /// </summary>
        public ModelSetupPage(bool newModel, Model model)
        {
            InitializeComponent();

            NewModel = newModel;
            oldModel = model;
            if (oldModel != null)
            {
                oldModelName = oldModel.Name;
                // Swaps the passed object for the instance in Data.GetModels() with the same name,
                // or null if none has it; the name is captured first so it is kept either way.
                oldModel = ReloadData(oldModel);
            }
           
            Title = Data.Translate("SetupModels");

            // The order of these items is the index mapping used by the switch below and by
            // SaveForm; adding or reordering an item needs both switches changed to match.
            modelType.Items.Add(Data.Translate("Plane"));
            modelType.Items.Add(Data.Translate("Glider"));
            modelType.Items.Add(Data.Translate("Wing"));
            modelType.Items.Add(Data.Translate("Helicopter"));
            modelType.Items.Add(Data.Translate("Multirotor"));
            modelType.Items.Add(Data.Translate("Jet"));
            modelType.Items.Add(Data.Translate("Car"));
            modelType.Items.Add(Data.Translate("Boat"));
            modelType.Items.Add(Data.Translate("Other"));

            // Index 0 is electric, 1 to 6 are wet fuels and 7 is None; OnPowerChanged and SaveForm
            // rely on these ranges.
            powerType.Items.Add(Data.Translate("Electric"));
            powerType.Items.Add(Data.Translate("Nitro"));
            powerType.Items.Add(Data.Translate("Petrol"));
            powerType.Items.Add(Data.Translate("Kerosene"));
            powerType.Items.Add(Data.Translate("Diesel"));
            powerType.Items.Add(Data.Translate("JetA"));
            powerType.Items.Add(Data.Translate("Benzine"));
            powerType.Items.Add(Data.Translate("None"));
                        
            // Index 0 is series and 1 is parallel; SaveForm treats any other index, including no
            // selection, as series.
            packConfig.Items.Add(Data.Translate("Series"));
            packConfig.Items.Add(Data.Translate("Parallel"));
           

            for (int i = 1; i <= maxPacks; i++)
            {
                electricPacks.Items.Add(Convert.ToString(i));
            }

            for (int i = 1; i <= maxCells; i++)
            {
                // Each entry is the count followed by S, so 6 cells appears as "6S" at index 5 in
                // both cell pickers.
                string cell = i.ToString() + "S";
                electricCells.Items.Add(cell);
                electricMaxCells.Items.Add(cell);
            }

            // wet unit options
            string fuelName = "ml";
            if (Data.options.WetUnits != Options.Units.Metric)
            {
                fuelName = "fl.oz";
            }
            fuelUsageLabel.Text = Data.Translate("FuelCapacity") + " (" + fuelName + "):";
            weightUnits.Text = " (" + Util.WeightUnitsString + ")";

            // Deleting only applies to a model that already exists.
            modelDelete.IsVisible = !NewModel;
            tagGroup.IsVisible = Data.tagsActivated;
            // These follow the switches' default states; for an existing model they are set again
            // once the switches are loaded below.
            rxPackGroup.IsVisible = rxPackRequired.IsToggled;
            rxPack2Group.IsVisible = rxPack2Required.IsToggled;

            qrGroup.IsVisible = Data.options.ShowQRCodeButton;

            // The assignment both shows the transmitter group when any transmitter exists and
            // tests for that; with none, txList stays empty and SaveForm stores transmitter ID 0.
            if (txGroup.IsVisible = transmitters.Count > 0) // we found some transmitters so add these to the list and use a picker to select one
            {
                foreach (Transmitter tx in transmitters)
                {
                    txList.Items.Add(tx.ListDescription);
                }

                txList.Items.Add(Data.Translate("None"));
            }

            // For a new model, photos stay disabled until OnChanged finds the form valid.
            pickPhoto.IsEnabled = !NewModel && MediaPicker.IsCaptureSupported;
            takePhoto.IsEnabled = !NewModel && MediaPicker.IsCaptureSupported;
            // if large text then set explicitly as the default doesn't work for Editor
            if (Data.options.LargeText)
            {
                description.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Editor));
            }

            // With no power type chosen yet, index -1 hides the electric and fuel controls, and
            // the OnChanged call disables save because the name is still empty.
            OnPowerChanged(null, null); // setup initial defaults and check for nulls           

            // Loads the stored values into the controls; each picker index is the inverse of the
            // mapping in SaveForm.
            if (!newModel && model != null)
            {
                modelName.Text = oldModel.Name;
                favourite.IsToggled = oldModel.Favourite;

                switch (oldModel.ModelType)
                {
                    case (Model.type.Plane):
                        modelType.SelectedIndex = 0;
                        break;
                    case (Model.type.Glider):
                        modelType.SelectedIndex = 1;
                        break;
                    case (Model.type.Wing):
                        modelType.SelectedIndex = 2;
                        break;
                    case (Model.type.Heli):
                        modelType.SelectedIndex = 3;
                        break;
                    case (Model.type.Drone):
                        modelType.SelectedIndex = 4;
                        break;
                    case (Model.type.Jet):
                        modelType.SelectedIndex = 5;
                        break;
                    case (Model.type.Car):
                        modelType.SelectedIndex = 6;
                        break;
                    case (Model.type.Boat):
                        modelType.SelectedIndex = 7;
                        break;
                    default:
                        modelType.SelectedIndex = 8;
                        break;
                }

                if (!string.IsNullOrWhiteSpace(oldModel.SubType))
                {
                    modelSubType.Text = oldModel.SubType;
                }

                switch (oldModel.Power)
                {
                    case (Model.power.Electric):
                        {
                            powerType.SelectedIndex = 0;

                            // A count is shown at index count minus one, so 3 packs selects index
                            // 2 ("3"); a count of 0 or above maxPacks leaves the picker
                            // unselected.
                            if (oldModel.PackCount > 0 && oldModel.PackCount <= maxPacks)
                            {
                                electricPacks.SelectedIndex = oldModel.PackCount - 1;
                            }

                            if (oldModel.CellsPerPack > 0 && oldModel.CellsPerPack <= maxCells)
                            {
                                electricCells.SelectedIndex = oldModel.CellsPerPack - 1;
                            }

                            if (oldModel.MaxCellsPerPack > 0 && oldModel.MaxCellsPerPack <= maxCells)
                            {
                                electricMaxCells.SelectedIndex = oldModel.MaxCellsPerPack - 1;
                            }

                            minMAH.Text = oldModel.minMAH.ToString();
                            maxMAH.Text = oldModel.maxMAH.ToString();
                            // Takes the model's own list object, not a copy, so changes made
                            // through favBats reach that list even before a save.
                            favBats = oldModel.FavouriteBatteries;

                            // A configuration that is neither series nor parallel leaves the
                            // picker unselected.
                            if (oldModel.PackConfiguration == Model.packsConfig.Series)
                            {
                                packConfig.SelectedIndex = 0;
                            }
                            else if (oldModel.PackConfiguration == Model.packsConfig.Parallel)
                            {
                                packConfig.SelectedIndex = 1;
                            }
                        }
                        break;
                    case (Model.power.Nitro):
                        powerType.SelectedIndex = 1;
                        break;
                    case (Model.power.Gas):
                        powerType.SelectedIndex = 2;
                        break;
                    case (Model.power.Kerosene):
                        powerType.SelectedIndex = 3;
                        break;
                    case (Model.power.Diesel):
                        powerType.SelectedIndex = 4;
                        break;
                    case (Model.power.JetA):
                        powerType.SelectedIndex = 5;
                        break;
                    case (Model.power.Benzine):
                        powerType.SelectedIndex = 6;
                        break;
                    default:
                        powerType.SelectedIndex = 7;
                        break;
                }

                // Fuel is stored in ml and shown as fl oz with two decimals when wet units aren't
                // metric; only wet-fuel models fill the field.
                if (oldModel.IsWetFuel)
                {
                    if (Data.options.WetUnits == Options.Units.Metric)
                    {
                        fuelUsage.Text = oldModel.FuelUsage.ToString();
                    }
                    else // fluid ounces
                    {
                        fuelUsage.Text = Util.ConvertmlToFlOz(oldModel.FuelUsage, Data.options.WetUnits).ToString("N2");
                    }
                }

                // Minutes include whole hours so nothing is lost: 1 h 5 min 30 s has TotalMinutes
                // 65.5, shown as 65 and 30, and SaveForm rebuilds 65 min 30 s.
                durMinutes.Text = Math.Floor(oldModel.FlightDuration.TotalMinutes).ToString();
                durSeconds.Text = oldModel.FlightDuration.Seconds.ToString();

                // The chained assignment sets the switch and shows the second-pack switch group
                // from the same stored flag.
                rxPack2EnableGroup.IsVisible = rxPackRequired.IsToggled = oldModel.RxPackRequired;
                if (oldModel.RxPackRequired)
                {
                    // The list is rebuilt before selecting because the stored name is looked up by
                    // its position in the rebuilt items. A name no longer listed gives IndexOf -1
                    // and leaves nothing selected; index 0 is the None entry.
                    OnRxPackRequired(null, null);
                    if (!string.IsNullOrEmpty(oldModel.DefaultRxPack))
                    {
                        rxPack.SelectedIndex = rxPack.Items.IndexOf(oldModel.DefaultRxPack);
                    }
                    else
                    {
                        rxPack.SelectedIndex = 0;
                    }

                    rxPack2Required.IsToggled = oldModel.RxPack2Required;
                    if (oldModel.RxPack2Required)
                    {
                        OnRxPack2Required(null, null);
                        if (!string.IsNullOrEmpty(oldModel.DefaultRxPack2))
                        {
                            rxPack2.SelectedIndex = rxPack2.Items.IndexOf(oldModel.DefaultRxPack2);
                        }
                        else
                        {
                            rxPack2.SelectedIndex = 0;
                        }
                    }
                }

                datePurchase.Date = oldModel.PurchaseDate;
                costPurchase.Text = oldModel.Cost.ToString("N2");
                // Weight is stored in grams and shown in the user's units with two decimals.
                weight.Text = Util.ConvertGramToUnits(oldModel.WeightGrams, Data.options.WeightUnits).ToString("N2");
                officialid.Text = oldModel.OfficialID;
                flightCount.Text = oldModel.FlightCount.ToString();
                crashCount.Text = oldModel.CrashCount.ToString();
                totalFlightTime.Text = Util.TimeSpanToString(oldModel.TotalFlightTime);

                if (!string.IsNullOrEmpty(oldModel.PhotoPath))
                {
                    // Setting newPhotoPath here lets a save without photo changes keep the photo;
                    // the delete and rotate buttons appear only when there is a photo.
                    image.Source = newPhotoPath = oldModel.PhotoPath;
                    image.Rotation = photoRotation = oldModel.PhotoRotation;
                    deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
                }

                description.Text = oldModel.Description;
                barcode.Text = oldModel.QRCode;
                tagID.Text = oldModel.TagID;

                // The picker holds descriptions, not IDs, so the match is made on ID and then
                // selected by its description text.
                if (transmitters.Count > 0) // we found some transmitters check to see if we have a match
                {
                    foreach (Transmitter tx in transmitters)
                    {
                        if (oldModel.TransmitterID == tx.ID)
                        {
                            txList.SelectedItem = tx.ListDescription;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on first display and whenever a pushed page is popped. It claims the tag callback,
        /// clears the child-page flags and reruns OnChanged, so the save and favourite-pack buttons
        /// match the current form.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            Data.tempTagCallback = new Data.ProcessTag(OnTagID);
            // The scanner or favourite packs page, if it was open, is closed now.
            scanningQRCode = false;
            setupFavPacks = false;
            OnChanged(null, null);
        }

        /// <summary>
        /// Runs both when the page is left and when another page is pushed over it.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Clears Selected on every battery that Data.GetBatteries returns, whether or not the
            // page is being left for good.
            foreach (Battery bat in Data.GetBatteries())
            {
                bat.Selected = false;
            }

            // Another page covers this one, so the tag handler and unsaved edits are kept until it
            // returns.
            if (takingPhoto || setupFavPacks || scanningQRCode)
            {
                return;
            }
            // The page is left, so its tag handler goes, unless a page below has set its own.
            if (Data.tempTagCallback?.Target == this)
                Data.tempTagCallback = null;

            // autosave on close down if save button is enabled (otherwise as we are leaving we may have decided to cancel our edits)
            if (!savedData && !cancelClicked && modelSave.IsEnabled)
            {                
                SaveData();
            }
        }

        /// <summary>
        /// Called through Data.tempTagCallback with a read tag ID; when IsDuplicateTagID reports
        /// it, the field keeps its value and an alert is shown instead.
        /// </summary>
        public async void OnTagID(string id)
        {
            if (!IsDuplicateTagID(id))
            {
                tagID.Text = id;
            }
            else
            {
                await DisplayAlert("Tag ID:" + id, Data.Translate("TagCodeUsed"), Data.Translate("Ok"));
            }
        }

        /// <summary>
        /// Shared change handler that decides whether the form can be saved. Cells must not exceed
        /// max cells unless max is unset: 6S (index 5) with max 4S (index 3) disables save, while
        /// with neither set -1 &lt;= -1 passes. The check reads the electric pickers even when
        /// another power type is chosen, and favourite packs need a cell count.
        /// </summary>
        void OnChanged(object sender, EventArgs e)
        {
            bool enableSave = modelName.Text?.Length > 0 && modelType.SelectedIndex >= 0 && powerType.SelectedIndex >= 0 &&
                (electricCells.SelectedIndex <= electricMaxCells.SelectedIndex || electricMaxCells.SelectedIndex < 0);

            modelSave.IsEnabled = enableSave;
            pickPhoto.IsEnabled = enableSave && MediaPicker.IsCaptureSupported;
            takePhoto.IsEnabled = enableSave && MediaPicker.IsCaptureSupported;
            favPacks.IsEnabled = electricCells.SelectedIndex >= 0;
        }

        /// <summary>
        /// Index 0 shows the electric grids, and pack configuration shows only for two or more
        /// packs (pack index above 0). Indexes 1 to 6 show fuel, while 7 (None) and -1 show
        /// neither. It ends in OnChanged so the save button follows.
        /// </summary>
        void OnPowerChanged(object sender, EventArgs e)
        {
            electricGrid.IsVisible = electricGrid2.IsVisible = powerType.SelectedIndex == 0;
            packConfig.IsVisible = (powerType.SelectedIndex == 0) && (electricPacks.SelectedIndex > 0);
            
            bool wet = powerType.SelectedIndex >= 1 && powerType.SelectedIndex <= 6;
            fuelUsageLabel.IsVisible = wet;
            fuelUsage.IsVisible = wet;
            OnChanged(sender, e);
        }

        /// <summary>
        /// Rebuilds the first receiver pack picker with None at index 0 followed by the names from
        /// GetCompatibleRxPackList, then refreshes the second. Turning the switch off hides both
        /// pack groups and the second-pack switch but keeps the picker items.
        /// </summary>
        void OnRxPackRequired(object sender, EventArgs e)
        {
            rxPackGroup.IsVisible = rxPackRequired.IsToggled;
            // rxPack2Group is shown here, then set again by OnRxPack2Required from its own switch
            // when the first switch is on.
            rxPack2Group.IsVisible = rxPack2EnableGroup.IsVisible = rxPackRequired.IsToggled;

            if (rxPackRequired.IsToggled)
            {
                List<Battery> batList = GetCompatibleRxPackList();

                rxPack.Items.Clear();
                rxPack.Items.Add(Data.Translate("None"));

                if (batList.Count > 0)
                {
                    foreach (Battery bat in batList)
                    {
                        rxPack.Items.Add(bat.Name);
                    }
                }

                OnRxPack2Required(null, null);
            }
        }

        /// <summary>
        /// Does the same rebuild for the second picker, calling GetCompatibleRxPackList again so
        /// both lists come from the same source.
        /// </summary>
        void OnRxPack2Required(object sender, EventArgs e)
        {
            rxPack2Group.IsVisible = rxPack2Required.IsToggled;

            if (rxPack2Required.IsToggled)
            {
                List<Battery> batList = GetCompatibleRxPackList();

                rxPack2.Items.Clear();
                rxPack2.Items.Add(Data.Translate("None"));

                if (batList.Count > 0)
                {
                    foreach (Battery bat in batList)
                    {
                        rxPack2.Items.Add(bat.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Example: 0 becomes -90, then wraps to 270.
        /// </summary>
        void OnRotLeft(object sender, EventArgs e)
        {         
            photoRotation -= 90;
            if (photoRotation < 0)
            {
                photoRotation += 360;
            }
            image.Rotation = photoRotation;
        }

        /// <summary>
        /// Example: 270 becomes 360, then wraps to 0.
        /// </summary>
        void OnRotRight(object sender, EventArgs e)
        {
            photoRotation += 90;
            if (photoRotation >= 360)
            {
                photoRotation -= 360;
            }
            image.Rotation = photoRotation;
        }

        /// <summary>
        /// The flag is set before the push so that OnDisappearing, which the push triggers, skips
        /// the autosave. SaveForm(null) fills a fresh Model, so the current form reaches the
        /// favourite page without altering the stored list.
        /// </summary>
        protected async void OnSetupFavBatteries(object sender, EventArgs e)
        {
            setupFavPacks = true;
            Model tempModel = SaveForm(null);
            await Navigation.PushAsync(new FavouriteBatteryPage(this.favBats, tempModel));
        }

        /// <summary>
        /// Linear search of Data.GetModels for the first model whose Name equals the given model's;
        /// it returns null for a null argument or when nothing matches.
        /// </summary>
        protected Model ReloadData(Model mod)
        {
            if (mod == null)
            {
                return null;
            }

            foreach (Model m in Data.GetModels())
            {
                if (m.Name == mod.Name)
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the inserted or updated model, or null when nothing is written.
        /// </summary>
        protected Model SaveData()
        {
            // A new model being deleted writes nothing, and savedData stays false.
            if (NewModel && deleteClicked)
            {
                return null; // this forces a not save ie. the new entry should be removed from the model list and not saved - so no changes made
            }

            List<Model> models = Data.GetModels();
            Model retModel = null;

            // The form goes into a fresh Model that is appended; oldModel then points at it so
            // that a later save finds it by name.
            if (NewModel) // just insert
            {
                retModel = SaveForm();
                // EnsureUniqueName is given the list and the model's index in it, here -1 because
                // the model has not been added yet.
                retModel.EnsureUniqueName(models, -1);
                models.Add(retModel);
                NewModel = false; // if we save multiple times then always save as not new (i.e. if the user presses save do don't exit)
                oldModel = retModel;
            }
            else // first check to see if we can find the old model
            {
                // Searches by the name held in oldModel; index stops at the match position, which
                // the update below uses.
                int index = 0;
                bool found = false;
                foreach (Model m in models)
                {
                    if (oldModel.Name == m.Name)
                    {
                        retModel = m;
                        found = true;
                        break;
                    }
                    index++;
                }

                if (found)
                {
                    // SaveForm writes into the existing instance and returns it, so the list slot
                    // keeps the same object, and retModel, set in the loop, is the updated model.
                    models[index] = SaveForm(models[index]);
                    models[index].EnsureUniqueName(models, index);
                    // Renames log entries from the name held on entry or last saved to the possibly
                    // changed name that EnsureUniqueName produced.
                    RenameInLogs(oldModelName, models[index]);
                    oldModelName = models[index].Name;
                }

                else // not found so insert as new model
                {
                    // With no match, the form is added as a new entry; NewModel and oldModel stay
                    // unchanged.
                    retModel = SaveForm();
                    retModel.EnsureUniqueName(models, -1);
                    models.Add(retModel);
                }
            }

            // The whole list is persisted once, after whichever of the three paths ran.
            Data.SaveModels(models);
            savedData = true; // flag that we don't need to save models in the OnDisappearing method
            return retModel;
        }

        /// <summary>
        /// Copies every control into m, or into a new Model when none is given, and returns it. A
        /// field whose text doesn't parse keeps the value m already held, except fuel usage, which
        /// falls back to 0.
        /// </summary>
        private Model SaveForm(Model m = null)
        {            
            if (m == null)
            {
                m = new Model();
            }
            m.Name = modelName.Text;
            m.Favourite = favourite.IsToggled;

            switch (modelType.SelectedIndex)
            {
                case 0:
                    m.ModelType = Model.type.Plane;
                    break;
                case 1:
                    m.ModelType = Model.type.Glider;
                    break;
                case 2:
                    m.ModelType = Model.type.Wing;
                    break;
                case 3:
                    m.ModelType = Model.type.Heli;
                    break;
                case 4:
                    m.ModelType = Model.type.Drone;
                    break;
                case 5:
                    m.ModelType = Model.type.Jet;
                    break;
                case 6:
                    m.ModelType = Model.type.Car;
                    break;
                case 7:
                    m.ModelType = Model.type.Boat;
                    break;
                default:
                    m.ModelType = Model.type.Other;
                    break;
            }

            // Blank or whitespace-only text is stored as an empty sub type.
            if (string.IsNullOrWhiteSpace(modelSubType.Text))
            {
                m.SubType = string.Empty;
            }
            else
            {
                m.SubType = modelSubType.Text;
            }

            // Fuel is stored in whole ml. Metric text must be a whole number, and fl oz text is
            // converted and then truncated by the int cast. A parse failure leaves 0, which the
            // wet power types below still store.
            int fuelUsage = 0;
            try 
            { 
                if (Data.options.WetUnits == Options.Units.Metric)
                {
                    fuelUsage = Convert.ToInt32(this.fuelUsage.Text);
                }
                else // fluid ounces
                {
                    fuelUsage = (int)Util.ConvertFlOzToMl(Convert.ToDouble(this.fuelUsage.Text), Data.options.WetUnits);
                }
            }
            catch
            {
            }

            switch (powerType.SelectedIndex)
            {
                case 0:
                    {
                        m.Power = Model.power.Electric;

                        // Picker indexes are counts minus one, so 4S at index 3 stores 4 cells.
                        // Unselected pickers fall back to one pack, one cell, and max cells equal
                        // to cells.
                        if (electricPacks.SelectedIndex >= 0)
                        {
                            m.PackCount = electricPacks.SelectedIndex + 1;
                        }
                        else
                        {
                            m.PackCount = 1; // just to be safe set to 1 pack
                        }

                        if (electricCells.SelectedIndex >= 0)
                        {
                            m.CellsPerPack = electricCells.SelectedIndex + 1;
                        }
                        else
                        {
                            m.CellsPerPack = 1; // just to be sure set to 1 cell
                        }

                        if (electricMaxCells.SelectedIndex >= 0)
                        {
                            m.MaxCellsPerPack = electricMaxCells.SelectedIndex + 1;
                        }
                        else
                        {
                            m.MaxCellsPerPack = m.CellsPerPack; // set to regular cell value
                        }
                                                
                        // Text that isn't a whole number, including empty text, leaves the
                        // previous mAH values.
                        try 
                        { 
                            m.minMAH = Convert.ToInt32(minMAH.Text);
                        } 
                        catch 
                        { 
                        }

                        try
                        {
                            m.maxMAH = Convert.ToInt32(maxMAH.Text);
                        } 
                        catch 
                        { 
                        }

                        if(packConfig.SelectedIndex == 1)
                        {
                            m.PackConfiguration = Model.packsConfig.Parallel;
                        }
                        else
                        {
                            m.PackConfiguration = Model.packsConfig.Series;
                        }

                        // Only this case writes the pack fields and favourites, and only the wet
                        // cases write FuelUsage; any other field keeps what m held before.
                        m.FavouriteBatteries = favBats;
                        break;
                    }
                case 1:
                    {
                        m.Power = Model.power.Nitro;
                        m.FuelUsage = fuelUsage;
                        break;
                    }
                case 2:
                    {
                        m.Power = Model.power.Gas;
                        m.FuelUsage = fuelUsage;
                        break;
                    }
                case 3:
                    {
                        m.Power = Model.power.Kerosene;
                        m.FuelUsage = fuelUsage;
                        break;
                    }
                case 4:
                    {
                        m.Power = Model.power.Diesel;
                        m.FuelUsage = fuelUsage;
                        break;
                    }
                case 5:
                    {
                        m.Power = Model.power.JetA;
                        m.FuelUsage = fuelUsage;
                        break;
                    }
                case 6:
                    {
                        m.Power = Model.power.Benzine;
                        m.FuelUsage = fuelUsage;
                        break;
                    }
                default:
                    {
                        m.Power = Model.power.None;
                        break;
                    }
            }
                        
            try 
            { 
                // Minutes may exceed 59 because TimeSpan normalizes them: 65 minutes 30 seconds
                // gives 1 h 5 min 30 s. If either box fails to parse, the whole duration keeps its
                // previous value.
                m.FlightDuration = new TimeSpan(0, Convert.ToInt32(durMinutes.Text), Convert.ToInt32(durSeconds.Text));
            } 
            catch 
            { 
            }

            m.RxPackRequired = rxPackRequired.IsToggled;

            // Default pack names are written only when the switch is on; index 0 (None) and -1 (no
            // selection) both store an empty name.
            if (m.RxPackRequired) 
            { 
                if (rxPack.SelectedIndex > 0)
                {
                    m.DefaultRxPack = rxPack.Items[rxPack.SelectedIndex];
                }
                else
                {
                    m.DefaultRxPack = string.Empty;
                }
            }

            // A second pack counts only when the first pack is required too.
            m.RxPack2Required = m.RxPackRequired && rxPack2Required.IsToggled;

            if (m.RxPack2Required) 
            { 
                if (rxPack2.SelectedIndex > 0)
                {
                    m.DefaultRxPack2 = rxPack2.Items[rxPack2.SelectedIndex];
                }
                else
                {
                    m.DefaultRxPack2 = string.Empty;
                }
            }

            m.PurchaseDate = datePurchase.Date;

            try 
            { 
                m.Cost = Convert.ToDouble(costPurchase.Text);
            }
            catch 
            { 
                m.Cost = Util.ParseDouble(costPurchase.Text, m.Cost);
            }
            
            // Math.Round rounds halves to even, so 1234.5 grams is stored as 1234 and 1235.5 as
            // 1236.
            try 
            { 
                // Weight is entered in the user's units and stored as the nearest whole gram.
                m.WeightGrams = (int)Math.Round(Util.ConvertUnitsToGrams(Convert.ToDouble(weight.Text), Data.options.WeightUnits));
            } 
            catch 
            { 
                // Text that doesn't parse keeps the stored weight, given in the user's units.
                m.WeightGrams = (int)Math.Round(Util.ConvertUnitsToGrams(Util.ParseDouble(weight.Text, Util.ConvertGramToUnits(m.WeightGrams, Data.options.WeightUnits)), Data.options.WeightUnits));
            }
            
            m.OfficialID = officialid.Text;

            try 
            { 
                // Flight and crash counts keep their previous values when the text isn't a whole
                // number.
                m.FlightCount = Convert.ToInt32(flightCount.Text);                    
            } 
            catch 
            { 
            }

            try 
            { 
                m.CrashCount = Convert.ToInt32(crashCount.Text);                   
            } 
            catch 
            { 
            }

            // A blank total leaves the stored flight time untouched; otherwise Util.TimeSpanParse
            // reads it.
            string tf = totalFlightTime.Text;
            if (!string.IsNullOrWhiteSpace(tf))
            {
                m.TotalFlightTime = Util.TimeSpanParse(tf);
            }

            if (!string.IsNullOrEmpty(newPhotoPath))
            {
                m.PhotoPath = newPhotoPath;
            }
            else
            {
                m.PhotoPath = string.Empty;
            }

            // Reset to 0 first so that None or no selection stores 0; the selected description is
            // compared with each transmitter's, and the last match wins.
            m.TransmitterID = 0;
            if (transmitters.Count > 0) // we found some transmitters check to see if we have a match
            {
                foreach (Transmitter tx in transmitters)
                {
                    if ((string)txList.SelectedItem == tx.ListDescription)
                    {
                        m.TransmitterID = tx.ID;
                    }
                }
            }

            m.PhotoRotation = photoRotation;
            m.Description = description.Text;
            m.QRCode = barcode.Text;
            m.TagID = tagID.Text;

            return m;
        }
    }
}
