/*
 * Lets the user edit the battery list's filter and sort settings, which live in Data.options. The
 * constructor fills the sort picker and scans every battery to raise the slider ceilings.
 * OnAppearing copies the saved options into the controls, and OnDisappearing writes them back and
 * saves them. The four slider handlers keep each label showing the rounded value and stop a
 * minimum from passing its maximum. Reset restores the default choices and then runs the handlers
 * so the labels match.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BatteryFilterPage : ContentPage
    {
        /// <summary>
        /// The sort direction is kept here rather than in a control: OnReverseSort flips it, and
        /// OnDisappearing stores it.
        /// </summary>
        bool sortAscending = true;
        /// <summary>
        /// These are floors of 2 cells and 1000 mAh that the constructor raises to the largest
        /// battery. For example, packs of 3 and 6 cells with 2200 and 5000 mAh give 6 and 5000.
        /// </summary>
        readonly int maximumCells = 2;
        readonly int maximumMAH = 1000;

        public BatteryFilterPage()
        {
            InitializeComponent();
            Title = "Battery Filter";

            // Each item's position is the index saved in BatterySortOrder and used as
            // Util.sortOrder.ChargeState by reset. Inserting or reordering items changes what
            // saved indexes mean.
            sortOrder.Items.Add(Data.Translate("SortChargeState"));
            sortOrder.Items.Add(Data.Translate("SortAlphabetical"));
            sortOrder.Items.Add(Data.Translate("SortCellCount"));
            sortOrder.Items.Add(Data.Translate("SortCapacity"));
            sortOrder.Items.Add(Data.Translate("SortLastUsed"));
            sortOrder.Items.Add(Data.Translate("PurchaseDate"));
            sortOrder.Items.Add(Data.Translate("SortChargeCycles"));
            sortOrder.Items.Add(Data.Translate("BatteryType"));
            sortOrder.Items.Add("IR");
            foreach (Battery b in Data.GetBatteries())
            {
                maximumCells = Math.Max(maximumCells, b.CellCount);
                maximumMAH = Math.Max(maximumMAH, b.Capacity);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Maximum is set before Value because a slider clamps Value to its range, so a saved
            // value above the default maximum would otherwise be cut down.
            minCells.Maximum = maxCells.Maximum = maximumCells;
            minmAh.Maximum = maxmAh.Maximum = maximumMAH;

            sortOrder.SelectedIndex = Data.options.BatterySortOrder;
            sortAscending = Data.options.BatterySortAscending;
            sortReverse.ImageSource = sortAscending ? "Down" : "Up";

            lipo.IsToggled = Data.options.BatShowLiPo;
            lipohv.IsToggled = Data.options.BatShowLiPoHV;
            liion.IsToggled = Data.options.BatShowLiIon;
            life.IsToggled = Data.options.BatShowLiFe;
            nimh.IsToggled = Data.options.BatShowNiMH;
            nicad.IsToggled = Data.options.BatShowNiCad;
            pb.IsToggled = Data.options.BatShowPb;
            other.IsToggled = Data.options.BatShowOther;
            flightPack.IsToggled = Data.options.BatShowFlight;
            rxPack.IsToggled = Data.options.BatShowRx;
            txPack.IsToggled = Data.options.BatShowTx;

            retired.IsToggled = Data.options.HideRetiredBatteries;
            hideSubPacks.IsToggled = Data.options.HideSubBatteries;

            minCells.Value = Data.options.BatShowMinCells;
            // This caps a saved maximum at the largest value any current battery has.
            maxCells.Value = Math.Min(Data.options.BatShowMaxCells, maximumCells);

            minmAh.Value = Data.options.BatShowMinmAh;
            maxmAh.Value = Math.Min(Data.options.BatShowMaxmAh, maximumMAH);

            // These calls fill the labels directly, since ValueChanged only fires when a value
            // actually changes. The handlers ignore both arguments, so null is fine.
            minCells_ValueChanged(null, null);
            maxCells_ValueChanged(null, null);

            minmAh_ValueChanged(null, null);
            maxmAh_ValueChanged(null, null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            Data.options.BatterySortOrder = sortOrder.SelectedIndex;
            Data.options.BatterySortAscending = sortAscending;

            Data.options.BatShowLiPo = lipo.IsToggled;
            Data.options.BatShowLiPoHV = lipohv.IsToggled;
            Data.options.BatShowLiIon = liion.IsToggled;
            Data.options.BatShowLiFe = life.IsToggled;
            Data.options.BatShowNiMH = nimh.IsToggled;
            Data.options.BatShowNiCad = nicad.IsToggled;
            Data.options.BatShowPb = pb.IsToggled;
            Data.options.BatShowOther = other.IsToggled;
            Data.options.BatShowFlight = flightPack.IsToggled;
            Data.options.BatShowRx = rxPack.IsToggled;
            Data.options.BatShowTx = txPack.IsToggled;

            Data.options.HideRetiredBatteries = retired.IsToggled;
            Data.options.HideSubBatteries = hideSubPacks.IsToggled;

            // Adding 0.5 before the cast rounds the slider's double to the nearest whole number
            // for these non-negative values. For example, 3.6 becomes 4.1, which is stored as 4.
            Data.options.BatShowMinCells = (int)(minCells.Value + 0.5);
            Data.options.BatShowMaxCells = (int)(maxCells.Value + 0.5);

            Data.options.BatShowMinmAh = (int)(minmAh.Value + 0.5);
            Data.options.BatShowMaxmAh = (int)(maxmAh.Value + 0.5);

            Data.SaveOptions();
        }

        /// <summary>
        /// This only flips the direction and the arrow image; the choice is saved when the page
        /// disappears.
        /// </summary>
        protected void OnReverseSort(object sender, EventArgs e)
        {
            sortAscending = !sortAscending;
            sortReverse.ImageSource = sortAscending ? "Down" : "Up";
        }

        void minCells_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            int curval = (int)(minCells.Value + 0.5);
            lblMinCells.Text = Data.Translate("MinCellPerPack") + " (" + curval.ToString() + ")";
            // When the minimum is dragged past the maximum, the maximum is pushed up to match.
            // Setting it fires maxCells_ValueChanged, which updates its own label and then finds
            // the pair in order.
            if (minCells.Value > maxCells.Value)
            {
                maxCells.Value = minCells.Value;
            }
        }

        void maxCells_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            int curval = (int)(maxCells.Value + 0.5);
            lblMaxCells.Text = Data.Translate("MaxCellPerPack") + " (" + curval.ToString() + ")";
            // This mirrors the minimum handler: dragging the maximum below the minimum pulls the
            // minimum down with it.
            if (minCells.Value > maxCells.Value)
            {
                minCells.Value = maxCells.Value;
            }
        }

        void minmAh_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            int curval = (int)(minmAh.Value + 0.5);
            lblMinmAh.Text = Data.Translate("Minmah") + " (" + curval.ToString() + ")";
            // The capacity pair keeps the same rule: the minimum never stays above the maximum.
            if (minmAh.Value > maxmAh.Value)
            {
                maxmAh.Value = minmAh.Value;
            }
        }

        void maxmAh_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            int curval = (int)(maxmAh.Value + 0.5);
            lblMaxmAh.Text = Data.Translate("Maxmah") + " (" + curval.ToString() + ")";
            // This lowers the minimum mAh to match when the maximum is dragged below it.
            if (minmAh.Value > maxmAh.Value)
            {
                minmAh.Value = maxmAh.Value;
            }
        }

        /// <summary>
        /// Reset only changes the controls; nothing is written to Data.options until
        /// OnDisappearing.
        /// </summary>
        void ResetButton_Clicked(object sender, EventArgs e)
        {
            minCells.Value = 1;
            maxCells.Value = maximumCells;
            minmAh.Value = 0;
            maxmAh.Value = maximumMAH;
            sortOrder.SelectedIndex = Util.sortOrder.ChargeState;
            // Reset makes the sort ascending, as the default options and a new page have it.
            sortAscending = true;
            sortReverse.ImageSource = sortAscending ? "Down" : "Up";
            lipo.IsToggled = true;
            lipohv.IsToggled = true;
            liion.IsToggled = true;
            life.IsToggled = true;
            nimh.IsToggled = true;
            nicad.IsToggled = true;
            pb.IsToggled = true;
            other.IsToggled = true;
            flightPack.IsToggled = true;
            rxPack.IsToggled = true;
            txPack.IsToggled = true;
            // By default, retired batteries and sub-packs are shown rather than hidden.
            retired.IsToggled = false;
            hideSubPacks.IsToggled = false;
            // These calls refresh the labels for any slider whose value was already at its default
            // and so raised no ValueChanged event.
            minCells_ValueChanged(null, null);
            maxCells_ValueChanged(null, null);
            minmAh_ValueChanged(null, null);
            maxmAh_ValueChanged(null, null);
        }
    }
}
