/*
 * Lets the user filter the flight log by pilot, by location and by whether retired models are
 * hidden. The constructor fills both pickers once from Data. Each time the page appears, it shows
 * the stored options. When the page is left, the choices are written back to Data.options and
 * saved, then the parent page is refreshed.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;

namespace RCLiPoLog
{
    public partial class FlightFilterPage : ContentPage
    {
        FlightLogTabPage ParentPage;
        public FlightFilterPage(FlightLogTabPage parent)
        {
            InitializeComponent();
            Title = "Flight Filter";
            ParentPage = parent;
            List<Pilot> pilots = Data.GetPilots();
            List<Location> locations = Data.GetLocations();

            pilotPicker.Items.Clear();
            // "All" is always item 0, ahead of the names, which is what the reset handler's index
            // 0 selects.
            pilotPicker.Items.Add("All");
            foreach (Pilot p in pilots)
            {
                pilotPicker.Items.Add(p.Name);
            }
            locationPicker.Items.Clear();
            locationPicker.Items.Add("All");
            foreach (Location l in locations)
            {
                locationPicker.Items.Add(l.Name);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            pilotPicker.SelectedItem = Data.options.FlightLogPilot;
            locationPicker.SelectedItem = Data.options.FlightLogLocation;
            retired.IsToggled = Data.options.HideRetiredModelsInLog;
        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // The cast holds because every picker item was added as a string.
            Data.options.FlightLogPilot = (string)pilotPicker.SelectedItem;
            Data.options.FlightLogLocation = (string)locationPicker.SelectedItem;
            Data.options.HideRetiredModelsInLog = retired.IsToggled;
            Data.SaveOptions();
            if (ParentPage != null)
            {
                ParentPage.Refresh();
            }
        }

        private void ResetButton_Clicked(object sender, EventArgs e)
        {
            pilotPicker.SelectedIndex = 0;
            locationPicker.SelectedIndex = 0;
            // Reset takes the retired toggle from the separate HideRetiredModels option rather
            // than turning it off.
            retired.IsToggled = Data.options.HideRetiredModels;
        }
    }
}
