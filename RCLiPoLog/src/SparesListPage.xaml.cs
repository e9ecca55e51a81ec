/*
 * Shows a model's spare parts in a sortable list and edits a working copy that is written back to
 * the model and saved when the page disappears. The constructor copies the parts into an
 * observable collection and restores the saved sort choice. Refresh rebinds the list from that
 * collection using the picker's index on appearing, after a delete and on a sort change. Tapping
 * or adding a part opens SparePartPage, passing it the same collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    public partial class SparesListPage : ContentPage
    {
        private Model model;
        private ObservableCollection<SparePart> spares;

        public SparesListPage(Model m)
        {
            InitializeComponent();

            model = m;
            if (Device.RuntimePlatform == Device.iOS)
                Title = Data.Translate("Spares");
            else
                Title = m.Name + " " + Data.Translate("Spares");
            // A separate collection, so deletes and additions reach model.SpareParts only when
            // OnDisappearing copies them back.
            spares = new ObservableCollection<SparePart>(model.SpareParts);

            // Item order must match the case indexes in Refresh: 0 keeps collection order, 1 name,
            // 2 part number, 3 stock high to low, 4 stock low to high.
            sortOrder.Items.Add(Data.Translate("Unsorted"));
            sortOrder.Items.Add(Data.Translate("SortAlphabetical"));
            sortOrder.Items.Add(Data.Translate("PartNo"));
            sortOrder.Items.Add(Data.Translate("SortStockRev"));
            sortOrder.Items.Add(Data.Translate("SortStock"));
            sortOrder.SelectedIndex = Data.options.SparesSortOrder;

            sparesList.ItemTapped += SparesList_ItemTapped;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            Refresh();
        }

        protected void Refresh()
        {
            // Index 0, or any index without a case, leaves the list in collection order.
            IEnumerable<SparePart> list = from s in spares select s;
            switch (sortOrder.SelectedIndex)
            {
                case 1:
                    list = from s in list
                           orderby s.Name
                           select s;
                    break;

                case 2:
                    list = from s in list
                           orderby s.PartNo
                           select s;
                    break;

                case 3:
                    list = from s in list
                           orderby s.Stock descending
                           select s;
                    break;

                case 4:
                    list = from s in list
                           orderby s.Stock
                           select s;
                    break;
            }

            // Clearing first makes the list view drop its current items before binding the newly
            // sorted sequence.
            sparesList.ItemsSource = null;
            sparesList.ItemsSource = list;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Also runs when SparePartPage is pushed over this page, so the collection is saved
            // before each part page opens as well as on leaving.
            model.SpareParts = spares.ToList();
            Data.SaveModels(Data.GetModels());
        }

        private async void SparesList_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            await Navigation.PushAsync(new SparePartPage(spares, e.Item as SparePart, false));
        }

        protected async void OnAddPart(System.Object sender, System.EventArgs e)
        {
            spares.Add(new SparePart(string.Empty));
            // The part just added is the last element, so it is the one opened.
            await Navigation.PushAsync(new SparePartPage(spares, spares[spares.Count - 1], true));
        }

        protected void OnDeletePart(System.Object sender, System.EventArgs e)
        {
            if (sparesList.SelectedItem != null)
            {
                spares.Remove((SparePart)sparesList.SelectedItem);
                Refresh();
            }
        }

        protected void OnChangeSort(System.Object sender, System.EventArgs e)
        {
            Refresh();
            // Stored so the constructor selects the same order next time.
            Data.options.SparesSortOrder = sortOrder.SelectedIndex;
            Data.SaveOptions();
        }
    }
}
