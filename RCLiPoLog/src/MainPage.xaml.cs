/*
 * Builds the app's tabbed main screen from four tab pages and keeps the model and battery tabs so
 * Refresh can update both. On startup it opens the model tab if a model file exists, else the
 * battery tab if a battery file exists.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : TabbedPage
    {
        ModelTabPage modelPage;
        BatteriesTabPage batteryPage;

        public MainPage()
        {
            InitializeComponent();
            Title = Data.Translate("AboutTitle");
            Children.Add(new AboutTabPage());
            Children.Add(modelPage = new ModelTabPage(this));
            Children.Add(batteryPage = new BatteriesTabPage(this));
            Children.Add(new SetupTabPage(this));
            // When the stored version differs from the running app, no tab is preselected and the
            // options are saved instead.
            if (Data.GetAppVersion() == Data.options.AppVersion)
            {
                if (Data.ModelFileExists())
                    SelectedItem = modelPage;
                else if (Data.BatteryFileExists())
                    SelectedItem = batteryPage;
            }
            else
                Data.SaveOptions();
        }

        /// <summary>
        /// Updates only the model and battery tabs.
        /// </summary>
        public void Refresh()
        {
            modelPage.Refresh();
            batteryPage.Refresh();
        }
    }
}
