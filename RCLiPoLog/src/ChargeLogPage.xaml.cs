/*
 * Shows the charge log for the given batteries and their sub-batteries, newest entry first,
 * filtered by entry kind, year, month and day. The picker choices are kept in fields so that
 * OnAppearing can rebuild the pickers and restore them. OnDateChange copies the user's picks into
 * those fields, and UpdateLog applies them. The appearing flag stops OnDateChange from reacting
 * while code sets picker indices itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChargeLogPage : ContentPage
    {
        private List<Battery> batteries;
        private List<string> batteryNames;
        /// <summary>
        /// 0 shows all entries, 1 shows everything except IR tests, and 2 shows only IR tests, in
        /// the order of the filterData items.
        /// </summary>
        private int selectedData;
        private int selectedYear;
        /// <summary>
        /// 0 means all years, and selectedYear then holds 0.
        /// </summary>
        private int selectedYearIdx;
        /// <summary>
        /// Month and day are both a picker index and the actual number, because item 0 is the "all"
        /// entry; 0 means no filter.
        /// </summary>
        private int selectedMonth;
        private int selectedDay;
        private bool appearing = false;

        public ChargeLogPage(List<Battery> b)
        {
            InitializeComponent();

            if (Device.RuntimePlatform == Device.iOS)
            {
                IconImageSource = "Lines";
            }

            Title = "Log";
            batteries = b;
            // Charges are matched by battery name, so sub-battery names are added as well.
            batteryNames = new List<string>();
            foreach (Battery bat in batteries)
            {
                batteryNames.Add(bat.Name);
                if (bat.SubBatteries != null)
                {
                    foreach (string n in bat.SubBatteries)
                    {
                        batteryNames.Add(n);
                    }
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            appearing = true;

            var charges = Data.GetCharges().Where(c => c.Batteries.Any(name => batteryNames.Contains(name))).OrderBy(c => c.Date);
            
            int nowYear = DateTime.Now.Year;
            // Starting at the current year means that with no matching charges the picker lists
            // only the current year after the "all" entry.
            int minYear = nowYear;
            foreach (Charge ch in charges)
            {
                minYear = Math.Min(minYear, ch.Date.Year);
            }

            // Re-Initialize Picker List
            filterData.Items.Clear();
            year.Items.Clear();
            month.Items.Clear();
            day.Items.Clear();

            filterData.Items.Add(Data.Translate("All"));
            filterData.Items.Add(Data.Translate("ChargeDischarges"));
            filterData.Items.Add(Data.Translate("IRTests"));

            year.Items.Add(Data.Translate("AllYears"));
            // For example, an earliest charge in 2021 with the current year 2023 gives All, 2021,
            // 2022, 2023, so index i stands for minYear + i - 1.
            for (int y = minYear; y <= nowYear; y++)
            {
                year.Items.Add(y.ToString());
            }

            month.Items.Add(Data.Translate("AllMonths"));
            for (int m = 1; m <= 12; m++)
            {
                // Month names follow the current culture; the year is only used to build a valid
                // date.
                month.Items.Add(new DateTime(nowYear, m, 1).ToString("MMMM"));
            }

            day.Items.Add(Data.Translate("AllDays"));
            for (int d = 1; d <= 31; d++)
            {
                day.Items.Add(d.ToString());
            }

            filterData.SelectedIndex = selectedData;
            // The year list starts at the earliest charge, so the chosen year is looked up again;
            // a year no longer listed goes back to all years.
            if (selectedYearIdx > 0)
            {
                selectedYearIdx = Math.Max(0, year.Items.IndexOf(selectedYear.ToString()));
                if (selectedYearIdx == 0) selectedYear = 0;
            }
            year.SelectedIndex = selectedYearIdx;
            month.SelectedIndex = selectedMonth;
            day.SelectedIndex = selectedDay;

            UpdateLog();
            appearing = false;
            // This case is a year stored by SetDate before the pickers were filled: UpdateLog has
            // already filtered by selectedYear, and this call selects that year in the picker.
            if (selectedYear > 0 && selectedYearIdx < 1)
            {
                SetDate(new DateTime(selectedYear, selectedMonth, selectedDay));
            }
        }

        protected void UpdateLog()
        {
            IEnumerable<Charge> charges = Data.GetCharges().Where(c => c.Batteries.Any(name => batteryNames.Contains(name)) &&
                (selectedYear == 0 || c.Date.Year == selectedYear) && (selectedMonth == 0 || c.Date.Month == selectedMonth) && (selectedDay == 0 || c.Date.Day == selectedDay));
            if (selectedData == 1)
            {
                charges = charges.Where(c => c.State != Battery.chargeState.IRTest );
            }
            else if (selectedData == 2)
            {
                charges = charges.Where(c => c.State == Battery.chargeState.IRTest);
            }
            charges = charges.OrderBy(c => c.Date);
            // Sorting ascending and then reversing puts the newest charge first.
            chargeList.ItemsSource = charges.Reverse();
        }

        protected async void OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            await Navigation.PushAsync(new AddChargePage((Charge)e.Item));
        }

        protected void OnDateChange(object sender, EventArgs e)
        {
            if (appearing)
            {
                return;
            }

            selectedData = filterData.SelectedIndex;
            selectedYearIdx = year.SelectedIndex;
            selectedMonth = month.SelectedIndex;
            selectedDay = day.SelectedIndex;
            if (selectedYearIdx > 0)
            {
                // Items after index 0 are plain year numbers, so they convert directly.
                selectedYear = Convert.ToInt32(year.Items[selectedYearIdx]);
            }
            else
            {
                selectedYear = 0;
            }
            UpdateLog();
        }

        public void SetDate(DateTime d)
        {
            // Ensures that the date in the filter is set to passed in date.
            appearing = true;
            // Before the first OnAppearing the pickers are empty, so only the year is stored;
            // OnAppearing selects it later.
            if (year.Items.Count == 0)
            {
                selectedYear = d.Year;
            }
            else
            {
                // The loop starts at 1 to skip the "all years" entry; if the year is not listed,
                // the year selection stays unchanged.
                for (int i = 1; i < year.Items.Count; i++)
                {
                    if (year.Items[i] == d.Year.ToString())
                    {
                        selectedYearIdx = i;
                        year.SelectedIndex = i;
                        selectedYear = d.Year;
                    }
                }
            }
            // The chained assignment stores d.Month itself, which equals the picker index. SetDate
            // never calls UpdateLog.
            selectedMonth = month.SelectedIndex = d.Month;
            selectedDay = day.SelectedIndex = d.Day;
            appearing = false;
        }
    }
}
