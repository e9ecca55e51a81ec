/*
 * Lets the user pick how the model list is sorted and which models it shows. OnAppearing copies
 * the stored Data.options values into the picker, switches and sort-direction button. The user
 * edits the controls, and OnDisappearing writes every value back and saves once.
 * ResetButton_Clicked and OnReverseSort change only the controls and the sortAscending field, so
 * nothing is stored until the page disappears.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ModelFilterPage : ContentPage
	{
		/// <summary>
		/// Holds the sort direction, because the button shows it only as an image; it is loaded in
		/// OnAppearing and written back in OnDisappearing.
		/// </summary>
		bool sortAscending = true;

		public ModelFilterPage()
		{
			// Creates the named controls from the XAML, so sortOrder and the switches stay null
			// until this runs.
			InitializeComponent();
			// The title is a fixed string, unlike the picker items, which go through
			// Data.Translate.
			Title = "Model Filter";

			// Same items, in the same order, as the Models tab's picker: the index is the stored
			// sort order.
			sortOrder.Items.Add(Data.Translate("SortAlphabetical"));
			sortOrder.Items.Add(Data.Translate("SortType"));
			sortOrder.Items.Add(Data.Translate("SortFuelType"));
			sortOrder.Items.Add(Data.Translate("SortRecentFlight"));
			sortOrder.Items.Add(Data.Translate("SortFlightCount"));
			sortOrder.Items.Add(Data.Translate("SortFlightTime"));
			sortOrder.Items.Add(Data.Translate("SortModelCondition"));
			sortOrder.Items.Add(Data.Translate("Tasks"));
		}

		/// <summary>
		/// Runs each time the page is shown, so the controls always start from the stored options.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();

			sortOrder.SelectedIndex = Data.options.ModelSortOrder;
			sortAscending = Data.options.ModelSortAscending;
			// "Down" marks ascending and "Up" descending, the same mapping OnReverseSort uses.
			sortReverse.ImageSource = sortAscending ? "Down" : "Up";

			plane.IsToggled = Data.options.ModelShowPlanes;
			heli.IsToggled = Data.options.ModelShowHelis;
			drone.IsToggled = Data.options.ModelShowDrones;
			glider.IsToggled = Data.options.ModelShowGlider;
			wing.IsToggled = Data.options.ModelShowWings;
			jet.IsToggled = Data.options.ModelShowJets;
			car.IsToggled = Data.options.ModelShowCars;
			boat.IsToggled = Data.options.ModelShowBoats;
			other.IsToggled = Data.options.ModelShowOther;

			electric.IsToggled = Data.options.ModelShowElectric;
			nitro.IsToggled = Data.options.ModelShowNitro;
			gas.IsToggled = Data.options.ModelShowGas;
			kerosene.IsToggled = Data.options.ModelShowKerosene;
			diesel.IsToggled = Data.options.ModelShowDiesel;
			jeta.IsToggled = Data.options.ModelShowJetA;
			benzine.IsToggled = Data.options.ModelShowBenzine;
			none.IsToggled = Data.options.ModelShowNone;

			// This switch hides models, so it works the other way from the show switches above: on
			// means retired models are left out.
			retired.IsToggled = Data.options.HideRetiredModels;
		}

		/// <summary>
		/// The choices are stored when the page closes; the Models tab reads them on appearing.
		/// </summary>
		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			Data.options.ModelSortOrder = sortOrder.SelectedIndex;
			Data.options.ModelSortAscending = sortAscending;

			Data.options.ModelShowPlanes = plane.IsToggled;
			Data.options.ModelShowHelis = heli.IsToggled;
			Data.options.ModelShowDrones = drone.IsToggled;
			Data.options.ModelShowGlider = glider.IsToggled;
			Data.options.ModelShowWings = wing.IsToggled;
			Data.options.ModelShowJets = jet.IsToggled;
			Data.options.ModelShowCars = car.IsToggled;
			Data.options.ModelShowBoats = boat.IsToggled;
			Data.options.ModelShowOther = other.IsToggled;

			Data.options.ModelShowElectric = electric.IsToggled;
			Data.options.ModelShowNitro = nitro.IsToggled;
			Data.options.ModelShowGas = gas.IsToggled;
			Data.options.ModelShowKerosene = kerosene.IsToggled;
			Data.options.ModelShowDiesel = diesel.IsToggled;
			Data.options.ModelShowJetA = jeta.IsToggled;
			Data.options.ModelShowBenzine = benzine.IsToggled;
			Data.options.ModelShowNone = none.IsToggled;

			Data.options.HideRetiredModels = retired.IsToggled;

			// Called once, after every field is written, so a single save stores the whole set.
			Data.SaveOptions();
		}

        /// <summary>
        /// Changes only the controls; the options change when OnDisappearing runs.
        /// </summary>
        void ResetButton_Clicked(System.Object sender, EventArgs e)
        {
            // Back to the defaults of a new Options: alphabetical, ascending, everything shown.
            sortOrder.SelectedIndex = 0;
            sortAscending = true;
            sortReverse.ImageSource = "Down";
            // The chained assignment sets each switch to true.
            plane.IsToggled = heli.IsToggled = drone.IsToggled = glider.IsToggled = wing.IsToggled = jet.IsToggled = car.IsToggled = boat.IsToggled = other.IsToggled = true;
            electric.IsToggled = nitro.IsToggled = gas.IsToggled = kerosene.IsToggled = diesel.IsToggled = jeta.IsToggled = benzine.IsToggled = none.IsToggled = true;
            // Off means retired models are shown.
            retired.IsToggled = false;
        }

        void OnReverseSort(System.Object sender, EventArgs e)
        {
            // For example, true becomes false and the icon becomes "Up"; a second tap gives true
            // and "Down".
            sortAscending = !sortAscending;
            sortReverse.ImageSource = sortAscending ? "Down" : "Up";
        }
    }
}
