/*
 * Lets the user edit a model's list of configuration items. OnAppearing copies model.Configuration
 * into an observable collection bound to configList; the handlers add, delete and reorder entries
 * in that copy; OnDisappearing writes the copy back to the model and saves all models through
 * Data. After each change the button states are recomputed, from either the list selection or the
 * items' Selected check marks.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog {
   [XamlCompilation(XamlCompilationOptions.Compile)]
   public partial class ConfigListPage : ContentPage {
      /// <summary>
      /// Working copy bound to configList. It stays null until OnAppearing runs.
      /// </summary>
      ObservableCollection<ConfigItem> items;
      Model model = null;

      public ConfigListPage(Model m) {
         InitializeComponent();
         model = m;
         // Only non-iOS platforms prefix the title with the model name.
         if (Device.RuntimePlatform != Device.iOS)
            Title = model.Name + " " + Data.Translate("Setup");
         else
            Title = Data.Translate("Setup");
         configDeleteButton.IsEnabled = false;
         configMoveUp.IsEnabled = configMoveDown.IsEnabled = false;
         }

      private void ConfigList_ItemSelected(object sender, SelectedItemChangedEventArgs e) {
         configDeleteButton.IsEnabled = e.SelectedItem != null;
         if (e.SelectedItem == null)
            configMoveUp.IsEnabled = configMoveDown.IsEnabled = false;
         else {
            int ind = items.IndexOf((ConfigItem)e.SelectedItem);
            configMoveUp.IsEnabled = ind > 0;
            configMoveDown.IsEnabled = ind < items.Count - 1;
            }
         }

      protected override void OnAppearing() {
         base.OnAppearing();
         items = new ObservableCollection<ConfigItem>(model.Configuration);
         configList.ItemsSource = items;
         configList.SelectedItem = null;
         configDeleteButton.IsEnabled = false;
         configMoveUp.IsEnabled = configMoveDown.IsEnabled = false;
         }

      protected override void OnDisappearing() {
         base.OnDisappearing();
         // Edits reach storage only here, when the page is left.
         model.Configuration = items.ToList();
         Data.SaveModels(Data.GetModels());
         }
      
      protected void OnAddConfig(object sender, EventArgs e) {
         items.Add(new ConfigItem());
         }

      protected void OnDeleteTask(object sender, EventArgs e) {
         // Copying items first keeps the indices of model.Configuration aligned with items.
         // Removing from the end keeps lower indices valid: with items 1 and 3 checked, removing 3
         // first leaves item 1 at index 1.
         model.Configuration = items.ToList();
         for (int i = items.Count - 1; i >= 0; i--)
            if (items[i].Selected)
               model.Configuration.RemoveAt(i);
         // Binding a fresh collection makes the view show the shortened list.
         items = new ObservableCollection<ConfigItem>(model.Configuration);
         configList.ItemsSource = items;
         configDeleteButton.IsEnabled = false;
         configMoveUp.IsEnabled = configMoveDown.IsEnabled = false;
         }

      public void OnCheckChanged(object sender, CheckedChangedEventArgs e) {
         configDeleteButton.IsEnabled = false;
         configMoveDown.IsEnabled = configMoveUp.IsEnabled = false;
         int num = 0;
         foreach (ConfigItem item in items)
            if (item.Selected) {
               configDeleteButton.IsEnabled = true;
               num++;
               }
         // Moving is offered only when exactly one item is checked.
         configMoveDown.IsEnabled = configMoveUp.IsEnabled = num == 1;
         }

      protected void OnMoveUp(object sender, EventArgs e) {
         // Ends as the index of the last checked item, or -1 if none is checked, which the ind > 0
         // test skips.
         int ind = -1;
         for (int i = 0; i < items.Count; i++)
            if (items[i].Selected)
               ind = i;
         if (ind > 0) {
            items.Move(ind, ind - 1);
            ind--;
            // Moving from index 1 to 0, for example, disables Move up.
            configMoveUp.IsEnabled = ind > 0;
            configMoveDown.IsEnabled = ind < items.Count - 1;
            }
         }

      protected void OnMoveDown(object sender, EventArgs e) {
         int ind = -1;
         for (int i = 0; i < items.Count; i++)
            if (items[i].Selected)
               ind = i;
         // Skips the move when nothing is checked or the item is already last.
         if (ind >= 0 && ind < items.Count - 1) {
            items.Move(ind, ind + 1);
            ind++;
            configMoveUp.IsEnabled = ind > 0;
            configMoveDown.IsEnabled = ind < items.Count - 1;
            }
         }
      }
   }
