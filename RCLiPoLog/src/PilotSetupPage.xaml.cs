/*
 * Edits one pilot record on a Xamarin.Forms page. The constructor receives the shared pilot
 * collection and the pilot, and gives a new pilot a fresh ID. OnAppearing copies the pilot's
 * fields into the controls, and OnDisappearing writes them back unless delete or cancel has set
 * delPilot. Photo handlers keep a pending path in newPhotoPath and a rotation in photoRotation,
 * which reach the pilot only when the page disappears. Delete removes the pilot, saves the list
 * and removes photo files that Data reports as unused; cancel on a new pilot runs that same
 * delete.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PilotSetupPage : ContentPage
    {
        private Pilot pilot;
        private ObservableCollection<Pilot> pilotsList;
        private bool isNewPilot;
        /// <summary>
        /// Set by delete and cancel so that OnDisappearing does not copy control values back into
        /// the pilot.
        /// </summary>
        private bool delPilot = false;
        /// <summary>
        /// Photo path waiting to be stored in pilot.PhotoPath; it is empty after the photo is
        /// deleted.
        /// </summary>
        private string newPhotoPath;
        private double photoRotation = 0;

        public PilotSetupPage(ObservableCollection<Pilot> pilots, Pilot p, bool isNew)
        {
            InitializeComponent();

            isNewPilot = isNew;

            if(isNewPilot)
             {
                // The counter post-increments, so the pilot takes the current value and the
                // counter moves on; ID 0 is skipped by taking a second value, so a counter at 0
                // gives ID 1 and leaves the counter at 2.
                p.ID = Data.options.NextPilotID++;

                if(p.ID == 0) p.ID = Data.options.NextPilotID++;
             }

            pickPhoto.IsEnabled = MediaPicker.IsCaptureSupported;
            takePhoto.IsEnabled = MediaPicker.IsCaptureSupported;
            pilotsList = pilots;
            pilot = p;
            style.Items.Clear();

            foreach(var s in Data.options.Styles)
                style.Items.Add(s.style);

            // This extra last entry stands for no default style, and OnDisappearing stores it as
            // an empty string.
            style.Items.Add(Data.Translate("None"));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            firstName.Text = pilot.FirstName;
            lastName.Text = pilot.LastName;

            if(!String.IsNullOrEmpty(pilot.DefFlightStyle))
                style.SelectedItem = pilot.DefFlightStyle;

            DOB.Date = pilot.BirthDate;
            regNo.Text = pilot.RegistrationNo;

            if(!String.IsNullOrEmpty(pilot.PhotoPath))
            {
                // Seeding the pending path and rotation from the pilot means that leaving without
                // touching the photo writes the same values back.
                image.Source = newPhotoPath = pilot.PhotoPath;
                image.Rotation = photoRotation = pilot.PhotoRotation;
                deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            if(delPilot) return;

            pilot.FirstName = firstName.Text;
            pilot.LastName = lastName.Text;

            // Both index -1 (nothing selected) and the last index (the "None" entry) store an
            // empty style; with three styles, "None" is index 3, which equals Count-1.
            if(style.SelectedIndex < 0 || style.SelectedIndex == style.Items.Count-1) 
                pilot.DefFlightStyle = String.Empty;
            else
                pilot.DefFlightStyle = (string)style.SelectedItem;

            pilot.BirthDate = DOB.Date;
            pilot.RegistrationNo = regNo.Text;
            pilot.PhotoPath = newPhotoPath;
            pilot.PhotoRotation = photoRotation;
        }

        protected async void OnDelete(System.Object sender, System.EventArgs e)
        {
            delPilot = true;
            var photoPath = pilot.PhotoPath;

            if(!String.IsNullOrEmpty(photoPath))
            {
                pilot.PhotoPath = String.Empty;

                if(!Data.IsPhotoUsed(photoPath)) Data.DeleteFile(photoPath);
            }
            // A photo taken in this edit isn't in the pilot yet, and goes the same way.
            if(!String.IsNullOrEmpty(newPhotoPath) && !Data.IsPhotoUsed(newPhotoPath)) Data.DeleteFile(newPhotoPath);

            // A new pilot hands back the ID that the constructor took from the counter.
            if(isNewPilot) Data.options.NextPilotID--;
            
            pilotsList.Remove(pilot);
            // The remaining list is saved before the page is popped; OnDisappearing then returns
            // early because delPilot is set.
            Data.SavePilots(pilotsList.ToList());
            await Navigation.PopAsync();
        }

        protected async void OnCancel(System.Object sender, System.EventArgs e)
        {
            delPilot = true;
            // Cancelling a new pilot removes its entry through OnDelete, which also pops the page;
            // an existing pilot keeps its old values because delPilot blocks the copy-back.
            if(isNewPilot) OnDelete(sender, e);
            else await Navigation.PopAsync();
        }

        protected async void OnSave(System.Object sender, System.EventArgs e)
        {
            // When the list holds exactly one entry and this pilot is new, the user is offered the
            // choice to assign every stored flight to this pilot's ID.
            if(pilotsList.Count == 1 && isNewPilot)
               if(await DisplayAlert(Data.Translate("Pilots"), 
                                     Data.Translate("AssignAllFlights"), 
                                     Data.Translate("Yes"), Data.Translate("No")))
               {
                    var flights = Data.GetFlights();

                    foreach (var f in flights)
                        f.PilotID = pilot.ID;

                    Data.SaveFlights(flights);
               }
            
            // The control values are copied into the pilot by OnDisappearing when this pop runs.
            await Navigation.PopAsync();
        }

        async void OnTakePhoto(System.Object sender, System.EventArgs e)
        {
            if (!MediaPicker.IsCaptureSupported)
            {
                await DisplayAlert("No Camera", ":( No camera available.", "OK");
                return;
            }

            if(await Data.GetCameraPermission(this))
	        {
            var photo = await MediaPicker.CapturePhotoAsync();

            if(photo != null)
            {
                IFiles files = DependencyService.Get<IFiles>();

                if(files != null)
                {
                    // The capture is first written to the cache directory, and the file helper
                    // then writes a resized copy under a new name. If resizing fails, the
                    // unresized cache file is moved to the data folder instead; otherwise the
                    // cache copy is deleted.
                    var actName = Path.Combine(FileSystem.CacheDirectory, photo.FileName);
                    newPhotoPath = files.GetNewName(actName);

                    // The using blocks close both streams before ResizeImage reads the file.
                    using(Stream stream = await photo.OpenReadAsync())
                    using(FileStream newStream = File.OpenWrite(actName))
                    await stream.CopyToAsync(newStream);

                    if(!files.ResizeImage(actName, newPhotoPath))
                        newPhotoPath = files.MoveFileToDataFolder(actName);
                    else
                        files.DeleteFile(actName);
                }
                else
                    newPhotoPath = photo.FullPath;

                image.Source = newPhotoPath;
                deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
            }
            }
            else
                await DisplayAlert("Permissions Denied", "Unable to take photos.", "OK");
        }

        async void OnSelectPhoto(System.Object sender, System.EventArgs e)
        {
            if (!MediaPicker.IsCaptureSupported)
            {
                await DisplayAlert("Not supported", ":( Cannot pick photo.", "OK");
                return;
            }

            var photo = await MediaPicker.PickPhotoAsync();

            if(photo != null)
            {
                IFiles files = DependencyService.Get<IFiles>();

                if(files != null)
                {
                    var actName = photo.FullPath;
                    // The new name comes from the current time passed through GetNewName; if
                    // resizing fails, the picked file is copied, so the source file is never
                    // moved.
                    newPhotoPath = files.GetNewName(DateTime.Now.ToString("yyyyMMd-HHmmss")+".jpg");
        
                    if(!files.ResizeImage(actName, newPhotoPath))
                        newPhotoPath = files.CopyFileToDataFolder(actName);
                }
                else
                    newPhotoPath = photo.FullPath;

                image.Source = newPhotoPath;
                deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
            }
        }

        async void OnDeletePhoto(System.Object sender, System.EventArgs e)
        {
            if(await DisplayAlert(Data.Translate("Delete"), 
                                  Data.Translate("AreYouSure"), 
                                  Data.Translate("Yes"), Data.Translate("No")))
            {
                image.Source = null;
                deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = false;
                // Only the pending path is cleared; pilot.PhotoPath becomes empty when the page
                // disappears, and no file is removed here.
                newPhotoPath = String.Empty;
            }
        }


        void OnRotLeft(System.Object sender, System.EventArgs e)
        {
            photoRotation -= 90;

            // This keeps the angle between 0 and 270, so 0 - 90 = -90 becomes 270.
            if(photoRotation < 0) photoRotation += 360;

            image.Rotation = photoRotation;
        }


        void OnRotRight(System.Object sender, System.EventArgs e)
        {
            photoRotation += 90;

            // This wraps a full turn back to zero, so 270 + 90 = 360 becomes 0.
            if(photoRotation >= 360) photoRotation -= 360;

            image.Rotation = photoRotation;
        }
    }
}
