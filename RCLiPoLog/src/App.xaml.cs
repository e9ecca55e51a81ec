using Syncfusion.Licensing;
using Xamarin.Forms;

namespace RCLiPoLog
{
    public partial class App : Application
    {
        /// <summary>
        /// Inits a new Instance of the App class
        /// </summary>
        public App()
        {
            InitializeComponent();
            //Apply Syncfusion's License
            SyncfusionLicenseProvider.RegisterLicense("SYNCFUSION-LICENSE-KEY-PLACEHOLDER");
            // Wrapping in a NavigationPage lets the implicit NavigationPage style colour the bar.
            MainPage = new NavigationPage(new MainPage());
        }
        
        /// <summary>
        /// Sets the app theme based on what's active wherever the phone is
        /// </summary>
        protected override async void OnStart()
        {
            base.OnStart();
            SetTheme(await DependencyService.Get<IEnvironment>().GetOperatingSystemTheme());
        }

        protected override void OnSleep()
        {
        }

        /// <summary>
        /// Sets the app theme based on what's active wherever the phone is
        /// </summary>
	    protected override async void OnResume()
        {
            base.OnResume();
            // Checked again on resume so a theme change made while the app was away takes effect.
            SetTheme(await DependencyService.Get<IEnvironment>().GetOperatingSystemTheme());
        }
        
        /// <summary>
        /// Clears the previous theme and selects the right theme from options
        /// </summary>
        /// <param name="theme">The <see cref="RCLiPoLog.Theme">Theme</see></param>
        void SetTheme(Theme theme)
        {
            var mergedDictionaries = Current.Resources.MergedDictionaries;
            if (mergedDictionaries != null)
            {
                // Clearing first keeps exactly one theme dictionary merged, so its colours alone
                // answer every DynamicResource lookup.
                mergedDictionaries.Clear();
                //If the user prefers the theme inverted, do so.
                if (Data.options.InvertTheme)
                {
                    if (theme == Theme.Dark) { theme = Theme.Light; }
                    else { theme = Theme.Dark; }
                }
                // Stored after inversion, so it records the theme actually shown rather than the
                // phone's setting.
                Data.CurrentTheme = theme;
                switch (theme)
                {
                    // Any value other than Light or Dark falls back to the light theme.
                    default:
                        mergedDictionaries.Add(new LightTheme());
                        break;
                    case Theme.Light:
                        mergedDictionaries.Add(new LightTheme());
                        break;
                    case Theme.Dark:
                        mergedDictionaries.Add(new DarkTheme());
                        break;
                }
            }
        }
    }
}
