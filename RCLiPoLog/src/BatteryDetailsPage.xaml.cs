/*
 * Displays one battery's details and acts on it. The constructor resolves a multipack's sub-packs
 * and disables the IR test button. UpdatePage reloads the battery by name and rebuilds the
 * two-column grid, showing optional rows only when they hold data. It also enables the log button
 * when any charge record names the battery or one of its sub-packs. The button handlers push the
 * charge, IR-test or log page with a one-item list, and OnRetire saves a changed retired flag and
 * then redraws through OnAppearing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

namespace RCLiPoLog
{
	public partial class BatteryDetailsPage : ContentPage
	{
		/// <summary>
		/// Replaced by the freshly loaded copy on each refresh, so the handlers act on the latest
		/// stored state; its Name is the key for every lookup.
		/// </summary>
		Battery battery;
		/// <summary>
		/// Stays null for a single pack, and UpdatePage uses that null to choose how to count
		/// charge records. It is filled once, from the batteries stored at construction.
		/// </summary>
		List<Battery> subBatteries;
		List<Battery> allBatteries; 

		public BatteryDetailsPage(Battery b)
		{
			this.InitializeComponent ();

			allBatteries = Data.GetBatteries();

			battery = b;
			if (battery.IsMultiPack)
			{
				IRTestButton.IsEnabled = false;
				subBatteries = new List<Battery>();
				// Matches by name, so the list follows the order of allBatteries rather than
				// SubBatteries. Sub-pack names with no stored battery are skipped.
				foreach (var bat in allBatteries.Where(f => battery.SubBatteries.Contains(f.Name)))
				{
					subBatteries.Add(bat);
				}
			}

			this.ToolbarItems.Add(new ToolbarItem("Home", "Home.png", async () =>
			{
				await Navigation.PopToRootAsync();
			},ToolbarItemOrder.Default,0));

			if (Data.options.LargeText)
			{
				batteryDescription.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Editor));
			}

			// OnAppearing calls UpdatePage again, so the page is built twice on first display;
			// this is harmless because the grid is cleared before each rebuild.
			UpdatePage ();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			UpdatePage();
		}

		protected void UpdatePage()
		{
			// Lookup is by name, so a battery renamed or deleted elsewhere yields null and the
			// error branch below; the field keeps the last battery, so a later look finds it again.
			Battery reloaded = ReloadBattery();
			if (reloaded != null)
			{
				battery = reloaded;
				Title = battery.Name;
				batteryDescription.Text = battery.Description;

				if (battery.IsMultiPack)
				{
					foreach (string s in battery.SubBatteries)
					{
						batteryDescription.Text += Environment.NewLine + s;
					}
				}

				if (string.IsNullOrEmpty(battery.Notes))
				{
					batteryNotes.IsVisible = false;
				}
				else
				{
					batteryNotes.IsVisible = true;
					batteryNotes.Text = battery.Notes;
				}

				// When PhotoPath is empty the image keeps whatever source it already had.
				if ( !string.IsNullOrEmpty(battery.PhotoPath) )
				{
					batteryImage.Source = battery.PhotoPath;
					batteryImage.Rotation = battery.PhotoRotation;
					if (Device.RuntimePlatform == Device.Android)
					{
						batteryImage.HeightRequest = 200;
					}
				}

				// nRow advances only on the value label, so each caption and its value share a
				// row. Example: no purchase date, a cost, and no weight gives Cost on row 0 and
				// the five fixed rows on rows 1–5, for a final nRow of 6.
				int nRow = 0;
				mainGrid.Children.Clear();
				// A year of 1900 or earlier is treated as an unset date, here and for the charge
				// and use dates.
				if (battery.PurchaseDate.Year > 1900)
				{
					mainGrid.Children.Add(new Label() { Text = Data.Translate("PurchaseDate"), TextColor = Color.Gray }, 0, nRow);
					mainGrid.Children.Add(new Label() { Text = battery.PurchaseDate.ToString("D"), TextColor = Color.Gray }, 1, nRow++);
				}
				if (battery.Cost > 0)
				{
					mainGrid.Children.Add(new Label() { Text = Data.Translate("Cost"), TextColor = Color.Gray }, 0, nRow);
					mainGrid.Children.Add(new Label() { Text = Util.ToCurrency(battery.Cost), TextColor = Color.Gray }, 1, nRow++);
				}
				if (battery.WeightGrams>0)
				{
					mainGrid.Children.Add(new Label() { Text = Data.Translate("Weight"), TextColor = Color.Gray }, 0, nRow);
					mainGrid.Children.Add(new Label() { Text = Util.ConvertGramToUnits(battery.WeightGrams, Data.options.WeightUnits).ToString("N2") + Util.WeightUnitsString, TextColor = Color.Gray }, 1, nRow++);
				}
				mainGrid.Children.Add(new Label() { Text = Data.Translate("ChargeCycles"), TextColor = Color.Gray }, 0, nRow);
				mainGrid.Children.Add(new Label() { Text = battery.ChargeCount.ToString(), TextColor = Color.Gray }, 1, nRow++);
				
				string sLastCharged = "";
				if (battery.DateLastCharged.Year <= 1900)
				{
					sLastCharged = "N/A";
				}
				else if (Data.options.LogTime)
				{
					sLastCharged = battery.DateLastCharged.ToString();
				}
				else
				{
					sLastCharged = battery.DateLastCharged.ToString("D");
				}
				mainGrid.Children.Add(new Label() { Text = Data.Translate("LastFullCharge"), TextColor = Color.Gray }, 0, nRow);
				mainGrid.Children.Add(new Label() { Text = sLastCharged, TextColor = Color.Gray }, 1, nRow++);
				
				string sLastUsed = "";
				if (battery.DateLastUsed.Year <= 1900)
				{
					sLastUsed = "N/A";
				}
				else if (Data.options.LogTime)
				{
					sLastUsed = battery.DateLastUsed.ToString();
				}
				else
				{
					sLastUsed = battery.DateLastUsed.ToString("D");
				}
				mainGrid.Children.Add(new Label() { Text = Data.Translate("LastUse"), TextColor = Color.Gray }, 0, nRow);
				mainGrid.Children.Add(new Label() { Text = sLastUsed, TextColor = Color.Gray }, 1, nRow++);
				
				// A retired pack reports retirement first, a partial charge shows flight counts,
				// and any other state shows its plain state text.
				string chargeState = "";
				if (battery.Retired)
				{
					chargeState = Data.Translate("Retired") + ": " + battery.ChargeStateString;
				}
				else if (battery.ChargeState == Battery.chargeState.Partial)
				{
					chargeState = string.Format(Data.Translate("RxFlights"), battery.RxFlightCount, battery.RxFlightsPerCharge);
				}
				else
				{
					chargeState = battery.ChargeStateString;
				}
				mainGrid.Children.Add(new Label() { Text = Data.Translate("CurrentCondition"), TextColor = Color.Gray }, 0, nRow);
				mainGrid.Children.Add(new Label() { Text = chargeState, TextColor = Color.Gray }, 1, nRow++);
				
				string IRString;
				// A resistance of zero or less means no IR test has been recorded; with LogTime
				// on, the test date includes the time of day.
				if (battery.LastIR <= 0)
				{
					IRString = "N/A";
				}
				else if (Data.options.LogTime)
				{
					IRString = battery.LastIR.ToString() + "mΩ (" + battery.IRTestDate.ToString() + ")";
				}
				else
				{
					IRString = battery.LastIR.ToString() + "mΩ (" + battery.IRTestDate.ToString("D") + ")";
				}
				mainGrid.Children.Add(new Label() { Text = Data.Translate("LastIRTest"), TextColor = Color.Gray }, 0, nRow);
				mainGrid.Children.Add(new Label() { Text = IRString, TextColor = Color.Gray }, 1, nRow++);
				
				// The row definitions are rebuilt to match nRow with auto heights, so rows removed
				// since the last refresh leave no empty space.
				mainGrid.RowDefinitions.Clear();
				for (int i=0;i<nRow;i++)
				{
					mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				}

				if (battery.ChargeState == Battery.chargeState.Full)
				{
					buttonCharge.Text = Data.Translate("Discharge");
				}
				else
				{
					buttonCharge.Text = Data.Translate("Charge");
				}

				List<Charge> logs = Data.GetCharges();
				// A single pack checks its own name, while a multipack sums the records for each
				// sub-pack and never checks its own name.
				if (subBatteries == null)
				{
					IEnumerable<Charge> charges = logs.Where(c => c.Batteries.Contains(battery.Name));
					buttonLog.IsEnabled = (charges.Count()>0);
				}
				else
				{
					int nChargeCount = 0;
					foreach (var b in subBatteries)
					{
						IEnumerable<Charge>charges = logs.Where(c => c.Batteries.Contains(b.Name));
						nChargeCount+=charges.Count();
					}
					buttonLog.IsEnabled = (nChargeCount > 0);
				}
			}
			else
			{
				Title="Error";
				batteryDescription.Text = "Something went wrong!!!";
			}
		}

		protected async void OnCharge(object sender, EventArgs e)
		{
			List<Battery> batteryList = new List<Battery>();
			batteryList.Add(battery);
			// OnCharge passes false to AddChargePage and OnIRTest passes true; everything else
			// about the call is the same.
			if (batteryList.Count > 0)
			{
				await Navigation.PushAsync(new AddChargePage(batteryList, false));
			}
		}
		protected async void OnShowLog(object sender, EventArgs e)
		{
			List<Battery> batteryList = new List<Battery>();
			batteryList.Add(battery);
			await Navigation.PushAsync(new ChargeLogTabPage(batteryList));
		}

		protected async void OnIRTest(object sender, EventArgs e)
		{
			List<Battery> batteryList = new List<Battery>();
			batteryList.Add(battery);
			if (batteryList.Count > 0)
			{
				await Navigation.PushAsync(new AddChargePage(batteryList,  true));
			}
		}

		/// <summary>
		/// If the battery is already retired, the prompt offers to unretire it and newState becomes
		/// false. Otherwise the prompt wording depends on whether SubBatteries is null.
		/// </summary>
		protected async void OnRetire(object sender, EventArgs e)
		{
			bool newState = true;
			bool yesno;
			if (battery.Retired)
			{
				yesno = await DisplayAlert(Data.Translate("UnretireBattery"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No"));
				newState = false;
			}
			else if (battery.SubBatteries == null)
			{
				yesno = await DisplayAlert(Data.Translate("RetireBattery"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No"));
			}
			else
			{
				yesno = await DisplayAlert(Data.Translate("RetireAllBatteries"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No"));
			}
			if (yesno)
			{
				// The full stored list is reloaded and saved back with only the matching flags
				// changed. Because the affected names include the sub-packs, unretiring a
				// multipack unretires its packs as well.
				List<Battery> batteryList = Data.GetBatteries();
				List<string> affectedBatteries = new List<string>();
				
				affectedBatteries.Add(battery.Name);
				if (battery.SubBatteries != null)
				{
					foreach (string s in battery.SubBatteries)
					{
						affectedBatteries.Add(s);
					}
				}
				foreach (Battery b in batteryList)
				{
					if (affectedBatteries.Contains(b.Name))
					{
						b.Retired = newState;
					}
				}
				Data.SaveBatteries(batteryList);
				// Reuses OnAppearing to reload the saved battery and redraw the page.
				OnAppearing();
			}
		}

		/// <summary>
		/// Scans the stored list for the first battery with the current name. If none matches, idx
		/// ends equal to Count and the method returns null.
		/// </summary>
		protected Battery ReloadBattery()
		{
			List<Battery> batteryList = Data.GetBatteries();
			int idx = 0;
			foreach (var b in batteryList)
			{
				if (b.Name == battery.Name)
				{
					break;
				}
				idx++;
			}
			if (idx < batteryList.Count)
			{
				return batteryList[idx];
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Reads the current field, which after a refresh is the reloaded copy.
		/// </summary>
		public string BatteryName
		{
			get { return battery.Name;}
		}
	}
}
