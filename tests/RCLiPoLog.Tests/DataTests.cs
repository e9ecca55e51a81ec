/*
 * Tests Data's rules by driving the text screen. Each test starts a fresh phone with
 * TestPhone.Start and writes records through Data's Save methods or as files in TestPhone.DataDir.
 * It then navigates with screen.Run commands ("tab n", "tap n", "back", "nfc id") and checks both
 * Data's state and the returned screen text. Data's members are static, so tests that change its
 * options, tag callbacks, billing's Owned set or environment variables put them back in finally
 * blocks. Start(clean: false) restarts while keeping the data folder, which shows what survives in
 * the files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AndroidDevice;
using Plugin.InAppBilling;
using Xunit;

namespace RCLiPoLog.Tests
{
    /// <summary>
    /// The rules of Data (storage, free edition and unlock, NFC routing, translation), through Data as the app joins it.
    /// </summary>
    public class DataTests
    {
        /// <summary>
        /// Uses TestPhone.N to find the element number whose line in Show's output holds "] Button:
        /// " plus the label, then taps it and returns the screen text after the tap.
        /// </summary>
        static string Tap(Screen screen, string button) => screen.Run("tap " + TestPhone.N(screen.Show(), "] Button: " + button));

        /// <summary>
        /// The models carry only names. Their IDs come from their position once they are saved and
        /// reloaded, as the first test checks.
        /// </summary>
        static List<Model> Models(params string[] names) => names.Select(n => new Model { Name = n }).ToList();

        // Storage

        [Fact]
        public void AnEditSavedThroughTheCacheSurvivesAReloadAndIdsFollowPositionsAfterADelete()
        {
            var screen = TestPhone.Start();
            Data.SaveModels(Models("A", "B", "C"));
            // Until ReloadData, GetModels hands back the same cached list object, so an edit to
            // cached[1] is a change to Data's own list.
            var cached = Data.GetModels();
            Assert.Same(cached, Data.GetModels());
            cached[1].Name = "B2";
            Data.SaveModels(cached);
            // ReloadData reads the file again into a new list. The edited name survives, and each
            // ID equals its index: A:0, B2:1, C:2.
            Data.ReloadData();
            Assert.NotSame(cached, Data.GetModels());
            Assert.Equal(new[] { "A:0", "B2:1", "C:2" }, Data.GetModels().Select(m => m.Name + ":" + m.ID));

            // The free edition lists models whose ID is below 2: after deleting A, C moves up to ID 1 and is listed.
            var plane = screen.Run("tab 2");
            Assert.Contains("- B2 |", plane);
            Assert.DoesNotContain("- C |", plane);
            // Removing A and saving moves every later model up one place. After the reload B2 has
            // ID 0 and C has ID 1, so C now passes the free edition's ID-below-2 rule.
            var list = Data.GetModels();
            list.RemoveAt(0);
            Data.SaveModels(list);
            Data.ReloadData();
            Assert.Equal(new[] { "B2:0", "C:1" }, Data.GetModels().Select(m => m.Name + ":" + m.ID));
            // The model tab is left and opened again before its list is checked for C.
            screen.Run("tab 1");
            Assert.Contains("- C |", screen.Run("tab 2"));
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void ARestoredFileIsSeenAfterReloadData()
        {
            var screen = TestPhone.Start();
            Assert.Empty(Data.GetBatteries());
            // A file written behind Data's back is not seen while the cache holds the old list.
            // Only ReloadData picks it up, after which the Storage tab lists it.
            File.WriteAllText(Path.Combine(TestPhone.DataDir, Data.BatteriesFile), "[{\"Name\":\"Restored\"}]");
            Assert.Empty(Data.GetBatteries());
            Data.ReloadData();
            Assert.Equal("Restored", Data.GetBatteries().Single().Name);
            Assert.Contains("Restored |", screen.Run("tab 3"));
        }

        // Free edition and unlock

        [Fact]
        public void TheFreeEditionStopsAtTwoModelsAndEightBatteriesAndAForeignUnlockStringDoesNotUnlock()
        {
            var screen = TestPhone.Start();
            // One model stays under the limit of two, while eight batteries reach the battery
            // limit of eight.
            Data.SaveModels(Models("A"));
            Data.SaveBatteries(Enumerable.Range(1, 8).Select(i => new Battery { Name = "P" + i }).ToList());
            screen.Run("tab 4");
            screen.Run("tap 2");
            Assert.Contains("== Model setup ==", Tap(screen, "New model"));
            screen.Run("back");
            // With a second model saved, the model list is left and reopened so that New model is
            // checked against two models.
            Data.SaveModels(Models("A", "B"));
            screen.Run("back");
            screen.Run("tap 2");
            Assert.Contains("== Free edition ==", Tap(screen, "New model"));
            screen.Run("back");
            screen.Run("back");
            screen.Run("tap 3");
            Assert.Contains("== Free edition ==", Tap(screen, "New battery"));

            // Another device's string in the options file (e.g. from a restore) leaves the edition free.
            File.WriteAllText(Path.Combine(TestPhone.DataDir, Data.OptionsFile), "{\"UnlockActivate\":\"" + new string('7', 64) + "\"}");
            // The options file is read on restart. UnlockActivate holds the written string, yet
            // Unlocked stays false and both limits keep their free values.
            screen = TestPhone.Start(clean: false);
            Assert.Equal(new string('7', 64), Data.options.UnlockActivate);
            Assert.False(Data.Unlocked);
            Assert.Equal(2, Data.ModelLimit);
            Assert.Equal(8, Data.BatteryLimit);
            Assert.Contains("(Free edition)", screen.Run("tab 1"));
            screen.Run("tab 4");
            screen.Run("tap 2");
            Assert.Contains("== Free edition ==", Tap(screen, "New model"));
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void AnUnlockPurchaseUnlocksAtOnceAndAfterARestart()
        {
            try
            {
                var screen = TestPhone.Start();
                Data.SaveModels(Models("A", "B", "C"));
                screen.Run("tab 4");
                screen.Run("tap 2");
                Tap(screen, "New model");
                // Once productFreeUnlock is owned, Purchase reports it bought and Unlocked becomes
                // true at once. New model then opens the setup page with three models saved.
                InAppBillingStandIn.Owned.Add(Data.productFreeUnlock);
                Assert.Contains("Button: Purchased. Thanks! (disabled)", Tap(screen, "Purchase"));
                Assert.True(Data.Unlocked);
                screen.Run("back");
                Assert.Contains("== Model setup ==", Tap(screen, "New model"));

                // Owned is cleared before the restart, so the unlock seen after it comes from
                // Data's saved state and not from billing.
                InAppBillingStandIn.Owned.Clear();
                screen = TestPhone.Start(clean: false);
                Assert.True(Data.Unlocked);
                Assert.Equal(int.MaxValue, Data.ModelLimit);
                Assert.Equal(int.MaxValue, Data.BatteryLimit);
                Assert.Contains("(Unlocked)", screen.Run("tab 1"));
                // Model C has ID 2, so it is listed only because the limit is now int.MaxValue.
                Assert.Contains("- C |", screen.Run("tab 2"));
                Assert.Empty(screen.Errors);
            }
            finally
            {
                // Both unlock sources are reset so that later tests sharing the static Data start
                // in the free edition.
                InAppBillingStandIn.Owned.Clear();
                Data.options.UnlockActivate = null;
            }
        }

        // NFC routing

        [Fact]
        public void ATagIsRoutedByTheFlagsThePagesSet()
        {
            var screen = TestPhone.Start();
            // The test keeps the existing callback so the finally block can put it back.
            var tempBefore = Data.tempTagCallback;
            try
            {
                Data.SaveBatteries(new List<Battery> { new Battery { Name = "Pack", TagID = "04A1" } });
                Data.SaveModels(new List<Model> { new Model { Name = "Plane", TagID = "05B2" } });

                // Tagging not bought: a page's own handler gets no tag, the NFC page opens instead.
                screen.Run("tab 4");
                // Tab 4, item 3 then item 2 reaches a battery's setup page. With tagging not
                // bought, the tag goes to the NFC page and the battery keeps TagID 04A1.
                screen.Run("tap 3");
                screen.Run("tap 2");
                Assert.Contains("Tag unassigned.", screen.Run("nfc 0B0C"));
                screen.Run("back");
                screen.Run("back");
                screen.Run("back");
                Assert.Equal("04A1", Data.GetBatteries().Single().TagID);
                // The NFC page opened without a tag shows each tag read; opened by a known tag, it then ignores tags.
                screen.Run("tab 1");
                Assert.Contains("== NFC ==", Tap(screen, "NFC Tag Information"));
                Assert.Contains("Label: 0B0D", screen.Run("nfc 0B0D"));
                screen.Run("back");
                // A known tag opens the NFC page and sets both NFCPageOpen and disableTagCallback.
                // That is why the next read, 0B0C, leaves 04A1 on the page.
                var nfc = screen.Run("nfc 04A1");
                Assert.Contains("== NFC ==", nfc);
                Assert.Contains("Assigned to battery: Pack", nfc);
                Assert.True(Data.NFCPageOpen && Data.disableTagCallback);
                Assert.Contains("Label: 04A1", screen.Run("nfc 0B0C"));
                screen.Run("back");
                // (The Info tab leaves the NFC page's own handler set; the Storage tab clears it.)
                screen.Run("tab 3");

                // Bought: known tags go to the battery and model tabs, unknown ones to the NFC page.
                Data.GenerateNFCActiveString();
                Assert.True(Data.tagsActivated);
                Assert.Contains("== Pack ==", screen.Run("nfc 04A1"));
                screen.Run("back");
                Assert.Contains("== Plane ==", screen.Run("nfc 05B2"));
                screen.Run("back");
                Assert.Contains("Tag unassigned.", screen.Run("nfc 0B0C"));
                screen.Run("back");

                // A page's own handler comes first; nothing while disabled; no NFC page while one is open.
                string got = null;
                Data.tempTagCallback = id => got = id;
                var top = screen.Top;
                // The page's own handler takes the tag. screen.Top stays the same object, so no
                // page was pushed.
                screen.Run("nfc 04A1");
                Assert.Equal("04A1", got);
                Assert.Same(top, screen.Top);
                got = null;
                Data.disableTagCallback = true;
                // ProcessTagID is called directly, so disableTagCallback alone is shown to keep
                // the handler from being called.
                Data.ProcessTagID("04A1");
                Assert.Null(got);
                Data.disableTagCallback = false;
                Data.tempTagCallback = null;
                // With no handler and NFCPageOpen already true, an unknown tag pushes no second
                // NFC page.
                Data.NFCPageOpen = true;
                screen.Run("nfc 0B0C");
                Assert.Same(top, screen.Top);
                Assert.Empty(screen.Errors);
            }
            finally
            {
                // All four static NFC settings are restored so that routing in later tests starts
                // from the defaults.
                Data.options.NFCActivate = null;
                Data.tempTagCallback = tempBefore;
                Data.disableTagCallback = false;
                Data.NFCPageOpen = false;
            }
        }

        // Translation

        [Fact]
        public void TranslateFallsBackToEnglishAndToTheKey()
        {
            TestPhone.Start();
            var language = Environment.GetEnvironmentVariable("RCLIPOLOG_LANGUAGE");
            try
            {
                // A key with no text in any language is returned as it is.
                Assert.Equal("NoSuchKeyAnywhere", Data.Translate("NoSuchKeyAnywhere"));
                Environment.SetEnvironmentVariable("RCLIPOLOG_LANGUAGE", "de-DE");
                // For de-DE the English text of NewModel comes back, as the test name's fallback
                // to English describes.
                Assert.Equal("New model", Data.Translate("NewModel"));
                Environment.SetEnvironmentVariable("RCLIPOLOG_LANGUAGE", "fr-FR");
                // DoNotTranslate gives English even for fr-FR.
                Data.options.DoNotTranslate = true;
                Assert.Equal("New battery", Data.Translate("NewBattery"));
            }
            finally
            {
                Data.options.DoNotTranslate = false;
                // Restoring the variable's earlier value, or null if it was unset, keeps the
                // language out of later tests.
                Environment.SetEnvironmentVariable("RCLIPOLOG_LANGUAGE", language);
            }
        }
    }
}
