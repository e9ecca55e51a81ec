using System;
using System.Linq;

using Xamarin.Forms;

///
/// Handels the Locations page.
///
namespace RCLiPoLog
{
	public partial class LocationsPage : ContentPage
	{
		public LocationsPage()
		{
			//Setup visual interface from compiled XAML file.
			InitializeComponent();
			
			//Set the window title.
			Title = Data.Translate("Locations");

			//Detect when a location is clicked.
			locationList.ItemTapped += LocationList_ItemTapped;
		}

		/// <summary>
		/// Runs on every return to this page, so the list is rebuilt after each add or edit.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();

			//Populate the location lists, with iems sorted alphabeto by name.
			var sortedList = Data.GetLocations().OrderBy(l => l.Name);
			// Clearing ItemsSource first makes the ListView rebuild even if it already holds this
			// query, so edits made on the setup page show after navigating back. The sort is
			// deferred and runs when the list binds, rereading Data.GetLocations() each time.
			locationList.ItemsSource = null;
			locationList.ItemsSource = sortedList;
		}

		///
		///  Callback when the add location buton is pressed.
		///
		protected async void OnAddLocation(System.Object sender, EventArgs e)
		{
			//Go to the location entry page with a new location.
			await Navigation.PushAsync(new LocationSetupPage(null));
		}

		///
		/// Callback when a existing location item is pressed.
		///
		private async void LocationList_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			// A tapped row that is not a Location gives null, which opens the setup page as for a
			// new location.
			var item = e.Item as Location;
			await Navigation.PushAsync(new LocationSetupPage(item));
		}
	}
}
