/*
 * Tests the jobs that reach the phone's device services. Each test scripts screen commands: "scan"
 * hands codes to the barcode scanner page, "nfc" passes a tag ID, and "photo" sets
 * MediaPicker.PhotoPath for the next pick or capture. The GPS position comes from RCLIPOLOG_GPS
 * and the night setting from RCLIPOLOG_NIGHT_MODE. The tests check Data's saved records and the
 * returned screen text. Billing results are set by adding product IDs to InAppBillingStandIn.Owned
 * or AlreadyOwned; with neither, a purchase answers "Purchase: aborted.". Each test clears what it
 * set in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidDevice;
using Plugin.InAppBilling;
using SkiaSharp;
using Xunit;

namespace RCLiPoLog.Tests
{
    /// <summary>
    /// The jobs that reach the phone's devices through their stand-ins: QR scanner, NFC reader, billing, gallery and
    /// camera, GPS, night mode and the launcher.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>Runs command (tap, type, pick...) on the first element whose line holds text, or the one
        /// after it with next (a label's field).</summary>
        static string On(Screen screen, string text, string command = "tap", string arg = null, int next = 0)
        {
            // next shifts the target past the matched line. For example, next: 1 toggles the
            // switch after the "Charged and flown in" label, and "type" with arg enters text into
            // the matched field.
            int n = int.Parse(TestPhone.N(screen.Show(), text)) + next;
            return screen.Run(command + " " + n + (arg == null ? "" : " " + arg));
        }

        /// <summary>
        /// A 3-cell, 1-parallel 2200 pack rated 25, with optional QR code and tag.
        /// </summary>
        static Battery Pack(string name, string qr = null, string tag = null) =>
            new Battery { Name = name, Capacity = 2200, CellCount = 3, ParallelCount = 1, DischargeRate = 25, QRCode = qr, TagID = tag };

        /// <summary>
        /// A model taking two 3-cell packs, with optional QR code and tag.
        /// </summary>
        static Model Plane(string name, string qr = null, string tag = null) =>
            new Model { Name = name, PackCount = 2, CellsPerPack = 3, MaxCellsPerPack = 3, QRCode = qr, TagID = tag };

        /// <summary>
        /// Sends Console.Out to a StringWriter while the action runs, so the "OPEN ..." lines from
        /// Launcher and Map can be compared. The finally block restores the old writer even if the
        /// action throws. The method's own name hides System.Console, which is why the full name is
        /// used.
        /// </summary>
        static string Console(Action action)
        {
            var old = System.Console.Out;
            var text = new StringWriter();
            System.Console.SetOut(text);
            try { action(); }
            finally { System.Console.SetOut(old); }
            return text.ToString();
        }

        [Fact]
        public void QrCodesAreStoredOnSetupPagesAndFindPacksAndModels()
        {
            var screen = TestPhone.Start();
            Data.SaveBatteries(new List<Battery> { Pack("B1"), Pack("B2", "B2") });
            Data.SaveModels(new List<Model> { Plane("M1") });
            screen.Run("tab 4");
            // B1's setup page takes the scanned A1 and saves it. B2 keeps the code it was built
            // with.
            On(screen, "Battery setup");
            On(screen, "- B1");
            On(screen, "(Barcode)");
            screen.Run("scan A1");
            On(screen, "Save");
            // The new multi-pack is named MP, three pick fields are set, and MPQ is scanned before
            // saving. It is added last, so the codes read A1, B2, MPQ.
            On(screen, "New multi-pack");
            screen.Run("type 2 MP");
            screen.Run("pick 4 0");
            screen.Run("pick 6 1");
            screen.Run("pick 7 2");
            On(screen, "(Barcode)");
            screen.Run("scan MPQ");
            On(screen, "Save");
            screen.Run("back");
            On(screen, "Model setup");
            On(screen, "- M1");
            On(screen, "(Barcode)");
            screen.Run("scan MQ");
            On(screen, "Save");
            screen.Run("back");
            Assert.Equal(new[] { "A1", "B2", "MPQ" }, Data.GetBatteries().Select(b => b.QRCode));
            Assert.Equal("MQ", Data.GetModels()[0].QRCode);

            // On the Storage tab, a scanned code opens its pack's details, while an unknown code
            // raises an alert that must be answered.
            screen.Run("tab 3");
            On(screen, "(Barcode)");
            Assert.StartsWith("== MP ==", screen.Run("scan MPQ"));
            screen.Run("back");
            On(screen, "(Barcode)");
            Assert.Contains("alert: QR Code:X9 | No item has this QR code.", screen.Run("scan X9"));
            screen.Run("answer OK");
            screen.Run("tab 2");
            On(screen, "(Barcode)");
            Assert.StartsWith("== M1 ==", screen.Run("scan MQ"));

            // The Flight button may first raise a "Packs" alert, which is answered so the flight
            // page is reached.
            if (On(screen, "Button: Flight").Contains("alert: Packs"))
                screen.Run("answer OK");
            On(screen, "Charged and flown in", "toggle", next: 1);
            On(screen, "(Barcode)");
            // One scan carrying "A1,B2" selects both packs, B1 by its new code and B2 by its own.
            var flight = screen.Run("scan A1,B2");
            Assert.Contains("select pack = B1 (", flight);
            Assert.Contains("select pack = B2 (", flight);
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void NfcTagsOpenTheNfcPageUntilTaggingIsBoughtThenOpenDetails()
        {
            var screen = TestPhone.Start();
            Data.SaveBatteries(new List<Battery> { Pack("B1", tag: "04A1B2C3") });
            Data.SaveModels(new List<Model> { Plane("M1", tag: "04C0FFEE") });
            // With tagging not bought, a known tag opens NFCHelpPage, which shows whom the tag is
            // assigned to.
            var nfc = screen.Run("nfc 04A1B2C3");
            Assert.IsType<NFCHelpPage>(screen.Top);
            Assert.Contains("Label: Assigned to battery: B1", nfc);
            // Nothing is owned, so the purchase answers aborted and tagging stays off.
            Assert.Contains("alert: NFC | Purchase: aborted.", On(screen, "Button: Purchase"));
            screen.Run("answer OK");
            Assert.False(Data.tagsActivated);
            screen.Run("back");
            Assert.Contains("Label: Tag unassigned.", screen.Run("nfc 04D00D"));
            screen.Run("back");
            screen.Run("tab 4");
            On(screen, "Battery setup");
            // Before tagging is bought, B1's setup page shows no NFC tag field.
            Assert.DoesNotContain("NFC tag", On(screen, "- B1"));
            screen.Run("back");
            screen.Run("back");
            try
            {
                // Owning productNFCTag makes the purchase succeed. The setup pages then show each
                // record's tag, and tags on the Storage tab open the details of the pack or model.
                InAppBillingStandIn.Owned.Add(Data.productNFCTag);
                On(screen, "Information");
                On(screen, "NFC Tags");
                Assert.Contains("Button: Purchased. Thanks! (disabled)", On(screen, "Button: Purchase"));
            }
            finally { InAppBillingStandIn.Owned.Clear(); }
            Assert.True(Data.tagsActivated);
            screen.Run("back");
            screen.Run("back");
            On(screen, "Battery setup");
            Assert.Contains("Label: 04A1B2C3", On(screen, "- B1"));
            screen.Run("back");
            screen.Run("back");
            On(screen, "Model setup");
            Assert.Contains("Label: 04C0FFEE", On(screen, "- M1"));
            screen.Run("back");
            screen.Run("back");
            screen.Run("tab 3");
            Assert.StartsWith("== B1 ==", screen.Run("nfc 04A1B2C3"));
            screen.Run("back");
            Assert.StartsWith("== M1 ==", screen.Run("nfc 04C0FFEE"));
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void TheUnlockPurchaseAnswersUnpaidAndOnlyAnOwnedUnlockLiftsTheLimitsForGood()
        {
            var screen = TestPhone.Start();
            // Three models mean M3 has ID 2 and stays hidden in the free edition.
            Data.SaveModels(new List<Model> { Plane("M1"), Plane("M2"), Plane("M3") });
            Data.SavePilots(new List<Pilot> { new Pilot { FirstName = "Ann" } });
            screen.Run("tab 4");
            On(screen, "Information");
            On(screen, "Free edition");
            Assert.Contains("alert: Free edition | Purchase: aborted.", On(screen, "Button: Purchase"));
            screen.Run("answer OK");
            Assert.False(Data.Unlocked);
            screen.Run("back");
            screen.Run("back");
            On(screen, "Pilots");
            // With one pilot saved, New pilot opens UnlockHelpPage instead of the pilot setup.
            On(screen, "New pilot");
            Assert.IsType<UnlockHelpPage>(screen.Top);
            screen.Run("back");
            screen.Run("back");
            Assert.DoesNotContain("- M3", screen.Run("tab 2"));
            try
            {
                // AlreadyOwned also makes the Purchase button report the unlock as bought.
                InAppBillingStandIn.AlreadyOwned.Add(Data.productFreeUnlock);
                screen.Run("tab 4");
                On(screen, "Information");
                On(screen, "Free edition");
                Assert.Contains("Button: Purchased. Thanks! (disabled)", On(screen, "Button: Purchase"));
            }
            finally { InAppBillingStandIn.AlreadyOwned.Clear(); }

            // After the restart, with billing cleared, the version line, M3 and the pilot setup
            // page show the unlock was kept.
            screen = TestPhone.Start(clean: false);
            Assert.Contains("Version: 1.0.0 (Unlocked)", screen.Run("tab 1"));
            Assert.Contains("- M3", screen.Run("tab 2"));
            screen.Run("tab 4");
            On(screen, "Pilots");
            On(screen, "New pilot");
            Assert.IsType<PilotSetupPage>(screen.Top);
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void PhotosAreResizedOrCopiedIntoTheDataFolderRotatedAndDeletedWithTheirLastUser()
        {
            var screen = TestPhone.Start();
            string big = Path.Combine(TestPhone.DeviceDir, "big.png");
            // A 2048×1536 PNG is written into the device folder, where the photo command can find
            // it.
            using (var bitmap = new SKBitmap(2048, 1536))
            using (var file = File.Create(big))
                bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
            string picture = Path.Combine(TestPhone.DeviceDir, "p.png");   // not a picture: copied as it is
            File.WriteAllBytes(picture, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            Data.SaveBatteries(new List<Battery> { Pack("B1"), new Battery { Name = "MP", SubBatteries = new List<string> { "B1", "B1" } } });
            Data.SaveModels(new List<Model> { Plane("M1") });
            Data.SaveFlights(new List<Flight> { new Flight(0) { ModelName = "M1" } });
            screen.Run("tab 4");
            On(screen, "Model setup");
            On(screen, "- M1");
            // The model is renamed around taking the photo. The saved flight's ModelName then
            // follows to M3.
            On(screen, "hint: Name", "type", "M2");                     // renamed before and after the photo
            screen.Run("photo " + big);
            On(screen, "Take photo");
            On(screen, "hint: Name", "type", "M3");
            screen.Run("back");                                            // Back keeps the photo and what came after it
            screen.Run("back");
            Assert.Equal("M3", Data.GetFlights()[0].ModelName);
            string taken = Data.GetModels()[0].PhotoPath;
            // The photo is stored in the data folder under its own file name.
            Assert.Equal(Path.Combine(TestPhone.DataDir, "big.png"), taken);
            using (var resized = SKBitmap.Decode(taken))
                Assert.Equal((1024, 768), (resized.Width, resized.Height));
            // No file is left behind in the device's cache folder.
            Assert.Empty(Directory.GetFiles(Path.Combine(TestPhone.DeviceDir, "cache")));

            On(screen, "Battery setup");
            On(screen, "- B1");
            screen.Run("photo " + picture);
            On(screen, "Pick photo");
            // One press of RotRight gives PhotoRotation 90.
            On(screen, "(RotRight.png)");
            screen.Run("back");                                            // Back keeps the photo and what came after it
            var b1 = Data.GetBatteries()[0];
            string picked = b1.PhotoPath;
            Assert.Equal((Path.Combine(TestPhone.DataDir, "p.png"), 90.0), (picked, b1.PhotoRotation));
            // The source file is still in the device folder, so the photo was copied, not moved.
            Assert.True(File.Exists(picture));

            On(screen, "- MP");                                            // a multi-pack renamed with a photo stays one
            On(screen, "hint: Name", "type", "MP2");
            screen.Run("photo " + picture);
            On(screen, "Pick photo");
            On(screen, "Save");
            Assert.Equal("MP2", Data.GetBatteries().Single(b => b.IsMultiPack).Name);
            On(screen, "- MP2");
            On(screen, "(RotRight.png)", next: 1);                         // its photo deleted
            screen.Run("answer Yes");
            On(screen, "Save");
            // After its photo is deleted, the multi-pack's PhotoPath is the empty string.
            Assert.Equal("", Data.GetBatteries()[1].PhotoPath);
            On(screen, "- MP2");
            screen.Run("photo " + picture);
            On(screen, "Pick photo");
            On(screen, "Button: Delete");
            // Deleting the multi-pack from its setup page leaves only B1.
            Assert.Single(Data.GetBatteries());
            On(screen, "- B1");
            // The clone, named "B1 2", shares B1's photo file.
            On(screen, "Clone");
            Assert.Equal(picked, Data.GetBatteries()[1].PhotoPath);
            On(screen, "- B1");
            On(screen, "Button: Delete");
            screen.Run("answer Yes");
            // The file stays while the clone still uses it. Deleting the clone, its last user,
            // removes it.
            Assert.True(File.Exists(picked));
            On(screen, "- B1 2");
            On(screen, "Button: Delete");
            screen.Run("answer Yes");
            Assert.Empty(Data.GetBatteries());
            Assert.False(File.Exists(picked));
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void TheLocationButtonsTakeTheGpsPositionOrShowTheirErrors()
        {
            var screen = TestPhone.Start();
            Data.SaveModels(new List<Model> { Plane("M1") });
            try
            {
                // The position is read from RCLIPOLOG_GPS as "lat,long".
                Environment.SetEnvironmentVariable("RCLIPOLOG_GPS", "51.5,-0.12");
                screen.Run("tab 4");
                On(screen, "Locations");
                On(screen, "New location");
                On(screen, "hint: Name", "type", "Field");
                // Get location fills both fields; the longitude is shown with six decimals.
                Assert.Contains("Entry: -0.120000 (hint: Long)", On(screen, "Get location"));
                On(screen, "Button: Save");
                Assert.Equal((51.5, -0.12), (Data.GetLocations()[0].Lat, Data.GetLocations()[0].Long));
                // A fix 0.001° of latitude further north is still matched to Field on the flight
                // page and becomes LastKnownLat/LastKnownLong.
                Environment.SetEnvironmentVariable("RCLIPOLOG_GPS", "51.501,-0.12");
                screen.Run("back");
                screen.Run("tab 2");
                On(screen, "- M1");
                if (On(screen, "Button: Flight").Contains("alert: Packs"))
                    screen.Run("answer OK");
                Assert.Contains("= Field (", On(screen, "Get location"));
                Assert.Equal((51.501, -0.12), (Data.options.LastKnownLat, Data.options.LastKnownLong));
                // With the variable unset, the location request fails. The flight page shows
                // "Unknown location", the location setup puts "Error" in Lat, and LastKnownLat
                // keeps the last good fix.
                Environment.SetEnvironmentVariable("RCLIPOLOG_GPS", null);
                Assert.Contains("= Unknown location (", On(screen, "Get location"));
                On(screen, "Button: Cancel");
                screen.Run("back");
                screen.Run("tab 4");
                On(screen, "Locations");
                On(screen, "New location");
                Assert.Contains("Entry: Error (hint: Lat)", On(screen, "Get location"));
                Assert.Equal(51.501, Data.options.LastKnownLat);
            }
            finally { Environment.SetEnvironmentVariable("RCLIPOLOG_GPS", null); }
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void NightModeGivesTheDarkThemeAtStartAndOnResumeAndInvertSwapsIt()
        {
            try
            {
                // Night mode set before Start gives the dark theme and a black page.
                Environment.SetEnvironmentVariable("RCLIPOLOG_NIGHT_MODE", "1");
                var screen = TestPhone.Start();
                Assert.Equal((Theme.Dark, Xamarin.Forms.Color.Black), (Data.CurrentTheme, screen.Top.BackgroundColor));
                Environment.SetEnvironmentVariable("RCLIPOLOG_NIGHT_MODE", null);
                // Clearing night mode and resuming gives light and white, so the theme is chosen
                // again on resume.
                screen.Activity.PerformResume();
                Assert.Equal((Theme.Light, Xamarin.Forms.Color.White), (Data.CurrentTheme, screen.Top.BackgroundColor));
                screen.Run("tab 4");
                On(screen, "Options");
                // Saving Invert theme turns the light setting into dark on the next resume.
                On(screen, "Invert theme", "toggle", next: 1);
                On(screen, "Button: Save");
                screen.Activity.PerformResume();
                Assert.Equal((Theme.Dark, Xamarin.Forms.Color.Black), (Data.CurrentTheme, screen.Top.BackgroundColor));
                Assert.Empty(screen.Errors);
            }
            finally { Environment.SetEnvironmentVariable("RCLIPOLOG_NIGHT_MODE", null); }
        }

        [Fact]
        public void AboutAndHelpShowTheEditionOpenTheLinksAndTheHelpPages()
        {
            var screen = TestPhone.Start();
            Data.SaveLocations(new List<Location> { new Location { Name = "Field", Lat = 51.5, Long = -0.12 } });
            Assert.Contains("Label: Version: 1.0.0 (Free edition)", screen.Run("tab 1"));
            // The link button goes through Launcher, which prints the URL as one "OPEN" line.
            Assert.Equal("OPEN http://flightlog.example/\n", Console(() => On(screen, "Button: flightlog.example")));
            Assert.Contains("Label: Privacy-relevant Android permissions", On(screen, "Privacy Policy"));
            screen.Run("back");
            Assert.Contains("Tag test:", On(screen, "NFC Tag Information"));
            screen.Run("back");
            screen.Run("tab 4");
            On(screen, "Locations");
            On(screen, "- Field");
            // The map button opens the location with driving navigation, printed with
            // invariant-culture numbers.
            Assert.Equal("OPEN map 51.5,-0.12 navigation Driving\n", Console(() => On(screen, "(Map.png)")));
            screen.Run("back");
            screen.Run("back");
            On(screen, "Information");
            Assert.Contains("Label: Version: 1.0.0 (Free edition)", On(screen, "About"));
            screen.Run("back");
            On(screen, "NFC Tags");
            Assert.IsType<NFCHelpPage>(screen.Top);
            screen.Run("back");
            Assert.DoesNotContain("Import", screen.Show());
            // The Import entry is missing until GenerateUnlockActiveString unlocks the edition.
            // The page is left and reopened so the list is built again.
            Data.GenerateUnlockActiveString();
            screen.Run("back");
            On(screen, "Information");
            On(screen, "Import");
            Assert.IsType<ImportHelpPage>(screen.Top);
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void ASetupPageRefusesCodesAndTagsThatAnotherRecordUses()
        {
            var screen = TestPhone.Start();
            Data.SaveBatteries(new List<Battery> { Pack("B1"), Pack("B2", "Q2") });
            Data.SaveModels(new List<Model> { Plane("M1", "MQ", "0A0B") });
            Data.GenerateNFCActiveString();
            screen.Run("tab 4");
            On(screen, "Battery setup");
            On(screen, "- B1");
            On(screen, "(Barcode)");
            // B2 already uses Q2, so B1's setup page refuses it with an alert.
            Assert.Contains("alert: QR Code:Q2 | This QR code is already assigned to another item.", screen.Run("scan Q2"));
            screen.Run("answer OK");
            On(screen, "(Barcode)");
            // When one scan carries Q2 and Q3, only Q3, which no other record uses, is shown.
            Assert.Contains("Label: Q3", screen.Run("scan Q2,Q3"));
            // M1's tag is refused, while the unused 0C0D is taken and saved with Q3 on B1.
            Assert.Contains("alert: Tag ID:0A0B |", screen.Run("nfc 0A0B"));
            screen.Run("answer OK");
            Assert.Contains("Label: 0C0D", screen.Run("nfc 0C0D"));
            On(screen, "Button: Save");
            Assert.Equal(("Q3", "0C0D"), (Data.GetBatteries()[0].QRCode, Data.GetBatteries()[0].TagID));
            // So does a record not yet saved: none of the others is its own.
            foreach (var (setup, button, qr, tag) in new[] { ("Battery setup", "New battery", "Q2", "0C0D"),
                ("Battery setup", "New multi-pack", "Q3", "0C0D"), ("Model setup", "New model", "MQ", "0A0B") })
            {
                // New battery, new multi-pack and new model pages each refuse codes and tags
                // already saved, including B1's new Q3 and 0C0D. Cancel saves nothing, so two
                // batteries remain.
                screen.Run("back");
                On(screen, setup);
                On(screen, button);
                On(screen, "(Barcode)");
                Assert.Contains("alert: QR Code:" + qr + " |", screen.Run("scan " + qr));
                screen.Run("answer OK");
                Assert.Contains("alert: Tag ID:" + tag + " |", screen.Run("nfc " + tag));
                screen.Run("answer OK");
                On(screen, "Button: Cancel");
            }
            Assert.Equal(2, Data.GetBatteries().Count);
            Assert.Empty(screen.Errors);
        }
    }
}
