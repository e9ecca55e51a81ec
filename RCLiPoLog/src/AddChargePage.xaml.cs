/*
 * Creates or edits one log entry (a charge, discharge, storage charge or IR test) for one or more
 * battery packs, and keeps each pack's stored state in step with that entry. The two constructors
 * fill the batteries list, CellCount and totalMah, and SetupPage then fills the description, date,
 * mAh and IR fields. OnAppearing sets which controls are visible. Nothing is written when Save is
 * pressed: OnSave only pops the page, and OnDisappearing then calls Save unless a cancel or delete
 * set cancelClicked. Save passes the work to SaveNewCharge or SaveExistingCharge, which write the
 * charge list and then update the batteries' charge count, state and last IR. DeleteEntry removes
 * an entry and works out those battery values again from the entries that remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddChargePage : ContentPage
    {
        #region Class Data
        /// <summary>
        /// Every known battery from Data.GetBatteries(). The constructors use it to turn
        /// sub-battery names and stored charge names into Battery objects.
        /// </summary>
        private readonly List<Battery> allBatteries;
        /// <summary>
        /// The individual packs this entry covers. A combined pack is replaced by its
        /// sub-batteries, so Save records the real pack names.
        /// </summary>
        private readonly List<Battery> batteries;
        private bool logIRTest;
        /// <summary>
        /// Null while a new entry has not been saved. SaveNewCharge sets it to the entry it wrote.
        /// Many branches below test it to tell editing apart from creating.
        /// </summary>
        private Charge existingCharge;
        /// <summary>
        /// The number of cell IR entry boxes built by OnCellsToggle, which GetCellIRs, SetCellIRs
        /// and OnChanged then index. For a combined pack it is the sum of its sub-packs' cells.
        /// When editing, it is the count of stored cell IRs.
        /// </summary>
        private int CellCount;

        /// <summary>
        /// True for a charge log and false for a discharge. Storage is chosen separately by the
        /// Storage switch.
        /// </summary>
        private bool charge = true;
        /// <summary>
        /// The denominator for the capacity percentage in OnMAHChanged. For series packs it holds
        /// one pack's average capacity rather than the sum.
        /// </summary>
        private int totalMah;
        bool cancelClicked;
        bool saveClicked;   // overridden by a cancel
        bool startedAsNewCharge;  // for determining delete action
        bool inSeries;      // batteries connected in series
        #endregion

        #region Lifecycle
        /// <summary>
        /// Constructor for a new entry covering the selected packs. IRTest chooses an IR test log
        /// instead of a charge log.
        /// </summary>
        public AddChargePage(List<Battery> bats, bool IRTest = false)
        {
            charge = true;
            InitializeComponent();
            allBatteries = Data.GetBatteries();
            startedAsNewCharge = true;

            time.IsVisible = Data.options.LogTime;
            deleteButton.IsVisible = false;

            
            batteries = new List<Battery>();
            foreach (var b in bats)
            {
                if (b.SubBatteries == null)
                {
                    batteries.Add(b);
                    // This reads the first pack in the list, not b, so with several plain packs
                    // CellCount is the first pack's cell count.
                    CellCount = batteries[0].CellCount;
                }
                else
                {
                    // Sub-batteries are found by name in allBatteries order. A name with no
                    // matching battery is left out without any error.
                    IEnumerable<Battery> subBats = allBatteries.Where(bat => (b.SubBatteries).Contains(bat.Name));
                    inSeries = !b.SubsInParallel;
                    // The count restarts for each combined pack, so only the last combined pack's
                    // cells are counted.
                    CellCount = 0;
                    foreach (var pb in subBats)
                    {
                        batteries.Add(pb);
                        CellCount += pb.CellCount;
                    }
                }
            }
            foreach (var b in batteries)
                totalMah += b.Capacity;
            // In series the capacity is averaged. Two 2200 mAh packs give 4400 / 2 = 2200. In
            // parallel the total stays 4400.
            if (batteries.Count > 0 && inSeries)
                totalMah /= batteries.Count;

            logIRTest = IRTest;

            // The IR row is shown only for a single pack (see SetupPage), so the AlwaysLogIR
            // option is applied only in that case.
            logIR.IsToggled = Data.options.AlwaysLogIR && (batteries.Count == 1);
            SetupPage();
        }
        /// <summary>
        /// Constructor for editing a stored entry. It rebuilds batteries from the names the entry
        /// stored, and names that no longer match a battery are dropped.
        /// </summary>
        public AddChargePage(Charge chrg)
        {
            InitializeComponent();
            time.IsVisible = Data.options.LogTime;
            deleteButton.IsVisible = true;
            existingCharge = chrg;
            inSeries = chrg.InSeries;
            allBatteries = Data.GetBatteries();
            batteries = new List<Battery>();

            int counter = 0;
            foreach (var name in existingCharge.Batteries)
                foreach (var b in allBatteries)
                {
                    if (b.Name == name)
                    {
                        totalMah += b.Capacity;
                        ++counter;
                        batteries.Add(b);
                    }
                }
            // This averages capacity for series packs the same way the new-entry constructor does.
            // counter is the number of matched packs.
            if (counter > 0 && inSeries)
                totalMah /= counter;


            // Cell boxes only come back for an entry that stored cell IRs. Otherwise CellCount is
            // 0 and no cell entries are built.
            if (existingCharge.cellIRs != null)
                CellCount = existingCharge.cellIRs.Count;
            else
                CellCount = 0;

            // When editing, the IR test mode comes from the stored state and not from a parameter.
            logIRTest = (existingCharge.State == Battery.chargeState.IRTest);

            SetupPage();
        }
        /// <summary>
        /// Fills the fields in one of three ways: an IR test (new or existing), a new charge or
        /// discharge, or an existing charge or discharge. Then it refreshes the target voltage if
        /// that label is still visible.
        /// </summary>
        private void SetupPage()
        {
            // Starts from the saved option. Save writes the switch back to Data.options, so the
            // choice carries over to the next log.
            mahPerPack.IsToggled = Data.options.mAhPerPack;

            Title = Data.Translate("Charge");
            if (Data.options.LargeText)  // bigger font
                Notes.FontSize = Device.GetNamedSize(NamedSize.Default, typeof(Editor));

            if (logIRTest)
            {   // it's an IR Test save
                Title = Data.Translate("IRTest");
                Description.Text = "IR Test ";
                mAhPerPackGroup.IsVisible = false;
                logIRGroup.IsVisible = false;
                Separator1.IsVisible = false;
                Separator2.IsVisible = false;
                if (existingCharge == null)
                {   // list the new battery or batteries
                    // A new IR test lists every pack. An existing one shows only its first stored
                    // battery name.
                    if (batteries.Count > 0)
                        foreach (var b in batteries)
                            Description.Text += b.Name + Environment.NewLine;
                    date.Date = DateTime.Now;
                    if (Data.options.LogTime)
                        time.Time = DateTime.Now.TimeOfDay;
                }
                else
                {   // add existing bat name, IR & CellIRs if present
                    if (existingCharge.Batteries.Count > 0)
                        Description.Text += existingCharge.Batteries[0];
                    IR.Text = existingCharge.IR.ToString();
                    date.Date = existingCharge.Date;
                    if (Data.options.LogTime)
                        time.Time = existingCharge.Date.TimeOfDay;
                    Notes.Text = existingCharge.Details;
                    if (existingCharge.cellIRs != null)
                    {
                        // SetCellIRs reads the Grid that OnCellsToggle puts into CellLayout. For
                        // that reason the switch is turned on before the stored values are written
                        // into it.
                        CellIRs.IsToggled = true;
                        SetCellIRs(existingCharge.cellIRs);
                    }
                }
                // Sets whether Save is enabled from the values just loaded, because an IR test
                // needs an IR value.
                OnChanged(null, null);
            }
            else if (existingCharge == null)
            {   // it's a charge / discharge log
                if (batteries.Count > 0)  // not None
                    charge = (batteries[0].ChargeState != Battery.chargeState.Full);
                date.Date = DateTime.Now;
                if (Data.options.LogTime)
                    time.Time = DateTime.Now.TimeOfDay;

                if (charge)
                {
                    if (batteries.Count > 1)
                    {
                        // The format arguments are the pack count and the first pack's chemistry.
                        // The packs are assumed to share one chemistry.
                        if (inSeries)
                            Description.Text = String.Format(Data.Translate("SerChargePacks"), batteries.Count, batteries[0].Chemistry);
                        else
                            Description.Text = String.Format(Data.Translate("ParChargePacks"), batteries.Count, batteries[0].Chemistry);
                    }
                    else
                        Description.Text = Data.Translate("ChargePack");
                }
                else
                {
                    if (batteries.Count > 1)
                    {
                        if (inSeries)
                            Description.Text = String.Format(Data.Translate("SerDischargePacks"), batteries.Count, batteries[0].Chemistry);
                        else
                            Description.Text = String.Format(Data.Translate("ParDischargePacks"), batteries.Count, batteries[0].Chemistry);
                    }
                    else
                        Description.Text = Data.Translate("DischargePack");
                }
                foreach (var b in batteries)
                    Description.Text += Environment.NewLine + "  " + b.Name;


                // IR logging is offered only when exactly one pack is being logged.
                Separator3.IsVisible = logIRGroup.IsVisible = (batteries.Count == 1);
            }
            else
            {   // it's an existing charge log
                // Full and Storage entries were charges. An Empty entry was a discharge.
                charge = (existingCharge.State == Battery.chargeState.Full || existingCharge.State == Battery.chargeState.Storage);
                if (charge)
                {
                    if (existingCharge.Batteries.Count > 1)
                    {
                        if (inSeries)
                            Description.Text = String.Format(Data.Translate("SerChargePacks"), existingCharge.Batteries.Count, "");
                        else
                            Description.Text = String.Format(Data.Translate("ParChargePacks"), existingCharge.Batteries.Count, "");
                    }
                    else
                        Description.Text = Data.Translate("ChargePack");
                }
                else
                {
                    if (existingCharge.Batteries.Count > 1)
                    {
                        if (inSeries)
                            Description.Text = String.Format(Data.Translate("SerDischargePacks"), existingCharge.Batteries.Count, "");
                        else
                            Description.Text = String.Format(Data.Translate("ParDischargePacks"), existingCharge.Batteries.Count, "");
                    }
                    else
                        Description.Text = Data.Translate("DischargePack");
                }
                // Adds the model the pack was flown in, if the entry recorded one.
                if (!String.IsNullOrEmpty(existingCharge.FlownModel))
                    Description.Text += " " + Data.Translate("FlownIn") + " " + existingCharge.FlownModel;
                foreach (var s in existingCharge.Batteries)
                    Description.Text += Environment.NewLine + "  " + s;

                date.Date = existingCharge.Date;
                if (Data.options.LogTime)
                    time.Time = existingCharge.Date.TimeOfDay;

                // Shows a per-pack figure for parallel packs by dividing the stored total, with
                // integer truncation: 4501 mAh over 2 packs shows 2250. Save multiplies it back by
                // the count.
                if (mahPerPack.IsToggled && batteries.Count > 0 && !inSeries)
                    mAH.Text = (existingCharge.mAH / batteries.Count).ToString();
                else
                    mAH.Text = existingCharge.mAH.ToString();
                Notes.Text = existingCharge.Details;

                // On an edit, storage, IR logging and the target voltage cannot be changed, so
                // they are hidden.
                logIRGroup.IsVisible = false;  // unchanging elements
                storageGroup.IsVisible = false;
                Voltage.IsVisible = false;
                // Series packs share one current, so a per-pack split only applies to parallel
                // packs.
                mAhPerPackGroup.IsVisible = !inSeries;
            }
            if (Voltage.IsVisible)
                UpdateVoltage();
        }
        /// <summary>
        /// SetupControls runs here, after SetupPage has run in the constructor, so the IR fields
        /// follow the logIR switch set there.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            SetupControls(logIRTest);

            if (existingCharge == null)
            {
                // A new log for a Full pack starts with Storage on, meaning a discharge down to
                // storage.
                if (batteries.Count > 0)
                    Storage.IsToggled = (batteries[0].ChargeState == Battery.chargeState.Full);
            }
            else
                Storage.IsToggled = (existingCharge.State == Battery.chargeState.Storage);
        }
        /// <summary>
        /// This is the only place a save happens. It needs Save to have been pressed and the button
        /// to still be enabled. Any back navigation without pressing Save discards the edits.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (cancelClicked)
                return;
            if (saveButton.IsEnabled && saveClicked)
                Save();
        }
        protected async void OnCancel(object sender, EventArgs e)
        {
            cancelClicked = true;
            // startedAsNewCharge with a non-null existingCharge means SaveNewCharge already wrote
            // an entry and changed the battery state. DeleteEntry removes it again and pops the
            // page itself.
            if (startedAsNewCharge && existingCharge != null)  // since creating charge could cause storage, need to set back
                DeleteEntry();
            else 
                await Navigation.PopAsync();
        }
        /// <summary>
        /// Only marks the request. The write follows in OnDisappearing once PopAsync removes the
        /// page.
        /// </summary>
        protected async void OnSave(object sender, EventArgs e)
        {
            saveClicked = true;
            await Navigation.PopAsync();
        }
        protected void Save()
        {
            if (existingCharge == null)
            {   // add a new charge/discharge log
                // Logging an IR reading together with a charge writes two entries with the same
                // date: first an IR test entry, then the charge entry. existingCharge ends up as
                // the charge entry.
                if (!logIRTest && logIR.IsToggled)
                    SaveNewCharge(true);  // log where IR & date are correct
                SaveNewCharge(logIRTest);
            }
            else
            {   // change or continue existing entry
                SaveExistingCharge();
            }

            Data.options.mAhPerPack = mahPerPack.IsToggled;
            Data.SaveOptions();
        }
        protected async void OnDelete(object sender, EventArgs e)
        {
            if (await DisplayAlert(Data.Translate("Delete"), Data.Translate("AreYouSure"), Data.Translate("Yes"), Data.Translate("No")))
                DeleteEntry();
        }
        /// <summary>
        /// Shows the entered mAh as a percentage of capacity next to the label. Text that is not a
        /// number counts as 0.
        /// </summary>
        protected void OnMAHChanged(object sender, EventArgs e)
        {   // update the label
            int mAhVal = 0;
            try
            {
                mAhVal = Convert.ToInt32(mAH.Text);
            }
            catch (Exception)
            {
            }

            int percentCap = 0;
            if (totalMah > 0)
            {
                // A per-pack value on parallel packs is scaled up by the count. With two 2200 mAh
                // packs (total 4400) and 1100 entered: 100*2*1100/4400 = 50%. The integer division
                // drops any fraction.
                if (mahPerPack.IsToggled && !inSeries)
                    percentCap = (100 * batteries.Count * mAhVal) / totalMah;
                else
                    percentCap = (100 * mAhVal) / totalMah;
            }
            if (mahPerPack.IsToggled)
                lblmAH.Text = Data.Translate("PerPackmAh") + ": (" + percentCap.ToString() + "%)";
            else
                lblmAH.Text = Data.Translate("TotalmAh") + ": (" + percentCap.ToString() + "%)";
        }
        protected void OnMAHPerPack(object sender, EventArgs e)
        {   // trigger the calc change
            OnMAHChanged(sender, e);
        }
        #endregion

        #region Save
        /// <summary>
        /// Removes the entry with existingCharge's ID and then rebuilds each named pack's last IR
        /// or last charge from the remaining entries. Because it pops the page, OnDisappearing runs
        /// next.
        /// </summary>
        protected async void DeleteEntry()
        {
            cancelClicked = true;   // prevent saves
            List<Charge> charges = Data.GetCharges();
            // Only the first entry with a matching ID is removed.
            for (int i = 0; i < charges.Count; ++i)
                if (charges[i].ID == existingCharge.ID)
                {
                    charges.RemoveAt(i);
                    break;
                }
            Data.SaveCharges(charges);

            foreach (string bName in existingCharge.Batteries)  // every pack the entry covered
            {
                if (existingCharge.State == Battery.chargeState.IRTest)
                    UpdateLastIRTest(bName, charges);
                else
                    UpdateLastCharge(bName, charges, (existingCharge.State == Battery.chargeState.Full));
            }
            await Navigation.PopAsync();
        }
        /// <summary>
        /// Sets the pack's LastIR and IRTestDate from its latest remaining IR test entry in
        /// charges. If there is none, it resets them to 0 and 1900-01-01. The battery list is saved
        /// even when no pack has that name.
        /// </summary>
        protected void UpdateLastIRTest(string batName, List<Charge> charges)
        {
            List<Battery> batts = Data.GetBatteries();
            IEnumerable<Battery> bat = batts.Where((b) => { return b.Name == batName; });
            if (bat.Count() > 0)
            {
                IEnumerable<Charge> lastIR = charges.Where((c) => { return (c.State == Battery.chargeState.IRTest && c.Batteries.Contains(bat.ElementAt(0).Name)); });
                if (lastIR.Count() > 0)
                {
                    // Sorts ascending by Date and then reverses, so element 0 is the newest test.
                    lastIR = lastIR.OrderBy((c) =>
                                { return c.Date; });
                    lastIR = lastIR.Reverse();
                    bat.ElementAt(0).LastIR = lastIR.ElementAt(0).IR;
                    bat.ElementAt(0).IRTestDate = lastIR.ElementAt(0).Date;
                }
                else
                {
                    bat.ElementAt(0).LastIR = 0;
                    bat.ElementAt(0).IRTestDate = new DateTime(1900, 1, 1);
                }
            }
            Data.SaveBatteries(batts);
        }
        /// <summary>
        /// Sets DateLastCharged to the date of the newest remaining Full entry for this pack, or
        /// 1900-01-01 if none remain. ChargeState itself is not changed here.
        /// </summary>
        protected void UpdateLastCharge(string batName, List<Charge> charges, bool removedFull)
        {

            List<Battery> batts = Data.GetBatteries();
            IEnumerable<Battery> bat = batts.Where((b) => { return b.Name == batName; });
            if (bat.Count() > 0)
            {
                var fullCharge = charges.Where((c) => { return c.State == Battery.chargeState.Full && c.Batteries.Contains(batName); }).OrderByDescending((c) => { return c.Date; });
                if (fullCharge.Count() > 0)
                {
                    bat.ElementAt(0).DateLastCharged = fullCharge.ElementAt(0).Date;
                }
                else
                {
                    bat.ElementAt(0).DateLastCharged = new DateTime(1900, 1, 1);
                }
                // A deleted Full entry had added one to ChargeCount when it was saved, so one is
                // taken off again.
                if (removedFull)
                    bat.ElementAt(0).ChargeCount--;
            }
            Data.SaveBatteries(batts);
        }
        /// <summary>
        /// _logIRTest chooses an IR test entry or a charge entry. Save may call this twice for one
        /// page, once for each kind.
        /// </summary>
        private void SaveNewCharge(bool _logIRTest)
        {   // may need to update battery's chargecount
            List<Charge> charges = Data.GetCharges();
            Charge chrg = new Charge();
            // date.Date is midnight, so adding the TimeOfDay gives the full timestamp.
            if (Data.options.LogTime)  // combine the date & time
                chrg.Date = date.Date + time.Time;
            else
                chrg.Date = date.Date;
            chrg.Details = Notes.Text;
            chrg.cellIRs = null;
            chrg.InSeries = inSeries;
            if (_logIRTest)
            {   // batteries rest & IR check
                chrg.State = Battery.chargeState.IRTest;
                chrg.IR = GetIR();
                // Cell IRs are stored only when the cell switch is on. Otherwise cellIRs stays
                // null, and an edit then rebuilds no cell boxes.
                if (CellIRs.IsToggled)
                    chrg.cellIRs = GetCellIRs();
            }
            else
            {   // charge - discharge
                try
                {
                    // If the text is not a number, mAH is left as it is and the entry is still
                    // saved.
                    chrg.mAH = Convert.ToInt32(mAH.Text);
                    if (mahPerPack.IsToggled && !inSeries)
                        chrg.mAH *= batteries.Count;
                }
                catch (Exception)
                {
                }
                // Storage takes priority over the charge or discharge direction.
                if (Storage.IsToggled)
                    chrg.State = Battery.chargeState.Storage;
                else if (charge)
                    chrg.State = Battery.chargeState.Full;
                else
                    chrg.State = Battery.chargeState.Empty;
            }
            var chrgNames = batteries.Select((b) => { return b.Name; });
            chrg.Batteries = chrgNames.ToList();
            charges.Add(chrg);
            // From here on the page refers to the saved entry, so a later cancel on this page can
            // delete it.
            existingCharge = chrg;
            Data.SaveCharges(charges);

            // now update the battery's state & ChargeCount
            List<Battery> batts = Data.GetBatteries();
            // The saved entry is expected to end the current selection, so every pack is
            // deselected.
            foreach (Battery b in batts)
                b.Selected = false;

            foreach (var bName in chrgNames)
            {
                for (int i = 0; i < batts.Count; ++i)
                {
                    if (batts[i].Name == bName)
                    {
                        if (_logIRTest)
                        {
                            // An IR entry logged with an older date does not replace a newer
                            // reading.
                            if (chrg.Date >= batts[i].IRTestDate)  // only set LastIR if more recent
                            {   // can't just overwrite LastIR as logging entries later
                                batts[i].LastIR = chrg.IR;
                                batts[i].IRTestDate = chrg.Date;
                            }
                        }
                        else
                        {
                            if (chrg.State == Battery.chargeState.Full)
                            {
                                // Only a Full charge counts as a charge cycle and sets
                                // DateLastCharged. Storage and Empty entries only change
                                // ChargeState.
                                batts[i].ChargeCount++;
                                batts[i].DateLastCharged = chrg.Date;
                                if (batts[i].RxPack || batts[i].TxPack)
                                    batts[i].RxFlightCount = 0;  //reset as recharging
                            }
                            // ChargeState is set whatever the entry's date, unlike the IR check
                            // above.
                            batts[i].ChargeState = chrg.State;
                        }
                    }
                }
            }
            Data.SaveBatteries(batts);
        }
        /// <summary>
        /// A typed value is used first. If the IR box is empty, the cell readings are added up.
        /// Text that cannot be parsed becomes 0.
        /// </summary>
        private double GetIR()
        {   // get the IR from the control or add all the cells for the total
            double ir = 0;
            if (!String.IsNullOrEmpty(IR.Text))
            {
                ir = Util.ParseDouble(IR.Text, 0);
            }
            else
            {
                var cellIRs = GetCellIRs();
                foreach (var IRVal in cellIRs)
                    ir += IRVal;
            }
            return ir;
        }
        /// <summary>
        /// Writes the edited fields into the stored entry that has existingCharge's ID, then
        /// updates the batteries.
        /// </summary>
        private void SaveExistingCharge()
        {
            List<Charge> charges = Data.GetCharges();
            IEnumerable<Charge> editCharges = charges.Where((c) => { return (c.ID == existingCharge.ID); });
            foreach (Charge chrg in editCharges)
            {
                if (Data.options.LogTime)  // combine the date & time
                    chrg.Date = date.Date + time.Time;
                else
                    chrg.Date = date.Date;
                chrg.Details = Notes.Text;
                if (logIRTest)
                {   // batteries rest & IR check
                    // Cell values are re-read only for entries that already stored them. Only
                    // those entries have a cell grid, because CellCount came from the stored
                    // count.
                    if (chrg.cellIRs != null)
                        chrg.cellIRs = GetCellIRs();
                    if (!String.IsNullOrEmpty(IR.Text))
                    {
                        // A decimal comma is turned into a point before parsing, and the field
                        // shows the changed text.
                        IR.Text = IR.Text.Replace(',', '.');
                        chrg.IR = GetIR();
                    }
                    else if (chrg.cellIRs != null)
                    {   // get the IR from the cells
                        // With no typed IR, the total is the sum of the stored cell values.
                        chrg.IR = 0;
                        foreach (var IRVal in chrg.cellIRs)
                            chrg.IR += IRVal;
                    }
                    if (existingCharge.Batteries.Count > 0)  // can't be zero but just in case
                        UpdateLastIRTest(existingCharge.Batteries[0], charges);
                }
                else
                {   // charge - discharge
                    try
                    {
                        chrg.mAH = Convert.ToInt32(mAH.Text);
                        if (mahPerPack.IsToggled && !inSeries)
                            chrg.mAH *= batteries.Count;
                    }
                    catch (Exception)
                    {
                    }
                    if (Storage.IsToggled)
                    {
                        chrg.State = Battery.chargeState.Storage;
                    }
                    else if (charge)
                    {
                        chrg.State = Battery.chargeState.Full;
                    }
                    else
                    {
                        chrg.State = Battery.chargeState.Empty;
                    }
                }
            }
            Data.SaveCharges(charges);

            // update the battery's state if it's the most recent
            if (!logIRTest)
            {
                List<Battery> batts = Data.GetBatteries();
                foreach (string bName in existingCharge.Batteries)
                {
                    // A pack's state is changed only when this entry is the last entry in the list
                    // that names that pack. This uses list position, not a comparison of Dates.
                    editCharges = charges.Where((c) => { return c.Batteries.Contains(bName); });
                    if (editCharges.Count() > 0 && editCharges.ElementAt(editCharges.Count() - 1) == existingCharge)
                    {
                        var batt = batts.Where((b) => { return (b.Name == bName); });
                        batt.ElementAt(0).ChargeState = existingCharge.State;  // only update if it fits timelinewise
                    }
                }
                // IR edits skip this block because UpdateLastIRTest has already saved the
                // batteries.
                Data.SaveBatteries(batts);
            }

        }
        #endregion

        #region Form Operations
        protected void OnStorageToggle(object sender, EventArgs e)
        {
            UpdateVoltage();
        }
        /// <summary>
        /// Shows the target pack voltage for a new log, taken from the first pack's chemistry. Two
        /// 3S LiPo packs charged in series give 4.2 × 6 = 25.20V. In parallel they give 4.2 × 3 =
        /// 12.60V.
        /// </summary>
        protected void UpdateVoltage()
        {
            if (existingCharge != null || batteries.Count == 0)
            {
                Voltage.IsVisible = false;
                return;
            }

            double voltsPerCell = 0;
            if (Storage.IsToggled)
            {
                // Only the lithium chemistries listed have a storage voltage. Any other chemistry
                // leaves 0 and shows N/A.
                switch (batteries[0].Chemistry)
                {
                    case Battery.chemistry.LiPo:
                    case Battery.chemistry.LiPoHV:
                    case Battery.chemistry.LiIon:
                        voltsPerCell = 3.85;
                        break;
                }
            }
            else if (charge)
            {
                switch (batteries[0].Chemistry)
                {
                    case Battery.chemistry.LiPo:
                        voltsPerCell = 4.2;
                        break;
                    case Battery.chemistry.LiPoHV:
                        voltsPerCell = 4.35;
                        break;
                    case Battery.chemistry.LiIon:
                        voltsPerCell = 4.1;
                        break;
                    case Battery.chemistry.LiFe:
                        voltsPerCell = 3.6;
                        break;
                }
            }
            else
            {
                switch (batteries[0].Chemistry)
                {
                    case Battery.chemistry.LiPo:
                    case Battery.chemistry.LiPoHV:
                    case Battery.chemistry.LiIon:
                        voltsPerCell = 3.0;
                        break;
                    case Battery.chemistry.LiFe:
                        voltsPerCell = 2.8;
                        break;
                }
            }
            Voltage.Text = Data.Translate("TargetVoltage") + ": ";
            if (voltsPerCell == 0)
            {
                Voltage.Text += "N/A";
                return;
            }
            // Series packs use the summed CellCount. Parallel packs use the first pack's own cell
            // count, because their voltage does not add up.
            Voltage.Text += (voltsPerCell * (inSeries ? CellCount : batteries[0].CellCount)).ToString("N2") + "V (" 
                                     + voltsPerCell.ToString("N2") + "V " + Data.Translate("PerCell") + ")";
        }
        /// <summary>
        /// IR fields appear for an IR test or when logIR is on. Cell IR boxes appear only for new
        /// entries, because an edit cannot change whether cell values exist.
        /// </summary>
        protected void SetupControls(bool IRTest)
        {
            lblmAH.IsVisible = !IRTest;
            mAH.IsVisible = !IRTest;
            lblStorage.IsVisible = !IRTest;
            Storage.IsVisible = !IRTest;
            Voltage.IsVisible = (!IRTest && existingCharge == null);

            lblIR.IsVisible = (IRTest || logIR.IsToggled);
            IR.IsVisible = (IRTest || logIR.IsToggled);
            lblCellIRs.IsVisible = ((IRTest || logIR.IsToggled) && existingCharge == null);
            CellIRs.IsVisible = ((IRTest || logIR.IsToggled) && existingCharge == null);
        }
        protected void OnLogIRToggle(Object sender, EventArgs e)
        {
            // Turning the cell switch off here makes OnCellsToggle clear any cell grid and check
            // Save again.
            CellIRs.IsToggled = false;  // turn off CellIR when this switch toggled
            SetupControls(logIRTest);
            OnCellsToggle(sender, e);
        }
        /// <summary>
        /// Builds a two-column grid of numeric entries, one for each cell, in place of any earlier
        /// grid, or clears it when the switch is off. Cell c goes to column c % 2, row c / 2: with
        /// 6 cells, cell index 5 sits in column 1, row 2.
        /// </summary>
        protected void OnCellsToggle(Object sender, EventArgs e)
        {
            if (CellIRs.IsToggled)
            {
                // show entry fields for Cell IR
                Grid g = new Grid()
                {
                    ColumnDefinitions = {
                        new ColumnDefinition {Width = GridLength.Star},
                        new ColumnDefinition {Width = GridLength.Star},
                }
                };
                for (int r = 0; r < CellCount / 2; r++)
                {
                    g.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                }

                for (int c = 0; c < CellCount; c++)
                {
                    int col = c % 2;
                    int row = c / 2;
                    // Children are added in cell order. GetCellIRs, SetCellIRs and OnChanged index
                    // g.Children[c] by cell number, so this order must not change.
                    g.Children.Add(new DoneEntry()
                    {
                        Placeholder = Data.Translate("Cell") + " " + (c + 1).ToString(),
                        Keyboard = Keyboard.Numeric,
                        StyleId = c.ToString(),
                        Style = (Style)(Application.Current.Resources["EntryStyle"])
                    }, col, row);
                }

                foreach (View v in g.Children)
                {
                    ((Entry)v).TextChanged += CellIREntry_TextChanged;
                }
                CellLayout.Children.Clear();
                CellLayout.Children.Add(g);
            }
            else
            {
                CellLayout.Children.Clear();
            }
            OnChanged(sender, e);
        }
        /// <summary>
        /// Each cell edit checks Save again and replaces the IR box with the sum of the cells,
        /// which overwrites any IR typed by hand.
        /// </summary>
        private void CellIREntry_TextChanged(Object sender, TextChangedEventArgs e)
        {
            OnChanged(sender, e);

            var cellIRs = GetCellIRs();
            double chargeIR = 0;
            foreach (var IRVal in cellIRs)
                chargeIR += IRVal;
            IR.Text = chargeIR.ToString();
        }
        /// <summary>
        /// Reads the first CellCount entries of the grid in cell order. A blank entry gives 0. This
        /// needs the grid built by OnCellsToggle to be in CellLayout.
        /// </summary>
        protected List<double> GetCellIRs()
        {
            List<double> cir = new List<double>();
            Grid g = ((Grid)CellLayout.Children[0]);
            for (int c = 0; c < CellCount; c++)
            {
                Entry MyEntry = (Entry)g.Children[c];
                double val = 0;
                if (!String.IsNullOrEmpty(MyEntry.Text))
                {
                    val = Util.ParseDouble(MyEntry.Text, 0);
                }
                cir.Add(val);
            }
            return cir;
        }
        /// <summary>
        /// IRs must hold at least CellCount values. When editing, CellCount was taken from this
        /// list's own count.
        /// </summary>
        protected void SetCellIRs(List<double> IRs)
        {
            if (IRs == null) return;

            Grid g = ((Grid)CellLayout.Children[0]);
            for (int c = 0; c < CellCount; c++)
            {
                Entry MyEntry = (Entry)g.Children[c];
                MyEntry.Text = IRs[c].ToString();
            }
        }

        /// <summary>
        /// Save is enabled only when the IR values needed are present. With cell IRs on, every cell
        /// must be filled. Otherwise an IR test or a logged IR needs the IR box filled. A plain
        /// charge log always passes.
        /// </summary>
        protected void OnChanged(Object sender, EventArgs e)
        {
            bool good = true;
            if (CellIRs.IsToggled)
            {
                Grid g = ((Grid)CellLayout.Children[0]);
                for (int c = 0; c < CellCount; c++)
                {
                    Entry MyEntry = (Entry)g.Children[c];
                    if (String.IsNullOrEmpty(MyEntry.Text))
                        good = false;
                }
            }
            else if ((logIRTest || logIR.IsToggled) && String.IsNullOrEmpty(IR.Text))
                good = false;

            saveButton.IsEnabled = good;
        }
        #endregion
    }
}
