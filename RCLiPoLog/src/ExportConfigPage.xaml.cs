/*
 * Lets the user pick which record categories go into an export and then runs it. The page keeps
 * the Export object and access token it was given. OnAppearing copies the object's flags into the
 * switches. OnExport copies the switch states back into the object, asks it to write its file, and
 * on success passes that file and the token to DropBox.ExportData. An alert then reports the
 * outcome.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ExportConfigPage : ContentPage
    {
        private Export exp = null;
        private String dbAccessToken;

        public ExportConfigPage(Export exp, String dbAccessToken)
        {
            InitializeComponent();
            this.Title = Data.Translate("Export");
            this.exp = exp;
            this.dbAccessToken = dbAccessToken;
        }

        /// <summary>
        /// This runs every time the page appears, so the switches are reset to the object's current
        /// flags, and toggles the user left without exporting are replaced.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            expModels.IsToggled = this.exp.exportModels;
            expBatteries.IsToggled = this.exp.exportBatteries;
            expPilots.IsToggled = this.exp.exportPilots;
            expLocations.IsToggled = this.exp.exportLocations;
            expFlights.IsToggled = this.exp.exportFlights;
            expCharges.IsToggled = this.exp.exportCharges;
            expMaintenance.IsToggled = this.exp.exportMaintenance;
            expIR.IsToggled = this.exp.exportIRTests;
            expTasks.IsToggled = this.exp.exportTasks;
            expSpares.IsToggled = this.exp.exportSpares;
            expSetups.IsToggled = this.exp.exportSetups;
        }

        /// <summary>
        /// The switch states must be copied into the object before WriteToFile is called, because
        /// the written file is built from those flags.
        /// </summary>
        protected async void OnExport(object sender, System.EventArgs e)
        {
            this.exp.exportModels = expModels.IsToggled;
            this.exp.exportBatteries = expBatteries.IsToggled;
            this.exp.exportPilots = expPilots.IsToggled;
            this.exp.exportLocations = expLocations.IsToggled;
            this.exp.exportFlights = expFlights.IsToggled;
            this.exp.exportCharges = expCharges.IsToggled;
            this.exp.exportMaintenance = expMaintenance.IsToggled;
            this.exp.exportIRTests = expIR.IsToggled;
            this.exp.exportTasks = expTasks.IsToggled;
            this.exp.exportSpares = expSpares.IsToggled;
            this.exp.exportSetups = expSetups.IsToggled;

            // DropBox.ExportData is only reached when WriteToFile returns true, and its call is
            // not awaited here, so the success alert does not wait on it.
            if (this.exp.WriteToFile())
            {
                DropBox.ExportData(this.exp.exportFile, this.dbAccessToken);
                await DisplayAlert(Data.Translate("ExportData"), Data.Translate("ExportSuccess"), Data.Translate("Ok"));
            }
            else
            {
                await DisplayAlert(Data.Translate("ExportData"), Data.Translate("ExportError"), Data.Translate("Ok"));
            }
        }
    }
}
