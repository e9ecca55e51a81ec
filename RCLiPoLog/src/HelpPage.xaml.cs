/*
 * Builds the information page, showing its buttons according to platform and the Data version
 * flags, and clears shared NFC tag state in Data whenever it appears. Each button handler pushes a
 * help page onto the navigation stack, and OnURL opens a web address.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HelpPage : ContentPage
	{
		public HelpPage ()
		{
			InitializeComponent();

			// On iOS the NFC and free buttons are always hidden; on other platforms the free
			// button shows only when Data.FullVersion is false.
			if (Device.RuntimePlatform == Device.iOS)
			{
				IconImageSource = "Info";
				nfcButton.IsVisible = false;
				freeButton.IsVisible = false;
			}
			else
			{
				freeButton.IsVisible = !Data.FullVersion;
			}
			// Import is offered when either Data.FullVersion or Data.Unlocked is true.
			importButton.IsVisible = Data.FullVersion || Data.Unlocked;

			Title = Data.Translate("Information");
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Runs on each appearance, so any temporary tag callback set before this page is shown
			// is cleared, and the NFC page is marked closed.
			Data.tempTagCallback = null;
			Data.disableTagCallback = false;
			Data.NFCPageOpen = false;
		}

		async void OnAbout(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new AboutTabPage());
		}

		async void OnUnlock(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new UnlockHelpPage());
		}

		async void OnImport(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new ImportHelpPage());
		}

		async void OnNFC(object sender, EventArgs e)
		{
			await Navigation.PushAsync(new NFCHelpPage(null));
		}

		protected void OnURL(object sender, EventArgs e)
		{
			try
			{ 
                	Launcher.OpenAsync(new Uri("http://flightlog.example"));
			}
			catch(Exception)
			{
			}
		}

    }
}
