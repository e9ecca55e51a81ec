/*
 * Lists the user's batteries, filtered by the show options in Data.options and ordered by the sort
 * picker, and lets the user open a pack's details, tick packs for a parallel charge, or find packs
 * by QR code or NFC tag. Refresh rebuilds the list from Data.GetBatteries whenever the page
 * appears or the sort index or direction changes, and both sort settings are saved in the options.
 * The constructor registers ProcessTag as Data.batteryTagCallback so that tag reads reach this
 * page. The dontRefresh flag keeps checkbox events from being handled while Refresh swaps the list
 * source.
 */
using Syncfusion.SfCalendar.XForms;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace RCLiPoLog
{
	public partial class BatteriesTabPage : ContentPage
	{
		MainPage mainPage;
		/// <summary>
		/// Starts true so OnPackToggled ignores checkbox events until the first Refresh has
		/// assigned a list.
		/// </summary>
		protected bool dontRefresh = true;
		protected bool sortAscending = true;
		/// <summary>
		/// The last tapped battery, kept so OnAppearing can scroll back to it after the details
		/// page closes, then cleared.
		/// </summary>
		protected Battery selectBattery = null;

		public BatteriesTabPage(MainPage page)
		{
			InitializeComponent();

			if (Device.RuntimePlatform == Device.iOS)
				Title = Data.Translate("Batteries");

			IconImageSource = "Storage";

			// Each entry's position is the index saved in options.BatterySortOrder and compared
			// with the Util.sortOrder cases in Refresh, so reordering these lines changes which
			// sort a saved index selects.
			sortOrder.Items.Add(Data.Translate("SortChargeState"));
			sortOrder.Items.Add(Data.Translate("SortAlphabetical"));
			sortOrder.Items.Add(Data.Translate("SortCellCount"));
			sortOrder.Items.Add(Data.Translate("SortCapacity"));
			sortOrder.Items.Add(Data.Translate("SortLastUsed"));
			sortOrder.Items.Add(Data.Translate("PurchaseDate"));
			sortOrder.Items.Add(Data.Translate("SortChargeCycles"));
			sortOrder.Items.Add(Data.Translate("BatteryType"));
			sortOrder.Items.Add("IR");

			mainPage = page;

			// Tag reads are routed to ProcessTag, which opens the details page of the matching
			// battery.
			Data.batteryTagCallback = ProcessTag;

			ToolbarItems.Add(new ToolbarItem("Filter", "Filter.png", async () => {
			  await Navigation.PushAsync(new BatteryFilterPage());
			}));
			SizeChanged += BatteriesTabPage_SizeChanged;
		}

		void BatteriesTabPage_SizeChanged(object sender, EventArgs e)
		{
            // The page counts as portrait when it is taller than wide. In landscape the list and
            // the buttons sit side by side, with the buttons stacked vertically and centred, and
            // the sort controls are hidden.
            bool portrait = Height > Width;
            // Select Packs control and order picker
            sortGroup.IsVisible = portrait && Data.GetBatteries().Count > 0;
            mainStack.Orientation = portrait ? StackOrientation.Vertical : StackOrientation.Horizontal;
            buttons.Orientation = portrait ? StackOrientation.Horizontal : StackOrientation.Vertical;
            buttons.VerticalOptions = portrait ? LayoutOptions.Fill : LayoutOptions.Center;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
            // The list is given the full display height reported by Xamarin.Essentials.
            batteryList.HeightRequest = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Height;

			// Turn on tag callback
			barcodeLeftButton.IsVisible = Data.options.ShowQRCodeButton && !Data.options.QRButtomOnRight;
			barcodeRightButton.IsVisible = Data.options.ShowQRCodeButton && Data.options.QRButtomOnRight;
			// Resets the tag-handling state each time the page is shown, so the registered battery
			// tag callback is the one in use.
			Data.tempTagCallback = null;
            Data.disableTagCallback = false;
            Data.NFCPageOpen = false;

			// Hidden until OnPackToggled finds a selected pack in the rebuilt list.
			chargeButton.IsVisible = false;

			// The saved sort is restored before Refresh, because Refresh reads
			// sortOrder.SelectedIndex.
			sortOrder.SelectedIndex = Data.options.BatterySortOrder;
			sortAscending = Data.options.BatterySortAscending;
			sortReverse.ImageSource = sortAscending ? "Down" : "Up";
			Refresh();
            // Called directly because Refresh shows sortGroup whenever batteries exist, and this
            // re-hides it in landscape.
            BatteriesTabPage_SizeChanged(null, null);
			// Brings the pack whose details were just viewed back into view; clearing it stops
			// later appearances from scrolling.
			if (selectBattery != null)
			{
				batteryList.ScrollTo(selectBattery, ScrollToPosition.Center, true);
				selectBattery = null;
			}
		}

		// Change in sort order drop down. The new sort order is saved in the options.
		protected void OnChangeSortOrder(object sender, EventArgs e)
		{
			Data.options.BatterySortOrder = sortOrder.SelectedIndex;
			Data.SaveOptions();

			Refresh();
		}

		// Reverse the sort order.
		protected void OnReverseSort(object sender, EventArgs e)
		{
			// One assignment flips both the field and the saved option; the arrow shows Down when
			// ascending.
			Data.options.BatterySortAscending = sortAscending = !sortAscending;
			Data.SaveOptions();

			sortReverse.ImageSource = sortAscending ? "Down" : "Up";

			Refresh();
		}

		// Reload the data for the batteries and update the screen.
		public void Refresh()
		{
			var allBatteries = Data.GetBatteries();
			// Names of packs that belong to a multi-pack, so HideSubBatteries can drop them as
			// separate entries.
			var multiPackBatteries = allBatteries.Where(b => b.IsMultiPack);
			List<string> subBatteryNames = new List<string>();
			foreach (Battery pack in multiPackBatteries)
				foreach (string subBat in pack.SubBatteries)
					subBatteryNames.Add(subBat);

			emptyMessage.IsVisible = allBatteries.Count == 0;
			sortGroup.IsVisible = selectMessage.IsVisible = allBatteries.Count > 0;
			barcodeLeftButton.IsVisible = allBatteries.Count > 0 && Data.options.ShowQRCodeButton && !Data.options.QRButtomOnRight;
			barcodeRightButton.IsVisible = allBatteries.Count > 0 && Data.options.ShowQRCodeButton && Data.options.QRButtomOnRight;

			// Only batteries whose ID is below this limit are shown.
			var limitBats = Data.BatteryLimit;
			List<Battery.chemistry> chemFilter = GetEnabledChemistry();

			// A battery must pass every inclusive range check and have at least one role (Rx, Tx,
			// Flight) whose show option is on, so a pack with none of the roles enabled never
			// appears. LINQ's OrderBy is stable, so the later sorts keep name order among ties.
			var displayBats = allBatteries.Where(b => b.ID < limitBats && 
			                                     chemFilter.Contains(b.Chemistry) && b.CellCount >= Data.options.BatShowMinCells &&
			                                     (b.CellCount <= Data.options.BatShowMaxCells) && 
			                                     b.Capacity >= Data.options.BatShowMinmAh && 
			                                     b.Capacity <= Data.options.BatShowMaxmAh &&
			                                     (!Data.options.HideSubBatteries || !subBatteryNames.Contains(b.Name)) &&
			                                     ((b.RxPack && Data.options.BatShowRx) ||
			                                     (b.TxPack && Data.options.BatShowTx) ||
			                                     (b.FlightPack && Data.options.BatShowFlight)))
											  .OrderBy(b => b.Name); // Default to name order as a basis
			switch (sortOrder.SelectedIndex)
			{
				case Util.sortOrder.Name: // Name, ignoring case
					displayBats = displayBats.OrderBy(b => b.Name.ToLower());
					break;
				case Util.sortOrder.Cells: // Cell count
					displayBats = displayBats.OrderBy(b => b.CellCount).ThenBy(b => b.Capacity);
					break;
				case Util.sortOrder.Capacity: // Capacity
					displayBats = displayBats.OrderBy(b => b.Capacity).ThenBy(b => b.CellCount);
					break;
				case Util.sortOrder.DateLastUsed: // Last used date
					displayBats = displayBats.OrderBy(b => b.DateLastUsed);
					break;
				case Util.sortOrder.PurchaseDate: // Purchase date
					displayBats = displayBats.OrderBy(b => b.PurchaseDate);
					break;
				case Util.sortOrder.ChargeCycles: // Charge cycles
					displayBats = displayBats.OrderBy(b => b.ChargeCount);
					break;
				case Util.sortOrder.Chemistry: // Battery type
					displayBats = displayBats.OrderBy(b => b.Chemistry).ThenBy(b => b.CellCount);
					break;
				case Util.sortOrder.IR: // IR
					// Packs with no IR reading (0) get 1000000 added so they sort after measured
					// packs in ascending order; for example, 12 stays 12 and 0 becomes 1000000.
					displayBats = displayBats.OrderBy(b => b.LastIR + (b.LastIR == 0 ? 1000000 : 0));
					break;
				default: // Charge state
					displayBats = displayBats.OrderBy(b => b.Level);
					break;
			}

			// Last - Retired archives, also in reverse order, which is applied first
			displayBats = (sortAscending ? displayBats : displayBats.Reverse()).Where(b => (!b.Retired || !Data.options.HideRetiredBatteries)).OrderBy(b => b.Retired);

			// Update the list
			dontRefresh = true;
			// displayBats is a deferred query over the list fetched above, so each enumeration,
			// including those in OnPackToggled and OnCharge, reruns the filters over the same
			// Battery objects. dontRefresh stays true while the old source is cleared.
			batteryList.ItemsSource = null;
			dontRefresh = false;
			batteryList.ItemsSource = displayBats;
		}

		// Show the details of the tapped battery.
		protected async void OnItemTapped(object sender, ItemTappedEventArgs e)
		{
			// Stored so OnAppearing can scroll back to this pack on return.
			selectBattery = e.Item as Battery;
			await Navigation.PushAsync(new BatteryDetailsPage(selectBattery));
		}

		// Battery selected required for charging.
		protected void OnPackToggled(object o, CheckedChangedEventArgs a)
		{
			// Skipped while Refresh is swapping the list source.
			if (dontRefresh)
				return;

			// Show the charge button if any battery is checked.
			bool checkOn = false;
			// The charge button shows if at least one displayed pack is Selected.
			if (batteryList != null && batteryList.ItemsSource != null)
				foreach (var battery in batteryList.ItemsSource)
				  checkOn |= ((Battery)battery).Selected;
			chargeButton.IsVisible = checkOn;
		}

		// Charge now selected.
		protected async void OnCharge(object sender, EventArgs e)
		{
			int cellCount = 0;
			Battery.chemistry chem = Battery.chemistry.Other;
			Battery.chargeState charge = Battery.chargeState.Empty;

			var packsToCharge = new List<Battery>();

			// check for valid combination of batteries selected.
			foreach (Battery battery in batteryList.ItemsSource)
			{
				if (battery.Selected)
				{
					packsToCharge.Add(battery);
					// The first selected pack sets the reference cell count, chemistry and charge
					// state that every other selected pack must match. Only Full versus not Full
					// is compared, so an Empty 3S LiPo and a Storage 3S LiPo pass, but a Full 3S
					// LiPo and a Storage 3S LiPo raise the state alert.
					if (cellCount == 0)
					{
						cellCount = battery.CellCount;
						chem = battery.Chemistry;
						charge = battery.ChargeState;
					}
					else if (cellCount != battery.CellCount)
					{
						await DisplayAlert(Data.Translate("ParallelCharge"), Data.Translate("ErrorParallelCellCount"), Data.Translate("Ok"));
						return;
					}
					else if (chem != battery.Chemistry)
					{
						await DisplayAlert(Data.Translate("ParallelCharge"), Data.Translate("ErrorParallelSameChemistry"), Data.Translate("Ok"));
						return;
					}
					else if (((charge == Battery.chargeState.Full && battery.ChargeState != Battery.chargeState.Full) ||
							  (charge != Battery.chargeState.Full && battery.ChargeState == Battery.chargeState.Full)))
					{
						await DisplayAlert(Data.Translate("ParallelCharge"), Data.Translate("ErrorParallelSameState"), Data.Translate("Ok"));
						return;
					}
				}
			}

			// Move on to any confirmation and charge adjustment.
			if (packsToCharge.Count > 0)
				await Navigation.PushAsync(new AddChargePage(packsToCharge, false));
		}

		// Find the batteries associated with the scanned codes and open or select them.
		protected async void OnScan(object sender, EventArgs args)
		{
			// The scan runs only with camera permission; otherwise an alert is shown.
			if (await Data.GetCameraPermission(this))
			{
				try
				{
					var options = new ZXing.Mobile.MobileBarcodeScanningOptions
					{
						AutoRotate = true,
						TryHarder = true,
						DelayBetweenContinuousScans = 1000
					};
					// When this option is set, the scanner accepts only QR codes.
					if (Data.options.ReadOnlyQRCode)
						options.PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE };

					bool gotScan = false;
					var scanPage = new ZXing.Net.Mobile.Forms.ZXingScannerPage(options);
					scanPage.Title = "QR Code";
					scanPage.OnScanResult += (result) =>
					{
						// Continuous scanning can raise results repeatedly, at most once a second
						// here; the flag makes only the first result count.
						if (gotScan)
							return;
						gotScan = true;

						scanPage.IsScanning = false;
						try
						{
							Xamarin.Essentials.Vibration.Vibrate(TimeSpan.FromMilliseconds(500));
						}
						catch { }

						// Navigation and list updates are posted to the main thread, and the
						// scanner page is popped before the codes are handled.
						Device.BeginInvokeOnMainThread(async () =>
						{
							await Navigation.PopAsync();
							// One scan can hold several comma-separated codes. For example,
							// "A1,B2" gives two lookups, and because there is more than one code,
							// each matching pack is toggled selected instead of opened.
							List<string> qrcodes = result.Text.Split(',').ToList();

							foreach (string qrcode in qrcodes)
							{
								// Get the associated battery name from the code.
								string batName = GetBatteryFromBarcode(qrcode);
								if (batName != null)
								{
									// See if a matching battery is in the database.
									var bats = Data.GetBatteries();
									foreach (Battery battery in bats)
									{
										if (battery.Name == batName)
										{
											if (qrcodes.Count > 1 || Data.options.SelectPackOnBarcode)
											{
												// Select the pack and scroll in view.
												battery.Selected = !battery.Selected;
												batteryList.ScrollTo(battery, ScrollToPosition.MakeVisible, true);
											}
											else
												await Navigation.PushAsync(new BatteryDetailsPage(battery));
										}
									}
								}
								else
									await DisplayAlert("QR Code:" + qrcode, Data.Translate("QRNotFound"), Data.Translate("Ok"));
							}
						});
					};
					await Navigation.PushAsync(scanPage);
				}
				catch { }
			}
			else
				await DisplayAlert("Permissions Denied", "Unable to use camera.", "OK");
		}

		// Return the name of the battery connected to a qrcode
		protected string GetBatteryFromBarcode(string qrcode)
		{
			// A linear search where the first battery with an equal QRCode wins; it returns null
			// if none matches.
			var bats = Data.GetBatteries();
			foreach (Battery battery in bats)
			{
				if (battery.QRCode == qrcode)
					return battery.Name;
			}
			return null;
		}

		// Return the name of the battery connected to a NFC tag
		protected string GetBatteryFromTag(string id)
		{
			var bats = Data.GetBatteries();
			foreach (Battery battery in bats)
			{
				if (battery.TagID == id)
					return battery.Name;
			}
			return null;
		}

		// Tag handler - Make appropriate pages
		public async void ProcessTag(string id)
		{
			// The tag ID is resolved to a battery name, then batteries with that name are looked
			// up.
			string name = GetBatteryFromTag(id);
			if (name != null)
			{
				var bats = Data.GetBatteries();
				foreach (Battery battery in bats)
				{
					if (battery.Name == name)
					{
						// Check to see if page is not already active.
						bool moveOn = true;
						// Index of the top page. If it already shows this battery's details, no
						// second copy is pushed.
						var pagenum = Navigation.NavigationStack.Count - 1;
						if (Navigation.NavigationStack[pagenum] is BatteryDetailsPage)
							moveOn = (((BatteryDetailsPage)(Navigation.NavigationStack[pagenum])).BatteryName != battery.Name);

						if (moveOn)
							await Navigation.PushAsync(new BatteryDetailsPage(battery));
					}
				}
			}
		}

		/// <summary>
		/// Collects the chemistries whose show option is on; if all are off, the list is empty and
		/// Refresh displays no batteries.
		/// </summary>
		private List<Battery.chemistry> GetEnabledChemistry()
		{
		  List<Battery.chemistry> chem = new List<Battery.chemistry>();
		  if ( Data.options.BatShowLiPo )   chem.Add(Battery.chemistry.LiPo);
		  if ( Data.options.BatShowLiPoHV ) chem.Add(Battery.chemistry.LiPoHV);
		  if ( Data.options.BatShowLiIon )  chem.Add(Battery.chemistry.LiIon);
		  if ( Data.options.BatShowLiFe )   chem.Add(Battery.chemistry.LiFe);
		  if ( Data.options.BatShowNiMH )   chem.Add(Battery.chemistry.NiMH);
		  if ( Data.options.BatShowNiCad )  chem.Add(Battery.chemistry.NiCad);
		  if ( Data.options.BatShowPb )     chem.Add(Battery.chemistry.Pb);
		  if ( Data.options.BatShowOther )  chem.Add(Battery.chemistry.Other);
		  return chem;
		}
	}
}
