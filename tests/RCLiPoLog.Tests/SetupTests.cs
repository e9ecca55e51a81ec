/*
 * Runs each setup job on a fresh screen from TestPhone.Start. Pages are driven by control indices,
 * and the tests check both page text and stored records. Do chains commands and keeps only the
 * last page's text. Buy, AddModel, AddPack and PickPhotoThenCancel wrap sequences used more than
 * once. Several tests check that adding past a limit opens the unlock page until Buy sets
 * Data.Unlocked. Two tests restart with TestPhone.Start(false) to check that options and filters
 * are kept.
 */
using System;
using System.IO;
using System.Linq;
using AndroidDevice;
using Plugin.InAppBilling;
using Xunit;

namespace RCLiPoLog.Tests
{
    /// <summary>The setup jobs: models, batteries, pilots, transmitters, sites, flight styles, options, filters.</summary>
    public class SetupTests
    {
        /// <summary>Runs the commands in turn and returns the last screen.</summary>
        static string Do(Screen s, params string[] commands)
        {
            // With no commands given, null is returned.
            string text = null;
            foreach (var c in commands) text = s.Run(c);
            return text;
        }

        /// <summary>Buys the unlock on the open unlock page, the billing stand-in answering Purchased for this call only.</summary>
        static void Buy(Screen s)
        {
            // Buy only works with the unlock page already on top.
            Assert.Equal("UnlockHelpPage", s.Top.GetType().Name);
            // The product counts as owned only for this one tap. The finally removes it even if
            // the tap throws, so the owned set does not keep it.
            InAppBillingStandIn.Owned.Add(Data.productFreeUnlock);
            try { s.Run("tap 9"); }
            finally { InAppBillingStandIn.Owned.Remove(Data.productFreeUnlock); }
            // Data.Unlocked stays true after the product leaves the owned set.
            Assert.True(Data.Unlocked);
        }

        /// <summary>Adds a model of no power source on Setup > Models (the Models page must be open).</summary>
        static void AddModel(Screen s, int newButton, string name, int type = 0) =>
            Do(s, "tap " + newButton, "type 2 " + name, "pick 6 " + type, "pick 9 7", "tap 42");

        /// <summary>Adds a LiPo-like pack on Setup > Batteries (the Batteries page must be open).</summary>
        static void AddPack(Screen s, int newButton, string name, int chemistry, int mAh, int cellsIndex) =>
            Do(s, "tap " + newButton, "type 2 " + name, "pick 4 " + chemistry, "type 6 " + mAh, "pick 8 " + cellsIndex, "type 11 20", "tap 37");

        /// <summary>Opens the first row of the list, picks a photo there and presses Cancel.</summary>
        static void PickPhotoThenCancel(Screen s)
        {
            // The file only has to exist for the photo command. Its content is not an image.
            string picture = Path.Combine(TestPhone.DeviceDir, "p.png");
            File.WriteAllText(picture, "picture");
            var t = Do(s, "tap 2", "photo " + picture);
            t = Do(s, "tap " + TestPhone.N(t, "Pick photo"));
            // Cancel drops the picked photo. The callers check that PhotoPath stays empty.
            Do(s, "tap " + TestPhone.N(t, "Button: Cancel"));
        }

        [Fact]
        public void ModelsAreAddedEditedListedDeletedAndTheThirdNeedsTheUnlock()
        {
            var s = TestPhone.Start();
            // The numeric indices in commands follow each page's control layout. Adding or moving
            // a control shifts them.
            var t = Do(s, "tab 4", "tap 2", "tap 2", "pick 6 0", "pick 9 0");
            Assert.Contains("Button: Save (disabled)", t);   // no name yet
            t = Do(s, "type 2 Acro", "pick 11 0", "pick 13 3", "pick 15 2");
            Assert.Contains("Button: Save (disabled)", t);   // fewest cells above most cells
            // These picks are saved as 3 and 4 cells and a 2200–3000 mAh range, as the assertion
            // below shows.
            t = Do(s, "pick 13 2", "pick 15 3", "type 17 2200", "type 19 3000", "tap 53");
            Assert.Contains("- Acro | Working. Flights: 0", t);
            var m = Data.GetModels().Single();
            Assert.Equal((Model.power.Electric, 3, 4, 2200, 3000), (m.Power, m.CellsPerPack, m.MaxCellsPerPack, m.minMAH, m.maxMAH));
            // A weight that doesn't parse keeps the stored one.
            t = Do(s, "tap 2");
            // 1.5 kg is stored as 1500 grams.
            Do(s, $"type {int.Parse(TestPhone.N(t, " (kg)")) + 1} 1.5", "tap " + TestPhone.N(t, "Button: Save"));
            t = Do(s, "tap 2");
            Do(s, $"type {int.Parse(TestPhone.N(t, " (kg)")) + 1} x", "tap " + TestPhone.N(t, "Button: Save"));
            Assert.Equal(1500, Data.GetModels().Single().WeightGrams);
            Assert.Contains("- Acro2 | Working", Do(s, "tap 2", "type 2 Acro2", "tap 53"));
            // Glider is the second model, since the rename above kept one model.
            AddModel(s, 3, "Glider", 1);
            // Adding a third model opens the unlock page instead of the setup page.
            Do(s, "tap 4");
            Buy(s);
            // Once unlocked, the same button opens the model setup page.
            Do(s, "back", "tap 4");
            Assert.Equal("ModelSetupPage", s.Top.GetType().Name);
            t = Do(s, "type 2 X", "pick 6 0", "pick 9 7", "tap 35", "back", "tap 41", "back", "tab 2");   // scanner opened, then cancel
            // X was never saved, so only Acro2 and Glider are listed.
            Assert.Contains("- Acro2 | Working. Flights: 0", t);
            Assert.Contains("- Glider | Working", t);
            // Deleting the first row, Acro2, leaves Glider.
            t = Do(s, "tab 4", "tap 2", "tap 2", "tap 54", "answer Yes");
            Assert.Contains("ListView: 1 items", t);
            Assert.Equal("Glider", Data.GetModels().Single().Name);
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void BatteriesAreAddedClonedEditedJoinedDeletedAndTheNinthNeedsTheUnlock()
        {
            var s = TestPhone.Start();
            Do(s, "tab 4", "tap 3");
            Assert.Contains("New multi-pack (disabled)", s.Show());   // a multi-pack needs two packs first
            Do(s, "tap 2", "type 2 P1", "pick 4 0", "type 6 2200", "pick 8 2", "type 11 25", "date 19 2025-03-01",
                "type 21 30", "type 23 0.18", "tap 37");
            Do(s, "tap 3", "type 2 X", "pick 4 0", "type 6 1000", "pick 8 0", "type 11 5", "tap 30", "back", "tap 36");   // scanner opened, then cancel
            var p = Data.GetBatteries().Single();
            // 0.18 kg is stored as 180 grams. The X pack was cancelled, so P1 is the only pack.
            Assert.Equal((Battery.chemistry.LiPo, 2200, 3, 25.0, new DateTime(2025, 3, 1), 30.0, 180),
                (p.Chemistry, p.Capacity, p.CellCount, p.DischargeRate, p.PurchaseDate, p.Cost, p.WeightGrams));
            var t = Do(s, "tap 2");                                          // a weight that doesn't parse keeps the stored one
            Do(s, $"type {int.Parse(TestPhone.N(t, "Label: Weight")) + 1} x", "tap " + TestPhone.N(t, "Button: Save"));
            Assert.Equal(180, Data.GetBatteries().Single().WeightGrams);
            Do(s, "tap 2", "tap 38");                                        // clone
            t = Do(s, "tap 3", "type 2 P2", "tap 37");                       // edit the clone
            Assert.Contains("- P2 | Storage. LiPo 2200mAh 3S", t);
            Do(s, "tap 5", "pick 4 0", "pick 6 1", "pick 7 2", "tap 17", "back", "tap 23");               // scanner opened, then cancel
            // Twin is made of P1 and P2 in series: 3 + 3 = 6 cells at one pack's 2200 mAh, with
            // SubsInParallel false.
            Do(s, "tap 5", "type 2 Twin", "pick 4 0", "pick 6 1", "pick 7 2", "pick 8 1", "pick 9 1", "pick 8 0", "tap 25");   // pack 4 hidden again
            var twin = Data.GetBatteries().Single(b => b.Name == "Twin");
            Assert.Equal(new[] { "P1", "P2" }, twin.SubBatteries);
            Assert.Equal((6, 2200, false), (twin.CellCount, twin.Capacity, twin.SubsInParallel));
            t = Do(s, "back", "tab 3");
            Assert.Contains("Twin | Storage. LiPo 2200mAh 6S Stick", t);
            Assert.Contains("P2 | Storage. LiPo 2200mAh 3S", t);
            Do(s, "tab 4", "tap 3");
            // Five clones added to P1, P2 and Twin make 8 packs.
            for (int i = 0; i < 5; i++) Do(s, "tap 2", "tap 38");
            Assert.Equal(8, Data.GetBatteries().Count);
            // A ninth pack opens the unlock page.
            Do(s, "tap 10");
            Assert.Equal("UnlockHelpPage", s.Top.GetType().Name);
            // Deleting one clone leaves 7 packs.
            t = Do(s, "back", "tap 3", "tap 39", "answer Yes");               // delete the first clone
            Assert.Contains("ListView: 7 items", t);
            // Cloning brings the count back to 8, so the next add asks for the unlock again, and
            // this time it is bought.
            Do(s, "tap 2", "tap 38", "tap 10");
            Buy(s);
            Do(s, "back", "tap 10");
            Assert.Equal("BatterySetupPage", s.Top.GetType().Name);
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void PilotsAreAddedEditedDeletedAndTheSecondNeedsTheUnlock()
        {
            var s = TestPhone.Start();
            Do(s, "tab 4", "tap 7", "tap 2", "back");                         // a flight style to default to
            var t = Do(s, "tap 5", "tap 2", "type 2 Ann", "type 4 Lee", "date 6 1990-05-06", "type 8 REG-1",
                "pick 10 0", "tap 16", "answer No");
            Assert.Contains("- Ann Lee | Registration number: REG-1", t);
            var p = Data.GetPilots().Single();
            // The pilot's default style is the "New style" added first.
            Assert.Equal(("New style", new DateTime(1990, 5, 6)), (p.DefFlightStyle, p.BirthDate));
            Assert.Contains("- Ann Lee | Registration number: REG-2", Do(s, "tap 2", "type 8 REG-2", "back"));
            PickPhotoThenCancel(s);                                          // a photo picked, then Cancel: not kept
            // The ?? "" lets either null or an empty path pass.
            Assert.Equal("", Data.GetPilots().Single().PhotoPath ?? "");
            // A second pilot needs the unlock.
            Do(s, "tap 3");
            Assert.Equal("UnlockHelpPage", s.Top.GetType().Name);
            Assert.Contains("ListView: 0 items", Do(s, "back", "tap 2", "tap 17"));
            Assert.Empty(Data.GetPilots());
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void TransmittersAreAddedEditedDeletedAndTheSecondNeedsTheUnlock()
        {
            var s = TestPhone.Start();
            // The TxB pack is added first so the transmitter has a default pack to pick.
            Do(s, "tab 4", "tap 3", "tap 2", "type 2 TxB", "pick 4 0", "type 6 2000", "pick 8 1", "type 11 5",
                "toggle 17", "type 19 10", "tap 39", "back");
            var t = Do(s, "tap 4", "tap 2", "type 2 Spektrum", "type 4 DX9", "tap 12", "answer No");   // no default pack yet
            Assert.Contains("- DX9 | Spektrum DX9", t);
            Assert.Contains("- DX8 | Spektrum DX8", Do(s, "tap 2", "type 4 DX8", "pick 6 1", "back"));
            // The picker change above set TxB as the transmitter's default pack.
            Assert.Equal("TxB", Data.GetTransmitters().Single().DefaultPack);
            PickPhotoThenCancel(s);                                          // a photo picked, then Cancel: not kept
            Assert.Equal("", Data.GetTransmitters().Single().PhotoPath ?? "");
            Do(s, "tap 3");
            Assert.Equal("UnlockHelpPage", s.Top.GetType().Name);
            // Deleting the only transmitter leaves the list empty.
            Assert.Contains("ListView: 0 items", Do(s, "back", "tap 2", "tap 13"));
            Assert.Empty(Data.GetTransmitters());
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void SitesTakeTypedOrGpsPositionsShowAPinAndAreEditedAndDeleted()
        {
            // The GPS variable is saved and restored in finally, so its value outside this test is
            // kept.
            var old = Environment.GetEnvironmentVariable("RCLIPOLOG_GPS");
            try
            {
                // Clearing the variable means no GPS position is available.
                Environment.SetEnvironmentVariable("RCLIPOLOG_GPS", null);
                var s = TestPhone.Start();
                var t = Do(s, "tab 4", "tap 6", "tap 2", "type 1 Field", "type 3 Club field", "type 5 51.5", "type 6 -0.25", "tap 7");
                Assert.Contains("pins: Here@51.5,-0.25", t);
                t = Do(s, "tap 12");
                Assert.Contains("- Field | Club field", t);
                t = Do(s, "tap 2", "tap 8");                                    // no GPS setting
                // With no position, the Lat entry shows Error and the map stays centred on the
                // saved site.
                Assert.Contains("Entry: Error (hint: Lat)", t);
                Assert.Contains("centre 51.5,-0.25", t);
                Do(s, "back");
                var site = Data.GetLocations().Single();
                // Going back leaves the stored position as typed.
                Assert.Equal((51.5, -0.25), (site.Lat, site.Long));
                // With the variable set, the "52.1,1.5" position becomes the pin and is saved on
                // the site.
                Environment.SetEnvironmentVariable("RCLIPOLOG_GPS", "52.1,1.5");
                t = Do(s, "tap 2", "type 1 Field2", "tap 8");
                Assert.Contains("pins: Here@52.1,1.5", t);
                Assert.Contains("- Field2 | Club field", Do(s, "tap 12"));
                site = Data.GetLocations().Single();
                Assert.Equal((52.1, 1.5), (site.Lat, site.Long));
                Assert.Contains("ListView: 0 items", Do(s, "tap 2", "type 5 1", "tap 13", "answer Yes"));   // Save disabled meanwhile
                Assert.Empty(s.Errors);
            }
            finally { Environment.SetEnvironmentVariable("RCLIPOLOG_GPS", old); }
        }

        [Fact]
        public void FlightStylesAreAddedRenamedDeletedAndOfferedOnTheFlightPage()
        {
            var s = TestPhone.Start();
            Do(s, "tab 4", "tap 2");
            AddModel(s, 2, "Old");
            // Three styles are added and one removed, leaving two.
            var t = Do(s, "back", "tap 7", "tap 2", "tap 3", "tap 4", "type 2 Aerobatics", "type 3 Scale", "type 4 Gone", "toggle 4", "tap 6");
            Assert.Contains("ListView: 2 items", t);
            Do(s, "back");
            Assert.Equal(new[] { "Aerobatics", "Scale" }, Data.options.Styles.Select(x => x.style));
            t = Do(s, "tab 2", "tap 5", "tap 12");
            // The flight page's style picker lists the saved styles with their indices.
            Assert.Contains("Picker: Flight styles =  (0 Aerobatics|1 Scale)", t);
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void OptionsChangeWhatTheyGovernAndSurviveARestart()
        {
            var s = TestPhone.Start();
            Do(s, "tab 4", "tap 2");
            AddModel(s, 2, "Old");
            AddModel(s, 3, "Live");
            Do(s, "back", "tap 3", "tap 2", "type 2 P1", "pick 4 0", "type 6 2200", "pick 8 2", "type 11 25", "type 23 0.454", "tap 37", "back");
            // Old is retired from its details page, so it shows as Retired.
            Do(s, "tab 2", "tap 6", "tap 15", "answer Yes", "back");       // retire Old
            Assert.Contains("- Old | Retired", s.Show());
            Do(s, "tab 4", "tap 8", "pick 55 1", "pick 59 2", "toggle 9", "toggle 5", "tap 61");
            // A restart reloads options from storage. The assertions after it show the changed
            // options were kept.
            s = TestPhone.Start(false);
            Assert.Equal(Theme.Dark, Data.CurrentTheme);                      // day-mode phone, inverted
            var t = Do(s, "tab 2");
            // After the restart the retired model is hidden from the Models tab.
            Assert.DoesNotContain("Old", t);
            Assert.Contains("Temperature(F)", Do(s, "tap 5", "tap 12"));
            // The pack's 0.454 kg is shown as 1.00lb.
            Assert.Contains("Label: 1.00lb", Do(s, "back", "back", "tab 3", "tap 6"));
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void FiltersAndSortChangeTheTabsAndSurviveARestart()
        {
            var s = TestPhone.Start();
            Do(s, "tab 4", "tap 3");
            AddPack(s, 2, "A", 0, 2200, 2);
            AddPack(s, 3, "B", 2, 1000, 1);
            AddPack(s, 4, "C", 0, 5000, 3);
            Do(s, "back", "tap 2");
            AddModel(s, 2, "E1");
            AddModel(s, 3, "G1", 1);
            Do(s, "back");
            Data.GetBatteries().Single(b => b.Name == "A").Retired = true;       // retired ones stay last when reversed
            Data.GetModels().Single(m => m.Name == "E1").State = Model.state.Retired;
            Data.SaveModels(Data.GetModels());
            // C, at 5000 mAh, comes before A, at 2200, when sorted by capacity in reverse. B, the
            // LiFe pack, is hidden.
            var t = Do(s, "tab 3", "tap t1", "toggle 13", "pick 3 3", "tap 4", "back");   // no LiFe, capacity, reversed
            Assert.DoesNotContain("| B |", t);
            Assert.True(t.IndexOf("| C |") < t.IndexOf("| A |"));
            // C is dropped once the cell limit is set to 3.
            Assert.DoesNotContain("| C |", Do(s, "tap t1", "type 36 3", "back"));        // at most 3 cells
            Assert.Contains("| A |", Do(s, "tab 4", "tap 3", "tap 2", "type 6 6000", "tap 37", "back", "tab 3"));   // past the saved 5000
            t = Do(s, "tab 2", "tap t1", "toggle 7", "back");                              // no planes
            Assert.Contains("- G1 |", t);
            Assert.DoesNotContain("- E1 |", t);
            // After the restart, the saved battery and model filters still apply.
            s = TestPhone.Start(false);
            t = Do(s, "tab 3");
            Assert.Contains("| A |", t);
            Assert.DoesNotContain("| B |", t);
            Assert.DoesNotContain("| C |", t);
            Assert.DoesNotContain("- E1 |", Do(s, "tab 2"));
            t = Do(s, "tap t1", "tap 1", "pick 3 0", "tap 4", "back");                     // reset, then names reversed
            // With names reversed, G1 is listed before E1.
            Assert.True(t.IndexOf("- G1 |") < t.IndexOf("- E1 |"));
            t = Do(s, "tab 3", "tap t1", "tap 1", "back");                                 // reset: ascending
            // The reset shows all three packs again, in ascending order.
            Assert.Contains("ListView: 3 items", t);
            Assert.True(t.IndexOf("| B |") < t.IndexOf("| C |"));
            Assert.Empty(s.Errors);
        }
    }
}
