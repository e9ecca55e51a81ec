/*
 * Edits one transmitter, either a new one or an existing one from the shared list. The constructor
 * gives a new transmitter its ID and fills the pack picker, and OnAppearing copies the
 * transmitter's values into the form. Name, default pack, photo path and rotation are kept in the
 * page's own fields. OnDisappearing writes them back into the transmitter unless delete or cancel
 * has set delTx first. Deleting removes the transmitter from the list, saves the list and deletes
 * photo files that no other record uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TransmitterSetupPage : ContentPage
	{
		Transmitter tx;
		ObservableCollection<Transmitter> TxList;
		/// <summary>
		/// Decides whether delete and cancel step the ID counter back, whether cancel deletes, and
		/// whether save offers to assign flights.
		/// </summary>
		bool isNewTx;
		/// <summary>
		/// Set by delete and cancel so that OnDisappearing leaves the transmitter unchanged.
		/// </summary>
		bool delTx;
		/// <summary>
		/// The photo shown on the page. It reaches tx.PhotoPath only in OnDisappearing and is empty
		/// after OnDeletePhoto.
		/// </summary>
		string newPhotoPath;
		/// <summary>
		/// Kept at 0, 90, 180 or 270 degrees by the rotate handlers.
		/// </summary>
		double photoRotation;

		public TransmitterSetupPage (ObservableCollection<Transmitter> transmitters, Transmitter t, bool isNew = false)
		{
			InitializeComponent ();
			isNewTx = isNew;

			if (isNew)
			{
				// Post-increment skips ID 0: if the counter is 0, the first line gives ID 0 and
				// the second gives ID 1, leaving the counter at 2.
				t.ID = Data.options.NextTransmitterID++;
				if (t.ID == 0)
					t.ID = Data.options.NextTransmitterID++;
			}

			TxList = transmitters;
			tx = t;

			var packs = GetCompatibleTxPackList ();
			txPack.Items.Clear ();
			// Item 0 means no default pack; the other items are pack names, which is what
			// DefaultPack stores.
			txPack.Items.Add (Data.Translate ("None"));
			if (packs.Count > 0)
			{
				foreach (Battery b in packs)
					txPack.Items.Add (b.Name);
			}
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			pickPhoto.IsEnabled = MediaPicker.IsCaptureSupported;
			takePhoto.IsEnabled = MediaPicker.IsCaptureSupported;

			manufacturer.Text = tx.Make;
			type.Text = tx.Name;
			txPack.SelectedItem = tx.DefaultPack;

			// Rotation is loaded only with a photo; otherwise it starts at 0.
			if (!String.IsNullOrEmpty (tx.PhotoPath))
			{
				image.Source = newPhotoPath = tx.PhotoPath;
				image.Rotation = photoRotation = tx.PhotoRotation;
				deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
			}
		}

		protected override void OnDisappearing ()
		{
			base.OnDisappearing ();

			if (delTx)
				return;
			
			tx.Make = manufacturer.Text;
			tx.Name = type.Text;
			// Stays null if nothing is selected in the picker.
			tx.DefaultPack = txPack.SelectedItem?.ToString();
			tx.PhotoPath = newPhotoPath;
			tx.PhotoRotation = photoRotation;
		}

		void OnChanged (object sender, EventArgs e)
		{
			// Save is enabled only while the type name is not empty.
			txSave.IsEnabled = !String.IsNullOrEmpty (type.Text);
		}

		protected async void OnDelete (object sender, EventArgs e)
		{
			delTx = true;

			string p = tx.PhotoPath;
			if (!String.IsNullOrEmpty (p))
			{
				tx.PhotoPath = String.Empty;
				// The file is deleted only when Data.IsPhotoUsed reports no other use.
				if (!Data.IsPhotoUsed (p))
					Data.DeleteFile (p);
			}
			// A photo taken in this edit isn't in the transmitter yet, and goes the same way.
			if (!String.IsNullOrEmpty (newPhotoPath) && !Data.IsPhotoUsed (newPhotoPath))
				Data.DeleteFile (newPhotoPath);

			// Undoes the constructor's increment for a transmitter that is being discarded.
			if (isNewTx)
				Data.options.NextTransmitterID--;
			
			TxList.Remove (tx);
			// The list is saved here because the page closes right after with delTx set.
			Data.SaveTransmitters (TxList.ToList ());
			await Navigation.PopAsync ();
		}

		protected async void OnCancel (object sender, EventArgs e)
		{
			// Set before OnDelete or PopAsync, so the disappearing page writes nothing back.
			delTx = true;

			if (isNewTx)
				OnDelete (sender, e);
			else
				await Navigation.PopAsync ();
		}

		protected async void OnSave (object sender, EventArgs e)
		{
			// When this new transmitter is the only one in the list, the user can assign every
			// stored flight to its ID.
			if (TxList.Count == 1 && isNewTx)
			{
				if (await DisplayAlert (Data.Translate ("Transmitters"), Data.Translate ("AssignAllFlightsTx"), Data.Translate ("Yes"), Data.Translate ("No")))
				{
					var fl = Data.GetFlights ();
					foreach (Flight f in fl)
						f.TransmitterID = tx.ID;
					Data.SaveFlights (fl);
				}
			}

			// The form values reach tx in OnDisappearing, which runs as the page pops.
			await Navigation.PopAsync ();
		}

		async void OnTakePhoto (object sender, EventArgs e)
		{
			if (!MediaPicker.IsCaptureSupported)
			{
				await DisplayAlert ("No Camera", ":( No camera available.", "OK");
				return;
			}

			if (await Data.GetCameraPermission (this))
			{
				FileResult photo = await MediaPicker.CapturePhotoAsync ();
				if (photo == null)
					return;

				IFiles files = DependencyService.Get<IFiles> ();
				if (files != null)
				{
					// The capture is copied into the cache under its own file name, then resized
					// into a new name. If the resize fails, the cached copy is moved to the data
					// folder instead; if it succeeds, the cached copy is deleted.
					string name = Path.Combine (FileSystem.CacheDirectory, photo.FileName);
					newPhotoPath = files.GetNewName (name);

					using (Stream stream = await photo.OpenReadAsync ())
					using (FileStream newStream = File.OpenWrite (name))
						await stream.CopyToAsync (newStream);

					if (!files.ResizeImage (name, newPhotoPath))
						newPhotoPath = files.MoveFileToDataFolder (name);
					else
						files.DeleteFile (name);
				}
				else
					newPhotoPath = photo.FullPath;

				// The transmitter gets it in OnDisappearing, so Cancel leaves the old photo.
				image.Source = newPhotoPath;
				deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
			}
			else
				await DisplayAlert ("Permissions Denied", "Unable to take photos.", "OK");
		}

		async void OnSelectPhoto (object sender, EventArgs e)
		{
			if (!MediaPicker.IsCaptureSupported)
			{
				await DisplayAlert ("Not supported", ":( Cannot pick photo.", "OK");
				return;
			}

			FileResult photo = await MediaPicker.PickPhotoAsync ();
			if (photo == null)
				return;

			IFiles files = DependencyService.Get<IFiles> ();
			if (files != null)
			{
				string source = photo.FullPath;
				// The picked photo is resized into a time-stamped name, or copied to the data
				// folder if the resize fails.
				newPhotoPath = files.GetNewName (System.DateTime.Now.ToString ("yyyyMMd-HHmmss") + ".jpg");

				if (!files.ResizeImage (source, newPhotoPath))
					newPhotoPath = files.CopyFileToDataFolder (source);
			}
			else
				newPhotoPath = photo.FullPath;
			
			image.Source = newPhotoPath;
			deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = true;
		}

		async void OnDeletePhoto (object sender, EventArgs e)
		{
			if (await DisplayAlert (Data.Translate ("Delete"), Data.Translate ("AreYouSure"), Data.Translate ("Yes"), Data.Translate ("No")))
			{
				image.Source = null;
				deletePhoto.IsVisible = rotateImageL.IsVisible = rotateImageR.IsVisible = false;
				// Only the page forgets the photo; tx.PhotoPath becomes empty on leaving, and the
				// file stays on disk.
				newPhotoPath = String.Empty;
			}
		}

		void OnRotLeft (object sender, EventArgs e)
		{
			// Example: 0 − 90 = −90, which wraps to 270.
			photoRotation -= 90;
			if (photoRotation < 0)
				photoRotation += 360;

			image.Rotation = photoRotation;
		}

		void OnRotRight (object sender, EventArgs e)
		{
			// Example: 270 + 90 = 360, which wraps to 0.
			photoRotation += 90;
			if (photoRotation >= 360)
				photoRotation -= 360;

			image.Rotation = photoRotation;
		}

		List<Battery> GetCompatibleTxPackList ()
		{
			var batteries = Data.GetBatteries ();
			// Only packs that are not retired and are flagged as transmitter packs.
			if (batteries != null)
				return batteries.Where (b => !b.Retired && b.TxPack).ToList ();
			return null;
		}
	}
}
