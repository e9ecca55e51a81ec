/*
 * Shows the app version with an edition label, stacks its buttons by orientation, and opens NFC
 * help, a website or a built-in privacy text. On iOS it sets a translated title and hides the
 * privacy and NFC info buttons. Each appearance clears the shared NFC callback state in Data and
 * reapplies the layout.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutTabPage : ContentPage
    {
        public AboutTabPage()
        {
            InitializeComponent();
            if (Device.RuntimePlatform == Device.iOS)
            {
                this.Title = Data.Translate("About");
                buttonPrivacy.IsVisible = false;
                nfcInfo.IsVisible = false;
            }
                IconImageSource = "Info";
                this.SizeChanged += AboutTabPage_SizeChanged;
        }

        void AboutTabPage_SizeChanged(object sender, EventArgs e)
        {
            // Portrait means taller than wide, so 400x800 stacks the buttons vertically and
            // 800x400 horizontally; a square size counts as landscape.
            bool portraitMode = Height > Width;
            buttons.Orientation = portraitMode ? StackOrientation.Vertical : StackOrientation.Horizontal;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Clears the shared NFC callback state that other pages set, so no temporary tag
            // handler stays active while this tab shows.
            Data.tempTagCallback = null;
            Data.disableTagCallback = false;
            Data.NFCPageOpen = false;

            version.Text = Data.Translate("AboutVersion") + Data.GetAppVersion();
            // Only builds that are not the full version get a suffix, either unlocked or free
            // edition.
            if (!Data.FullVersion)
            {
                if (Data.Unlocked)
                    version.Text += " (" + Data.Translate("Unlocked") + ")";
                else
                    version.Text += " (" + Data.Translate("FreeEdition") + ")";
            }

            // Passing nulls is fine because the handler ignores its arguments; this applies the
            // layout even if no size change fired since the last appearance.
            AboutTabPage_SizeChanged(null,null);
        }

        protected async void OnNFCInfo(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new NFCHelpPage(null));
        }

        protected void OnURL(object sender, EventArgs e)
        {
            try
            {
                // Any exception thrown while starting the launch is discarded.
                Launcher.OpenAsync(new System.Uri("http://flightlog.example"));
            }
            catch(Exception)
            {
            }

        }
        protected async void OnPolicy(object sender, EventArgs e)
        {
            // The privacy page is built in code with fixed English text, unlike the translated
            // strings elsewhere.
            ContentPage privacyPolicy = new ContentPage { Title = "Privacy Policy" };
            privacyPolicy.Content = new Label
            {
                Text = "Privacy-relevant Android permissions requested by this app\n\n" +
                "CAMERA\n\n" +
                "Used for permissions that are associated with accessing camera or capturing images / video from the device.\n"+
                "This permission allows this application to capture photos of RC models and associted batteries, and QR Code scanning within this application."
            };

            await Navigation.PushAsync(privacyPolicy);
        }
    }
}
