/*
 * Edits a battery made of two to eight other packs wired in series or parallel, either a new one
 * (null argument) or a stored one. The constructor fills eight pickers from the stored single
 * packs and loads any existing values, and OnChanged keeps the Save button and the chain of
 * pickers in step with each other. SaveForm copies the form into a Battery and derives capacity
 * and cell counts from the chosen packs, and SaveData merges that into a freshly loaded list and
 * stores it. Leaving the page saves automatically unless Cancel or Delete was pressed, the form is
 * invalid, or the camera, photo picker or scanner page is covering it, which the takingPhoto and
 * scanningQRCode flags mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace RCLiPoLog
{
    [XamlCompilationAttribute(XamlCompilationOptions.Compile)]
    public partial class MultiBatterySetupPage : ContentPage
    {
        /// <summary>
        /// The eight pack pickers in order; each lists "None" at index 0, so a real pack has an
        /// index of 1 or more.
        /// </summary>
        Picker[] selectPack;
        /// <summary>
        /// Stored batteries loaded once in the constructor; they feed the picker names and
        /// SaveForm's capacity lookup, while SaveData and the duplicate checks load a fresh list.
        /// </summary>
        List<Battery> batteries;
        /// <summary>
        /// Set by Cancel and Delete so that OnDisappearing does not save on the way out.
        /// </summary>
        bool cancelClicked = false;
        bool deleteClicked = false;
        /// <summary>
        /// Set once SaveData stores the list, so leaving after Save does not store it twice.
        /// </summary>
        bool savedData = false;
        /// <summary>
        /// Null means the photo was not changed; an empty string means it was removed.
        /// </summary>
        string newPhotoPath = null;
        /// <summary>
        /// While either flag is true, OnDisappearing returns early, because opening the camera,
        /// photo picker or scanner page makes this page disappear without the user leaving it.
        /// </summary>
        bool takingPhoto = false;
        bool scanningQRCode = false;
        /// <summary>
        /// Degrees, kept at 0, 90, 180 or 270 by the rotate buttons.
        /// </summary>
        double photoRotation = 0;

        Battery oldBattery;    // if NULL, creating a new battery.
        /// <summary>
        /// Chooses SaveData's branch; it turns false once the form has been captured into
        /// oldBattery, so a later save does not add the pack twice.
        /// </summary>
        bool NewBattery;

        public MultiBatterySetupPage(Battery bat)
        {
            InitializeComponent();
            Title = Data.Translate("SetupBatteries");

            oldBattery = bat;
            NewBattery = (bat == null);

            tagGroup.IsVisible = Data.tagsActivated;

            if (Data.options.LargeText)
                description.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Editor));

            batteries = Data.GetBatteries();
            // The order matters: OnChanged shows each picker from the third on only when the one
            // before it holds a pack.
            selectPack = new Picker[] { Pack1, Pack2, Pack3, Pack4, Pack5, Pack6, Pack7, Pack8 };

            configuration.Items.Clear();
            configuration.Items.Add("Series");
            configuration.Items.Add("Parallel");

            SetupBatteryLists();

            if (oldBattery != null)
            {
                int i = 0;
                batteryName.Text = oldBattery.Name;

                // Sub-batteries beyond the eighth have no picker and are dropped from the form.
                foreach (string s in oldBattery.SubBatteries)
                {
                    if (i < selectPack.Count())
                    {
                        selectPack[i++].SelectedItem = s;
                    }
                }

                // Index 1 is "Parallel" and 0 is "Series", matching the order added above.
                if (oldBattery.SubsInParallel)
                    configuration.SelectedIndex = 1;
                else
                    configuration.SelectedIndex = 0;

                datePurchase.Date = oldBattery.PurchaseDate;
                costPurchase.Text = oldBattery.Cost.ToString("N2");
                description.Text = oldBattery.Notes;

                if (!string.IsNullOrEmpty(oldBattery.PhotoPath))
                {
                    image.Source = oldBattery.PhotoPath;
                    image.Rotation = photoRotation = oldBattery.PhotoRotation;
                    rotateImageL.IsVisible = true;
                    rotateImageR.IsVisible = true;
                    deletePhoto.IsVisible = true;
                }

                barcode.Text = oldBattery.QRCode;
                tagID.Text = oldBattery.TagID;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            pickPhoto.IsEnabled = MediaPicker.IsCaptureSupported;
            takePhoto.IsEnabled = MediaPicker.IsCaptureSupported;

            // Scanned tag IDs are routed to OnTagID while this page is shown.
            Data.tempTagCallback = new Data.ProcessTag(OnTagID);
            // The scanner page, if it was open, is closed now.
            scanningQRCode = false;

            // Refreshes the Save button and picker visibility for the values loaded in the
            // constructor or changed while away.
            OnChanged(null, null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if (takingPhoto || scanningQRCode)
                return;

            if (!savedData)
            {
                // An invalid form, with fewer than two packs or no configuration, is dropped
                // without saving.
                if (!cancelClicked && batterySave.IsEnabled)
                {
                    SaveData();
                }
            }
        }

        protected void OnChanged(object sender, EventArgs e)
        {
            // Save needs real packs in the first two pickers and a chosen configuration; "None" at
            // index 0 does not count.
            batterySave.IsEnabled = (Pack1.SelectedIndex > 0 && Pack2.SelectedIndex > 0 && configuration.SelectedIndex >= 0);

            // Choosing "None" clears the picker to no selection, so index 0 never stays selected.
            foreach(var p in selectPack)
            {
                if (p.SelectedIndex == 0)
                    p.SelectedIndex = -1;
            }

            // Walks from the eighth picker down to the third; each is shown only while the one
            // before it holds a pack, so packs are added one at a time. The first two pickers are
            // not touched here.
            for (int i = selectPack.Count()-1; i > 1; i--)
            {
                selectPack[i].IsVisible = selectPack[i - 1].SelectedIndex >= 1;
            }
        }

        protected async void OnCancel(object sender, EventArgs e)
        {
            cancelClicked = true;
            await Navigation.PopAsync();
        }

        protected async void OnSave(object sender, EventArgs e)
        {
            // Disabled first so a second tap cannot start another save while the page is closing;
            // OnDisappearing then finds savedData set and does not save again.
            batteryCancel.IsEnabled = batterySave.IsEnabled = batteryDelete.IsEnabled = false;

            scanningQRCode = false;

            SaveData();
            await Navigation.PopAsync();
        }

        protected async void OnDelete(object sender, EventArgs e)
        {
            // cancelClicked stops OnDisappearing from saving the deleted pack back.
            cancelClicked = true;
            deleteClicked = true;

            // oldBattery is null only for a new pack whose form was never captured, so there is
            // nothing stored to remove.
            if (oldBattery != null)
            {
                batteries.Remove(oldBattery);
                Data.SaveBatteries(batteries);
            }

            await Navigation.PopAsync();
        }

        protected void SetupBatteryLists()
        {
            // Packs with IsMultiPack or RxPack set are left out, so a multi-pack cannot contain
            // another multi-pack.
            var names = from n in batteries
                        where n.IsMultiPack == false && n.RxPack == false
                        select n.Name;

            foreach (var pack in selectPack)
            {
                pack.Items.Clear();
                // Index 0 is the "None" entry that OnChanged turns into no selection.
                pack.Items.Add("None");

                foreach (string b in names)
                {
                    pack.Items.Add(b);
                }
            }
        }

        protected Battery SaveData()
        {
            // A new pack that was deleted has nothing to store.
            if (NewBattery && deleteClicked)
                return null;

            // Works on a freshly loaded list rather than the constructor's copy, so entries stored
            // elsewhere since then are kept.
            List<Battery> allBatteries = Data.GetBatteries();
            Battery newBattery = null;

            if (NewBattery)
            {
                newBattery = SaveForm(null);

                // A new pack has no index in the list yet, so -1 is passed; the update below
                // passes the entry's own index.
                newBattery.EnsureUniqueName(allBatteries, -1);
                allBatteries.Add(newBattery);

                // From here on, later calls take the update branch and find this pack by name.
                NewBattery = false;
                oldBattery = newBattery;
            }
            else
            {
                int i = 0;
                bool found = false;

                // The stored entry is matched by the name oldBattery had when the page opened or
                // the form was last captured; a name changed in the form only takes effect through
                // SaveForm.
                foreach (Battery b in allBatteries)
                {
                    if (oldBattery.Name == b.Name)
                    {
                        newBattery = b;
                        found = true;
                        break;
                    }
                    i++;
                }

                if (deleteClicked)
                {
                    if (found)
                    {
                        allBatteries.Remove(allBatteries[i]);
                    }
                }
                else
                {
                    if (found)
                    {
                        allBatteries[i] = SaveForm(allBatteries[i]);
                        allBatteries[i].EnsureUniqueName(allBatteries, i);
                    }
                    else
                    {
                        // No stored entry has that name, as for a new pack whose form was captured
                        // by a photo button, so it is added as new.
                        newBattery = SaveForm(null);

                        newBattery.EnsureUniqueName(allBatteries, -1);
                        allBatteries.Add(newBattery);
                    }
                }
            }

            Data.SaveBatteries(allBatteries);
            savedData = true;
            // Returns the battery that was found or added, or null when a new pack was deleted.
            return newBattery;
        }

        protected Battery SaveForm(Battery b = null)
        {
            if (b == null)
                b = new Battery();

            // Sub-battery names are rebuilt from scratch on every call, as are the derived totals
            // below.
            if (b.SubBatteries == null)
                b.SubBatteries = new List<string>();
            else
                b.SubBatteries.Clear();

            b.SubsInParallel = (configuration.SelectedIndex == 1);
            b.CellCount = 0;
            b.ParallelCount = 0;
            b.Capacity = 0;

            // Only the packs shown count: a hidden picker may still hold a choice.
            foreach (Picker pack in selectPack)
            {
                if (pack.IsVisible && pack.SelectedIndex > 0)
                {
                    string batName = (string)pack.SelectedItem;
                    b.SubBatteries.Add(batName);

                    var matchingPacks = from s in batteries
                                 where s.Name == batName
                                 select s;

                    // Parallel packs add capacity and parallel strings while the cell count is
                    // taken from the pack; series packs add cells while capacity and parallel
                    // count are taken from the pack, so the last pack's value wins. Example: two
                    // 3-cell 1P 2200 mAh packs give 4400 mAh, 3 cells, 2P in parallel, and 2200
                    // mAh, 6 cells, 1P in series.
                    foreach(Battery bat in matchingPacks)
                    {
                        if (b.SubsInParallel)
                        {
                            b.Capacity += bat.Capacity;
                            b.CellCount = bat.CellCount;
                            b.ParallelCount += bat.ParallelCount;
                        }
                        else
                        {
                            b.Capacity = bat.Capacity;
                            b.CellCount += bat.CellCount;
                            b.ParallelCount = bat.ParallelCount;
                        }
                    }
                }
            }

            b.PurchaseDate = datePurchase.Date;

            try
            {
                b.Cost = Convert.ToDouble(costPurchase.Text);
            }
            catch { }

            b.Notes = description.Text;

            b.QRCode = barcode.Text;
            b.TagID = tagID.Text;

            // A null path means no new photo, so the stored photo is kept. OnDeletePhoto sets an
            // empty string instead, which clears PhotoPath.
            if (newPhotoPath != null)
            {
                b.PhotoPath = newPhotoPath;
            }

            b.PhotoRotation = photoRotation;

            // An empty name field falls back to the battery's DefaultName.
            if (!string.IsNullOrEmpty(batteryName.Text))
                b.Name = batteryName.Text;
            else
                b.Name = b.DefaultName;

            return b;
        }

        private void OnRotLeft(object sender, EventArgs e)
        {
            photoRotation -= 90;
            // Wraps into the 0 to 270 range: 0 minus 90 gives 270.
            if (photoRotation < 0)
                photoRotation += 360;
            image.Rotation = photoRotation;
        }

        private void OnRotRight(object sender, EventArgs e)
        {
            photoRotation += 90;
            // Wraps 270 plus 90 back to 0.
            if (photoRotation >= 360)
                photoRotation -= 360;
            image.Rotation = photoRotation;
        }
        private async void OnTakePhoto(object sender, EventArgs e)
        {
            if (!MediaPicker.IsCaptureSupported)
            {
                await DisplayAlert("No Camera", ":( No camera available.", "OK");
                return;
            }

            if (await Data.GetCameraPermission(this))
            {
                // Need to save current picture if no permissions given.
                // An existing pack keeps oldBattery, the stored entry that Save and Delete find.
                if (NewBattery)
                {
                    // The new pack's form is captured into oldBattery but not stored; SaveData
                    // then takes its update branch, finds no entry with that name and adds it.
                    oldBattery = SaveForm(null);
                    oldBattery.EnsureUniqueName(batteries, -1);
                    NewBattery = false;
                }

                // Marks the camera as open so OnDisappearing does not save while it covers the
                // page.
                takingPhoto = true;

                var photo = await MediaPicker.CapturePhotoAsync();

                takingPhoto = false;

                if (photo != null)
                {
                    IFiles files = DependencyService.Get<IFiles>();

                    if (files == null)
                    {
                        // Without a platform file service the photo is used from where it lies.
                        newPhotoPath = photo.FullPath;
                    }
                    else
                    {
                        // The captured stream is copied into the cache under the photo's own file
                        // name and resized into the path from GetNewName; if resizing fails the
                        // cache copy is moved instead, otherwise it is deleted.
                        string originalPath = Path.Combine(FileSystem.CacheDirectory, photo.FileName);

                        newPhotoPath = files.GetNewName(originalPath);

                        using (var stream = await photo.OpenReadAsync())
                        using (var newStream = File.OpenWrite(originalPath))
                            await stream.CopyToAsync(newStream);

                        if (!files.ResizeImage(originalPath, newPhotoPath))
                        {
                            // Can't resize... just move file to new location.
                            newPhotoPath = files.MoveFileToDataFolder(originalPath);
                        }
                        else
                        {
                            files.DeleteFile(originalPath);
                        }
                    }

                    image.Source = newPhotoPath;
                    rotateImageL.IsVisible = true;
                    rotateImageR.IsVisible = true;
                    deletePhoto.IsVisible = true;
                }

                return;
            }
            await DisplayAlert("Permissions Denied", "Unable to take photos.", "OK");
        }

        private async void OnSelectPhoto(object sender, EventArgs e)
        {
            if (!MediaPicker.IsCaptureSupported)
            {
                await DisplayAlert("Not supported", ":( Cannot pick photo.", "OK");
                return;
            }

            if (NewBattery)
            { 
                oldBattery = SaveForm(null);
                oldBattery.EnsureUniqueName(batteries, -1);
                NewBattery = false;
            }

            // Marks the picker as open so OnDisappearing does not save while it covers the page.
            takingPhoto = true;

            var photo = await MediaPicker.PickPhotoAsync();

            takingPhoto = false;

            if (photo != null)
            {
                IFiles files = DependencyService.Get<IFiles>();

                if (files == null)
                {
                    newPhotoPath = photo.FullPath;
                }
                else
                {
                    string originalPath = photo.FullPath;
                    // A picked photo gets a timestamp name; on a failed resize it is copied, not
                    // moved, so the picked original is left in place.
                    newPhotoPath = files.GetNewName(DateTime.Now.ToString("yyyyMMd-HHmmss") + ".jpg");

                    if (!files.ResizeImage(originalPath, newPhotoPath))
                    {
                        // Can't resize... just copy file to new location.
                        newPhotoPath = files.CopyFileToDataFolder(originalPath);
                    }
                }

                image.Source = newPhotoPath;
                rotateImageL.IsVisible = true;
                rotateImageR.IsVisible = true;
                deletePhoto.IsVisible = true;
            }
        }

        private async void OnDeletePhoto(object sender, EventArgs e)
        {
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
            {
                image.Source = null;
                rotateImageL.IsVisible = rotateImageR.IsVisible = deletePhoto.IsVisible = false;
                // Empty rather than null, so SaveForm clears the stored path; no file is deleted
                // here.
                newPhotoPath = string.Empty;
            }
        }

        protected async void OnScan(object sender, EventArgs e)
        {
            if (await Data.GetCameraPermission(this))
            {
                scanningQRCode = true;

                try
                {
                    var scanningOptions = new MobileBarcodeScanningOptions
                    {
                        AutoRotate = true,
                        TryHarder = true,
                        DelayBetweenContinuousScans = 1000,
                    };

                    // With ReadOnlyQRCode set only QR codes are accepted; otherwise the scanner's
                    // default formats apply.
                    if (Data.options.ReadOnlyQRCode)
                        scanningOptions.PossibleFormats = new List<ZXing.BarcodeFormat>() { ZXing.BarcodeFormat.QR_CODE };

                    bool gotScan = false;

                    var scanPage = new ZXingScannerPage(scanningOptions);
                    scanPage.Title = "QR Code";

                    scanPage.OnScanResult += (result) =>
                    {
                        // Results can keep arriving while scanning continues, so only the first is
                        // used.
                        if (gotScan)
                            return;

                        gotScan = true;

                        scanPage.IsScanning = false;

                        try
                        {
                            // Vibration can throw where it is not supported, and the scan result
                            // should still be applied.
                            Vibration.Vibrate(new TimeSpan(0, 0, 0, 0, 500));
                        }
                        catch { }

                        // Closing the scanner and setting the barcode field are UI work, so they
                        // run on the main thread.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PopAsync();

                            // A code may hold several comma-separated values; the first not used
                            // by another battery is taken, and a value equal to the current
                            // barcode also counts as found. Example: for "A,B" with A used by
                            // another battery, B is set.
                            List<string> barcodes = result.Text.Split(',').ToList();

                            bool unusedCodeFound = false;

                            foreach (string item in barcodes)
                            {
                                if ((IsDuplicateBarcode(item) == false && !unusedCodeFound) || item == barcode.Text)
                                {
                                    unusedCodeFound = true;
                                    barcode.Text = item;
                                }
                            }

                            // Every value belongs to another battery, so the barcode field is left
                            // unchanged.
                            if (!unusedCodeFound)
                            {
                                await DisplayAlert("QR Code:" + result.Text, Data.Translate("QRCodeUsed"), Data.Translate("Ok"));
                            }
                        });
                    };

                    // PushAsync returns once the scanner page is shown, not when the scan
                    // finishes, so OnAppearing clears the flag.
                    await this.Navigation.PushAsync(scanPage);
                }
                catch { }

                return;
            }

            await DisplayAlert("Permissions Denied", "Unable to use camera.", "OK");
        }

        private void OnDeleteBarcode(object sender, EventArgs e)
        {
            barcode.Text = string.Empty;
        }

        private void OnDeleteTagID(object sender, EventArgs e)
        {
            tagID.Text = string.Empty;
        }

        public async void OnTagID(string id)
        {
            // An ID already used by another battery or by any model is refused with an alert and
            // the field is kept.
            if (IsDuplicateTagID(id) == false)
            {
                tagID.Text = id;
                return;
            }

            await DisplayAlert("Tag ID:" + id, Data.Translate("TagCodeUsed"), Data.Translate("Ok"));
        }

        private bool IsDuplicateBarcode(string qrcode)
        {
            // Loads the stored list afresh, so packs saved since the page opened are checked too.
            var batteries = Data.GetBatteries();

            // Avoid current names.
            foreach (Battery bat in batteries)
            {
                if (bat.QRCode == qrcode)
                {
                    // Until the form is captured, oldBattery is null for a new battery, so every
                    // stored pack is another one.
                    if (oldBattery == null || bat.Name != oldBattery.Name)    // avoid all but this one's name.
                        return true;
                }
            }
            return false;
        }

        private bool IsDuplicateTagID(string id)
        {
            var batteries = Data.GetBatteries();

            // Avoid current names.
            foreach (Battery bat in batteries)
            {
                if (bat.TagID == id)
                {
                    if (oldBattery == null || bat.Name != oldBattery.Name)    // avoid all but this one's name.
                        return true;
                }
            }

            // Avoid model tags too.
            var models = Data.GetModels();
            // Any model with the same tag makes it a duplicate; unlike batteries, none is
            // excluded.
            foreach (Model mod in models)
            {
                if (mod.TagID == id)
                    return true;
            }

            return false;
        }
    }
}
