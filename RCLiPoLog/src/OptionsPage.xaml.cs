/*
 * Builds the general settings form from the shared Data.options object and writes the edited
 * values back into it. The constructor fills the four unit pickers with enum names before setting
 * their indexes, so each stored unit value has an item to select. It then copies every option into
 * its switch, entry or picker. OnSave reads them back in the same order, parses the number fields,
 * saves through Data.SaveOptions and closes the page. OnCancel only closes it, so Data.options
 * keeps its values and nothing is written.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    /// <summary>
    /// Edits the general settings in Data.options. Save stores them and saves the options file;
    /// Cancel leaves them as they were. Theme inversion takes effect when the app next starts or
    /// resumes, as App only reads it then.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OptionsPage : ContentPage
    {
        public OptionsPage()
        {
            InitializeComponent();

            // The title is translated once, when the page is built, so a DoNotTranslate change
            // made here shows only in text translated after Save.
            Title = Data.Translate("Options");

            // Unit pickers list the enum names in enum order, so the index is the enum value.
            foreach (string s in Enum.GetNames(typeof(Options.Units))) wetUnits.Items.Add(s);
            foreach (string s in Enum.GetNames(typeof(Options.TemperatureUnits))) tempUnits.Items.Add(s);
            foreach (string s in Enum.GetNames(typeof(Options.WindspeedUnits))) wsUnits.Items.Add(s);
            foreach (string s in Enum.GetNames(typeof(Options.MassUnits))) weightUnits.Items.Add(s);

            // This is the same object that every other page reads, and the controls hold copies of
            // its values until Save.
            Options o = Data.options;
            largeText.IsToggled = o.LargeText;
            invertTheme.IsToggled = o.InvertTheme;
            doNotTranslate.IsToggled = o.DoNotTranslate;
            hideRetiredModels.IsToggled = o.HideRetiredModels;
            checkTasksOnStart.IsToggled = o.CheckTasksOnStart;
            countSparesStock.IsToggled = o.CountSparesStock;
            logTime.IsToggled = o.LogTime;
            logWeather.IsToggled = o.LogWeather;
            logBatteryOnFlight.IsToggled = o.LogBatteryOnFlight;
            logDischargeWhenFlown.IsToggled = o.LogDischargeWhenFlown;
            alwaysChargeAndFly.IsToggled = o.AlwaysEnableChargeAndFly;
            alwaysLogIR.IsToggled = o.AlwaysLogIR;
            // Numbers are shown with ToString in the current culture, and OnSave parses them back
            // with int.TryParse.
            defaultFuelUsed.Text = o.DefaultFuelUsed.ToString();
            showQRCodeButton.IsToggled = o.ShowQRCodeButton;
            qrButtonOnRight.IsToggled = o.QRButtomOnRight;
            readOnlyQRCode.IsToggled = o.ReadOnlyQRCode;
            selectPackOnBarcode.IsToggled = o.SelectPackOnBarcode;
            dropboxKeepBackups.IsToggled = o.DropboxKeepBackups;
            backupReminder.IsToggled = o.BackupReminder;
            reminderAfterDays.Text = o.ReminderAfterDays.ToString();
            reminderFlightCount.Text = o.ReminderFlightCount.ToString();
            noDays.IsToggled = o.NoDays;
            currency.Text = o.Currency;
            wetUnits.SelectedIndex = (int)o.WetUnits;
            tempUnits.SelectedIndex = (int)o.TempUnits;
            wsUnits.SelectedIndex = (int)o.WSUnits;
            weightUnits.SelectedIndex = (int)o.WeightUnits;
        }

        async void OnCancel(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// A number field that does not parse keeps the stored value.
        /// </summary>
        async void OnSave(object sender, EventArgs e)
        {
            Options o = Data.options;
            o.LargeText = largeText.IsToggled;
            o.InvertTheme = invertTheme.IsToggled;
            o.DoNotTranslate = doNotTranslate.IsToggled;
            o.HideRetiredModels = hideRetiredModels.IsToggled;
            o.CheckTasksOnStart = checkTasksOnStart.IsToggled;
            o.CountSparesStock = countSparesStock.IsToggled;
            o.LogTime = logTime.IsToggled;
            o.LogWeather = logWeather.IsToggled;
            o.LogBatteryOnFlight = logBatteryOnFlight.IsToggled;
            o.LogDischargeWhenFlown = logDischargeWhenFlown.IsToggled;
            o.AlwaysEnableChargeAndFly = alwaysChargeAndFly.IsToggled;
            o.AlwaysLogIR = alwaysLogIR.IsToggled;
            // With int.TryParse, "12" stores 12, while "", "1.5" or "12 ml" fail and leave
            // DefaultFuelUsed unchanged.
            if (int.TryParse(defaultFuelUsed.Text, out int fuel)) o.DefaultFuelUsed = fuel;
            o.ShowQRCodeButton = showQRCodeButton.IsToggled;
            o.QRButtomOnRight = qrButtonOnRight.IsToggled;
            o.ReadOnlyQRCode = readOnlyQRCode.IsToggled;
            o.SelectPackOnBarcode = selectPackOnBarcode.IsToggled;
            o.DropboxKeepBackups = dropboxKeepBackups.IsToggled;
            o.BackupReminder = backupReminder.IsToggled;
            if (int.TryParse(reminderAfterDays.Text, out int days)) o.ReminderAfterDays = days;
            if (int.TryParse(reminderFlightCount.Text, out int flights)) o.ReminderFlightCount = flights;
            o.NoDays = noDays.IsToggled;
            // An Entry that was never typed into can give null Text, so null is stored as an empty
            // string.
            o.Currency = currency.Text ?? string.Empty;
            // The selected index is cast straight back to the enum, which relies on the
            // constructor's picker order matching the enum order.
            o.WetUnits = (Options.Units)wetUnits.SelectedIndex;
            o.TempUnits = (Options.TemperatureUnits)tempUnits.SelectedIndex;
            o.WSUnits = (Options.WindspeedUnits)wsUnits.SelectedIndex;
            o.WeightUnits = (Options.MassUnits)weightUnits.SelectedIndex;
            // SaveOptions also stamps the running app version before writing Options.json.
            Data.SaveOptions();
            await Navigation.PopAsync();
        }
    }
}
