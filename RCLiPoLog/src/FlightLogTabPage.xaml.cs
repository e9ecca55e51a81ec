/*
 * Builds a tabbed view of flight logs for one model or, when the model is null, for all models
 * with a summary tab placed first. The calendar, chart and log tabs follow in that order, and
 * Refresh and SetDate pass through to them.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FlightLogTabPage : TabbedPage
    {
        private readonly SummaryLogPage SummaryPage;
        private readonly FlightCalendarPage CalendarPage;
        private readonly FlightLogPage LogPage;
        private readonly FlightChartPage ChartPage;

        public FlightLogTabPage(Model model)
        {
            InitializeComponent();

            if (model == null)
            {
                Title = Data.Translate("AllModels");
                Children.Add(SummaryPage = new SummaryLogPage());
            }
            else
            {
                // On iOS the title shows the model's name; other platforms show the translated
                // "Log" label.
                Title = Device.RuntimePlatform == Device.iOS ? model.Name : Data.Translate("Log");
            }

            Children.Add(CalendarPage = new FlightCalendarPage(this, model));
            Children.Add(ChartPage = new FlightChartPage(model));
            Children.Add(LogPage = new FlightLogPage(this, model));

            ToolbarItems.Add(new ToolbarItem("Home", "Home.png", async () => { await Navigation.PopToRootAsync(); }));
            ToolbarItems.Add(new ToolbarItem("Filter", "Filter.png", async () => { await Navigation.PushAsync(new FlightFilterPage(this)); }));
        }

        public void SetDate(DateTime d)
        {
            // Only the log tab receives the date.
            LogPage?.SetDate(d);
        }

        public void Refresh()
        {
            // SummaryPage is null whenever a model was given, hence the null-conditional call.
            SummaryPage?.Refresh();
            CalendarPage?.Refresh();
            ChartPage?.Refresh();
            LogPage?.Refresh();
        }
    }
}
