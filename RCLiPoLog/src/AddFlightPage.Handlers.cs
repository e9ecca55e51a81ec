/*
 * Event handlers and helpers for the flight-entry page: they pick the nearest saved location from
 * a GPS fix, fill battery pickers from QR scans or tag IDs, keep mAh used and percent remaining in
 * step, rebuild the pack and fuel rows when the flight count changes, and advance maintenance
 * tasks after a flight. Scanned codes and tags are turned into battery names by
 * GetBatteryFromBarcode or GetBatteryFromTag, and the names are placed into the selectPack grid by
 * SelectBattery. The shared updating flag stops the two text handlers from re-triggering each
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    public partial class AddFlightPage : ContentPage
    {
        async void OnGetLocation(object sender, EventArgs e)
        {
            try {
                // A failed, timed-out or refused fix, or a null result (its Latitude access
                // throws), ends in the catch, which selects the unknown-location entry.
                var loc = await Xamarin.Essentials.Geolocation.GetLocationAsync (new Xamarin.Essentials.GeolocationRequest(Xamarin.Essentials.GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)));
                Data.options.LastKnownLat = loc.Latitude;
                Data.options.LastKnownLong = loc.Longitude;
                // The last fix is saved even when no stored location lies near it.
                Data.SaveOptions();
                bool found = false;
                // Only locations closer than 5 km qualify, and each closer one overwrites the
                // selection, so the nearest wins; for distances 3.2 km then 1.1 km, the second is
                // selected.
                double minDist = 5;
                foreach (Location l in locations) {
                    double d = l.KmDistanceFrom (loc.Latitude, loc.Longitude);
                    if (d < minDist) {
                        minDist = d;
                        found = true;
                        // IndexOf gives -1 when the name is not among the picker items, which
                        // clears the selection.
                        locationPicker.SelectedIndex = locationPicker.Items.IndexOf(l.Name);
                    }
                }
                if (!found) {
                    await DisplayAlert ("GPS", Data.Translate ("GPSError"), Data.Translate ("Ok"));
                }
            } catch {
                locationPicker.SelectedIndex = locationPicker.Items.IndexOf (Data.Translate ("UnknownLocation"));
            }
        }

        void SetupTransmitters ()
        {
            txList.Items.Clear ();
            // The assignment inside the condition shows the group only when there are
            // transmitters, and the list is filled only then.
            if (txGroup.IsVisible = transmitters.Count > 0)
            {
                foreach (var tx in transmitters) {
                    txList.Items.Add (tx.ListDescription);
                }
            }
        }

        protected async void OnScan(object sender, EventArgs e)
        {
			if (await Data.GetCameraPermission(this)) {
				try {
					var options = new ZXing.Mobile.MobileBarcodeScanningOptions {
						AutoRotate = true,
						TryHarder = true,
						DelayBetweenContinuousScans = 1000
					};
					// Without this option every format the scanner supports by default is
					// accepted.
					if (Data.options.ReadOnlyQRCode) {
						options.PossibleFormats = new List<ZXing.BarcodeFormat>(new[] { ZXing.BarcodeFormat.QR_CODE });
					}
					bool gotScan = false;
					var scanPage = new ZXingScannerPage(options);
					scanPage.Title = "QR Code";
					scanPage.OnScanResult += (result) =>
					{
						// The scanner may report the same code again before scanning stops, so
						// only the first result is handled.
						if (gotScan)
							return;
						gotScan = true;
						scanPage.IsScanning = false;

						try {
							Xamarin.Essentials.Vibration.Vibrate(TimeSpan.FromMilliseconds(500));
						}
						catch { }

						// Popping the scanner page and showing alerts are UI work, so they are
						// marshalled to the main thread.
						Device.BeginInvokeOnMainThread(async () =>
						{
							await Navigation.PopAsync();
							// One code may list several batteries separated by commas; each is
							// looked up and selected, and each unknown one gets its own alert.
							var qrCodes = result.Text.Split(',').ToList();
							foreach (var qr in qrCodes) {
								string bName = GetBatteryFromBarcode(qr);
								if (bName != null) {
									SelectBattery(bName);
								} else { 
									await DisplayAlert("QR Code:" + qr, Data.Translate("QRNotFound"), Data.Translate("Ok"));
								}
							}
						});
					};
					await Navigation.PushAsync(scanPage);
				}
				catch { }
			} else {
				await DisplayAlert ("Permissions Denied", "Unable to use camera.", "OK");
			}
        }

        /// <summary>
        /// A name in the picker list is left alone if any visible picker already shows it,
        /// otherwise goes into the first empty picker (flight by flight, pack by pack), and failing
        /// that overwrites the last picker. A name not in the list is treated as a multipack: each
        /// of its sub-batteries is selected, with isSubBattery stopping deeper recursion, and the
        /// result reflects only the last sub-battery.
        /// </summary>
        protected bool SelectBattery(string batName, bool isSubBattery=false)
        {
            bool found = false;
            // Membership is tested against the first picker's items only.
            if (selectPack[0, 0].Items.Contains (batName)) {
                for (int i = 0; i < fCount; i++) {
                    for (int j = 0; j < packCount; j++) {
                        found |= (string)selectPack [i, j].SelectedItem == batName;
                    }
                }
                if (!found) {
                    for (int i = 0; i < fCount; i++) {
                        for (int j = 0; j < packCount && !found; j++) {
                            if (selectPack [i, j].SelectedIndex < 0) {
                                selectPack [i, j].SelectedItem = batName;
                                found = true;
                            }
                        }
                    }
                }
                if (!found) {
                    selectPack [fCount - 1, packCount - 1].SelectedItem = batName;
                    found = true;
                }
            } else if (!isSubBattery) {
                var mBats = Data.GetBatteries ().Where (x => x.Name == batName);
                foreach (Battery bat in mBats) {
                    if (bat.IsMultiPack) {
                        foreach (string subBatName in bat.SubBatteries) {
                            found = SelectBattery (subBatName, true);
                        }
                    }
                }
            }
            return found;
        }

		// Get battery name from qr code
		protected string GetBatteryFromBarcode(string qrcode)
        {
            // Batteries are loaded once and cached for later lookups.
            if (batteries == null) {
				batteries = Data.GetBatteries();
			}
			foreach (Battery b in batteries) {
				if (b.QRCode == qrcode) {
					return b.Name;
				} 
			}
			return null;
        }

        protected void OnmAhChanged(object sender, EventArgs e)
        {
            // The updating flag makes the percent change below return at once from
            // OnPercentChanged; mAhOrPercentChanged records that mAh was the field edited last.
            if (!string.IsNullOrEmpty(mAhUsed.Text) && !updating) {
                updating = true;
                mAhOrPercentChanged = 1;
                double mAh = 0;
                try {
                    mAh = Convert.ToDouble (mAhUsed.Text);
                    if (totalPackmAh > 0) {
                        // With a 2200 mAh pack and 660 used, percent is 100 × (1 − 0.3) = 70;
                        // results outside 0–100 clear the field. Text that does not parse leaves
                        // the other field unchanged.
                        double percent = 100.0 * (1 - mAh / totalPackmAh);
                        if (percent >= 0 && percent <= 100) {
                            percentRemaining.Text = percent.ToString("F0");
                        } else {
                            percentRemaining.Text = string.Empty;
                        }
                    }
                } catch { }
                updating = false;
            }
        }

        protected void OnPercentChanged(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(percentRemaining.Text) && !updating) {
                updating = true;
                // The value 2 marks percent as the field edited last.
                mAhOrPercentChanged = 2;
                double percent = 0;
                try {
                    percent = Convert.ToDouble (percentRemaining.Text);
                    if (totalPackmAh > 0) {
                        // With a 2200 mAh pack and 25 % remaining, used is 2200 × 0.75 = 1650;
                        // results outside 0 to the pack size clear the field.
                        double mAh = totalPackmAh * (1 - percent / 100.0);
                        if (mAh >= 0 && mAh <= totalPackmAh) {
                            mAhUsed.Text = mAh.ToString("F0");
                        } else {
                            mAhUsed.Text = string.Empty;
                        }
                    }
                } catch { }
                updating = false;
            }
        }

        /// <summary>
        /// Each task counts one flight and adds the duration; tasks are handled one after another
        /// because each prompt is awaited.
        /// </summary>
        protected async void UpdateTasks(TimeSpan duration)
        {
            foreach (ModelTask task in model.TaskList) {
                task.DecrementRemainingFlights ();
                task.AddFlightTime (duration);
                if (task.HasFlightCountElapsed || task.HasFlightTimeElapsed) {
                    // Accepting resets whichever counters have elapsed and logs a maintenance
                    // entry for the model on the flight's date.
                    if (await DisplayAlert (Data.Translate ("TaskRequiresAction"), task.text, Data.Translate ("Accept"), Data.Translate ("Ignore"))) {
                        if (task.HasFlightCountElapsed) {
                            task.ResetRemainingFlights ();
                        }
                        if (task.HasFlightTimeElapsed) {
                            task.ResetFlightTime ();
                        }
                        List<Flight> flights = Data.GetFlights ();
                        // The new entry's ID is the current number of stored flights.
                        Flight f = new Flight (flights.Count);
                        f.Date = date.Date.Date;
                        f.Reason = Flight.LogReason.Maintenance;
                        f.ModelName = model.Name;
                        f.Details = task.text;
                        flights.Add (f);
                        Data.SaveFlights (flights);
                        // The models are saved again for the reset counters, as SaveNewFlight
                        // saved them before this answer came.
                        Data.SaveModels (Data.GetModels ());
                    }
                }
            }
        }

        public void ProcessTag(string id)
        {
            string batteryName = GetBatteryFromTag (id);
            if (batteryName != null) {
                SelectBattery (batteryName);
            }
        }

        protected string GetBatteryFromTag(string id)
        {
            // The cache is used when present, but a fresh load is not stored back.
            foreach (Battery battery in batteries ?? Data.GetBatteries()) {
                if (battery.TagID == id) {
                    return battery.Name;
                }
            }
            return null;
        }

        protected void OnFlightCountChange(object sender, EventArgs e)
        {
            // Index 0 or no selection means one flight; index n means n + 1 flights.
            fCount = 1;
            if (flightCount.SelectedIndex > 0) {
                fCount = flightCount.SelectedIndex + 1;
            }
            // Rows are re-added from the prebuilt arrays, so hidden pickers keep their selections
            // if the count is raised again.
            packs.Children.Clear ();
            for (int i = 0; i < fCount; i++) {
                for (int j = 0; j < packCount; j++) {
                    packs.Children.Add (selectPack [i, j]);
                }
            }
            fuel.Children.Clear ();
            for (int i = 0; i < fCount; i++) {
                fuel.Children.Add (selectFuel [i]);
            }
        }

        protected int GetPilotID()
        {
            // Zero stands for no pilot, both when nothing is selected and when no stored pilot has
            // the selected name.
            if (pilot.SelectedIndex < 0) {
                return 0;
            }
            foreach (Pilot p in pilots) {
                if (p.Name == (string)pilot.SelectedItem) {
                    return p.ID;
                }
            }
            return 0;
        }

        protected void OnPilotChange(object sender, EventArgs e)
        {
            if (pilot.SelectedIndex < 0) {
                return;
            }
            foreach (Pilot p in pilots) {
                if (p.Name == (string)pilot.SelectedItem) {
                    // The style is set only when the pilot has a default; with duplicate names the
                    // last match wins.
                    if (!string.IsNullOrEmpty(p.DefFlightStyle)) {
                        flightStyle.SelectedItem = p.DefFlightStyle;
                    }
                }
            }
        }
    }
}
