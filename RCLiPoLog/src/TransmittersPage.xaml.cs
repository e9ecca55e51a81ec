/*
 * Shows the stored transmitters, reloading them from Data each time the page appears and saving
 * them back whenever it disappears. Tapping an item or adding one opens TransmitterSetupPage with
 * the shared collection and the chosen transmitter. Adding is limited to one transmitter unless
 * FullVersion or Unlocked is set.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TransmittersPage : ContentPage
    {
        ObservableCollection<Transmitter> transmitters;

        public TransmittersPage()
        {
            InitializeComponent();

            Title = Data.Translate("Transmitters");
            TxList.ItemTapped += TxList_ItemTapped;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            transmitters = new ObservableCollection<Transmitter>(Data.GetTransmitters());

            TxList.ItemsSource = null;
            TxList.ItemsSource = transmitters; // Forces Listview Refresh
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // This also runs when a setup page is pushed over this one, and OnAppearing reloads
            // the list on return.
            Data.SaveTransmitters(transmitters.ToList());
            Data.SaveOptions();
        }

        async void TxList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            await Navigation.PushAsync(new TransmitterSetupPage(transmitters, e.Item as Transmitter));
        }

        async void TxAddButton_Clicked(object sender, EventArgs e)
        {
            // Example: in a locked version with one transmitter, Count 1 >= 1, so the unlock page
            // opens and nothing is added.
            if (!Data.FullVersion && !Data.Unlocked && transmitters.Count >= 1)
            {
                await Navigation.PushAsync(new UnlockHelpPage());
                return;
            }

            transmitters.Add(new Transmitter());
            // The new transmitter was just appended, so index Count - 1 selects it; the true
            // argument is passed only on this add path.
            await Navigation.PushAsync(new TransmitterSetupPage(transmitters, transmitters[transmitters.Count - 1], true));
        }
    }
}
