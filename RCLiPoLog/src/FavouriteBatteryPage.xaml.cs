/*
 * Lets the user mark favourite batteries, by tapping list items or scanning tags, and writes the
 * chosen names back into the list the caller passed in. On appearing, each battery's Selected flag
 * is set from that list, ProcessTag is registered as the shared tag callback, and the shown list
 * is filtered by the model's limits. On disappearing, Save rebuilds the caller's list from what is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class FavouriteBatteryPage : ContentPage
	{
		/// <summary>
		/// Selected flags are set directly on these Battery objects, and both the list view and
		/// ProcessTag read them.
		/// </summary>
		List<Battery> listBatteries = Data.GetBatteries();
		List<string> favouriteBats;
		Model model;

        public FavouriteBatteryPage (List<string> favBats, Model m=null)
		{
			InitializeComponent ();
			Title = Data.Translate("Favourite");
            favouriteBats = favBats;
            model = m;
		}
			
		protected override void OnAppearing()
		{
			base.OnAppearing ();
			foreach (Battery b in listBatteries)
			{
                if (favouriteBats != null)
                {
                    if (favouriteBats.Contains(b.Name))
                    {
                        b.Selected = true;
                    }
                    else
                    {
                        b.Selected = false;
                    }
                }
                else
                {
                    b.Selected = false;
                }
			}

            // needed to refresh listview items
            batteryList.ItemsSource = null;

            // Registers this page so that scanned tag IDs toggle selection here.
            Data.tempTagCallback = new Data.ProcessTag(ProcessTag);

            if (model!=null)
            {
                int minCells = model.CellsPerPack;
                int maxCells = Math.Max(minCells, model.MaxCellsPerPack);
                // Example: CellsPerPack 3 with MaxCellsPerPack 0 gives maxCells 3, so only 3-cell
                // packs show; maxMAH 0 means no upper capacity bound.
                batteryList.ItemsSource = listBatteries.Where(b => b.CellCount >= minCells && b.CellCount <= maxCells && !b.Retired && b.Capacity >= model.minMAH && (model.maxMAH==0 || b.Capacity <= model.maxMAH));
            }
            else
            {
                batteryList.ItemsSource = listBatteries;
            }
		}

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            Save();
        }

        protected void Save()
        {
            if (favouriteBats != null)
            {
                favouriteBats.Clear();
                // Only shown batteries are saved, so a favourite hidden by the model filter is
                // dropped from the list.
                foreach (Battery b in batteryList.ItemsSource)
                {
                    if (b.Selected)
                        favouriteBats.Add(b.Name);
                }
            }
        }

        public void ProcessTag(string id) 
        {
            foreach (Battery o in listBatteries)
            {
                if (o.TagID == id)
                {
                    // Toggles every battery with this tag, including filtered-out ones, which Save
                    // then ignores.
                    o.Selected = !o.Selected;
                }
            }

        }
	}
}
