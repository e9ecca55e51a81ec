/*
 * Shows the stored batteries sorted by name and sends taps and the add buttons to the matching
 * setup pages. OnAppearing reloads the list from Data each time the page appears, so changes made
 * on pushed pages show on return. The add handlers check the count it cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BatteriesPage : ContentPage
    {
        private List<Battery> listBatteries;

        public BatteriesPage()
        {
            InitializeComponent();

            Title = Data.Translate("Batteries");

            batteryList.ItemTapped += BatteryList_ItemTapped;
        }

        private async void BatteryList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var battery = e.Item as Battery;

            // Multi-pack entries open the multi-battery editor; the others open the single editor
            // with false, while adding a battery passes true.
            if (battery.IsMultiPack)
            {
                await Navigation.PushAsync(new MultiBatterySetupPage(battery));
            }
            else
            {
                await Navigation.PushAsync(new BatterySetupPage(false, battery));
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            listBatteries = Data.GetBatteries();

            // Enabled only when at least two batteries exist.
            multiBatteryAddButton.IsEnabled = (listBatteries.Count > 1);

            var batteries = from b in listBatteries orderby b.Name select b;

            // Clearing first makes the list rebind to the newly loaded data.
            batteryList.ItemsSource = null;
            batteryList.ItemsSource = batteries;
        }

        async void OnAddBattery(object sender, EventArgs e)
        {
            // With eight batteries stored, a ninth is refused and the unlock help page opens
            // instead, unless either flag is set.
            if (Data.FullVersion == false && Data.Unlocked == false && listBatteries.Count >= 8)
            {
                await Navigation.PushAsync(new UnlockHelpPage());
            }
            else
            {
                await Navigation.PushAsync(new BatterySetupPage(true));
            }
        }

        async void OnAddMultiBattery(object sender, EventArgs e)
        {
            if (Data.FullVersion == false && Data.Unlocked == false && listBatteries.Count >= 8)
            {
                await Navigation.PushAsync(new UnlockHelpPage());
            }
            else
            {
                await Navigation.PushAsync(new MultiBatterySetupPage(null));
            }
        }
    }
}
