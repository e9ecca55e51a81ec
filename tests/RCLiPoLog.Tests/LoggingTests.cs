/*
 * Drives the app through text commands sent to a Screen and checks both the page text it returns
 * and the records saved in Data after each logging job. Every test calls Start, which seeds the
 * same models, packs, pilot, site and styles, so each one begins from the same data. Open, Bat and
 * Mdl are helpers that reach a model's page or read one saved record back by name. Commands are
 * aimed with N, which finds the index of the line holding a given text, so tests follow labels
 * rather than fixed positions. Every test ends by checking that the screen reported no errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AndroidDevice;
using Xunit;
using static RCLiPoLog.Tests.TestPhone;

namespace RCLiPoLog.Tests
{
    /// <summary>
    /// Logging flights, crashes, repairs, retirements, charges and IR tests on the screen. Each test starts from
    /// records saved as a restore would save them: an electric 3S model, a fuel model, a pilot, a site, two styles
    /// and five packs (A, B: 3S LiPo full; C: 4S LiPo empty; D: 3S LiFe full; E: 3S LiPo empty).
    /// </summary>
    public class LoggingTests
    {
        /// <summary>
        /// Seeding happens after TestPhone.Start returns. Pack gives every pack 2200 mAh, and the
        /// mAh, percent and voltage figures checked below are worked from that capacity.
        /// </summary>
        static Screen Start()
        {
            var screen = TestPhone.Start();
            // Cub's 6-minute FlightDuration is the total time expected after a flight logged with
            // no duration typed. Nitro's FuelUsage of 200 is shown as a 0.200L tank on its flight
            // page.
            Data.SaveModels(new List<Model>
            {
                new Model { Name = "Cub", CellsPerPack = 3, MaxCellsPerPack = 3, minMAH = 1000, maxMAH = 3000, FlightDuration = TimeSpan.FromMinutes(6) },
                new Model { Name = "Nitro", Power = Model.power.Nitro, FuelUsage = 200 },
            });
            Battery Pack(string name, int cells, Battery.chargeState state, Battery.chemistry chem = Battery.chemistry.LiPo) =>
                new Battery { Name = name, Capacity = 2200, CellCount = cells, ChargeState = state, Chemistry = chem };
            Data.SaveBatteries(new List<Battery>
            {
                Pack("A", 3, Battery.chargeState.Full), Pack("B", 3, Battery.chargeState.Full), Pack("C", 4, Battery.chargeState.Empty),
                Pack("D", 3, Battery.chargeState.Full, Battery.chemistry.LiFe), Pack("E", 3, Battery.chargeState.Empty),
            });
            Data.SavePilots(new List<Pilot> { new Pilot { ID = 1, FirstName = "Ann" } });
            Data.SaveLocations(new List<Location> { new Location { Name = "Field" } });
            // The styles go straight into Data.options rather than through a Save call; they fill
            // the flight page's style picker.
            Data.options.Styles.Add(new FlightStyle("Sport"));
            Data.options.Styles.Add(new FlightStyle("3D"));
            return screen;
        }



        /// <summary>
        /// Single throws when no record, or more than one, has the name, so a missing or duplicated
        /// pack fails the test there.
        /// </summary>
        static Battery Bat(string name) => Data.GetBatteries().Single(b => b.Name == name);
        static Model Mdl(string name) => Data.GetModels().Single(m => m.Name == name);

        /// <summary>Opens the Models tab, the named model's details and, with button, one of its buttons.</summary>
        static string Open(Screen s, string model, string button = null)
        {
            // The trailing " |" in the row text keeps a name from matching a longer name that
            // starts with it.
            var page = s.Run("tap " + N(s.Run("tab 2"), "- " + model + " |"));
            // With no button given, the model's details page is returned as it is.
            return button == null ? page : s.Run("tap " + N(page, "Button: " + button));
        }

        [Fact]
        public void LogAFlightThenEditAndDeleteIt()
        {
            var s = Start();
            var page = Open(s, "Cub", "Flight");
            // Save starts disabled on a fresh flight page and is enabled by the picks below.
            Assert.Contains("Button: Save (disabled)", page);
            page = Pick(s, page, "Flight styles", "Sport");
            page = Pick(s, page, "Unknown location", "Field");
            page = Pick(s, page, "Flight 1: select pack", "A");
            // N gives the label's index, and the value is typed into the index just after it.
            page = s.Run($"type {int.Parse(N(page, "Label: Temperature")) + 1} 18");
            page = s.Run($"type {int.Parse(N(page, "Label: Wind speed")) + 1} 12");
            page = s.Run($"type {int.Parse(N(page, "Label: % remaining")) + 1} 40");
            // 40% left of a 2200 mAh pack means 60% was used, so the mAh entry reads 2200 × 0.6 =
            // 1320. The same figure is saved on the charge record checked below.
            Assert.Contains("Entry: 1320", page);
            page = s.Run($"type {N(page, "Editor:")} calm");
            page = s.Run("tap " + N(page, "Button: Save"));

            // The \n after the count keeps "1" from also matching "10" or more.
            Assert.Matches(@"Label: Flights\n\[\d+\] Label: 1\n", page);
            Assert.Matches(@"Label: Total flight time\n\[\d+\] Label: 00:06:00", page);
            var f = Data.GetFlights().Single();
            Assert.Equal(("Cub", 1, "Sport", "Field", 18.0, 12.0, "calm"), (f.ModelName, f.PilotID, f.Style, f.LocationName, f.TemperatureC, f.WindSpeedKPH, f.Details));
            Assert.Equal(new[] { "A" }, f.Batteries);
            // Flying a full pack leaves it Empty and logs exactly one charge record, marked Empty,
            // that carries the mAh and the flown model.
            Assert.Equal(Battery.chargeState.Empty, Bat("A").ChargeState);
            var used = Data.GetCharges().Single();
            Assert.Equal((Battery.chargeState.Empty, 1320, "Cub"), (used.State, used.mAH, used.FlownModel));

            // Edit from the model's log: 9 minutes instead of 6.
            s.Run("tap " + N(page, "Button: Log"));
            page = s.Run("tab 3");
            Assert.Contains("@ Field | Cub (A)", page);
            page = s.Run("tap " + N(page, "Cub (A)"));
            // 9 replaces the 6 minutes, and the model's total time follows the edited flight.
            page = s.Run($"type {int.Parse(N(page, "Label: Duration")) + 1} 9");
            Data.GenerateNFCActiveString();                     // tagging bought, so the tag reaches the flight page
            s.Run("nfc 04A1");
            s.Run("tap " + N(page, "Button: Save"));
            page = s.Run("back");
            Assert.Matches(@"Label: Total flight time\n\[\d+\] Label: 00:09:00", page);
            Assert.Equal(TimeSpan.FromMinutes(9), Data.GetFlights().Single().Duration);

            // Delete it: the model's count and time go back to zero.
            s.Run("tap " + N(page, "Button: Log"));
            page = s.Run("tab 3");
            page = s.Run("tap " + N(page, "Cub (A)"));
            // Delete asks for confirmation first. Nothing is removed until "answer Yes".
            Assert.Contains("alert: Delete | Are you sure?", s.Run("tap " + N(page, "Button: Delete")));
            s.Run("answer Yes");
            page = s.Run("back");
            Assert.Matches(@"Label: Flights\n\[\d+\] Label: 0\n", page);
            Assert.Empty(Data.GetFlights());
            // Removing the only flight takes the model's count and total time back to zero.
            Assert.Equal((0, TimeSpan.Zero), (Mdl("Cub").FlightCount, Mdl("Cub").TotalFlightTime));
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void ChargeAndFlyOffersEmptyPacksAndCountsACycle_FlyToStorageLeavesStorage_FuelModelLogsFuel()
        {
            var s = Start();
            var page = Open(s, "Cub", "Flight");
            // E is empty, so it is not offered by default. The regex looks for " E|" or " E)"
            // after a digit on the pack picker's line.
            Assert.DoesNotMatch(@"\d E[|)]", page.Split('\n').First(l => l.Contains("Flight 1: select pack")));
            // With charge-and-fly on, empty packs can be picked.
            page = s.Run($"toggle {int.Parse(N(page, "Label: Charged and flown in")) + 1}");
            page = Pick(s, page, "Flight 1: select pack", "E");
            page = s.Run($"toggle {int.Parse(N(page, "Label: Flown down to storage")) + 1}");
            s.Run("tap " + N(page, "Button: Save"));
            // E ends at Storage, not Empty, because of the storage toggle, and the charge before
            // the flight adds one cycle.
            Assert.Equal((Battery.chargeState.Storage, 1), (Bat("E").ChargeState, Bat("E").ChargeCount));
            var charge = Data.GetCharges().Single();
            // Only one charge record is made: the charge itself, marked Full, with details naming
            // the model.
            Assert.Equal((Battery.chargeState.Full, "Charged and flown in Cub"), (charge.State, charge.Details));
            Assert.Equal(new[] { "E" }, charge.Batteries);
            // Charge-and-fly off: a group whose member E is not full leaves E's last charge date as it was.
            Data.SaveBatteries(Data.GetBatteries().Append(new Battery { Name = "G", Capacity = 2200, CellCount = 3, ChargeState = Battery.chargeState.Full, SubBatteries = new List<string> { "E" } }).ToList());
            Bat("E").DateLastCharged = new DateTime(2020, 1, 1);
            s.Run("tap t1");
            s.Run("tap " + N(Pick(s, Open(s, "Cub", "Flight"), "Flight 1: select pack", "G"), "Button: Save"));
            // E still goes Empty after the flight, but its last charge date is unchanged.
            Assert.Equal((new DateTime(2020, 1, 1), Battery.chargeState.Empty), (Bat("E").DateLastCharged, Bat("E").ChargeState));

            s.Run("tap t1");
            // A Nitro model has no pack pickers. Its fuel picker is worked from the model's 200 mL
            // usage.
            page = Open(s, "Nitro", "Flight");
            Assert.DoesNotContain("Select packs", page);
            Assert.Contains("Fuel used (0.200L of the tank)", page);
            // 50% of the 200 mL tank is 100 mL. It is shown as 0.100L in the model's total and
            // stored as FuelUsed 100.
            page = Pick(s, page, "select fuel used", "50%");
            page = s.Run("tap " + N(page, "Button: Save"));
            Assert.Matches(@"Label: Total fuel used\n\[\d+\] Label: 0.100L", page);
            var f = Data.GetFlights().Last();
            Assert.Equal((100, Model.power.Nitro, 0), (f.FuelUsed, f.FuelType, f.Batteries.Count));
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void ATwoPackModelRefusesOnePackTwiceAndLogsMahAgainstBothPacksInParallel()
        {
            var s = Start();
            Data.SaveModels(new List<Model> { new Model { Name = "Twin", CellsPerPack = 3, PackCount = 2, PackConfiguration = Model.packsConfig.Parallel } });
            var page = Open(s, "Twin", "Flight");
            // The second pack picker is taken to sit one index after the first.
            var (first, second) = (N(page, "Flight 1: select pack"), (int.Parse(N(page, "Flight 1: select pack")) + 1).ToString());
            s.Run($"pick {first} 0");
            page = s.Run($"pick {second} 0");
            // Both pickers set to option 0 pick the same pack, so Save shows an alert instead of
            // saving.
            Assert.Contains("alert: Packs | The same pack is selected more than once.", s.Run("tap " + N(page, "Button: Save")));
            s.Run("answer OK");
            page = s.Run($"pick {second} 1");
            // Two 2200 mAh packs in parallel hold 4400 mAh. 3300 used is 75%, which leaves 25%.
            page = s.Run($"type {int.Parse(N(page, "Label: mAh used")) + 1} 3300");
            Assert.Contains("Entry: 25", page);
            // A second flight with two packs of its own: the percent is still that of one flight's packs.
            page = Pick(s, page, "Flights =", "2");
            s.Run($"pick {N(page, "Flight 2: select pack")} 0");
            // The percent stays 25: the 3300 mAh is still set against one flight's 4400, not both
            // flights' 8800.
            Assert.Contains("Entry: 25", page = s.Run($"pick {int.Parse(N(page, "Flight 2: select pack")) + 1} 1"));
            // Going back to one flight before saving means only one flight, holding two packs, is
            // stored.
            page = Pick(s, page, "Flights =", "1");
            s.Run("tap " + N(page, "Button: Save"));
            Assert.Equal(2, Data.GetFlights().Single().Batteries.Count);
            // The parallel configuration is saved on the charge as InSeries false, with the full
            // 3300 mAh.
            Assert.Equal((3300, false), (Data.GetCharges().Single().mAH, Data.GetCharges().Single().InSeries));
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void CrashRepairAndRetireAModelAndABattery()
        {
            var s = Start();
            var page = Open(s, "Cub", "Flight");
            page = Pick(s, page, "Flight 1: select pack", "A");
            // "Crash: pilot error" is stored as CrashType.DumbThumb with reason Crash, and the
            // model's state becomes Crashed.
            page = Pick(s, page, "Good flight", "Crash: pilot error");
            page = s.Run("tap " + N(page, "Button: Save"));
            Assert.Matches(@"Label: Condition\n\[\d+\] Label: Crashed", page);
            Assert.Equal((Model.state.Crashed, 1), (Mdl("Cub").State, Mdl("Cub").CrashCount));
            Assert.Equal((Flight.LogReason.Crash, Flight.CrashType.DumbThumb), (Data.GetFlights()[0].Reason, Data.GetFlights()[0].CrashReason));
            // The crash moved to another day moves the model's last crash date with it.
            s.Run("tap " + N(page, "Button: Log"));
            page = s.Run("tap " + N(s.Run("tab 3"), "Cub (A)"));
            // Moving the crash flight's date also moves both the model's last flight date and its
            // last crash date.
            s.Run($"date {N(page, "DatePicker")} 2026-01-10");
            s.Run("tap " + N(page, "Button: Save"));
            page = s.Run("back");
            Assert.Equal((new DateTime(2026, 1, 10), new DateTime(2026, 1, 10)), (Mdl("Cub").LastFlightDate.Date, Mdl("Cub").LastCrashDate.Date));

            page = s.Run("tap " + N(page, "Button: Repair"));
            page = s.Run($"type {N(page, "Editor:")} new prop");
            // "12.50" is stored as RepairCost 12.5.
            page = s.Run($"type {N(page, "Entry:")} 12.50");
            page = s.Run("tap " + N(page, "Button: Save"));
            Assert.Matches(@"Label: Condition\n\[\d+\] Label: Working", page);
            Assert.Contains("Button: Maintenance", page);
            // The repair is the second log entry, after the crash, at index 1.
            var repair = Data.GetFlights()[1];
            Assert.Equal((Flight.LogReason.Repaired, "new prop", 12.5), (repair.Reason, repair.Details, repair.RepairCost));

            Assert.Contains("alert: Retire this model", s.Run("tap " + N(page, "Button: Retire")));
            page = s.Run("answer Yes");
            Assert.Matches(@"Label: Condition\n\[\d+\] Label: Retired", page);
            Assert.Equal(Model.state.Retired, Mdl("Cub").State);
            // Retire on a model that is already retired brings it back to Working after
            // confirmation.
            s.Run("tap " + N(page, "Button: Retire"));
            s.Run("answer Yes");
            Assert.Equal(Model.state.Working, Mdl("Cub").State);

            s.Run("tap t1");
            page = s.Run("tap " + N(s.Run("tab 3"), "| B |"));
            Assert.Contains("alert: Retire this battery", s.Run("tap " + N(page, "Button: Retire")));
            page = s.Run("answer Yes");
            // Retiring a pack keeps its charge state, which the label still shows as Full.
            Assert.Contains("Label: Retired: Full.", page);
            Assert.True(Bat("B").Retired);
            // On a retired pack the same button asks to bring it back, and "Yes" clears Retired.
            Assert.Contains("alert: Bring this battery back into service", s.Run("tap " + N(page, "Button: Retire")));
            s.Run("answer Yes");
            Assert.False(Bat("B").Retired);
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void ChargeDischargeStorageAndIRTestLogEntriesAndSetThePacks()
        {
            var s = Start();
            // Select toggles each named pack's row on the Batteries tab, then taps the charge
            // button. The page that opens depends on the packs' state and count.
            string Select(params string[] packs)
            {
                var page = s.Run("tab 3");
                foreach (var p in packs) page = s.Run("toggle " + N(page, "| " + p + " |"));
                return s.Run("tap " + N(page, "Button: (Charge)"));
            }
            // Charge the empty E: full, one more cycle.
            var page = Select("E");
            // Picking the empty E opens a charge page.
            Assert.Contains("Label: Charge pack", page);
            page = s.Run($"type {N(page, "Entry:")} 1800");
            s.Run("tap " + N(page, "Button: Save"));
            // Charging makes E Full and counts one cycle.
            Assert.Equal((Battery.chargeState.Full, 1), (Bat("E").ChargeState, Bat("E").ChargeCount));
            // Discharge the full A with the storage switch turned off: empty.
            page = Select("A");
            Assert.Contains("Label: Discharge pack", page);
            // With the storage switch off, discharging takes A to Empty instead of Storage.
            page = s.Run($"toggle {int.Parse(N(page, "Label: Storage charge")) + 1}");
            s.Run("tap " + N(page, "Button: Save"));
            Assert.Equal(Battery.chargeState.Empty, Bat("A").ChargeState);
            // Two full packs in parallel, storage switch left on: both to storage.
            page = Select("B", "E");
            Assert.Contains("Label: Discharge 2 LiPo packs in parallel", page);
            s.Run("tap " + N(page, "Button: Save"));
            Assert.Equal((Battery.chargeState.Storage, Battery.chargeState.Storage), (Bat("B").ChargeState, Bat("E").ChargeState));
            // The charge log holds the three records in order. Only the charge carries mAh. Both
            // discharges save 0.
            Assert.Equal(new[] { (Battery.chargeState.Full, 1800), (Battery.chargeState.Empty, 0), (Battery.chargeState.Storage, 0) },
                Data.GetCharges().Select(c => (c.State, c.mAH)));
            Assert.Equal(new[] { "B", "E" }, Data.GetCharges()[2].Batteries);
            // A stick pack of A and E in series: its target voltage is that of both packs, its percent and its mAh those of one pack, typed per pack or not.
            Data.SaveBatteries(Data.GetBatteries().Append(new Battery { Name = "S", Capacity = 2200, CellCount = 6, SubBatteries = new List<string> { "A", "E" } }).ToList());
            s.Run("tab 1");
            page = Select("S");
            Assert.Contains("Label: Charge 2 LiPo packs in series", page);
            // 6 cells × 4.20 V = 25.20 V as the target voltage.
            Assert.Contains("Label: Target voltage: 25.20V (4.20V per cell)", page);
            page = s.Run($"toggle {int.Parse(N(page, "Label: mAh per pack")) + 1}");
            page = s.Run($"type {N(page, "Entry:")} 1800");
            // 1800 of one pack's 2200 mAh is 81.8%, shown as 81%.
            Assert.Contains("(81%)", page);
            s.Run("tap " + N(page, "Button: Save"));
            Assert.Equal((true, 1800), (Data.GetCharges().Last().InSeries, Data.GetCharges().Last().mAH));
            // Deleted from the log, that charge comes off the cycles of both packs.
            Assert.Equal((1, 2), (Bat("A").ChargeCount, Bat("E").ChargeCount));
            page = s.Run("tap " + N(s.Run("tap " + N(s.Run("tab 3"), "| S |")), "Button: Log"));
            s.Run("tap " + N(s.Run("tap " + N(page, "In Series.")), "Button: Delete"));
            s.Run("answer Yes");
            // Deleting the series charge takes one cycle off each sub-pack: A goes from 1 to 0, E
            // from 2 to 1.
            Assert.Equal((0, 1), (Bat("A").ChargeCount, Bat("E").ChargeCount));
            s.Run("back");
            s.Run("back");
            // A stick pack whose packs are gone opens a charge page without a target voltage.
            Data.SaveBatteries(Data.GetBatteries().Append(new Battery { Name = "G", Capacity = 2200, CellCount = 6, SubBatteries = new List<string> { "X", "Y" } }).ToList());
            s.Run("tab 1");
            page = Select("G");
            Assert.Contains("== Charge ==", page);
            Assert.DoesNotContain("V per cell", page);
            s.Run("tap " + N(page, "Button: Cancel"));

            // IR test with one value a cell, from the battery's details.
            page = s.Run("tap " + N(s.Run("tab 3"), "| E |"));
            page = s.Run("tap " + N(page, "Button: IR test"));
            // Save stays disabled until IR values are entered.
            Assert.Contains("Button: Save (disabled)", page);
            // With "Store cell IRs" on, one entry per cell appears, and Save stays disabled until
            // they are filled.
            page = s.Run($"toggle {int.Parse(N(page, "Label: Store cell IRs")) + 1}");
            Assert.Contains("Button: Save (disabled)", page);
            foreach (var (cell, value) in new[] { ("Cell 1", "2.1"), ("Cell 2", "2.5"), ("Cell 3", "3") })
                page = s.Run($"type {N(page, "hint: " + cell)} {value}");
            page = s.Run("tap " + N(page, "Button: Save"));
            // The pack IR is the sum of the cell values: 2.1 + 2.5 + 3 = 7.6 mΩ. It is stored on
            // the record and as the pack's LastIR.
            Assert.Matches(@"Label: Last IR test\n\[\d+\] Label: 7.6mΩ", page);
            var ir = Data.GetCharges().Last();
            Assert.Equal((Battery.chargeState.IRTest, 7.6), (ir.State, ir.IR));
            Assert.Equal(new[] { 2.1, 2.5, 3.0 }, ir.cellIRs);
            Assert.Equal(7.6, Bat("E").LastIR);
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void ParallelChargingRefusesPacksOfOtherCellCountStateOrChemistry()
        {
            var s = Start();
            var page = s.Run("tab 3");
            // Toggle flips a selection, so the selection carries from one case to the next. C,E
            // differ in cells. Toggling A on and C off leaves A (full) with E (empty). Toggling D
            // on and E off leaves A with D, 3S full LiPo and LiFe.
            foreach (var (on, off, message) in new[]
            {
                ("C E", "", "must have the same cell count."),
                ("A", "C", "must be in the same charge state."),
                ("D", "E", "must have the same chemistry."),
            })
            {
                foreach (var p in (on + " " + off).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    page = s.Run("toggle " + N(page, "| " + p + " |"));
                Assert.Contains("alert: Parallel charge | Packs charged in parallel " + message, s.Run("tap " + N(page, "Button: (Charge)")));
                page = s.Run("answer OK");
                // After OK, the Batteries tab is still on top. No charge page opened.
                Assert.IsType<BatteriesTabPage>(s.Top);
            }
            // None of the refused selections logged a charge.
            Assert.Empty(Data.GetCharges());
            Assert.Empty(s.Errors);
        }
    }
}
