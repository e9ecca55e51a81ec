// Stand-in for the vendor's chart control (Syncfusion.SfChart.XForms): a view holding series, points, axes, legend and
// strip lines; draws nothing, gives a text summary of its series and strip lines and saves a blank placeholder image.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum LegendPlacement
    {
        Top,
        Bottom
    }

    public enum ChartLegendIcon
    {
        Rectangle,
        SeriesType
    }

    public enum AxisLabelsIntersectAction
    {
        Hide,
        MultipleRows
    }

    /// <summary>
    /// The chart view.
    /// </summary>
    public class SfChart : View
    {
        public ObservableCollection<ChartSeries> Series { get; } = new ObservableCollection<ChartSeries>();
        public ChartAxis PrimaryAxis { get; set; }
        public ChartAxis SecondaryAxis { get; set; }
        public ChartTitle Title { get; set; }
        public ChartLegend Legend { get; set; }

        /// <summary>
        /// One line for the text screen: each series label and its points as x=y, then the value
        /// axis' strip lines as text and span.
        /// </summary>
        public string Summary
        {
            get
            {
                if (Series.Count == 0)
                    return "no series";
                var strips = (SecondaryAxis as NumericalAxis)?.StripLines.Select(l => " | strip \"" + l.Text + "\" " +
                    l.Start.ToString(CultureInfo.InvariantCulture) + "-" + (l.Start + l.Width).ToString(CultureInfo.InvariantCulture));
                return string.Join("; ", Series.Select(s => s.Label + ": " +
                    string.Join(", ", (s.ItemsSource as IEnumerable ?? new object[0]).OfType<ChartDataPoint>().Select(p => p.ToString())))) +
                    string.Concat(strips ?? new string[0]);
            }
        }

        /// <summary>
        /// Writes a blank placeholder file of that name in the device's Pictures folder.
        /// </summary>
        public void SaveAsImage(string filename)
        {
            string device = Environment.GetEnvironmentVariable("RCLIPOLOG_DEVICE_DIR");
            if (string.IsNullOrEmpty(device))
                device = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rclipolog-device");
            string folder = Path.Combine(device, "Pictures");
            Directory.CreateDirectory(folder);
            // The file written here is always empty, so the saved picture holds no chart, unlike
            // Syncfusion, whose SaveAsImage saves the drawn chart as an image.
            File.WriteAllBytes(Path.Combine(folder, filename), new byte[0]);
        }
    }

    public class ChartTitle
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
    }

    public class ChartAxisTitle
    {
        public string Text { get; set; }
    }

    public abstract class ChartAxis
    {
        public ChartAxisTitle Title { get; set; } = new ChartAxisTitle();
        public AxisLabelsIntersectAction LabelsIntersectAction { get; set; }
    }

    public class CategoryAxis : ChartAxis
    {
    }

    public class DateTimeAxis : ChartAxis
    {
    }

    public class NumericalAxis : ChartAxis
    {
        public double Minimum { get; set; }
        public ObservableCollection<NumericalStripLine> StripLines { get; } = new ObservableCollection<NumericalStripLine>();
    }

    public class NumericalStripLine
    {
        public string Text { get; set; }
        public double Start { get; set; }
        public double Width { get; set; }
        public Color FillColor { get; set; }
        public ChartStripLineLabelStyle LabelStyle { get; } = new ChartStripLineLabelStyle();
    }

    public class ChartStripLineLabelStyle
    {
        public double Angle { get; set; }
        public Color TextColor { get; set; }
        public double FontSize { get; set; }
    }

    public class ChartLegend
    {
        public bool IsIconVisible { get; set; }
        public bool ToggleSeriesVisibility { get; set; }
        public Thickness ItemMargin { get; set; }
        public LegendPlacement DockPosition { get; set; }
    }

    /// <summary>
    /// One plotted value: x is a number, text or date.
    /// </summary>
    public class ChartDataPoint
    {
        public ChartDataPoint(IComparable xValue, double yValue)
        {
            XValue = xValue;
            YValue = yValue;
        }

        public IComparable XValue { get; set; }
        public double YValue { get; set; }

        public override string ToString()
        {
            string x = XValue is DateTime d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : Convert.ToString(XValue, CultureInfo.InvariantCulture);
            return x + "=" + YValue.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }

    public abstract class ChartSeries
    {
        public object ItemsSource { get; set; }
        public string Label { get; set; }
        public ChartLegendIcon LegendIcon { get; set; }
    }

    public class ColumnSeries : ChartSeries
    {
    }

    public class LineSeries : ChartSeries
    {
    }

    public class StackingColumnSeries : ChartSeries
    {
    }
}
