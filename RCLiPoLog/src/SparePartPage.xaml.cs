/*
 * Edits one spare part on a page. OnAppearing copies the part's fields into the controls, and
 * OnDisappearing writes the controls back into the part unless delPart has been set, so both Save
 * and the back button keep the edits. The photo handlers change only newPhotoPath and
 * photoRotation, which reach the part when the page is left. Delete removes the part from the
 * caller's list and deletes photo files that Data.IsPhotoUsed reports as unused. Cancel drops the
 * edits, and it also deletes a part that was opened as new.
 */
using Plugin.DeviceInfo;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SparePartPage : ContentPage
    {
        /// <summary>
        /// The caller's collection, shared with this page; OnDeletePart removes the part from it.
        /// </summary>
        ObservableCollection<SparePart> sparesList;
        SparePart sparepart;
        /// <summary>
        /// Once true, OnDisappearing writes nothing back; the delete and cancel handlers set it.
        /// </summary>
        bool delPart = false;
        /// <summary>
        /// When true, Cancel deletes the part instead of only closing the page.
        /// </summary>
        bool isNewPart = false;

        /// <summary>
        /// Working photo path, copied into the part on leave; an empty string means the photo was
        /// removed.
        /// </summary>
        string newPhotoPath;
        /// <summary>
        /// Working rotation in degrees; each rotate handler moves it by 90 and wraps it once.
        /// </summary>
        double photoRotation;
        
        public SparePartPage(ObservableCollection<SparePart> spares, SparePart sp, bool newPart = false)
        {
            InitializeComponent();
            sparesList = spares;
            sparepart = sp;
            isNewPart = newPart;
        }
        
        protected override void OnAppearing()
        {
            base.OnAppearing();

            pickPhoto.IsEnabled = MediaPicker.IsCaptureSupported;
            takePhoto.IsEnabled = MediaPicker.IsCaptureSupported;

            partName.Text = sparepart.Name;
            partNo.Text = sparepart.PartNo;
            // A price of zero or below isn't written, so cost keeps the text it already had.
            if (sparepart.Price > 0)
                cost.Text = sparepart.Price.ToString("N2");
            stock.Text = sparepart.Stock.ToString();
            partDescription.Text = sparepart.Notes;
            if (!string.IsNullOrEmpty(sparepart.PhotoPath))
            {
                // Seeds the working path with the stored one, so leaving without a photo change
                // writes the same path back.
                image.Source = newPhotoPath = sparepart.PhotoPath;
                image.Rotation = photoRotation = sparepart.PhotoRotation;
                deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
            }
            stockStepper.Value = sparepart.Stock;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Skips the write-back, so a deleted or cancelled part keeps its old values.
            if (delPart)
                return;

            sparepart.Name = partName.Text;
            sparepart.PartNo = partNo.Text;
            sparepart.PhotoPath = newPhotoPath;
            sparepart.PhotoRotation = photoRotation;
            sparepart.Price = Util.ParseDouble(cost.Text, 0);
            // Text such as "abc" or "2.5" makes Convert.ToInt32 throw, and the catch leaves the
            // previous Stock in place.
            try { sparepart.Stock = Convert.ToInt32(stock.Text); } catch { }
            sparepart.Notes = partDescription.Text;
        }

        protected void OnStockChanged(object sender, EventArgs args)
        {
            stock.Text = stockStepper.Value.ToString();
        }

        protected async void OnDeletePart(object sender, EventArgs args)
        {
            // Set first because PopAsync triggers OnDisappearing, which must not write the
            // controls back.
            delPart = true;

            var photoPath = sparepart.PhotoPath;
            if (!string.IsNullOrEmpty(photoPath))
            {
                // The path is cleared before Data.IsPhotoUsed is called, and the file is deleted
                // only when that call returns false.
                sparepart.PhotoPath = string.Empty;
                if (!Data.IsPhotoUsed(photoPath))
                {
                    Data.DeleteFile(photoPath);
                }
            }
            // A photo taken in this edit isn't in the part yet, and goes the same way.
            if (!string.IsNullOrEmpty(newPhotoPath) && !Data.IsPhotoUsed(newPhotoPath))
                Data.DeleteFile(newPhotoPath);
            
            sparesList.Remove(sparepart);
            await Navigation.PopAsync();
        }

        protected async void OnCancel(object sender, EventArgs args)
        {
            // Set before either branch, so neither path through PopAsync saves the edits.
            delPart = true;

            if (isNewPart)
                OnDeletePart(sender, args);
            else
                await Navigation.PopAsync();
        }

        protected async void OnSave(object sender, EventArgs args)
        {
            await Navigation.PopAsync();
        }

        async void OnTakePhoto(System.Object sender, System.EventArgs e)
        {
            if (MediaPicker.IsCaptureSupported == false)
            {
                await DisplayAlert("No Camera", ":( No camera available.", "OK");
                return;
            }

            if (await Data.GetCameraPermission(this))
            {
                FileResult photo = await MediaPicker.CapturePhotoAsync();

                if (photo == null)
                    return;

                IFiles service = DependencyService.Get<IFiles>();
                if (service != null)
                {
                    // The capture is copied into the cache directory under its own file name, and
                    // ResizeImage then writes it to newPhotoPath. On success the cache copy is
                    // deleted; if the resize fails, the cache file is moved into the data folder
                    // and that path is used instead.
                    var fileName = Path.Combine(FileSystem.CacheDirectory, photo.FileName);

                    newPhotoPath = service.GetNewName(fileName);

                    using (var stream = await photo.OpenReadAsync())
                    using (var newStream = File.OpenWrite(fileName))
                        await stream.CopyToAsync(newStream);

                    if (service.ResizeImage(fileName, newPhotoPath))
                        service.DeleteFile(fileName);
                    else
                        newPhotoPath = service.MoveFileToDataFolder(fileName);
                }
                else
                {
                    // With no IFiles service, the path from the capture result is used as it is.
                    newPhotoPath = photo.FullPath;
                }

                // The part gets the new photo when the page is left without Cancel.
                image.Source = newPhotoPath;
                deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
            }
            else
            {
                await DisplayAlert("Permissions Denied", "Unable to take photos.", "OK");
            }
        }

        async void OnSelectPhoto(System.Object sender, System.EventArgs e)
        {
            if (MediaPicker.IsCaptureSupported == false)
            {
                await DisplayAlert("Not supported", ":( Cannot pick photo.", "OK");
                return;
            }

            FileResult photo = await MediaPicker.PickPhotoAsync();

            if (photo == null)
                return;

            IFiles service = DependencyService.Get<IFiles>();
            if (service != null)
            {
                string fullPath = photo.FullPath;

                // The target name comes from the current time with a .jpg suffix, passed through
                // GetNewName.
                newPhotoPath = service.GetNewName(DateTime.Now.ToString("yyyyMMd-HHmmss") + ".jpg");

                // If the resize fails, the picked file is copied into the data folder unchanged.
                if (!service.ResizeImage(fullPath, newPhotoPath))
                    newPhotoPath = service.CopyFileToDataFolder(fullPath);
            }
            else
            {
                newPhotoPath = photo.FullPath;
            }

            image.Source = newPhotoPath;
            deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
        }

        private async void OnDeletePhoto(object sender, EventArgs e)
        {
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
            {
                image.Source = null;
                deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = false;
                // Only the working path is cleared; the file on disk is left alone, and the empty
                // path reaches the part on leave.
                newPhotoPath = string.Empty;
            }
        }

        private void OnRotLeft(object sender, EventArgs e)
        {
            photoRotation -= 90;
            // Example: 0 - 90 gives -90, which wraps to 270.
            if (photoRotation < 0)
                photoRotation += 360;
            image.Rotation = photoRotation;
        }

        private void OnRotRight(object sender, EventArgs e)
        {
            photoRotation += 90;
            // Example: 270 + 90 gives 360, which wraps to 0.
            if (photoRotation >= 360)
                photoRotation -= 360;
            image.Rotation = photoRotation;
        }
    }
}
