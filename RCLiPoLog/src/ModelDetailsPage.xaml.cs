/*
 * Shows one model's details and is the hub for that model's actions. On construction and on each
 * appearance, UpdatePage reloads the model by name from Data and rebuilds a two-column grid of
 * label and value rows. It also scans the model's flight log to count flights since the last crash
 * and since the last maintenance or repair. Button handlers push the flight, repair, log and list
 * pages, or toggle retirement and save the model list. Each appearance assigns ProcessTag to
 * Data.tempTagCallback; when it is called with a tag ID matching a battery, adding a flight starts
 * with that battery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;


namespace RCLiPoLog
{
	public partial class ModelDetailsPage : ContentPage
	{
		/// <summary>
		/// Replaced by the entry just read from Data in UpdatePage and OnRetire, so pages match it
		/// by Name rather than by object reference.
		/// </summary>
		private Model model;
		private MainPage mainPage;
		/// <summary>
		/// Value label of the condition row, kept so OnRetire can change its text without
		/// rebuilding the grid; UpdatePage creates a new one on every refresh.
		/// </summary>
		private Label ModelCondition;

		public ModelDetailsPage (MainPage page, Model m)
		{
			InitializeComponent();

			mainPage = page;
			model = m;
			if (model.State != Model.state.Crashed)
			{
				buttonRepair.Text = Data.Translate("Maintenance");
			}

			// Home pops the whole navigation stack back to the root page.
			ToolbarItems.Add(new ToolbarItem("Home", "Home.png", async () =>
			 {
				 await Navigation.PopToRootAsync();

			 }, ToolbarItemOrder.Default, 0));
            if (Data.options.LargeText) modelDescription.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Editor));
            UpdatePage();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Set on every appearance, so this page's handler is in place again whenever the page
			// returns to view.
			Data.tempTagCallback = ProcessTag;

			UpdatePage();
		}

		protected void UpdatePage()
		{
			// Reloading by name picks up changes saved by pages pushed from here. If no model has
			// that name, or model is null, ReloadModel returns null and the else branch shows an
			// error.
			model = ReloadModel(model?.Name);
			if (model != null)
			{
				Title = model.Name;

				if (String.IsNullOrEmpty(model.Description))
				{
					modelDescription.IsVisible = false;
				} else
				{
					modelDescription.Text = model.Description;
				}
				if (!String.IsNullOrEmpty(model.PhotoPath))
				{
					modelImage.Source = model.PhotoPath;
					modelImage.Rotation = model.PhotoRotation;
					if (Device.RuntimePlatform == Device.Android)  modelImage.HeightRequest = 200;
				}

				// row is the next free grid row. Each fact adds a label in column 0 and its value
				// in column 1, and the post-increment on the value moves to the next row.
				int row = 0;
				mainGrid.Children.Clear();

                // Years up to 1900, such as an unset default DateTime, hide the row. The last
                // flight and last crash dates use the same test.
                if (model.PurchaseDate.Year > 1900)
                {
                    mainGrid.Children.Add(new Label { Text = Data.Translate("PurchaseDate"), TextColor = Color.Gray }, 0, row);
                    mainGrid.Children.Add(new Label { Text = model.PurchaseDate.ToString("D"), TextColor = Color.Gray }, 1, row++);
                }

                if (model.Cost > 0)
                {
                    mainGrid.Children.Add(new Label { Text = Data.Translate("Cost"), TextColor = Color.Gray }, 0, row);
                    mainGrid.Children.Add(new Label { Text = Util.ToCurrency(model.Cost), TextColor = Color.Gray }, 1, row++);
                }

                if (model.WeightGrams > 0) 
                {
                    mainGrid.Children.Add(new Label { Text = Data.Translate("Weight"), TextColor = Color.Gray }, 0, row);
                    mainGrid.Children.Add(new Label { Text = Util.ConvertGramToUnits(model.WeightGrams, Data.options.WeightUnits).ToString("N2") + Util.WeightUnitsString, TextColor = Color.Gray }, 1, row++);
                }

                if (!String.IsNullOrEmpty(model.OfficialID))
                {
                    mainGrid.Children.Add(new Label { Text = Data.Translate("OfficialID"), TextColor = Color.Gray }, 0, row);
                    mainGrid.Children.Add(new Label { Text = model.OfficialID, TextColor = Color.Gray }, 1, row++);
                }

                mainGrid.Children.Add(new Label { Text = Data.Translate("FlightCount"), TextColor = Color.Gray }, 0, row);
                mainGrid.Children.Add(new Label { Text = model.FlightCount.ToString(), TextColor = Color.Gray }, 1, row++);
                mainGrid.Children.Add(new Label { Text = Data.Translate("CrashCount"), TextColor = Color.Gray }, 0, row);
                mainGrid.Children.Add(new Label { Text = model.CrashCount.ToString(), TextColor = Color.Gray }, 1, row++);
                mainGrid.Children.Add(new Label { Text = Data.Translate("TotalFlightTime"), TextColor = Color.Gray }, 0, row);
                mainGrid.Children.Add(new Label { Text = Util.TimeSpanToString(model.TotalFlightTime), TextColor = Color.Gray }, 1, row++);

                if (model.LastFlightDate.Year > 1900)
                {
                    mainGrid.Children.Add(new Label { Text = Data.Translate("LastFlight"), TextColor = Color.Gray }, 0, row);
                    mainGrid.Children.Add(new Label { Text = model.LastFlightDate.ToString("D"), TextColor = Color.Gray }, 1, row++);
                }

                if (model.LastCrashDate.Year > 1900)
                {
                    mainGrid.Children.Add(new Label { Text = Data.Translate("LastCrash"), TextColor = Color.Gray }, 0, row);
                    mainGrid.Children.Add(new Label { Text = model.LastCrashDate.ToString("D"), TextColor = Color.Gray }, 1, row++);
                }

                mainGrid.Children.Add(new Label { Text = Data.Translate("CurrentCondition"), TextColor = Color.Gray }, 0, row);
				mainGrid.Children.Add(ModelCondition = new Label { Text = model.StateString, TextColor = Color.Gray }, 1, row++);

                // TotalFuelUsage is in millilitres, so 2500 shows as 2.500L in metric. The
                // imperial cases convert to US or UK gallons, and any other WetUnits value leaves
                // the text empty.
                if (model.IsWetFuel)
                {
                    string fuelUsage = "";
                    switch (Data.options.WetUnits)
                    {
                        case Options.Units.Metric:
                            fuelUsage = (model.TotalFuelUsage / 1000.0).ToString("F3") + "L";
                            break;
                        case Options.Units.USImperial:
                            fuelUsage = Util.ConvertmlToGallons(model.TotalFuelUsage, Options.Units.USImperial).ToString("F3") + " gal";
                            break;
                        case Options.Units.UKImperial:
                            fuelUsage = Util.ConvertmlToGallons(model.TotalFuelUsage, Options.Units.UKImperial).ToString("F3") + " gal";
                            break;
                    }
                    mainGrid.Children.Add(new Label { Text = Data.Translate("TotalFuelUsed"), TextColor = Color.Gray }, 0, row);
                    mainGrid.Children.Add(new Label { Text = fuelUsage, TextColor = Color.Gray }, 1, row++);
                }


                // Calc flights since last maint
                var list = Data.GetFlights().Where(f => f.ModelName == model.Name).OrderBy(f => f.Date);

                // The log button is disabled when the model has no log entries of any reason.
                buttonLog.IsEnabled = list.Count() > 0;

				int flightsSinceMaint = 0;
				bool maintFound = false;
				int crashFlights = 0;
				bool crashFound = false;

				// Walks the log newest first. Example, oldest to newest: Flight, Crash, Flight,
				// Maintenance, Flight, Flight. Reversed, the first two Flights count toward both
				// totals, and Maintenance stops flightsSinceMaint at 2. One more Flight makes
				// crashFlights 3, then the Crash stops it. Crash, maintenance and repair entries
				// themselves are never counted.
				foreach (Flight f in list.Reverse())
				{
					if (f.Reason == Flight.LogReason.Crash) crashFound = true;
					if (f.Reason == Flight.LogReason.Flight && crashFound == false) crashFlights++;
					if ((f.Reason == Flight.LogReason.Maintenance) || (f.Reason == Flight.LogReason.Repaired)) maintFound = true;
					else if (f.Reason == Flight.LogReason.Flight && maintFound == false) flightsSinceMaint++;

					// Once both markers are found no later entry can change either count, so the
					// walk stops early.
					if (maintFound && crashFound) break;
				}

                // Each count row appears only if its marker entry exists in the log; with neither,
                // no count row is added.
                if (crashFound)
                {
                    mainGrid.Children.Add(new Label { Text = Data.Translate("FlightsSinceCrash"), TextColor = Color.Gray }, 0, row);
                    mainGrid.Children.Add(new Label { Text = crashFlights.ToString(), TextColor = Color.Gray }, 1, row++);
                }
                if (maintFound)
                {
                    mainGrid.Children.Add(new Label { Text = Data.Translate("FlightsSinceMaint"), TextColor = Color.Gray }, 0, row);
                    mainGrid.Children.Add(new Label { Text = flightsSinceMaint.ToString(), TextColor = Color.Gray }, 1, row++);
                }

				// Row definitions are rebuilt to match row, all with Auto height, so the grid has
				// exactly one row per fact added.
				mainGrid.RowDefinitions.Clear();
				for (int i = 0; i < row; i++)
				{
					mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				}

				// The button follows the condition on every refresh, so after a repair it reads
				// "Maintenance" again.
				buttonRepair.Text = Data.Translate(model.State == Model.state.Crashed ? "Repair" : "Maintenance");
				ForceLayout();
			} else
			{
				Title = "Error";
				modelDescription.Text = "Something went wrong!!!";
			}
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			// Refreshes the main page so changes made here show there.
			mainPage.Refresh();
		}


		protected void OnAddFlight(System.Object sender, System.EventArgs e)
		{
			AddFlight();
		}

		/// <summary>
		/// batName is empty when the button starts the flight and a battery name when a tag does. A
		/// retired model needs confirmation, and a crashed one must be confirmed repaired, which
		/// bRepaired then passes to AddFlightPage. Declining either prompt returns without
		/// navigating.
		/// </summary>
		protected async void AddFlight (string batName = "")
		{
			bool bRepaired = false;
			if (model.State == Model.state.Retired)
			{
				bool confirmed = await DisplayAlert(Data.Translate("Flight"), Data.Translate("EndRetirement"), Data.Translate("Yes"), Data.Translate("No"));
				if (confirmed == false)
				{
					return;
				}
			}
			if (model.State == Model.state.Crashed)
			{
				bool confirmed = await DisplayAlert(Data.Translate("Flight"), Data.Translate("ModelRepaired"), Data.Translate("Yes"), Data.Translate("No"));
				if (confirmed == false)
				{
					return;
				}
				bRepaired = true;
			}
			await Navigation.PushAsync(new AddFlightPage(model, bRepaired, batName));
		}

		protected async void OnMaintenance(System.Object sender, System.EventArgs e)
		{
			// A crashed model is logged as Repaired; any other state is logged as routine
			// Maintenance.
			await Navigation.PushAsync(new RepairPage(model, (model.State == Model.state.Crashed) ? Flight.LogReason.Repaired : Flight.LogReason.Maintenance));
		}

		protected async void OnRetire(System.Object sender, System.EventArgs e)
		{
			// Toggles after confirmation: a retired model goes back to Working, and any other
			// state becomes Retired.
			Model.state newState = Model.state.Retired;
			bool confirmed;
			if (model.State == Model.state.Retired)
			{
				confirmed = await DisplayAlert(Data.Translate("UnretireModel"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No"));
				newState = Model.state.Working;
			} else
			{
				confirmed = await DisplayAlert(Data.Translate("RetireModel"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No"));
			}
			if (confirmed)
			{
				// The change is made on a fresh list from Data and the whole list is saved. If no
				// name matches, the list is saved unchanged.
				List<Model> models = Data.GetModels();
				foreach (Model m in models)
				{
					if (m.Name == model.Name)
					{
						m.State = newState;
						model = m;
						// The same translated text as UpdatePage shows.
						ModelCondition.Text = model.StateString;
						break;
					}
				}
				Data.SaveModels(models);
			}
		}

		protected async void OnShowLog(System.Object sender, System.EventArgs e)
		{
			await Navigation.PushAsync(new FlightLogTabPage(model));
		}

		protected async void OnTaskList(System.Object sender, System.EventArgs e)
		{
			await Navigation.PushAsync(new TaskListPage(model));
		}

		protected async void OnSparesList(System.Object sender, System.EventArgs e)
		{
			await Navigation.PushAsync(new SparesListPage(model));
		}

		protected async void OnConfigList(System.Object sender, System.EventArgs e)
		{
			await Navigation.PushAsync(new ConfigListPage(model));
		}


		/// <summary>
		/// Returns the first model with the given name, or null. With three models and no match,
		/// index ends at 3, fails index &lt; Count, and null is returned.
		/// </summary>
		protected Model ReloadModel(string name)
		{
			List<Model> models = Data.GetModels();
			int index = 0;
			foreach (Model m in models)
			{
				if (m.Name == name)
				{
					break;
				}
				index++;
			}
            if (index < models.Count)
            {
                return models[index];
            }
            return null;
		}

        /// <summary>
        /// Returns the name of the first battery whose TagID equals id, or null if none does.
        /// </summary>
        protected string GetBatteryFromTag(string id)
        {
            List<Battery> battList = Data.GetBatteries();
            foreach (Battery b in battList)
            {
                if (b.TagID == id)
                {
                    return b.Name;
                }
            }
            return null;
        }

        /// <summary>
        /// Unknown tags are ignored. A match starts AddFlight with that battery, including the
        /// retired and crashed prompts.
        /// </summary>
        public void ProcessTag(string id)
        {
            string name = GetBatteryFromTag(id);
            if (name != null)
            {
                AddFlight(name);
            }
        }

        /// <summary>
        /// Name of the model as last loaded or updated on this page.
        /// </summary>
        public string ModelName { get { return model.Name; } }
    }
}
