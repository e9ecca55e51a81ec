/*
 * Event handlers for the model editing page: they leave the page by cancel, save or delete,
 * capture or pick a photo, scan a QR code into the barcode field, and keep flight and charge logs
 * in step when a model is renamed or deleted. The handlers share page state: oldModel,
 * newPhotoPath and the flags cancelClicked, deleteClicked, savedData, takingPhoto, scanningQRCode
 * and setupFavPacks, most of which they set before navigating away. Both photo handlers call
 * SaveData before opening the camera or picker and mark the model as no longer new. Duplicate
 * checks read every stored model through Data and skip oldModel by comparing names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Xamarin.Forms;
using Xamarin.Essentials;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using ZXing;

namespace RCLiPoLog
{
    public partial class ModelSetupPage : ContentPage
    {
        private async void OnCancel(object sender, EventArgs e)
        {
            // The buttons are disabled before anything else, so a second tap cannot start another
            // cancel, save or delete while the page is being popped.
            modelCancel.IsEnabled = modelSave.IsEnabled = modelDelete.IsEnabled = false;
            cancelClicked = true;
            setupFavPacks = false;
            scanningQRCode = false;
            await Navigation.PopAsync();
        }

        private async void OnSave(object sender, EventArgs e)
        {
            modelCancel.IsEnabled = modelSave.IsEnabled = modelDelete.IsEnabled = false;

            // SaveData runs before PopAsync, so the edits are stored before the page is left.
            SaveData();
            setupFavPacks = false;
            scanningQRCode = false;
            await Navigation.PopAsync();
        }

        private async void OnDelete(object sender, EventArgs e)
        {
            setupFavPacks = false;
            scanningQRCode = false;
            // Nothing is deleted unless the user confirms, but the two flags above are cleared
            // either way.
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
            {
                modelCancel.IsEnabled = modelSave.IsEnabled = modelDelete.IsEnabled = false;
                deleteClicked = true;

                // A photo added during this edit is removed only when Data.IsPhotoUsed reports no
                // user for it.
                if (!string.IsNullOrEmpty(newPhotoPath) && !Data.IsPhotoUsed(newPhotoPath)) Data.DeleteFile(newPhotoPath);

                if (oldModel != null)
                { 
                    string path = oldModel.PhotoPath;
                    if (!string.IsNullOrEmpty(path))
                    {
                        oldModel.PhotoPath = string.Empty;

                        if (!Data.IsPhotoUsed(path)) Data.DeleteFile(path);
                    }

                    // RemoveFlightLogEntries is async void and is not awaited, so its own
                    // confirmation prompt can still be open while the model list below is saved
                    // and the page pops.
                    RemoveFlightLogEntries(oldModel.Name);

                    List<Model> models = Data.GetModels();
                    // Remove drops the first entry equal to oldModel, and the rest of the list is
                    // written back.
                    models.Remove(oldModel);
                    Data.SaveModels(models);
                }

                await Navigation.PopAsync();
            }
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
                // Current edits are saved before leaving for the camera, and the model is no
                // longer new, so a later save updates it. The edit goes on, so leaving by Back
                // still saves it.
                oldModel = SaveData();
                NewModel = false;
                savedData = false;
                takingPhoto = true;
                // takingPhoto stays true only while the camera is open; a cancelled capture
                // returns null and leaves the photo unchanged.
                FileResult photo = await MediaPicker.CapturePhotoAsync();
                takingPhoto = false;
                if (photo == null) return;

                IFiles filesdep = DependencyService.Get<IFiles>();
                if (filesdep != null)
                {
                    // The capture is first copied into the cache directory under its own file
                    // name, and GetNewName supplies the target path for the resized copy.
                    string tempPath = Path.Combine(FileSystem.CacheDirectory, photo.FileName);
                    newPhotoPath = filesdep.GetNewName(tempPath);

                    using (Stream photoStream = await photo.OpenReadAsync())
                    using (FileStream newStream = File.OpenWrite(tempPath))
                        await photoStream.CopyToAsync(newStream);

                    // If resizing fails, the unresized cache file is moved into the data folder
                    // and that path is used instead; if it succeeds, the cache copy is deleted.
                    if (!filesdep.ResizeImage(tempPath, newPhotoPath))
                        newPhotoPath = filesdep.MoveFileToDataFolder(tempPath);
                    else
                        filesdep.DeleteFile(tempPath);
                }
                else newPhotoPath = photo.FullPath;
                image.Source = newPhotoPath;
                // The rotate and delete controls are shown only once a photo is on the page.
                rotateImageL.IsVisible = rotateImageR.IsVisible = deletePhoto.IsVisible = true;
            }
            else
            {
                await DisplayAlert("Permissions Denied", "Unable to take photos.", "OK");
            }
        }

        async void OnSelectPhoto(Object sender, EventArgs e)
        {
            if (!MediaPicker.IsCaptureSupported)
            {
                await DisplayAlert("Not supported", ":( Cannot pick photo.", "OK");
                return;
            }

            // Same save-first step as in OnTakePhoto, so the picked photo belongs to a stored
            // model.
            oldModel = SaveData();
            NewModel = false;
            savedData = false;
            takingPhoto = true;
            FileResult photo = await MediaPicker.PickPhotoAsync();
            takingPhoto = false;
            if (photo == null) return;

            IFiles filesdep = DependencyService.Get<IFiles>();
            if (filesdep != null)
            {
                string oldPath = photo.FullPath;
                // The new name comes from the local time; the format pads the month but not the
                // day.
                newPhotoPath = filesdep.GetNewName(DateTime.Now.ToString("yyyyMMd-HHmmss") + ".jpg");

                // When resizing fails, the path returned by CopyFileToDataFolder becomes the photo
                // path.
                if (!filesdep.ResizeImage(oldPath, newPhotoPath))
                    newPhotoPath = filesdep.CopyFileToDataFolder(oldPath);    
            }
            else newPhotoPath = photo.FullPath;
            image.Source = newPhotoPath;
            rotateImageL.IsVisible = rotateImageR.IsVisible = deletePhoto.IsVisible = true;
        }

        async void OnDeletePhoto(object sender, EventArgs e)
        {
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
            {
                image.Source = null;
                rotateImageL.IsVisible = rotateImageR.IsVisible = deletePhoto.IsVisible = false;
                // Only the page's photo path and image are cleared here; no file is deleted and
                // oldModel.PhotoPath is not touched.
                newPhotoPath = string.Empty;
            }
        }

        /// <summary>
        /// Rewrites every flight and charge that names the old model, and saves each list only if
        /// at least one entry changed. For example, renaming A to B with flights for A, C and A
        /// updates two flights and saves the flights once.
        /// </summary>
        private void RenameInLogs(string oldName, Model newModel)
        {
            if (oldName == newModel.Name) return;

            List<Flight> flights = Data.GetFlights();
            if (flights.Count > 0)
            {
                bool update = false;
                for (int i = 0; i < flights.Count; i++)
                {
                    if (flights[i].ModelName == oldName)
                    {
                        update = true;
                        flights[i].ModelName = newModel.Name;
                    }
                }
                if (update) Data.SaveFlights(flights);
            }

            List<Charge> charges = Data.GetCharges();
            if (charges.Count > 0)
            {
                bool update = false;
                for (int i = 0; i < charges.Count; i++)
                {
                    // Charges with no flown model are skipped, so an empty old name never renames
                    // unassigned charges.
                    if (!string.IsNullOrEmpty(charges[i].FlownModel) && charges[i].FlownModel == oldName)
                    {
                        update = true;
                        charges[i].FlownModel = newModel.Name;
                    }
                }
                if (update) Data.SaveCharges(charges);
            }
        }

        /// <summary>
        /// Keeps only the flights of other models and asks before saving. For example, with 5
        /// flights of which 2 belong to name, the filtered count is 3, which is less than 5, so the
        /// prompt appears; answering Yes saves the 3 remaining flights.
        /// </summary>
        protected async void RemoveFlightLogEntries(string name)
        {
            List<Flight> flights = Data.GetFlights();
            // The query is deferred, so Count and ToList each run it again over the same list.
            var fl = from f in flights where f.ModelName != name select f;
            if (fl.Count() < flights.Count)
            {
                if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("EraseAllFlights"), Data.Translate("Yes"), Data.Translate("No")))
                {
                    Data.SaveFlights(fl.ToList());
                }
            }
        }

        /// <summary>
        /// Returns the non-retired batteries marked as receiver packs: an empty list when none
        /// match, and null when Data returns no battery list.
        /// </summary>
        private List<Battery> GetCompatibleRxPackList()
        {
            List<Battery> allBatts = Data.GetBatteries();
            if (allBatts != null)
            {
                return (from b in allBatts
                        where !b.Retired && b.RxPack
                        select b).ToList();
            }
            else return null;
        }

        protected async void OnScan(object sender, EventArgs e)
        {
            if (await Data.GetCameraPermission(this))
            {
                scanningQRCode = true;
                try
                {
                    MobileBarcodeScanningOptions opt = new MobileBarcodeScanningOptions()
                    { AutoRotate = true, TryHarder = true, DelayBetweenContinuousScans = 1000 };
                    // With this option set, the scanner looks only for QR codes; otherwise it uses
                    // the library's default formats.
                    if (Data.options.ReadOnlyQRCode)
                    {
                        opt.PossibleFormats = new List<BarcodeFormat>() { BarcodeFormat.QR_CODE };
                    }
                    bool gotScan = false;
                    ZXingScannerPage scanPage = new ZXingScannerPage(opt);
                    scanPage.Title = "QR Code";
                    scanPage.OnScanResult += (result) =>
                    {
                        // Stop analyzing images so we don't get double hit.
                        if (gotScan) return;
                        gotScan = true;
                        scanPage.IsScanning = false;

                        // Give some haptic feedback
                        try
                        {
                            Vibration.Vibrate(new TimeSpan(0, 0, 0, 0, 500));
                        }
                        catch { } // Not all platforms support this

                        // Popping the scanner and setting the text are done on the main thread,
                        // because the result callback is not guaranteed to run there.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Navigation.PopAsync();
                            // The scan text is split at commas. The first part not used by another
                            // model is taken, and a part equal to the current barcode text is also
                            // accepted. For example, with X,Y where X belongs to another model and
                            // Y is free, X is skipped and the barcode becomes Y.
                            List<string> scans = result.Text.Split(',').ToList<string>();
                            bool setBarcode = false;
                            foreach (var scanned in scans)
                            {
                                if (!IsDuplicateBarcode(scanned) && !setBarcode || scanned == barcode.Text)
                                {
                                    setBarcode = true;
                                    barcode.Text = scanned;
                                }
                            }
                            // When no part was accepted, the alert shows the whole scanned text.
                            if (!setBarcode)
                                await DisplayAlert("QR Code:" + result.Text, Data.Translate("QRCodeUsed"), Data.Translate("Ok"));

                        });
                        return;
                    };
                    await Navigation.PushAsync(scanPage);
                }
                catch { }
            }
            else
            {
                await DisplayAlert("Permissions Denied", "Unable to use camera.", "OK");
            }
        }

        private void OnDeleteBarcode(object sender, EventArgs e)
        {
            barcode.Text = string.Empty;
        }

        private void OnDeleteTagID(object sender, EventArgs e)
        {
            tagID.Text = string.Empty;
        }

        /// <summary>
        /// A QR code counts as a duplicate when any stored model other than oldModel (matched by
        /// name) carries it.
        /// </summary>
        private bool IsDuplicateBarcode(string qrcode)
        {
            List<Model> allModels = Data.GetModels();
            foreach (Model m in allModels)
            {
                // A match counts unless it is oldModel itself. With oldModel null, every stored
                // model is another one.
                if (m.QRCode == qrcode && (oldModel == null || m.Name != oldModel.Name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tag IDs must be unique across models and batteries. Every battery is checked with no
        /// exclusion, and an empty id matches any model or battery whose TagID is also empty.
        /// </summary>
        private bool IsDuplicateTagID(string id)
        {
            List<Model> allModels = Data.GetModels();
            foreach (Model m in allModels)
            {
                if (m.TagID == id && (oldModel == null || m.Name != oldModel.Name))
                {
                    return true;
                }
            }
            List<Battery> allBatteries = Data.GetBatteries();
            foreach (Battery b in allBatteries)
            {
                if (b.TagID == id)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
