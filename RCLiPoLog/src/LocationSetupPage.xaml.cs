/*
 * Lets the user create, edit or delete a saved flying location with a name, details and
 * coordinates. The coordinates can come from a device fix, from typed latitude and longitude, or
 * from panning the map, where the map centre becomes the position. The constructor fills the form
 * from an existing location, and OnAppearing centres the map and then sets initialised. After
 * that, the boolean fields control how map, entry and button events affect each other. Saving
 * happens in OnDisappearing, so Save and back navigation both store a valid form while Cancel does
 * not; SaveData writes the location list and renames matching flights.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Essentials;

namespace RCLiPoLog
{
    public partial class LocationSetupPage : ContentPage
    {
        /// <summary>
        /// validLocation becomes true only once pos holds coordinates from an existing location, a
        /// device fix or applied entries; until then, panning sets nothing and Save stays disabled.
        /// </summary>
        private bool validLocation;
        private bool cancelClicked;
        private bool deleteClicked;
        private bool savedData;
        private bool initialised;
        /// <summary>
        /// editing is true while the latitude/longitude entries hold typed text not yet applied
        /// with Update; it disables Save and stops map panning from overwriting that typing.
        /// </summary>
        private bool editing;
        /// <summary>
        /// The map handler sets mapScrolling while it writes the entries; OnLatLong returns early
        /// while it is true, so those writes are not treated as user edits.
        /// </summary>
        private bool mapScrolling;
        /// <summary>
        /// Name as loaded, used after saving to rename flights that still refer to it.
        /// </summary>
        private string originalName;
        private Location existingLocation;

        //// Position object to get Lat and Long from the GetLocation routine
        private Xamarin.Essentials.Location pos = new Xamarin.Essentials.Location();

        public LocationSetupPage(RCLiPoLog.Location loc)
        {
            InitializeComponent();

            Title = Data.Translate("Location");

            existingLocation = loc;

            if (existingLocation != null)
            {
                // These entry texts are set before initialised is true, so OnLatLong ignores them.
                // N6 gives six decimals, so 51.5 shows as 51.500000.
                locationName.Text = originalName = existingLocation.Name;
                locationDetails.Text = existingLocation.Details;
                pos.Latitude = existingLocation.Lat;
                pos.Longitude = existingLocation.Long;
                validLocation = true;
                latEntry.Text = pos.Latitude.ToString("N6");
                longEntry.Text = pos.Longitude.ToString("N6");
            }
            else
            {
                // A new location has nothing to delete.
                locationDelete.IsVisible = false;
            }

            mapType.Items.Clear();
            mapType.Items.Add("Hybrid");
            mapType.Items.Add("Satellite");
            mapType.Items.Add("Streets");
            mapType.SelectedIndex = 0;

            MyMap.PropertyChanged += MyMap_PropertyChanged;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (existingLocation == null)
            {
                // A new location opens on the last device fix that OnGetLocation stored in the
                // options.
                MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(Data.options.LastKnownLat, Data.options.LastKnownLong), Distance.FromMiles(0.3)));
            }
            else
            {
                MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(pos.Latitude, pos.Longitude), Distance.FromMiles(0.3)));
            }

            if (Device.RuntimePlatform == Device.iOS)
            {
                // On iOS a pin is placed at the visible centre at start; on other platforms a pin
                // appears only once panning updates the position.
                MyMap.Pins.Clear();
                Pin pin = new Pin
                {
                    Position = MyMap.VisibleRegion.Center,
                    Label = "Here"
                };
                MyMap.Pins.Add(pin);
            }

            // Sets Save's starting state from the loaded form, and Update starts disabled because
            // nothing has been typed. initialised is set last so that events raised during setup
            // are ignored.
            OnChanged(null, null);
            updateButton.IsEnabled = false;
            initialised = true;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Cancel leaves without saving. Save, back navigation or any other exit stores the
            // form when Save would be allowed, and savedData prevents a second write after a
            // delete.
            if (cancelClicked)
            {
                return;
            }

            if (!savedData && locationSave.IsEnabled)
            {
                SaveData();
            }
        }

        private void MyMap_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Panning moves the position only when there is already a valid location, setup has
            // finished and no typed coordinates are pending.
            if (e.PropertyName == "VisibleRegion" && validLocation && initialised && !editing)
            {
                mapScrolling = true;

                pos.Latitude = MyMap.VisibleRegion.Center.Latitude;
                pos.Longitude = MyMap.VisibleRegion.Center.Longitude;
                latEntry.Text = pos.Latitude.ToString("N6");
                longEntry.Text = pos.Longitude.ToString("N6");

                MyMap.Pins.Clear();
                Pin pin = new Pin
                {
                    Position = MyMap.VisibleRegion.Center,
                    Label = "Here"
                };
                MyMap.Pins.Add(pin);

                mapScrolling = false;
            }
        }

        protected void OnChanged(object sender, EventArgs e)
        {
            // For example, a new page with a name but no fix or applied entries keeps Save
            // disabled because validLocation is false.
            locationSave.IsEnabled = !editing && validLocation && !string.IsNullOrEmpty(locationName.Text);
        }

        protected async void OnCancel(object sender, EventArgs e)
        {
            cancelClicked = true;

            await Navigation.PopAsync();
        }

        protected async void OnSave(object sender, EventArgs e)
        {
            // No write here; the pop leads to OnDisappearing, which saves.
            await Navigation.PopAsync();
        }

        protected async void OnDelete(object sender, EventArgs e)
        {
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
            {
                deleteClicked = true;
                // Done here, as OnDisappearing saves only a form that Save would allow.
                SaveData();

                await Navigation.PopAsync();
            }
        }

        protected async void OnGetLocation(object sender, EventArgs e)
        {
            // Try and Get Location 
            try
            {                                
                // The page's position object is replaced by the device fix. If this throws, or
                // there is no fix, the old position is kept and only the entries show the error.
                var fix = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)));
                latEntry.Text = fix.Latitude.ToString("N6");
                longEntry.Text = fix.Longitude.ToString("N6");
                // The fix is also kept in the options so that a later new location opens the map
                // there. Applying it discards any unapplied typing.
                pos = fix;
                Data.options.LastKnownLat = pos.Latitude;
                Data.options.LastKnownLong = pos.Longitude;
                Data.SaveOptions();
                validLocation = true;
                updateButton.IsEnabled = editing = false;
                MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(pos.Latitude, pos.Longitude), Distance.FromMiles(0.3)));
                this.OnChanged(sender, e);
            }
            catch (Exception)
            {
                latEntry.Text = "Error";
                longEntry.Text = string.Empty;                
            }            
        }

        protected void OnMapType(object sender, EventArgs e)
        {
            // Indices follow the order in which the constructor added the picker items.
            switch (mapType.SelectedIndex)
            {
                case 0:
                    this.MyMap.MapType = Xamarin.Forms.Maps.MapType.Hybrid;
                    break;

                case 1:
                    this.MyMap.MapType = Xamarin.Forms.Maps.MapType.Satellite;
                    break;

                case 2:
                    this.MyMap.MapType = Xamarin.Forms.Maps.MapType.Street;
                    break;
            }
        }

        protected void OnLatLong(object sender, EventArgs e)
        {
            if (!initialised || mapScrolling)
            {
                return;
            }

            editing = true;
            // Update is enabled only while both entries hold non-blank text; for example, clearing
            // the longitude disables it.
            updateButton.IsEnabled = editing && !string.IsNullOrWhiteSpace(latEntry.Text) && !string.IsNullOrWhiteSpace(longEntry.Text);
            this.OnChanged(sender, e);
        }

        protected void OnUpdateLocation(object sender, EventArgs e)
        {
            if (!initialised || string.IsNullOrWhiteSpace(latEntry.Text) || string.IsNullOrWhiteSpace(longEntry.Text))
            {
                return;
            }

            // Try and Move if valid
            try
            {
                // Both values are parsed before any state changes. A FormatException or
                // OverflowException from either leaves pos, editing and the buttons as they were,
                // so Save stays disabled.
                double newLat = System.Convert.ToDouble(latEntry.Text);
                double newLong = System.Convert.ToDouble(longEntry.Text);
                validLocation = true;
                updateButton.IsEnabled = editing = false;
                pos.Latitude = newLat;
                pos.Longitude = newLong;
                MyMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(pos.Latitude, pos.Longitude), Distance.FromMiles(0.3)));
                this.OnChanged(sender, e);
            }
            catch
            {
                // Nah
            }
        }

        private void SaveData()
        {
            // A new location is appended, a delete removes the loaded object, and an edit copies
            // the form onto the existing object before renaming flights. The whole list is then
            // written back.
            List<Location> locations = Data.GetLocations();
            if (this.existingLocation == null)
            {
                locations.Add(this.SaveForm(null));
            }
            else if (deleteClicked)
            {
                locations.Remove(this.existingLocation);
            }
            else
            {
                this.existingLocation = this.SaveForm(this.existingLocation);
                this.RenameLocationInLogs(this.originalName, this.existingLocation.Name);
            }

            Data.SaveLocations(locations);
            savedData = true;
        }

        private Location SaveForm(Location l = null)
        {
            // With no argument a new Location is created; otherwise the given one is changed in
            // place and returned.
            if(l == null)
            {
                l = new Location();
            }

            l.Name = locationName.Text;
            l.Details = locationDetails.Text;
            l.Lat = pos.Latitude;
            l.Long = pos.Longitude;

            return l;
        }

        private void RenameLocationInLogs(string oldName, string newName)
        {
            // Flights refer to locations by name, so each flight carrying the old name gets the
            // new one. An unchanged name skips reading and writing the flights.
            if (oldName == newName)
            {
                return;
            }

            List<Flight> flights = Data.GetFlights();
            foreach (Flight f in flights)
            {
                if (f.LocationName == oldName)
                {
                    f.LocationName = newName;
                }
            }

            Data.SaveFlights(flights);
        }

        protected async void OnNavigateTo(object sender, EventArgs e)
        {
            // Try and open driving directions if valid
            try
            {
                // Reads the entry text rather than pos, so typed but unapplied coordinates are
                // used; parse or launch failures are ignored.
                double newLat = System.Convert.ToDouble(latEntry.Text);
                double newLong = System.Convert.ToDouble(longEntry.Text);
                Xamarin.Essentials.Location location = new Xamarin.Essentials.Location(newLat, newLong);

                var options = new MapLaunchOptions { NavigationMode = NavigationMode.Driving };
                await Xamarin.Essentials.Map.OpenAsync(location, options);
            }
            catch
            {
                // Nah
            }
        }
    }
}
