/*
 * Shows the pilot list, reloading it from Data each time the page appears and saving it back when
 * the page disappears. Adding or tapping a pilot opens PilotSetupPage with this shared collection,
 * so its edits land in the list that gets saved. Without FullVersion or Unlocked, adding a second
 * pilot opens UnlockHelpPage instead.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PilotsPage : ContentPage
    {
        ObservableCollection<Pilot> pilots;

        public PilotsPage ()
        {
            InitializeComponent ();
            Title = Data.Translate ("Pilots");
            pilotList.ItemTapped += PilotList_ItemTapped;
        }

        protected override void OnAppearing ()
        {
            base.OnAppearing ();
            // A fresh copy is built on every appearance, so edits saved elsewhere show up here.
            pilots = new ObservableCollection<Pilot> (Data.GetPilots ());
            pilotList.ItemsSource = null;
            pilotList.ItemsSource = pilots;
        }

        protected override void OnDisappearing ()
        {
            base.OnDisappearing ();
            // Relies on OnAppearing having set pilots first.
            Data.SavePilots (pilots.ToList ());
            Data.SaveOptions ();
        }

        protected async void OnAddPilot (object sender, EventArgs e)
        {
            if (!Data.FullVersion && !Data.Unlocked && pilots.Count >= 1) {
                await Navigation.PushAsync (new UnlockHelpPage ());
            } else {
                // The blank pilot is appended before setup opens, so the last index is that new
                // pilot.
                pilots.Add (new Pilot ());
                // true marks a new pilot, whereas a tapped existing one passes false.
                await Navigation.PushAsync (new PilotSetupPage (pilots, pilots [pilots.Count - 1], true));
            }
        }

        async void PilotList_ItemTapped (object sender, ItemTappedEventArgs e)
        {
            await Navigation.PushAsync (new PilotSetupPage (pilots, e.Item as Pilot, false));
        }
    }
}
