/*
 * Draws an internal-resistance chart for the batteries passed in, matching IR tests logged under
 * them or their sub-batteries. OnAppearing calls OnUpdate, which reloads every charge, keeps the
 * matching IR tests in date order and builds one line series per cell. With the accumulate switch
 * on, the lines are running totals across the cells. With it off, each cell gets its own line plus
 * one line for the pack. A transparent strip line as tall as the largest plotted value carries
 * watermark text. OnPhoto saves the chart as a JPEG named after the first battery.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfChart.XForms;

using System.Collections.ObjectModel;
using Xamarin.Essentials;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IRChartPage : ContentPage
    {
        List<Battery> batteries;
        /// <summary>
        /// Used only as a filter, so tests logged under a sub-battery name also match.
        /// </summary>
        List<string> batteryNames;     // All names including subbatteries
        List<Charge> charges;

        public IRChartPage (List<Battery> b)
        {
            InitializeComponent ();
            if (Device.RuntimePlatform == Device.iOS)
                IconImageSource = "Chart";
            Title = Data.Translate("IRTests");
            batteries = b;
            batteryNames = new List<string>();
            foreach (Battery battery in batteries)
            {
                batteryNames.Add(battery.Name);
                if (battery.SubBatteries != null)
                    foreach (string name in battery.SubBatteries)
                        batteryNames.Add(name);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Rebuilding on every appearance picks up tests added or deleted while the page was
            // hidden.
            OnUpdate(null, null);
        }

        protected void OnUpdate(object sender, EventArgs e)
        {
            // Old series are removed first, so repeated updates don't stack duplicate lines.
            Chart.Series.Clear();
            charges = Data.GetCharges();
            // A charge matches when any of its battery names is known here and its state is
            // IRTest. Date order makes each line run left to right in time.
            var irCharges = charges.Where(c => c.Batteries.Any(name => batteryNames.Contains(name)) && c.State == Battery.chargeState.IRTest).OrderBy(c => c.Date);
            // The number of lines comes from the first battery alone.
            int cellCount = batteries[0].CellCount;
            double maxY = 0;

            ObservableCollection<ChartDataPoint>[] values;

            if (accumulate.IsToggled)       // Add up cell IR's
            {
                // Allocate chart data points for each cell
                values = new ObservableCollection<ChartDataPoint>[cellCount];
                for (int i = 0; i < cellCount; i++)
                    values[i] = new ObservableCollection<ChartDataPoint>();
                // Add up cell ir's and area to charts
                foreach (var ir in irCharges)
                {
                    // Running total for one test. With cell IRs 2, 3 and 4, cells 1, 2 and 3 get
                    // points 2, 5 and 9. A pack-only record with IR 9 over 3 cells gives 3, 6 and
                    // 9.
                    var total = 0.0;
                    for (int i = 0; i < cellCount; i++)
                    {
                        if (ir.cellIRs == null)
                            total += ir.IR / cellCount;      // Pack IR - estimate cell IR
                        else if (i < ir.cellIRs.Count)
                            total += ir.cellIRs[i];
                        values[i].Add(new ChartDataPoint(ir.Date, total));
                        // The last cell's total is the largest, so maxY ends at the highest
                        // stacked value.
                        maxY = Math.Max(maxY, total);
                    }
                }
            }
            else       // Create a series with a line for each cell's IRs plus one for the pack IR's
            {
                // The extra slot at index cellCount holds the pack IR line.
                values = new ObservableCollection<ChartDataPoint>[cellCount + 1];
                for (int i = 0; i < cellCount + 1; i++)
                    values[i] = new ObservableCollection<ChartDataPoint>();
                foreach (var ir in irCharges)
                {
                    if (ir.cellIRs != null)
                    {
                        for (int i = 0; i < cellCount; i++)
                        {
                            var v = 0.0;
                            // A cell missing from the recorded list is plotted as 0.
                            if (i < ir.cellIRs.Count)
                                v = ir.cellIRs[i];
                            values[i].Add(new ChartDataPoint(ir.Date, v));
                        }
                    }
                    else
                    {
                        // Without per-cell readings, each cell is shown as an equal share of the
                        // pack IR.
                        for (int i = 0; i < cellCount; i++)
                            values[i].Add(new ChartDataPoint(ir.Date, ir.IR / cellCount));
                    }
                    values[cellCount].Add(new ChartDataPoint(ir.Date, ir.IR));
                    // In this mode maxY follows only the pack values.
                    maxY = Math.Max(maxY, ir.IR);
                }
                // Counting the pack slot lets the series loop below add the pack line too.
                cellCount++;
            }

            // A line needs at least two dates; with zero or one test the chart and its controls
            // are hidden and the no-data text shown instead. Both ways are set, as the page stays
            // open while tests are deleted or added in the log.
            if (values[0].Count > 1)
            {
                noData.IsVisible = false;
                Chart.IsVisible = chartExtras.IsVisible = true;
                for (int i = 0; i < cellCount; i++)
                {
                    // Cell series are labelled 1, 2, 3 and so on.
                    string cn = (i + 1).ToString();
                    // After the increment, index cellCount - 1 is the pack slot.
                    if (!accumulate.IsToggled && i == cellCount - 1)        // Last series is pack IR's
                        cn = Data.Translate("Packs");
                    Chart.Series.Add(new LineSeries
                    {
                        ItemsSource = values[i],
                        Label = cn,
                        LegendIcon = ChartLegendIcon.SeriesType
                    });
                }

                // Tapping a legend item shows or hides that series.
                Chart.Legend = new ChartLegend()
                {
                    IsIconVisible = true,
                    ToggleSeriesVisibility = true,
                    ItemMargin = new Thickness(10)
                };

                AddWaterMark(maxY);     // Add watermark after YAxis max scale
            }
            else
            {
                Chart.IsVisible = chartExtras.IsVisible = false;
                noData.IsVisible = true;
            }
        }

        /// <summary>
        /// The axis's strip lines are cleared first, so only one watermark remains after repeated
        /// updates. The strip spans 0 to MaxY, so its label sits within the plotted range.
        /// </summary>
        void AddWaterMark(double MaxY)
        {
            (Chart.SecondaryAxis as NumericalAxis).StripLines.Clear();

            NumericalStripLine stripLine = new NumericalStripLine()
            {
                Text = Data.Translate("AboutTitle"),
                Start = 0,
                Width = MaxY,
                FillColor = Color.Transparent
            };

            stripLine.LabelStyle.Angle = 310;
            stripLine.LabelStyle.TextColor = Color.FromHex("#C4CCCF");
            stripLine.LabelStyle.FontSize = 30;
            (Chart.SecondaryAxis as NumericalAxis).StripLines.Add(stripLine);
        }

        protected async void OnPhoto(object sender, EventArgs e)
        {
            // The timestamp goes down to the second, so photos taken a second or more apart get
            // different names.
            string fn = batteryNames[0] + " IR " + DateTime.Now.ToString("yyyyMMd-HHmmss") + ".jpg";
            Chart.SaveAsImage(fn);
            // The alert is shown after SaveAsImage returns and reports the file name.
            await DisplayAlert(Data.Translate("IRTests"), "Saved to file '" + fn + "'", Data.Translate("Ok"));
        }
    }
}
