/*
 * Logs a repair as a Flight record for a model: a new repair, an edit of an existing record, or a
 * repair created from a maintenance task. Which constructor ran decides the mode: a non-null
 * editedFlight means edit, and movedFromTasks means a new entry seeded from a task. OnAppearing
 * fills the form for that mode. OnSave sends control to SaveNewRepair or UpdateExistingRepair,
 * which each reload the full flight list from Data, change it, save the whole list and pop the
 * page. Spare-part pickers added to sparesGrid are read only by AdjustStock when a new repair is
 * saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RepairPage : ContentPage
    {
        /// <summary>
        /// Can stay null if the edit constructor gets no model and no model name matches the
        /// flight.
        /// </summary>
        Model model;
        Flight.LogReason Reason;
        Flight editedFlight;
        /// <summary>
        /// Set only by the task constructor; it makes OnAppearing copy the task text and makes
        /// OnSave remove the task afterwards.
        /// </summary>
        bool movedFromTasks = false;
        ModelTask task;

        #region constructors

        public RepairPage(Model m, Flight.LogReason r)
        {
            InitializeComponent();
            Title = Data.Translate("Repair");
            model = m;
            Reason = r;
        }

        public RepairPage(Model m, Flight f)
        {
            InitializeComponent();
            Title = Data.Translate("Repair");
            model = m;
            editedFlight = f;
            // Takes the first model whose Name equals the flight's ModelName; if none matches,
            // model stays null.
            if (model == null && f != null)
            {
                var models = from mm in Data.GetModels() where mm.Name == editedFlight.ModelName select mm;
                if (models.Count() > 0) model = models.ElementAt(0);
            }
        }

        public RepairPage(Model m, ModelTask task)
        {
            InitializeComponent();
            Title = Data.Translate("Repair");
            movedFromTasks = true;
            // OnAppearing also hides the delete button here, because editedFlight is null in this
            // mode.
            deleteButton.IsEnabled = false;
            model = m;
            Reason = Flight.LogReason.Maintenance;
            this.task = task;
        }

        #endregion

        protected override void OnAppearing()
        {
            base.OnAppearing();

            if (Data.options.LargeText)
            {
                Details.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Editor));
            }

            deleteButton.IsVisible = editedFlight != null;
            sparesGroup.IsVisible = false;

            // Defaults to the current date and time; the edit branch below overwrites them with
            // the stored Date.
            pickerDate.Date = DateTime.Now;
            pickerTime.Time = DateTime.Now.TimeOfDay;
            pickerTime.IsVisible = Data.options.LogTime;
            if (editedFlight != null)
            {
                pickerDate.Date = editedFlight.Date;
                pickerTime.Time = editedFlight.Date.TimeOfDay;
                Details.Text = editedFlight.Details;
                Cost.Text = editedFlight.RepairCost.ToString();
            }
            else
            {
                if (movedFromTasks)
                {
                    Details.Text = task.text;
                }
                else
                {
                    if (model != null)
                    {
                        // Spares are offered only for fresh repairs, not for edits or task
                        // entries. With a null SpareParts list, `null > 0` is false, so the group
                        // stays hidden.
                        sparesGroup.IsVisible = (model.SpareParts?.Count > 0);
                    }
                }
            }
        }

        #region events

        protected async void OnCancel(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        protected void OnSave(object sender, EventArgs e)
        {
            if (editedFlight == null)
            {
                SaveNewRepair();
                // SaveNewRepair runs synchronously up to its first await, so the flight is already
                // saved before the task is removed.
                if (movedFromTasks) DeleteTaskEntry(task);
            }
            else
            {
                UpdateExistingRepair();
            }
        }

        protected async void OnDelete(object sender, EventArgs e)
        {
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
            {
                DeleteEntry();
            }
        }
        protected async void DeleteEntry()
        {
            List<Flight> flL = Data.GetFlights();
            // Only the first record with a matching ID is removed.
            for (int i = 0; i < flL.Count; i++)
            {
                if (flL[i].ID == editedFlight.ID)
                {
                    flL.RemoveAt(i);
                    break;
                }
            }
            Data.SaveFlights(flL);

            await Navigation.PopAsync();
        }

        private async void SaveNewRepair()
        {
            List<Flight> flL = Data.GetFlights();
            int newID = 1;
            if (flL.Count > 0)
            {
                // New ID is the highest existing ID plus one, so IDs 3, 7 and 5 give 8. An empty
                // list gives 1.
                newID = (from fl in flL orderby fl.ID descending select fl).ElementAt(0).ID + 1;
            }
            // This runs before the flight's Details are copied from the editor, so the spares line
            // it appends to the editor text is part of that copy.
            AdjustStock(Data.options.CountSparesStock);
            Flight flight = new Flight(newID) { ModelName = model.Name, Date = pickerDate.Date + pickerTime.Time, Details = Details.Text, Reason = Reason };
            // An empty cost field leaves RepairCost at the Flight's default.
            if (!string.IsNullOrEmpty(Cost.Text)) flight.RepairCost = Util.ParseDouble(Cost.Text);
            flL.Add(flight);
            Data.SaveFlights(flL);

            // update model status
            List<Model> mL = Data.GetModels();
            // Finds the index of the first model with the same name; j ends equal to Count when
            // there is none, and then nothing is saved.
            int j = 0;
            foreach (Model mm in mL)
            {
                if (mm.Name == model.Name)
                    break;
                j++;
            }
            if (j < mL.Count)
            {
                // A saved repair always marks the model as Working.
                mL[j].State = Model.state.Working;
                Data.SaveModels(mL);
            }

            await Navigation.PopAsync();
        }

        private async void UpdateExistingRepair()
        {
            List<Flight> flL = Data.GetFlights();
            var fu = from f in flL where f.ID == editedFlight.ID select f;
            foreach (Flight f in fu)
            {
                f.Date = pickerDate.Date + pickerTime.Time;
                f.Details = Details.Text;
                // An empty cost field keeps the previously stored cost.
                if (!string.IsNullOrEmpty(Cost.Text)) f.RepairCost = Util.ParseDouble(Cost.Text);
            }
            Data.SaveFlights(flL);

            await Navigation.PopAsync();
        }

        private void DeleteTaskEntry(ModelTask task)
        {
            // Removing a task that is not in the list changes nothing.
            if (model.TaskList != null) model.TaskList.Remove(task);
        }

        protected void OnAddSpare(object sender, EventArgs e)
        {
            Picker pk = new Picker
            {
                Title = Data.Translate("SelectSpare"),
                Style = (Style)Application.Current.Resources["PickerStyle"]
            };

            foreach (SparePart sp in model.SpareParts)
            {
                // With stock counting on, parts whose stock is zero or below are not offered.
                if (sp.Stock > 0 || !Data.options.CountSparesStock) pk.Items.Add(sp.Name);
            }
            // Delete must stay the last item, because Picker_SelectedIndexChanged treats the last
            // index as the delete choice.
            pk.Items.Add(Data.Translate("Delete"));
            pk.SelectedIndexChanged += new EventHandler(Picker_SelectedIndexChanged);

            // Uses the highest occupied row plus one rather than the child count, so rows stay
            // unique after deletions leave gaps. For example, rows 0 and 2 give row 3.
            int newRow = sparesGrid.Children.Count == 0 ? 0 : sparesGrid.Children.Max(c => Grid.GetRow(c)) + 1;
            sparesGrid.Children.Add(pk, 0, newRow); // column 0, row <new row>
        }

        private void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            Picker pk = (Picker)sender;
            if (pk.SelectedIndex == pk.Items.Count - 1) // user selected delete
            {
                sparesGrid.Children.Remove(pk);
            }
        }

        #endregion

        /// <summary>
        /// Every child of sparesGrid must be a Picker, or the cast throws. For each picker with a
        /// selection, every spare part whose name matches loses one stock unit when the flag is set
        /// and is added to the line. Pickers choosing A, B, A lower A's stock by 2 and build
        /// "Spares:A, B, A".
        /// </summary>
        protected void AdjustStock(bool adjustStockLevel)
        {
            string sparesUsed = Data.Translate("Spares") + ":";
            bool sparesUsedFound = false;
            foreach (Xamarin.Forms.View child in sparesGrid.Children)
            {
                Picker pk = (Picker)child;
                string sparePartName = (string)pk.SelectedItem;
                if (!string.IsNullOrEmpty(sparePartName))
                {
                    foreach (SparePart sp in model.SpareParts)
                    {
                        if (sp.Name == sparePartName)
                        {
                            if (adjustStockLevel) sp.Stock--;
                            if (sparesUsedFound) sparesUsed += ", " + sp.Name;
                            else
                            {
                                sparesUsed += sp.Name;
                                sparesUsedFound = true;
                            }
                        }
                    }
                }
            }
            if (sparesUsedFound)
            {
                // The spares line goes on its own line after any existing details text.
                if (string.IsNullOrEmpty(Details.Text)) Details.Text = sparesUsed;
                else Details.Text += "\n" + sparesUsed;
            }
        }
    }
}
