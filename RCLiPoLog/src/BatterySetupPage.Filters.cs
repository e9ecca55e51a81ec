/*
 * Widens the stored BatShow filter ranges and chemistry flags in Data.options so that the given
 * battery's cell count, capacity and chemistry fall inside them, then saves the options.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    public partial class BatterySetupPage : ContentPage
    {
        private void CheckFilters(Battery b)
        {
            // Bounds only ever widen: with a minimum of 3 cells and a 2-cell battery, the minimum
            // becomes 2, while a 4-cell battery leaves it at 3.
            if (Data.options.BatShowMinCells > b.CellCount) {Data.options.BatShowMinCells = b.CellCount; }
            if (Data.options.BatShowMaxCells < b.CellCount) {Data.options.BatShowMaxCells = b.CellCount; }
            if (Data.options.BatShowMinmAh > b.Capacity) {Data.options.BatShowMinmAh = b.Capacity; }
            if (Data.options.BatShowMaxmAh < b.Capacity) {Data.options.BatShowMaxmAh = b.Capacity; }
            // There is no default branch, so a chemistry value not listed here leaves every flag
            // unchanged.
            switch (b.Chemistry)
            {
                case Battery.chemistry.LiPo: { Data.options.BatShowLiPo = true; break; }
                case Battery.chemistry.LiPoHV: { Data.options.BatShowLiPoHV = true; break; }
                case Battery.chemistry.LiFe: { Data.options.BatShowLiFe = true; break; }
                case Battery.chemistry.LiIon: { Data.options.BatShowLiIon = true; break; }
                case Battery.chemistry.NiCad: { Data.options.BatShowNiCad = true; break; }
                case Battery.chemistry.NiMH: { Data.options.BatShowNiMH = true; break; }
                case Battery.chemistry.Other: { Data.options.BatShowOther = true; break; }
                case Battery.chemistry.Pb: { Data.options.BatShowPb = true; break; }
            }
            // Options are saved on every call, even when no filter changed.
            Data.SaveOptions();
        }
    }
}
