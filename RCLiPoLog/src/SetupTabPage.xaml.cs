/*
 * Serves as the setup tab, whose click handlers each open one configuration page. The constructor
 * keeps the given MainPage so it can be refreshed whenever this tab disappears. Each time the tab
 * appears, it resets the tag and NFC state held in the static Data class.
 */
using System;
using Xamarin.Forms;


namespace RCLiPoLog
{
	public partial class SetupTabPage : ContentPage
	{
		public SetupTabPage(MainPage page)
		{
			InitializeComponent();

			if (Device.RuntimePlatform == Device.iOS)
			{
				this.Title = Data.Translate("Setup");
			}

			this.IconImageSource = "Cog";

			this.mainPage = page;
		}

		MainPage mainPage;

		protected override void OnAppearing()
		{
			base.OnAppearing();

			// Clears the shared tag state that other pages may have set: no temporary tag
			// callback, tag callbacks enabled, and the NFC page marked as not open.
			Data.tempTagCallback = null;
            Data.disableTagCallback = false;
            Data.NFCPageOpen = false;
        }

		protected override void OnDisappearing()
		{
			base.OnDisappearing();

            // This runs whenever the page stops being visible, including when one of the pages
            // below is pushed over it.
            mainPage.Refresh();
		}

		async void OnModels(object sender, EventArgs e)
		{
			// Each handler pushes a newly created page instance, so no state from an earlier visit
			// carries over.
			await this.Navigation.PushAsync(new ModelsPage());
		}

		async void OnBatteries(object sender, EventArgs e)
		{
			await this.Navigation.PushAsync(new BatteriesPage());
		}

        async void OnPilots(object sender, EventArgs e)
		{
            await this.Navigation.PushAsync(new PilotsPage());
		}

        async void OnLocations(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new LocationsPage());
        }

        async void OnFlightStyles(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new StyleListPage());
        }


        async void OnTransmitters(object sender, EventArgs e)
		{
            await this.Navigation.PushAsync(new TransmittersPage());
		}

		async void OnOptions(object sender, EventArgs e)
		{
            await this.Navigation.PushAsync(new OptionsPage());
		}

        async void OnDropbox(object sender, EventArgs e)
        {
            await this.Navigation.PushAsync(new DropboxPage()); 
        }

        async void OnHelp(object sender, EventArgs e)
		{
            await this.Navigation.PushAsync(new HelpPage());
		}


	}
}
