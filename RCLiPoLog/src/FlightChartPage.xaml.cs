/*
 * Draws one of seven flight-log charts on a Syncfusion chart, chosen by a graph-type picker and
 * narrowed by year and month pickers. OnAppearing works out the year range from the logged
 * flights, rebuilds all three pickers, restores the last selections and then triggers a single
 * Refresh. Refresh reads the pickers into the selected* fields, enables or clears the year and
 * month pickers to suit the graph, and calls one OnUpdate method. Each OnUpdate method reloads the
 * flights and keeps flights and crashes for the page's model (or for all current models). It
 * applies the saved pilot and location filters, counts into arrays and replaces the chart series,
 * legend, axis title and watermark.
 */
namespace RCLiPoLog
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Collections.ObjectModel;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	using Syncfusion.SfChart.XForms;

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FlightChartPage : ContentPage
	{
		/// <summary>
		/// Model the page is limited to; null means every model, which adds the per-model graph and
		/// makes each chart keep only flights whose model is in validModels.
		/// </summary>
		Model model;

		// must match filter on Flight log page
		List<Flight> flights;

		/// <summary>
		/// Picker selections are kept in fields so that OnAppearing can restore them when the page
		/// is shown again.
		/// </summary>
		int selectedGraph;
		int selectedYear;
		/// <summary>
		/// Index in the year picker, not a year: 0 is "All" and index k stands for oldestYear + k -
		/// 1, so with oldestYear 2019 index 3 is 2021.
		/// </summary>
		int selectedYearIdx;
		/// <summary>
		/// Index 0 of the month picker is "All", so indexes 1 to 12 equal the calendar month number
		/// and are compared straight with Date.Month.
		/// </summary>
		int selectedMonth;
		/// <summary>
		/// True while OnAppearing rebuilds the pickers; Refresh returns at once while it is set, so
		/// setting items and indexes cannot redraw half-built charts.
		/// </summary>
		bool appearing;

		/// <summary>
		/// First year shown on the charts; every per-year array uses index year - oldestYear, so a
		/// flight outside oldestYear to currentYear has no slot.
		/// </summary>
		int oldestYear;
		int currentYear;
		/// <summary>
		/// Lower limit for oldestYear, so a flight with a very early date cannot stretch the year
		/// range back past 1990.
		/// </summary>
		const int oldestOldYear = 1990;

		/// <summary>
		/// Both lists are loaded once when the page is built; validModels is computed from Models,
		/// and the pilot-name filter looks names up in pilots.
		/// </summary>
		List<Model> Models = Data.GetModels();
		List<Pilot> pilots = Data.GetPilots();
		/// <summary>
		/// Deferred LINQ query over Models, rebuilt by each Refresh; each Contains call runs the
		/// query again against the current option for hiding retired models.
		/// </summary>
		IEnumerable<string> validModels;


		/// <summary>
		/// m may be null, and then the page charts all models.
		/// </summary>
		public FlightChartPage(Model m)
		{
			InitializeComponent();

			if (Device.RuntimePlatform == Device.iOS)
			{
				this.IconImageSource = "Chart";
			}
			this.Title = "Graph";
			model = m;

			// The current year is fixed when the page is built and is the top of the year range
			// and the last slot in the per-year arrays.
			currentYear = DateTime.Now.Year;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Must be set before any picker is touched, because the pickers' item and index
			// changes can reach OnDateChange, and Refresh must skip those.
			appearing = true;

			//Choose the date range depending on the period of this model.
			IEnumerable<Flight> list = Data.GetFlights().Where(
				f => (model == null || f.ModelName == model?.Name)
					 && (f.Reason == Flight.LogReason.Crash
					 || f.Reason == Flight.LogReason.Flight));

			// Uses the same pilot and location filters as the charts, so the year range covers
			// only flights that can appear.
			if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
			{
				int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
				// A saved pilot name that is not in the list falls back to ID 0, so only flights
				// logged with pilot ID 0 remain.
				int pilotID = index < 0 ? 0 : pilots[index].ID;
				list = list.Where(f => f.PilotID == pilotID);
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
			{
				list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
			}

			// Starts at the current year and moves down to the earliest flight year; flights from
			// 2017 and 2022 in 2024 give 2017, and no flights gives 2024.
			oldestYear = currentYear;
			foreach (Flight f in list)
			{
				oldestYear = Math.Min(oldestYear, f.Date.Year);
			}
			// Clamps to 1990: an earliest flight in 1985 gives oldestYear 1990, and flights before
			// that year then fall outside the charts' arrays.
			oldestYear = Math.Max(oldestYear, oldestOldYear);

			// Item order must match the index checks in Refresh (0 to 6); "PerModel" is added as
			// index 6 only when no model is set.
			graphType.Items.Clear();
			graphType.Items.Add(Data.Translate("Flight"));
			graphType.Items.Add(Data.Translate("Flight") + "/" + Data.Translate("Month"));
			graphType.Items.Add(Data.Translate("Crash") + "/" + Data.Translate("Year"));
			graphType.Items.Add(Data.Translate("PerLocation"));
			graphType.Items.Add(Data.Translate("FlightStyles"));
			graphType.Items.Add(Data.Translate("Pilots"));
			if (model == null)
			{
				graphType.Items.Add(Data.Translate("PerModel"));
			}
			// Restores the graph chosen on the last visit; it starts at 0 the first time.
			graphType.SelectedIndex = selectedGraph;

			year.Items.Clear();
			year.Items.Add(Data.Translate("All"));
			// Items are "All" and then one entry per year from oldestYear to currentYear, which
			// gives the index-to-year mapping that Refresh parses back.
			for (int y = oldestYear; y <= currentYear; y++)
			{
				year.Items.Add(y.ToString());
			}
			year.SelectedIndex = selectedYearIdx;

			month.Items.Clear();
			month.Items.Add(Data.Translate("All"));
			for (int m = 1; m <= 12; m++)
			{
				// The date only supplies a month to format; the label uses the current culture's
				// short month name, and the year in the date does not matter.
				string mon = new DateTime(currentYear, m, 1).ToString("MMM");
				month.Items.Add(mon);
			}
			month.SelectedIndex = selectedMonth;

			// Cleared before the explicit refresh, so OnDateChange draws once with all pickers in
			// place.
			appearing = false;

			// Month is enabled only when a specific year is chosen; Refresh recalculates this for
			// the selected graph.
			month.IsEnabled = (selectedYearIdx > 0);
			OnDateChange(null, null);
		}

		// callback for changing pickers
		protected void OnDateChange(object sender, EventArgs e)
		{
			Refresh();
		}

		/// <summary>
		/// Turns the picker state into one chart; the first matching selectedGraph branch draws it
		/// and returns, and an index outside 0 to 6 draws nothing.
		/// </summary>
		public void Refresh()
		{
			// setup/pause occurring on 1st and 2nd pass.  Dodge recursive calling.
			if (appearing) return;

			// models to include on graphs
			validModels = (from m in Models
						   where (m.State != Model.state.Retired || !Data.options.HideRetiredModelsInLog)
						   select m.Name);

			// The fields are read before the branches below, which may clear the pickers to -1 but
			// then set the matching fields to 0 by hand.
			selectedGraph = graphType.SelectedIndex;
			selectedYearIdx = year.SelectedIndex;
			selectedMonth = month.SelectedIndex;
			// Graphs 0 and 2 always cover every year, so a month only makes sense for the other
			// graphs and when a specific year is chosen. Example: graph 3, year index 2,
			// oldestYear 2020 gives selectedYear 2021.
			if (selectedYearIdx > 0 && selectedGraph != 0 && selectedGraph != 2) // can't h/w m/m type 2 graph
			{
				month.IsEnabled = true;
				// The year comes from the picker's text, so it relies on year items after "All"
				// being plain numbers.
				selectedYear = Convert.ToInt32(year.Items[selectedYearIdx]);
			}
			else
			{
				month.IsEnabled = false;
				month.SelectedIndex = -1;
				selectedYear = 0;
			}
			// 0: All Years  - Both crashes and flights for all years
			if (selectedGraph == 0)
			{
				// The all-years graph ignores year and month, so both pickers are disabled and
				// blanked, and the fields are zeroed to match.
				year.IsEnabled = false;
				selectedYear = 0;
				year.SelectedIndex = -1;
				selectedMonth = 0;
				month.SelectedIndex = -1;
				OnUpdateAllYears();
				return;
			}

			// 1: All Years by Month - Both crashes and flights for all years with year and month != all
			// 1: Single Year
			// 1: Monthly graph (Month Year)
			if (selectedGraph == 1)
			{
				year.IsEnabled = true;
				// Index 0 or -1 ("All" or cleared) compares the months of all years; a specific
				// year with no month shows that year by month, and both chosen show one month by
				// day.
				if (selectedYearIdx < 1)
				{
					OnUpdateAllYearsByMonth();
				}
				else if (selectedMonth < 1)
				{
					OnUpdateYear();
				}
				else
				{
					OnUpdateSingleMonth();
				}
				return;
			}

			// 2: Crashes by year
			if (selectedGraph == 2)
			{
				// Crashes by year always spans every year, so the date pickers are disabled and
				// reset as for graph 0.
				year.IsEnabled = false;
				selectedYear = 0;
				year.SelectedIndex = -1;
				selectedMonth = 0;
				month.SelectedIndex = -1;
				OnUpdateCrashesByYear();
				return;
			}
			// 3: Logs per location
			if (selectedGraph == 3)
			{
				// Graphs 3 to 6 treat the year and month as optional filters: a value below 1
				// means all, checked inside each OnUpdate method.
				year.IsEnabled = true;
				OnUpdateByLocation();
				return;
			}
			// 4: Logs per style
			if (selectedGraph == 4)
			{
				year.IsEnabled = true;
				OnUpdateByStyle();
				return;
			}
			// 5: Logs per pilot
			if (selectedGraph == 5)
			{
				year.IsEnabled = true;
				OnUpdateByPilot();
				return;
			}
			// 6: Logs per model (Only in main graph)
			if (selectedGraph == 6)
			{
				year.IsEnabled = true;
				OnUpdateByModel();
				return;
			}
		}

		// Both crashes and flights for all years
		protected void OnUpdateAllYears()
		{
			// redraw from scratch
			if (Chart.Series.Count > 0) Chart.Series.Clear();

			// Flights are reloaded on every redraw, so entries logged since the last redraw are
			// included.
			flights = Data.GetFlights();

			IEnumerable<Flight> list = flights.Where(
				f => (model == null || f.ModelName == model?.Name)
					 && (f.Reason == Flight.LogReason.Flight
					 || f.Reason == Flight.LogReason.Crash));

			// Only flights with models on current list (remove entries flights with deleted models.
			if (model == null)
			{
				// Applied only on the all-models page; drops flights whose model is no longer
				// listed, or is retired while retired models are hidden.
				list = list.Where(f => validModels.Contains(f.ModelName));
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
			{
				int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
				int pilotID = index < 0 ? 0 : pilots[index].ID;
				list = list.Where(f => f.PilotID == pilotID);
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
			{
				list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
			}

			// One slot per year: oldestYear 2019 and currentYear 2024 give 6 slots, and a 2021
			// flight goes to index 2.
			int count = 1 + currentYear - oldestYear;
			int[] flightCounts = new int[count];
			int[] crashCounts = new int[count];

			int maxY = 0;
			foreach (Flight f in list)
			{
				// Flights dated before oldestYear or after currentYear are skipped, since they
				// have no slot in the arrays.
				if (f.Date.Year >= oldestYear && f.Date.Year <= currentYear)
				{
					flightCounts[f.Date.Year - oldestYear]++;
					// Crashes are counted in both arrays, so the flight column is the total of
					// flights and crashes and the crash column is a subset of it.
					if (f.Reason == Flight.LogReason.Crash) crashCounts[f.Date.Year - oldestYear]++;
				}
			}

			var year = new ObservableCollection<ChartDataPoint>();
			var crash = new ObservableCollection<ChartDataPoint>();

			for (int y = 0; y < count; y++)
			{
				// The x value is the year number itself, giving a numeric axis from oldestYear to
				// currentYear with a point for every year, including zeros.
				year.Add(new ChartDataPoint(y + oldestYear, flightCounts[y]));
				crash.Add(new ChartDataPoint(y + oldestYear, crashCounts[y]));
				maxY = Math.Max(maxY, flightCounts[y]);
				maxY = Math.Max(maxY, crashCounts[y]);
			}

			Chart.Series.Add(new ColumnSeries { ItemsSource = year, Label = Data.Translate("Flight") });
			Chart.Series.Add(new ColumnSeries { ItemsSource = crash, Label = Data.Translate("Crash") });

			// Tapping a legend item hides or shows that series (ToggleSeriesVisibility).
			Chart.Legend = new ChartLegend()
			{
				IsIconVisible = true,
				ToggleSeriesVisibility = true,
				ItemMargin = 10
			};
			Chart.PrimaryAxis.Title.Text = Data.Translate("Date");
			// maxY is the tallest column, so the watermark strip reaches from 0 to that height.
			AddWaterMark(maxY);
		}
		// (month year) Single graph for selected month and year
		// I use index here as MMM won't work consistently in all languages.
		void OnUpdateSingleMonth()
		{
			// redraw from scratch
			if (Chart.Series.Count > 0) Chart.Series.Clear();
			// Only reached with a chosen year and month, so selectedYear and selectedMonth are
			// both real values here.
			flights = Data.GetFlights();

			IEnumerable<Flight> list = flights.Where(
				f => (model == null || f.ModelName == model?.Name)
					 && (f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash)
					 && f.Date.Year == selectedYear
					 && f.Date.Month == selectedMonth);

			// Only flights with models on current list (remove entries flights with deleted models.
			if (model == null)
			{
				list = list.Where(f => validModels.Contains(f.ModelName));
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
			{
				int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
				int pilotID = index < 0 ? 0 : pilots[index].ID;
				list = list.Where(f => f.PilotID == pilotID);
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
			{
				list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
			}


			// Arrays get one more slot than the month has days so the day number can be used as
			// the index: February 2024 gives 29 days, length 30, and slot 0 unused.
			int days = DateTime.DaysInMonth(selectedYear, selectedMonth);
			int[] flightCounts = new int[days + 1];
			int[] crashCounts = new int[days + 1];

			int maxY = 0;

			foreach (Flight f in list)
			{
				// The year and month filter above ensures Day fits within days.
				flightCounts[f.Date.Day]++;

				if (f.Reason == Flight.LogReason.Crash) crashCounts[f.Date.Day]++;
			}

			var day = new ObservableCollection<ChartDataPoint>();
			var crash = new ObservableCollection<ChartDataPoint>();

			// Starts at 1 so the unused slot 0 is not plotted.
			for (int d = 1; d <= days; d++)
			{
				day.Add(new ChartDataPoint(d, flightCounts[d]));
				crash.Add(new ChartDataPoint(d, crashCounts[d]));
				maxY = Math.Max(maxY, flightCounts[d]);
				maxY = Math.Max(maxY, crashCounts[d]);
			}
			// setup common bits of the chart
			Chart.Series.Add(new ColumnSeries { ItemsSource = day, Label = Data.Translate("Flight") });
			Chart.Series.Add(new ColumnSeries { ItemsSource = crash, Label = Data.Translate("Crash") });
			Chart.Legend = new ChartLegend()
			{
				IsIconVisible = true,
				ToggleSeriesVisibility = true,
				ItemMargin = 10
			};
			// The title uses the picker texts, so the month name matches the localised label the
			// user picked.
			Chart.PrimaryAxis.Title.Text = Data.Translate("Day") + " (" + month.Items[selectedMonth] + "-" + year.Items[selectedYearIdx] + ")";
			AddWaterMark(maxY);
		}

		// Flights and crashes per month of the selected year
		protected void OnUpdateYear()
		{
			// redraw from scratch
			if (Chart.Series.Count > 0) Chart.Series.Clear();

			flights = Data.GetFlights();

			// Only reached with a specific year and no month, so selectedYear holds a real year
			// here.
			IEnumerable<Flight> list = flights.Where(
			f => (model == null || f.ModelName == model?.Name)
				&& f.Date.Year == selectedYear
				&& (f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash));

			// Only flights with models on current list (remove entries flights with deleted models.
			if (model == null)
			{
				list = list.Where(f => validModels.Contains(f.ModelName));
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
			{
				int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
				int pilotID = index < 0 ? 0 : pilots[index].ID;
				list = list.Where(f => f.PilotID == pilotID);
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
			{
				list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
			}


			// do the grouping
			int[] monthly = new int[12];
			int[] crashCounts = new int[12];
			foreach (Flight f in list)
			{
				// Month runs 1 to 12, so subtracting 1 gives indexes 0 to 11; a flight in March
				// goes to monthly[2].
				monthly[f.Date.Month - 1]++;
				if (f.Reason == Flight.LogReason.Crash) crashCounts[f.Date.Month - 1]++;
			}
			var month = new ObservableCollection<ChartDataPoint>();
			var crash = new ObservableCollection<ChartDataPoint>();
			int maxY = 0;
			// Add to graph
			for (int m = 0; m < 12; m++)
			{
				// String x values make a category axis of the twelve short month names in order.
				string mon = new DateTime(currentYear, m + 1, 1).ToString("MMM");
				month.Add(new ChartDataPoint(mon, monthly[m]));
				crash.Add(new ChartDataPoint(mon, crashCounts[m]));
				maxY = Math.Max(maxY, monthly[m]);
				maxY = Math.Max(maxY, crashCounts[m]);
			}

			// setup common bits of the chart
			Chart.Series.Add(new ColumnSeries { ItemsSource = month, Label = Data.Translate("Flight") });
			Chart.Series.Add(new ColumnSeries { ItemsSource = crash, Label = Data.Translate("Crash") });
			Chart.Legend = new ChartLegend()
			{
				IsIconVisible = true,
				ToggleSeriesVisibility = true,
				ItemMargin = 10
			};
			Chart.PrimaryAxis.Title.Text = Data.Translate("Date") + " (" + year.Items[selectedYearIdx] + ")";
			AddWaterMark(maxY);
		}

		// Month comparision across years
		protected void OnUpdateAllYearsByMonth()
		{
			// Draws one line per year over shared month categories, so the same month of different
			// years lines up.
			flights = Data.GetFlights();

			int maxY = 0;

			if (Chart.Series.Count > 0) Chart.Series.Clear();
			// For the current year the series stops at the current month. This is never fewer than
			// two points, so a January line still draws as a segment. For example, in January
			// currentYearMonths is 2 and the line shows Jan and Feb.
			int currentYearMonths = Math.Max(DateTime.Now.Month, 2);
			// Every year in range gets a series even when it has no flights, which shows as a flat
			// line at 0.
			for (int y = oldestYear; y <= currentYear; y++)
			{
				// filter the log
				IEnumerable<Flight> list = flights.Where(
					f => (model == null || f.ModelName == model?.Name)
						 && f.Date.Year == y
						 && (f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash));

				if (model == null)
				{
					list = list.Where(f => validModels.Contains(f.ModelName));
				}

				if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
				{
					int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
					int pilotID = index < 0 ? 0 : pilots[index].ID;
					list = list.Where(f => f.PilotID == pilotID);
				}

				if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
				{
					list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
				}


				// do the grouping
				int[] monthly = new int[12];

				foreach (Flight f in list)
				{
					// Only flights are counted per month; crashes are part of the total but get no
					// separate series here.
					monthly[f.Date.Month - 1]++;
				}
				var month = new ObservableCollection<ChartDataPoint>();
				for (int m = 0; m < (y == currentYear ? currentYearMonths : 12); m++)
				{
					string mon = new DateTime(currentYear, m + 1, 1).ToString("MMM");
					month.Add(new ChartDataPoint(mon, monthly[m]));
					maxY = Math.Max(maxY, monthly[m]);
				}

				// series
				Chart.Series.Add(new LineSeries() { ItemsSource = month, Label = y.ToString() });
			}
			Chart.Legend = new ChartLegend()
			{
				IsIconVisible = true,
				ToggleSeriesVisibility = true,
				ItemMargin = 10
			};
			Chart.PrimaryAxis.Title.Text = Data.Translate("Month");
			AddWaterMark(maxY);
		}

		// Flights by location
		protected void OnUpdateByLocation()
		{
			// Locations, counts
			if (Chart.Series.Count > 0) Chart.Series.Clear();

			flights = Data.GetFlights();

			// Locations are reloaded each redraw; the last array slot holds flights whose location
			// name matches none of them. With 3 locations, slot 3 is "Other".
			List<Location> locations = Data.GetLocations();
			int[] loc = new int[locations.Count + 1];  // additional one for "Other"
			int[] crashy = new int[locations.Count + 1];

			// Other plus 1 per location
			IEnumerable<Flight> list = flights.Where(
				f => (model == null || f.ModelName == model?.Name)
					 && (f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash)

					 && (f.Date.Year == selectedYear || selectedYearIdx < 1)
					 && (f.Date.Month == selectedMonth || selectedMonth < 1)
				);


			// Only flights with models on current list (remove entries flights with deleted models.
			if (model == null)
			{
				list = list.Where(f => validModels.Contains(f.ModelName));
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
			{
				int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
				int pilotID = index < 0 ? 0 : pilots[index].ID;
				list = list.Where(f => f.PilotID == pilotID);
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
			{
				list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
			}

			foreach (Flight f in list)
			{
				// Matches on name; with duplicate names the first matching location gets the
				// flight.
				int index = locations.FindIndex(l => l.Name == f.LocationName);
				if (index >= 0)
				{
					loc[index]++;
				}
				else
				{
					loc[locations.Count]++;
				}

				if (f.Reason == Flight.LogReason.Crash)
				{
					if (index >= 0)
					{
						crashy[index]++;
					}
					else
					{
						crashy[locations.Count]++;
					}
				}
			}

			var locationData = new ObservableCollection<ChartDataPoint>();
			var crashList = new ObservableCollection<ChartDataPoint>();
			int maxY = 0;
			// The loop runs over every location plus the last "Other" slot, so "Other" is always
			// plotted, even when it is zero.
			for (int i = 0; i < loc.Count(); i++)
			{
				string name = Data.Translate("Other");
				if (i < locations.Count)
				{
					name = locations[i].Name;
				}
				locationData.Add(new ChartDataPoint(name, loc[i]));
				crashList.Add(new ChartDataPoint(name, crashy[i]));
				maxY = Math.Max(maxY, loc[i]);
				maxY = Math.Max(maxY, crashy[i]);
			}

			// setup common bits of the chart
			Chart.Series.Add(new ColumnSeries { ItemsSource = locationData, Label = Data.Translate("Flight") });
			Chart.Series.Add(new ColumnSeries { ItemsSource = crashList, Label = Data.Translate("Crash") });
			Chart.Legend = new ChartLegend()
			{
				IsIconVisible = true,
				ToggleSeriesVisibility = true,
				ItemMargin = 10
			};

			Chart.PrimaryAxis.Title.Text = Data.Translate("Location");
			// The suffix names the chosen period: month and year, only the year, or nothing when
			// all dates are included.
			if (selectedMonth > 0 && selectedYear > 0)
			{
				Chart.PrimaryAxis.Title.Text += " (" + month.Items[selectedMonth] + "-" + year.Items[selectedYearIdx] + ")";
			}
			else if (selectedYear > 0)
			{
				Chart.PrimaryAxis.Title.Text += " (" + year.Items[selectedYearIdx] + ")";
			}
			// Long category names are put on several rows rather than overlapping.
			Chart.PrimaryAxis.LabelsIntersectAction = AxisLabelsIntersectAction.MultipleRows;
			AddWaterMark(maxY);
		}

		// Flights by model
		protected void OnUpdateByModel()
		{
			// Models, counts
			if (Chart.Series.Count > 0) Chart.Series.Clear();

			flights = Data.GetFlights();

			// Models are reloaded here rather than taken from the Models field, and the array has
			// one slot per model with no extra slot.
			List<Model> models = Data.GetModels();
			int mCount = models.Count;
			int[] flts = new int[mCount];
			int[] crashy = new int[mCount];

			IEnumerable<Flight> list = flights.Where(
				f => (model == null || f.ModelName == model?.Name)
					 && (f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash)

					 && (f.Date.Year == selectedYear || selectedYearIdx < 1)
					 && (f.Date.Month == selectedMonth || selectedMonth < 1)
				);

			// Only flights with models on current list (remove entries flights with deleted models.
			if (model == null)
			{
				list = list.Where(f => validModels.Contains(f.ModelName));
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
			{
				int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
				int pilotID = index < 0 ? 0 : pilots[index].ID;
				list = list.Where(f => f.PilotID == pilotID);
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
			{
				list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
			}

			foreach (Flight f in list)
			{
				// Flights whose model name matches no model have no slot and are not counted.
				int index = models.FindIndex(m => m.Name == f.ModelName);
				if (index >= 0)
				{
					flts[index]++;
				}

				if (f.Reason == Flight.LogReason.Crash && index >= 0)
				{
					crashy[index]++;
				}
			}

			var modelData = new ObservableCollection<ChartDataPoint>();
			var crashList = new ObservableCollection<ChartDataPoint>();
			int maxY = 0;
			for (int i = 0; i < flts.Count(); i++)
			{
				string name = Data.Translate("Other");
				if (i < mCount)
				{
					name = models[i].Name;
				}
				modelData.Add(new ChartDataPoint(name, flts[i]));
				crashList.Add(new ChartDataPoint(name, crashy[i]));
				maxY = Math.Max(maxY, flts[i]);
				maxY = Math.Max(maxY, crashy[i]);
			}

			// setup common bits of the chart
			Chart.Series.Add(new ColumnSeries { ItemsSource = modelData, Label = Data.Translate("Flight") });
			Chart.Series.Add(new ColumnSeries { ItemsSource = crashList, Label = Data.Translate("Crash") });
			Chart.Legend = new ChartLegend()
			{
				IsIconVisible = true,
				ToggleSeriesVisibility = true,
				ItemMargin = 10
			};
			Chart.PrimaryAxis.Title.Text = Data.Translate("Models");
			if (selectedMonth > 0 && selectedYear > 0)
			{
				Chart.PrimaryAxis.Title.Text += " (" + month.Items[selectedMonth] + "-" + year.Items[selectedYearIdx] + ")";
			}
			else if (selectedYear > 0)
			{
				Chart.PrimaryAxis.Title.Text += " (" + year.Items[selectedYearIdx] + ")";
			}
			Chart.PrimaryAxis.LabelsIntersectAction = AxisLabelsIntersectAction.MultipleRows;
			AddWaterMark(maxY);
		}

		// Crashes by year
		protected void OnUpdateCrashesByYear()
		{
			// redraw from scratch
			if (Chart.Series.Count > 0)
			{
				Chart.Series.Clear();
			}

			flights = Data.GetFlights();

			IEnumerable<Flight> list = flights.Where(
			f => (model == null || f.ModelName == model?.Name)
				&& (f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash));

			// Only flights with models on current list (remove entries flights with deleted models.
			if (model == null)
			{
				list = list.Where(f => validModels.Contains(f.ModelName));
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
			{
				int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
				int pilotID = index < 0 ? 0 : pilots[index].ID;
				list = list.Where(f => f.PilotID == pilotID);
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
			{
				list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
			}

			int count = 1 + currentYear - oldestYear;
			// One stacked series per crash type; the cast of each CrashReason is used as the
			// column, so it must lie between 0 and types - 1.
			int types = Enum.GetNames(typeof(Flight.CrashType)).Length;
			int[,] yearly = new int[count, types];

			int maxY = 0;

			foreach (Flight f in list)
			{
				// Only crashes are counted here. Logged flights pass the filter but add nothing.
				// Crashes dated outside oldestYear to currentYear have no slot and are skipped.
				if (f.Reason == Flight.LogReason.Crash && f.Date.Year >= oldestYear && f.Date.Year <= currentYear)
				{
					yearly[f.Date.Year - oldestYear, (int)f.CrashReason]++;
				}
			}
			// The tallest column is a year's crashes across the stacked types.
			for (int y = 0; y < count; y++)
			{
				maxY = Math.Max(maxY, Enumerable.Range(0, types).Sum(t => yearly[y, t]));
			}

			// type/year
			var crash = new ObservableCollection<ChartDataPoint>[types];

			// Series t holds the count of crash type t for every year, so the stacks of one year
			// add up to that year's crashes.
			for (int t = 0; t < types; t++)
			{
				crash[t] = new ObservableCollection<ChartDataPoint>();
				for (int y = 0; y < count; y++)
				{
					crash[t].Add(new ChartDataPoint(y + oldestYear, yearly[y, t]));
				}

				// The legend text comes from CrashTypeShortDesc, indexed by the same type number
				// as the counts.
				Chart.Series.Add(new StackingColumnSeries { ItemsSource = crash[t], Label = Flight.CrashTypeShortDesc[t] });
			}
			// The legend is docked at the bottom.
			Chart.Legend = new ChartLegend()
			{
				IsIconVisible = true,
				ToggleSeriesVisibility = true,
				ItemMargin = 10,
				DockPosition = LegendPlacement.Bottom
			};
			Chart.PrimaryAxis.Title.Text = Data.Translate("Year");
			AddWaterMark(maxY);
		}

		// Flights by style
		protected void OnUpdateByStyle()
		{
			// Styles, counts
			if (Chart.Series.Count > 0) Chart.Series.Clear();

			flights = Data.GetFlights();

			// Styles come from the options, and an extra slot collects flights whose style matches
			// none of them.
			List<FlightStyle> styles = Data.options.Styles;

			int[] flts = new int[styles.Count + 1];  // additional one for "Other"
			int[] crashy = new int[styles.Count + 1];

			// Other plus 1 per style
			IEnumerable<Flight> list = flights.Where(
				f => (model == null || f.ModelName == model?.Name)
					 && (f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash)

					 && (f.Date.Year == selectedYear || selectedYearIdx < 1)
					 && (f.Date.Month == selectedMonth || selectedMonth < 1)
				);

			// Only flights with models on current list (remove entries flights with deleted models.
			if (model == null)
			{
				list = list.Where(f => validModels.Contains(f.ModelName));
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
			{
				int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
				int pilotID = index < 0 ? 0 : pilots[index].ID;
				list = list.Where(f => f.PilotID == pilotID);
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
			{
				list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
			}

			foreach (Flight f in list)
			{
				// Matches the flight's Style against each option's style text; the first match
				// wins.
				int index = styles.FindIndex(l => l.style == f.Style);
				if (index >= 0)
				{
					flts[index]++;
				}
				else
				{
					flts[styles.Count]++;
				}

				if (f.Reason == Flight.LogReason.Crash)
				{
					if (index >= 0)
					{
						crashy[index]++;
					}
					else
					{
						crashy[styles.Count]++;
					}
				}
			}

			var styleData = new ObservableCollection<ChartDataPoint>();
			var crashList = new ObservableCollection<ChartDataPoint>();
			int maxY = 0;
			for (int i = 0; i < flts.Count(); i++)
			{
				string name = Data.Translate("Other");
				if (i < styles.Count)
				{
					name = styles[i].style;
				}
				styleData.Add(new ChartDataPoint(name, flts[i]));
				crashList.Add(new ChartDataPoint(name, crashy[i]));
				maxY = Math.Max(maxY, flts[i]);
				maxY = Math.Max(maxY, crashy[i]);
			}

			// setup common bits of the chart
			Chart.Series.Add(new ColumnSeries { ItemsSource = styleData, Label = Data.Translate("Flight") });
			Chart.Series.Add(new ColumnSeries { ItemsSource = crashList, Label = Data.Translate("Crash") });
			Chart.Legend = new ChartLegend()
			{
				IsIconVisible = true,
				ToggleSeriesVisibility = true,
				ItemMargin = 10
			};

			Chart.PrimaryAxis.Title.Text = Data.Translate("FlightStyles");
			if (selectedMonth > 0 && selectedYear > 0)
			{
				Chart.PrimaryAxis.Title.Text += " (" + month.Items[selectedMonth] + "-" + year.Items[selectedYearIdx] + ")";
			}
			else if (selectedYear > 0)
			{
				Chart.PrimaryAxis.Title.Text += " (" + year.Items[selectedYearIdx] + ")";
			}
			Chart.PrimaryAxis.LabelsIntersectAction = AxisLabelsIntersectAction.MultipleRows;
			AddWaterMark(maxY);
		}

		// Flights by Pilot
		protected void OnUpdateByPilot()
		{
			// Pilots, counts
			if (Chart.Series.Count > 0) Chart.Series.Clear();

			flights = Data.GetFlights();

			// This local list hides the pilots field, so the pilot filter and the counting below
			// both use freshly loaded pilots.
			List<Pilot> pilots = Data.GetPilots();

			int[] flts = new int[pilots.Count + 1];  // additional one for "Other"
			int[] crashy = new int[pilots.Count + 1];

			// Other plus 1 per pilot
			IEnumerable<Flight> list = flights.Where(
				f => (model == null || f.ModelName == model?.Name)
					 && (f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash)

					 && (f.Date.Year == selectedYear || selectedYearIdx < 1)
					 && (f.Date.Month == selectedMonth || selectedMonth < 1)
				);

			// Only flights with models on current list (remove entries flights with deleted models.
			if (model == null)
			{
				list = list.Where(f => validModels.Contains(f.ModelName));
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogPilot) && Data.options.FlightLogPilot != "All")
			{
				int index = pilots.FindIndex(p => p.Name == Data.options.FlightLogPilot);
				int pilotID = index < 0 ? 0 : pilots[index].ID;
				list = list.Where(f => f.PilotID == pilotID);
			}

			if (!String.IsNullOrEmpty(Data.options.FlightLogLocation) && Data.options.FlightLogLocation != "All")
			{
				list = list.Where(f => f.LocationName == Data.options.FlightLogLocation);
			}


			foreach (Flight f in list)
			{
				// Counting matches on pilot ID, while the filter above matches the saved pilot by
				// name; unknown IDs go to the "Other" slot.
				int index = pilots.FindIndex(l => l.ID == f.PilotID);
				if (index >= 0)
				{
					flts[index]++;
				}
				else
				{
					flts[pilots.Count]++;
				}

				if (f.Reason == Flight.LogReason.Crash)
				{
					if (index >= 0)
					{
						crashy[index]++;
					}
					else
					{
						crashy[pilots.Count]++;
					}
				}
			}

			var pilotData = new ObservableCollection<ChartDataPoint>();
			var crashList = new ObservableCollection<ChartDataPoint>();
			int maxY = 0;
			for (int i = 0; i < flts.Count(); i++)
			{
				string name = Data.Translate("Other");
				if (i < pilots.Count)
				{
					name = pilots[i].Name;
				}
				pilotData.Add(new ChartDataPoint(name, flts[i]));
				crashList.Add(new ChartDataPoint(name, crashy[i]));
				maxY = Math.Max(maxY, flts[i]);
				maxY = Math.Max(maxY, crashy[i]);
			}

			// setup common bits of the chart
			Chart.Series.Add(new ColumnSeries { ItemsSource = pilotData, Label = Data.Translate("Flight") });
			Chart.Series.Add(new ColumnSeries { ItemsSource = crashList, Label = Data.Translate("Crash") });
			Chart.Legend = new ChartLegend()
			{
				IsIconVisible = true,
				ToggleSeriesVisibility = true,
				ItemMargin = 10
			};

			Chart.PrimaryAxis.Title.Text = Data.Translate("Pilots");
			if (selectedMonth > 0 && selectedYear > 0)
			{
				Chart.PrimaryAxis.Title.Text += " (" + month.Items[selectedMonth] + "-" + year.Items[selectedYearIdx] + ")";
			}
			else if (selectedYear > 0)
			{
				Chart.PrimaryAxis.Title.Text += " (" + year.Items[selectedYearIdx] + ")";
			}
			Chart.PrimaryAxis.LabelsIntersectAction = AxisLabelsIntersectAction.MultipleRows;
			AddWaterMark(maxY);
		}

		// Watermark drawn as a transparent strip line across the value range
		void AddWaterMark(int MaxY)
		{
			// also to prevent a crash when the type changes between renders
			((NumericalAxis)Chart.SecondaryAxis).StripLines.Clear();
			// A transparent strip from 0 to MaxY on the value axis, carrying only its label as the
			// watermark; with MaxY 0 the strip has no width.
			NumericalStripLine stripLine = new NumericalStripLine
			{
				Text = Data.Translate("AboutTitle"),
				Start = 0,
				Width = MaxY,
				FillColor = Color.Transparent
			};
			// The label is turned to 310 degrees and drawn large in a light grey.
			stripLine.LabelStyle.Angle = 310;
			stripLine.LabelStyle.TextColor = Color.FromHex("#C4CCCF");
			stripLine.LabelStyle.FontSize = 30;

			((NumericalAxis)Chart.SecondaryAxis).StripLines.Add(stripLine);
		}

		protected async void OnPhoto(object sender, EventArgs e)
		{
			// The file name includes the date and the time to the second, so saves made in
			// different seconds get different names.
			string name = "Flights " + DateTime.Now.ToString("yyyyMMd-HHmmss") + ".jpg";
			// SaveAsImage writes the chart as it is now drawn.
			Chart.SaveAsImage(name);

			// The user is told the file name, since saving gives no other feedback.
			await DisplayAlert("Chart", "Saved to file '" + name + "'", "OK");
		}
	}
}
