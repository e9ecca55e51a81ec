/*
 * Runs a form page that creates, edits, clones or deletes one battery pack record in the list that
 * Data loads and saves. The constructor fills pickers and fields from the stored pack, OnChanged
 * keeps the Save button in step with the required fields, and SaveForm copies the fields back into
 * a Battery. SaveData is the single place that writes the list; Save, Clone, Delete, the photo
 * handlers and leaving the page by Back all end up calling it. Flags record how the page is being
 * left, so OnDisappearing can skip its automatic save after Cancel or Clone, or while the camera,
 * photo picker or scanner page is on top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BatterySetupPage : ContentPage
    {
        /// <summary>
        /// True until the first SaveData call adds the pack; after that the page treats it as an
        /// existing pack, so a later save updates that record instead of adding a second one.
        /// </summary>
        private bool NewBattery;
        private bool deleteClicked = false;
        private bool cancelClicked = false;
        private bool cloneClicked = false;
        /// <summary>
        /// The stored record being edited, found again by Name; a null here means no stored pack
        /// matches.
        /// </summary>
        private Battery oldBattery;
        /// <summary>
        /// Path of the photo shown on the form; SaveForm writes it to the pack, and an empty value
        /// clears the pack's photo.
        /// </summary>
        private string newPhotoPath;
        /// <summary>
        /// Set while the camera or photo picker is open, because opening them fires OnDisappearing
        /// and that must not autosave.
        /// </summary>
        private bool takingPhoto = false;
        /// <summary>
        /// Set while the scanner page is pushed, for the same reason; OnAppearing and the Cancel
        /// and Save handlers reset it.
        /// </summary>
        private bool scanningQRCode = false;
        /// <summary>
        /// Set by SaveData so OnDisappearing doesn't save a second time after Save.
        /// </summary>
        private bool savedData = false;
        /// <summary>
        /// Photo rotation in degrees, kept to 0, 90, 180 or 270 by the rotate handlers.
        /// </summary>
        private double photoRotation = 0;
        /// <summary>
        /// Picker bounds: index i in the cell picker stands for i+1 cells (1S to 16S), and in the
        /// parallel picker for 1P or 2P.
        /// </summary>
        private const int maxCells = 16;
        private const int maxP = 2;

        /// <summary>
        /// The battery passed in is replaced by the matching stored record, so the form shows what
        /// was saved last even if the caller's copy is older.
        /// </summary>
        public BatterySetupPage(bool newBattery, Battery battery = null)
        {
            InitializeComponent();

            NewBattery = newBattery;
            oldBattery = battery;
            // ReloadData returns null when no stored pack has this name, and then the field
            // filling below is skipped.
            if (oldBattery != null) { oldBattery = ReloadData(oldBattery); }

            Title = Data.Translate("SetupBatteries");

            qrGroup.IsVisible = Data.options.ShowQRCodeButton;
            // The order of these entries has to match the index switch here and the one in
            // SaveForm; inserting an entry anywhere but the end shifts every chemistry that
            // follows it.
            batteryType.Items.Add("LiPo");
            batteryType.Items.Add("LiPo (HV)");
            batteryType.Items.Add("LiFe");
            batteryType.Items.Add("LiIon");
            batteryType.Items.Add("NiMH");
            batteryType.Items.Add("NiCad");
            batteryType.Items.Add("Pb");
            batteryType.Items.Add(Data.Translate("Other"));
            for (int cc = 1; cc <= maxCells; cc++)
            {
                batteryCells.Items.Add(string.Format("{0}S", cc));
            }
            for (int pc = 1; pc <= maxP; pc++)
            {
                batteryParallel.Items.Add(string.Format("{0}P", pc));
            }

            batteryDelete.IsVisible = !newBattery;
            batteryClone.IsVisible = !newBattery;
            tagGroup.IsVisible = Data.tagsActivated;

            if (Data.options.LargeText)
            {
                description.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Editor));
            }

            if (!newBattery && oldBattery != null)
            {
                batteryName.Text = oldBattery.Name;
                // Any chemistry not listed, including Other, selects the last entry at index 7.
                switch (oldBattery.Chemistry)
                {
                    case Battery.chemistry.LiPo:
                        {
                            batteryType.SelectedIndex = 0;
                            break;
                        }
                    case Battery.chemistry.LiPoHV:
                        {
                            batteryType.SelectedIndex = 1;
                            break;
                        }
                    case Battery.chemistry.LiFe:
                        {
                            batteryType.SelectedIndex = 2;
                            break;
                        }
                    case Battery.chemistry.LiIon:
                        {
                            batteryType.SelectedIndex = 3;
                            break;
                        }
                    case Battery.chemistry.NiMH:
                        {
                            batteryType.SelectedIndex = 4;
                            break;
                        }
                    case Battery.chemistry.NiCad:
                        {
                            batteryType.SelectedIndex = 5;
                            break;
                        }
                    case Battery.chemistry.Pb:
                        {
                            batteryType.SelectedIndex = 6;
                            break;
                        }
                    default:
                        {
                            batteryType.SelectedIndex = 7;
                            break;
                        }
                }
                batteryCapacity.Text = oldBattery.Capacity.ToString();
                batteryCDischRating.Text = oldBattery.DischargeRate.ToString();
                batteryChargeRating.Text = oldBattery.ChargeRate.ToString();
                // Counts are stored from 1, picker indexes from 0: a 4-cell pack selects index 3,
                // which shows "4S".
                batteryCells.SelectedIndex = oldBattery.CellCount - 1;
                batteryParallel.SelectedIndex = oldBattery.ParallelCount - 1;
                datePurchase.Date = oldBattery.PurchaseDate;
                costPurchase.Text = oldBattery.Cost.ToString("N2");
                // The stored weight is in grams and is shown in the user's chosen units with two
                // decimals.
                weight.Text = (Util.ConvertGramToUnits(oldBattery.WeightGrams, Data.options.WeightUnits)).ToString("N2");
                chargeCycles.Text = oldBattery.ChargeCount.ToString();
                description.Text = oldBattery.Notes;

                if (!string.IsNullOrEmpty(oldBattery.PhotoPath))
                {
                    // newPhotoPath starts as the stored path, so saving without touching the photo
                    // keeps it.
                    image.Source = newPhotoPath = oldBattery.PhotoPath;
                    image.Rotation = photoRotation = oldBattery.PhotoRotation;
                    rotateImageL.IsVisible = rotateImageR.IsVisible = deletePhoto.IsVisible = true;
                }

                rxPack.IsToggled = oldBattery.RxPack;
                txPack.IsToggled = oldBattery.TxPack;
                flightsPerChargeGrid.IsVisible = (oldBattery.RxPack || oldBattery.TxPack);
                flightsPerCharge.Text = oldBattery.RxFlightsPerCharge.ToString();

                barcode.Text = oldBattery.QRCode;
                tagID.Text = oldBattery.TagID;
            }

            // Called with null arguments to apply the rule that at most one of Rx and Tx can be
            // on, and to set the flights field and Save button for the loaded values.
            OnRxPack(null, null);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Both photo buttons follow capture support; OnSelectPhoto checks the same property
            // again.
            pickPhoto.IsEnabled = MediaPicker.IsCaptureSupported;
            takePhoto.IsEnabled = MediaPicker.IsCaptureSupported;

            // Registers this page's handler for tag reads.
            Data.tempTagCallback = OnTagID;
            // The scanner page, if it was open, is closed now.
            scanningQRCode = false;

            // Recomputes the Save button after returning from the camera, picker or scanner, since
            // those can change the fields.
            OnChanged(null, null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // A pushed camera, picker or scanner page also fires OnDisappearing; saving then would
            // end the edit early.
            if (takingPhoto || scanningQRCode) { return; }

            // Leaving by Back saves automatically, but only when the form would let Save be
            // tapped; Cancel and Clone have set their flags and don't reach this.
            if (!savedData && !cancelClicked && !cloneClicked && batterySave.IsEnabled)
            {
                SaveData();
            }
        }

        /// <summary>
        /// Receives a read tag ID; a tag already used by another pack or by any model is shown in
        /// an alert, and the current tag text stays as it was.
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
                return;
            }
        }

        private void OnRotLeft(object sender, EventArgs e)
        {
            // Steps in quarter turns and wraps into 0 to 359: from 0 a left turn gives -90, which
            // becomes 270.
            photoRotation -= 90;
            if (photoRotation < 0) { photoRotation += 360; }
            image.Rotation = photoRotation;
        }

        private void OnRotRight(object sender, EventArgs e)
        {
            photoRotation += 90;
            // From 270 a right turn gives 360, which wraps to 0.
            if (photoRotation >= 360) { photoRotation -= 360; }
            image.Rotation = photoRotation;
        }

        protected void OnChanged(object sender, EventArgs e)
        {
            // Flights per charge only matters for Rx or Tx packs, so it is hidden for other packs.
            flightsPerChargeGrid.IsVisible = (rxPack.IsToggled || txPack.IsToggled);
            // Save needs a capacity, a chemistry, a cell count and a discharge rating, and also
            // flights per charge when the pack is Rx or Tx; the parallel count, name and other
            // fields may be left empty.
            batterySave.IsEnabled = (
                (batteryCapacity.Text?.Length > 0) &&
                (batteryType.SelectedIndex >= 0) &&
                (batteryCells.SelectedIndex >= 0) &&
                (batteryCDischRating.Text?.Length > 0) &&
                ( !(rxPack.IsToggled || txPack.IsToggled) || (flightsPerCharge.Text?.Length > 0) )
                );
        }

        protected void OnRxPack(System.Object sender, System.EventArgs e)
        {
            // Rx and Tx exclude each other: turning one on turns the other off.
            if (rxPack.IsToggled)
            {
                txPack.IsToggled = false;
            }
            OnChanged(sender, e);
        }

        protected void OnTxPack(System.Object sender, System.EventArgs e)
        {
            if (txPack.IsToggled)
            {
                rxPack.IsToggled = false;
            }
            OnChanged(sender, e);
        }

        protected async void OnScan(System.Object sender, System.EventArgs e)
        {
            if (await Data.GetCameraPermission(this))
            {
                // Set before the scanner page is pushed so that OnDisappearing skips the autosave.
                scanningQRCode = true;
                try
                {
                    // Continuous scanning can report the same code again after the 1000 ms delay;
                    // the gotScan guard below keeps only the first result.
                    MobileBarcodeScanningOptions options = new MobileBarcodeScanningOptions
                    {
                        AutoRotate = true,
                        TryHarder = true,
                        DelayBetweenContinuousScans = 1000
                    };
                    // With the read-only option set, only QR codes are accepted; otherwise the
                    // scanner's default formats apply.
                    if (Data.options.ReadOnlyQRCode)
                    {
                        options.PossibleFormats = new List<ZXing.BarcodeFormat>()
                        {
                            ZXing.BarcodeFormat.QR_CODE,
                        };
                    }

                    bool gotScan = false;
                    ZXingScannerPage scanPage = new ZXingScannerPage(options)
                    {
                        Title = "QR Code"
                    };

                    scanPage.OnScanResult += (result) =>
                    {
                        // Only the first result is handled; later callbacks from the same scan
                        // return at once.
                        if (gotScan) { return; }
                        gotScan = true;

                        scanPage.IsScanning = false;
                        try
                        {
                            // A failed vibration is ignored so it can't stop the code from being
                            // applied.
                            Vibration.Vibrate(TimeSpan.FromMilliseconds(500));
                        }
                        catch { }

                        // The scan callback is not on the UI thread, so the pop and field update
                        // are posted there.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PopAsync();

                            // A scan can hold several codes separated by commas. The first code
                            // not used by another pack is taken, and a code equal to the current
                            // text also wins. With "A,B", if A is used elsewhere and B is not, B
                            // is taken; if both are free, A is taken and stays, because B no
                            // longer equals the text.
                            List<string> codes = result.Text.Split(',').ToList();
                            bool res = false;
                            foreach (string code in codes)
                            {
                                if ((res == false && !IsDuplicateBarcode(code)) || code == barcode.Text)
                                {
                                    res = true;
                                    barcode.Text = code;
                                }
                            }
                            // When every code is used by other packs, the field keeps its old
                            // value and the full scan text is shown in the alert.
                            if (!res)
                            {
                                await DisplayAlert("QR Code:" + result.Text, Data.Translate("QRCodeUsed"), Data.Translate("Ok"));
                                return;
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

        private void OnDeleteBarcode(System.Object sender, System.EventArgs e)
        {
            barcode.Text = string.Empty;
        }

        private void OnDeleteTagID(System.Object sender, System.EventArgs e)
        {
            tagID.Text = string.Empty;
        }

        /// <summary>
        /// Matches by Name, so a pack renamed elsewhere since the caller got it is not found and
        /// null is returned.
        /// </summary>
        protected Battery ReloadData(Battery bat)
        {
            if (bat == null) { return null; }

            List<Battery> batArray = Data.GetBatteries();
            foreach (Battery b in batArray)
            {
                if (b.Name == bat.Name)
                {
                    return b;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the whole battery list once and returns the pack it created or changed, or the
        /// removed one on delete. The photo handlers keep the return value as oldBattery, so after
        /// the first save later calls take the update path.
        /// </summary>
        protected Battery SaveData()
        {
            // A new pack that was deleted before it was ever saved has nothing to remove, so
            // nothing is written and null is returned.
            if (NewBattery && deleteClicked) { return null; } // New but deleted again, therefore ignore

            List<Battery> batArray = Data.GetBatteries();
            Battery b = null;
            if (NewBattery)
            {
                b = SaveForm();
                // The name is made unique against the stored list before the pack is added.
                b.EnsureUniqueName(batArray);
                batArray.Add(b);
                // From here on the page edits the stored record, so a second SaveData updates it
                // rather than adding another.
                NewBattery = false;
                oldBattery = b;
                CheckFilters(b);
            }
            else
            {
                int index = 0;
                bool found = false;
                foreach (Battery bat in batArray)
                {
                    // The record is found by the name it had when loaded; index ends up as its
                    // place in the list when found.
                    if (oldBattery?.Name == bat.Name)
                    {
                        b = bat;
                        found = true;
                        break;
                    }
                    index++;
                }

                if (deleteClicked)
                {
                    if (found)
                    {
                        batArray.Remove(batArray[index]);
                    }
                }
                else if (found && !cloneClicked)
                {
                    string oldName = oldBattery.Name;
                    // SaveForm fills the stored object and returns it, so b still refers to the
                    // updated record. EnsureUniqueName is given this record's index.
                    batArray[index] = SaveForm(batArray[index]);
                    batArray[index].EnsureUniqueName(batArray, index);

                    // Passes the name from before the edit so flights, charges, models and
                    // transmitters that use it can follow a rename.
                    RenameInLogs(oldName, batArray[index]);
                    CheckFilters(batArray[index]);
                }
                else if (cloneClicked && found)
                {
                    // The clone is built from oldBattery, not from the form, and this branch
                    // leaves the original record unchanged, so edits made on the form are not
                    // written.
                    b = new Battery();
                    b.Clone(oldBattery);
                    b.EnsureUniqueName(batArray);
                    batArray.Add(b);
                }
                else
                {
                    // The pack was marked as existing but no stored record matches, so the form is
                    // added as a new pack.
                    b = SaveForm();
                    b.EnsureUniqueName(batArray);
                    batArray.Add(b);
                }
            }

            Data.SaveBatteries(batArray);

            // Set only after the write, so OnDisappearing doesn't save again.
            savedData = true;

            return b;
        }

        private Battery SaveForm(Battery b = null)
        {
            // With no pack passed in, a new one is filled; with a stored pack, it is changed in
            // place and returned.
            if (b == null) { b = new Battery(); }

            // Must mirror the constructor's mapping: index 3 gives LiIon, and index 7 or any other
            // value gives Other.
            switch (batteryType.SelectedIndex)
            {
                case 0:
                    {
                        b.Chemistry = Battery.chemistry.LiPo;
                        break;
                    }
                case 1:
                    {
                        b.Chemistry = Battery.chemistry.LiPoHV;
                        break;
                    }
                case 2:
                    {
                        b.Chemistry = Battery.chemistry.LiFe;
                        break;
                    }
                case 3:
                    {
                        b.Chemistry = Battery.chemistry.LiIon;
                        break;
                    }
                case 4:
                    {
                        b.Chemistry = Battery.chemistry.NiMH;
                        break;
                    }
                case 5:
                    {
                        b.Chemistry = Battery.chemistry.NiCad;
                        break;
                    }
                case 6:
                    {
                        b.Chemistry = Battery.chemistry.Pb;
                        break;
                    }
                default:
                    {
                        b.Chemistry = Battery.chemistry.Other;
                        break;
                    }
            }
            // Text that doesn't parse leaves the previous value: the stored one when editing, the
            // Battery default when new.
            try
            {
                b.Capacity = Convert.ToInt32(batteryCapacity.Text);
            }
            catch
            {
            }

            try
            {
                // The 1 is passed as the value to use when the text doesn't parse.
                b.ChargeRate = Util.ParseDouble(batteryChargeRating.Text, 1);
            }
            catch
            {
            }

            try
            {
                b.DischargeRate = Util.ParseDouble(batteryCDischRating.Text, 1);
            }
            catch
            {
            }

            if (batteryCells.SelectedIndex >= 0)
            {
                // Picker index 3 stores a cell count of 4; with nothing chosen the old count
                // stays.
                b.CellCount = batteryCells.SelectedIndex + 1;
            }

            if (batteryParallel.SelectedIndex >= 0)
            {
                b.ParallelCount = batteryParallel.SelectedIndex + 1;
            }

            if (string.IsNullOrEmpty(batteryName.Text))
            {
                // An empty name field falls back to the pack's default name; SaveData then makes
                // it unique.
                b.Name = b.DefaultName;
            }
            else
            {
                b.Name = batteryName.Text;
            }

            b.RxPack = rxPack.IsToggled;
            b.TxPack = txPack.IsToggled;
            if (b.RxPack || b.TxPack)
            {
                // Flights per charge is read only for Rx or Tx packs; for others the stored value
                // stays.
                try
                {
                    b.RxFlightsPerCharge = Convert.ToInt32(flightsPerCharge.Text);
                }
                catch
                {
                }
            }

            b.PurchaseDate = datePurchase.Date;

            try
            {
                b.Cost = Convert.ToDouble(costPurchase.Text);
            }
            catch
            {
                b.Cost = Util.ParseDouble(costPurchase.Text, b.Cost);
            }

            try
            {
                // The weight is entered in the user's units and stored as the nearest whole gram.
                b.WeightGrams = (int)Math.Round(Util.ConvertUnitsToGrams(Convert.ToDouble(weight.Text), Data.options.WeightUnits));
            }
            catch
            {
                // Text that doesn't parse keeps the stored weight, given in the user's units.
                b.WeightGrams = (int)Math.Round(Util.ConvertUnitsToGrams(Util.ParseDouble(weight.Text, Util.ConvertGramToUnits(b.WeightGrams, Data.options.WeightUnits)), Data.options.WeightUnits));
            }

            try
            {
                b.ChargeCount = Convert.ToInt32(chargeCycles.Text);
            }
            catch
            {
            }

            b.Notes = description.Text;

            b.QRCode = barcode.Text;
            b.TagID = tagID.Text;

            // An empty photo path is stored as string.Empty, so the pack is saved with no photo.
            if (!string.IsNullOrEmpty(newPhotoPath))
            {
                b.PhotoPath = newPhotoPath;
            }
            else
            {
                b.PhotoPath = string.Empty;
            }
            b.PhotoRotation = photoRotation;

            return b;
        }

        /// <summary>
        /// The buttons are turned off so a second tap can't act while the pop is running.
        /// </summary>
        private async void OnCancel(System.Object sender, System.EventArgs e)
        {
            batteryCancel.IsEnabled = batterySave.IsEnabled = batteryDelete.IsEnabled = false;

            scanningQRCode = false;

            // With this set, OnDisappearing won't save, so the form's edits are dropped.
            cancelClicked = true;
            await Navigation.PopAsync();
        }

        private async void OnSave(System.Object sender, System.EventArgs e)
        {
            batteryCancel.IsEnabled = batterySave.IsEnabled = batteryDelete.IsEnabled = false;

            scanningQRCode = false;

            // SaveData sets savedData, so the OnDisappearing that follows the pop won't save
            // again.
            SaveData();
            await Navigation.PopAsync();
        }

        private async void OnClone(System.Object sender, System.EventArgs e)
        {
            // Without the full version or unlock, cloning stops once there are 8 stored packs and
            // the unlock help page opens instead.
            if (!Data.FullVersion && !Data.Unlocked && Data.GetBatteries().Count >= 8)
            {
                await Navigation.PushAsync(new UnlockHelpPage());
                return;
            }

            batteryCancel.IsEnabled = batterySave.IsEnabled = batteryDelete.IsEnabled = false;

            // This flag sends SaveData to its clone branch and also stops OnDisappearing from
            // saving the form.
            cloneClicked = true;
            SaveData();
            await Navigation.PopAsync();
        }

        private async void OnDelete(System.Object sender, System.EventArgs e)
        {
            // Nothing is changed unless the user confirms.
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
            {

                batteryCancel.IsEnabled = batterySave.IsEnabled = batteryDelete.IsEnabled = false;

                // Must be set before SaveData so it removes the record, or adds nothing for a pack
                // that was never saved.
                deleteClicked = true;

                // The photo file is removed only when no other record still points to it. This is
                // checked against the new path first and then the stored path.
                if (!string.IsNullOrEmpty(newPhotoPath))
                {
                    if (!Data.IsPhotoUsed(newPhotoPath))
                    {
                        Data.DeleteFile(newPhotoPath);
                    }
                }
                // The stored path is cleared on the record before the usage check.
                if (oldBattery != null)
                {
                    string storedPhotoPath = oldBattery.PhotoPath;
                    if (!string.IsNullOrEmpty(storedPhotoPath))
                    {
                        oldBattery.PhotoPath = string.Empty;
                        if (!Data.IsPhotoUsed(storedPhotoPath))
                        {
                            Data.DeleteFile(storedPhotoPath);
                        }
                    }
                }

                // Removes the record from the stored list, found by the name it was loaded with.
                SaveData();

                await Navigation.PopAsync();
            }
        }

        private async void OnTakePhoto(System.Object sender, System.EventArgs e)
        {
            // With no capture support, nothing is saved and the camera isn't opened.
            if (!MediaPicker.IsCaptureSupported)
            {
                await DisplayAlert("No Camera", ":( No camera available.", "OK");
                return;
            }

            if (await Data.GetCameraPermission(this))
            {
                // The pack is saved before the camera opens, and from then on it counts as an
                // existing pack. If the app is stopped while the camera is open, the entry still
                // exists, and a later save updates that record rather than adding a second one.
                // The edit goes on, so leaving by Back still saves it.
                oldBattery = SaveData();
                NewBattery = false;
                // Cleared so that leaving by Back after the photo still saves the form.
                savedData = false;

                // Set only while the capture is running, so OnDisappearing skips the autosave
                // during that time.
                takingPhoto = true;
                FileResult photo = await MediaPicker.CapturePhotoAsync();
                takingPhoto = false;
                // Cancelling the camera returns a null result; the form and the current photo stay
                // as they were.
                if (photo == null)
                {
                    return;
                }

                IFiles files = DependencyService.Get<IFiles>();
                // With no IFiles service, the path from MediaPicker is used as it is.
                if (files == null)
                {
                    newPhotoPath = photo.FullPath;
                }
                else
                {
                    // The capture is copied into the cache directory under its own file name. The
                    // using blocks close both streams before the copy is resized.
                    string cachedName = Path.Combine(FileSystem.CacheDirectory, photo.FileName);
                    newPhotoPath = files.GetNewName(cachedName);

                    using (var stream = await photo.OpenReadAsync())
                    using (var newStream = File.OpenWrite(cachedName))
                        await stream.CopyToAsync(newStream);

                    // A resized copy is written to the new name and the cached file is deleted; if
                    // resizing fails, the cached file is moved to the data folder and its new path
                    // is used.
                    if (!files.ResizeImage(cachedName, newPhotoPath))
                    {
                        newPhotoPath = files.MoveFileToDataFolder(cachedName);
                    }
                    else
                    {
                        files.DeleteFile(cachedName);
                    }
                }

                image.Source = newPhotoPath;
                rotateImageL.IsVisible = rotateImageR.IsVisible = deletePhoto.IsVisible = true;
            }
            else
            {
                await DisplayAlert("Permissions Denied", "Unable to take photos.", "OK");
            }
        }

        private async void OnSelectPhoto(System.Object sender, System.EventArgs e)
        {
            if (!MediaPicker.IsCaptureSupported)
            {
                await DisplayAlert("Not supported", ":( Cannot pick photo.", "OK");
                return;
            }

            // The pack is saved before the picker opens, as in OnTakePhoto, so a new pack exists
            // from then on; this path does not ask for camera permission.
            oldBattery = SaveData();
            NewBattery = false;
            savedData = false;

            takingPhoto = true;
            FileResult photo = await MediaPicker.PickPhotoAsync();
            takingPhoto = false;
            if (photo == null)
            {
                return;
            }

            IFiles files = DependencyService.Get<IFiles>();
            if (files == null)
            {
                newPhotoPath = photo.FullPath;
            }
            else
            {
                string picturePath = photo.FullPath;
                // The name is built from the current time and passed to GetNewName, which returns
                // the path used for the resized copy.
                newPhotoPath = files.GetNewName(DateTime.Now.ToString("yyyyMMd-HHmmss") + ".jpg");

                // If resizing fails, the picked file is copied into the data folder as it is.
                if (!files.ResizeImage(picturePath, newPhotoPath))
                {
                    newPhotoPath = files.CopyFileToDataFolder(picturePath);
                }
            }

            image.Source = newPhotoPath;
            rotateImageL.IsVisible = rotateImageR.IsVisible = deletePhoto.IsVisible = true;
        }

        /// <summary>
        /// Only the form is cleared: the next save stores an empty photo path, and the file itself
        /// is not deleted here.
        /// </summary>
        private async void OnDeletePhoto(System.Object sender, System.EventArgs e)
        {
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
            {
                image.Source = null;
                rotateImageL.IsVisible = rotateImageR.IsVisible = deletePhoto.IsVisible = false;
                newPhotoPath = string.Empty;
            }
        }

        /// <summary>
        /// Pack references elsewhere are plain name strings, so a rename must be applied to every
        /// place that stores the name.
        /// </summary>
        private void RenameInLogs(string oldName, Battery newBat)
        {
            // An unchanged name needs no updates.
            if (oldName == newBat.Name) { return; }

            List<Flight> flights = Data.GetFlights();
            if (flights.Count > 0)
            {
                bool changed = false;
                for (int i = 0; i < flights.Count; i++)
                {
                    // Only the first PackCount names of each entry are checked, and every match is
                    // replaced.
                    for (int c = 0; c < flights[i].PackCount; c++)
                    {
                        if (flights[i].Batteries[c] == oldName)
                        {
                            changed = true;
                            flights[i].Batteries[c] = newBat.Name;
                        }
                    }
                }
                // Flights and charges are written only when a name was replaced.
                if (changed) { Data.SaveFlights(flights); }
            }

            List<Charge> charges = Data.GetCharges();
            if (charges.Count > 0)
            {
                bool changed = false;
                for (int i = 0; i < charges.Count; i++)
                {
                    for (int c = 0; c < charges[i].PackCount; c++)
                    {
                        if (charges[i].Batteries[c] == oldName)
                        {
                            changed = true;
                            charges[i].Batteries[c] = newBat.Name;
                        }
                    }
                }
                if (changed) { Data.SaveCharges(charges); }
            }

            // Model default Rx packs are updated only when this pack is an Rx pack; the model list
            // is then saved even if nothing matched.
            if (newBat.RxPack)
            {
                List<Model> models = Data.GetModels();
                foreach (Model m in models)
                {
                    if (m.DefaultRxPack == oldName)
                    {
                        m.DefaultRxPack = newBat.Name;
                    }
                }
                Data.SaveModels(models);
            }

            // Transmitter default packs follow the same rule for Tx packs.
            if (newBat.TxPack)
            {
                List<Transmitter> tx = Data.GetTransmitters();
                foreach (Transmitter t in tx)
                {
                    if (t.DefaultPack == oldName)
                    {
                        t.DefaultPack = newBat.Name;
                    }
                }
                Data.SaveTransmitters(tx);
            }
        }

        /// <summary>
        /// This returns true when another pack has this code. While oldBattery is null, which is
        /// the case for a pack that has not been saved yet, every stored pack is another pack.
        /// </summary>
        private bool IsDuplicateBarcode(string qrcode)
        {
            // The pack being edited is recognised by its Name, so its own code doesn't count as a
            // duplicate.
            List<Battery> batList = Data.GetBatteries();
            foreach (Battery b in batList)
            {
                if (b.QRCode == qrcode)
                {
                    if (oldBattery == null) { return true; }
                    if(b.Name != oldBattery.Name)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Tags are unique across packs and models. While oldBattery is null, every stored pack
        /// counts as another pack.
        /// </summary>
        private bool IsDuplicateTagID(string id)
        {
            // A stored pack with this tag counts as a duplicate unless it has the same name as the
            // pack being edited.
            List<Battery> batList = Data.GetBatteries();
            foreach (Battery b in batList)
            {
                if (b.TagID == id)
                {
                    if (oldBattery == null) { return true; }
                    if (b.Name != oldBattery.Name)
                    {
                        return true;
                    }
                }
            }
            // Models have no exception for this pack: any model with the same tag counts as a
            // duplicate.
            List<Model> modelList = Data.GetModels();
            foreach (Model m in modelList)
            {
                if (m.TagID == id)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
