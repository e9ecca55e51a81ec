/*
 * Drives the Dropbox page through the Screen that TestPhone.Start returns, using a folder under
 * the device directory, named by the token, as the account. LogIn reads the redirect address and
 * state from the login web view and sends the view back to that address with the token. Tests
 * create or leave out the account folder, and the backup or database files inside it, before
 * logging in. They then check the page text, the saved options and the files under the account and
 * data folders. Import buys the unlock only for the one tap that needs it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AndroidDevice;
using Plugin.InAppBilling;
using SQLite;
using Xunit;

namespace RCLiPoLog.Tests
{
    /// <summary>
    /// The Dropbox page against the Dropbox stand-in; each test makes (or leaves out) its account's folder.
    /// </summary>
    public class DropboxTests
    {
        /// <summary>
        /// Used both as the access token LogIn sends and as the account's folder name; tests
        /// compare Data.options.DropboxToken against it.
        /// </summary>
        const string Token = "acct";
        /// <summary>
        /// A property, so TestPhone.DeviceDir is read each time it is used rather than once.
        /// </summary>
        static string Account => Path.Combine(TestPhone.DeviceDir, "dropbox", Token);

        /// <summary>Setup tab > Dropbox.</summary>
        static string OpenDropbox(Screen screen)
        {
            // The tab must be chosen first so that element 9 is the Dropbox entry of the setup
            // list; the returned text is the Dropbox page.
            screen.Run("tab 4");
            return screen.Run("tap 9");
        }

        /// <summary>Login, then the web view is redirected with the token and the state it was sent.</summary>
        static string LogIn(Screen screen, string token = Token)
        {
            // Tapping Log in returns the web view, whose text holds the authorize address with its
            // query parameters.
            string web = screen.Run("tap 1");
            // The redirect address runs up to the next '&' and is percent-encoded in the query, so
            // it is unescaped before use.
            string redirect = Uri.UnescapeDataString(Regex.Match(web, "redirect_uri=([^&]+)").Groups[1].Value);
            // If no state is present, the group is empty and the redirect carries an empty state.
            string state = Regex.Match(web, "state=(\\w+)").Groups[1].Value;
            // "go 1" loads the redirect in element 1, with the token and the state read above in
            // the fragment; the returned text is the page after login.
            return screen.Run($"go 1 {redirect}#access_token={token}&state={state}");
        }

        /// <summary>Battery setup > New battery with a photo, saved; ends on the setup tab.</summary>
        static void AddBattery(Screen screen, string name)
        {
            // The photo is plain text; later tests check only its file name and that it is copied.
            string photo = Path.Combine(TestPhone.DeviceDir, name + ".png");
            File.WriteAllText(photo, "picture of " + name);
            screen.Run("tab 4");
            screen.Run("tap 3");
            screen.Run("tap 2");
            // Each command addresses a form element by its index, so a change to the new-battery
            // form layout shifts these numbers; the final back leaves the form.
            foreach (string c in new[] { "type 2 " + name, "pick 4 0", "type 6 2200", "pick 8 2", "type 11 25", "type 13 1", "type 25 3", "photo " + photo, "tap 34", "tap 40", "back" })
                screen.Run(c);
        }

        /// <summary>Taps an import button, buying the unlock first when the unlock page opens, and agrees.</summary>
        static string Import(Screen screen, int button)
        {
            // In the free edition this tap opens UnlockHelpPage instead of asking to import.
            screen.Run("tap " + button);
            if (screen.Top is UnlockHelpPage)
            {
                // The product counts as owned only around the buy tap; the finally empties the
                // list even if the tap throws, so later steps run without the unlock in the store.
                InAppBillingStandIn.Owned.Add(Data.productFreeUnlock);
                try { screen.Run("tap 9"); }
                finally { InAppBillingStandIn.Owned.Clear(); }
                // Back to the Dropbox page; the same button is tapped again, now past the unlock
                // check.
                screen.Run("back");
                screen.Run("tap " + button);
            }
            // Confirms the import question; the returned text holds the result alert.
            return screen.Run("answer Yes");
        }

        /// <summary>Writes rows into a new sqlite file through the importer's own table classes, named "Class+table".</summary>
        static void Database(string file, params (string table, object row)[] rows)
        {
            // SQLiteConnection creates the file but not its folder.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var db = new SQLiteConnection(file))
                foreach (var (table, values) in rows)
                {
                    // '+' is the nested-type separator, so "rcFlightbookSQL+table_accu" names
                    // table_accu nested in RCLiPoLog.rcFlightbookSQL; throwOnError makes a
                    // misspelled name fail the test instead of yielding null.
                    Type t = typeof(Data).Assembly.GetType("RCLiPoLog." + table, true);
                    // sqlite-net's CreateTable leaves an existing table in place, so two rows for
                    // one table both land in it.
                    db.CreateTable(t);
                    object row = Activator.CreateInstance(t);
                    // Each property of the anonymous object is copied to the same-named property;
                    // a name missing on the table class makes GetProperty return null and the test
                    // throw.
                    foreach (var p in values.GetType().GetProperties())
                        t.GetProperty(p.Name).SetValue(row, p.GetValue(values));
                    db.Insert(row);
                }
        }

        [Fact]
        public void LoginWithAnAccountShowsItsStateAndLogoutClearsTheToken()
        {
            var screen = TestPhone.Start();
            OpenDropbox(screen);
            // The "nobody" folder does not exist, so this login leaves the page logged out and the
            // token empty.
            string page = LogIn(screen, "nobody");
            Assert.Contains("[1] Button: Log in\n", page);
            Assert.Contains("[2] Button: Log out (disabled)", page);
            Assert.Equal("", Data.options.DropboxToken);

            // With the folder in place, logging in with Token succeeds.
            Directory.CreateDirectory(Account);
            page = LogIn(screen);
            Assert.IsType<DropboxPage>(screen.Top);
            Assert.Contains("[1] Button: Log in (disabled)", page);
            Assert.Contains("[2] Button: Log out\n", page);
            Assert.Contains("No backup found on Dropbox.", page);
            Assert.Contains("No RC Flight Log data found on Dropbox.", page);
            Assert.Contains("No rcFlightbook data found on Dropbox.", page);
            // An empty account has nothing to restore, but export stays on.
            Assert.Contains("[6] Button: Restore data (disabled)", page);
            Assert.Contains("[7] Button: Export data\n", page);
            Assert.Equal(Token, Data.options.DropboxToken);

            // Log out is element 2; it clears the saved token.
            page = screen.Run("tap 2");
            Assert.Contains("[2] Button: Log out (disabled)", page);
            Assert.Equal("", Data.options.DropboxToken);

            // A second account, which holds a backup, shows its own state.
            string second = Path.Combine(TestPhone.DeviceDir, "dropbox", "acct2", "RCLiPoLogBackup");
            // The backup holds only an options file of "{}", which is enough for Restore to be
            // enabled.
            Directory.CreateDirectory(second);
            File.WriteAllText(Path.Combine(second, Data.OptionsFile), "{}");
            page = LogIn(screen, "acct2");
            Assert.Contains("[6] Button: Restore data\n", page);
            Assert.Equal("acct2", Data.options.DropboxToken);
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void BackupUploadsDataAndPhotosStampsTheOptionsAndKeepsThePreviousBackup()
        {
            var screen = TestPhone.Start();
            Directory.CreateDirectory(Account);
            AddBattery(screen, "Pack1");
            // AddBattery ends on the setup tab, where tap 9 opens Dropbox.
            screen.Run("tap 9");
            LogIn(screen);
            // Set to 5 so the backup's reset to 0 can be seen.
            Data.options.BackupLastFlightCount = 5;
            // One second earlier, because the previous-backup folder name drops fractions of a
            // second.
            DateTime start = DateTime.Now.AddSeconds(-1);

            // Element 4 is the backup button.
            string page = screen.Run("tap 4");
            string backup = Path.Combine(Account, "RCLiPoLogBackup");
            Assert.Contains("Dropbox backup saved: ", page);
            Assert.Contains("[6] Button: Restore data\n", page);
            Assert.Contains(Path.GetFileName(Data.LoadBatteryList().Single().PhotoPath), Directory.GetFiles(backup).Select(Path.GetFileName));
            // Every data file and photo here; the options are stamped after their upload.
            foreach (string f in Directory.GetFiles(TestPhone.DataDir).Where(f => !f.EndsWith("Options.json")))
                Assert.Equal(File.ReadAllText(f), File.ReadAllText(Path.Combine(backup, Path.GetFileName(f))));
            Assert.True(File.Exists(Path.Combine(backup, "Options.json")));
            Assert.True(Data.options.LastBackup >= start);
            Assert.Equal(0, Data.options.BackupLastFlightCount);

            // Another day: the page opened again finds the backup, and the next backup first moves it away.
            screen.Run("back");
            screen.Run("tap 9");
            LogIn(screen);
            screen.Run("tap 4");
            // Single asserts exactly one moved backup, named "RCLiPoLogPrevious " plus its time
            // stamp.
            string previous = Path.GetFileName(Assert.Single(Directory.GetDirectories(Account, "RCLiPoLogPrevious *")));
            // The prefix "RCLiPoLogPrevious " is 17 letters and a space, so Substring(18) leaves
            // only the stamp.
            DateTime kept = DateTime.ParseExact(previous.Substring(18), "yyyy.MM.dd HH.mm.ss", CultureInfo.InvariantCulture);
            Assert.InRange(kept, start.AddSeconds(-1), DateTime.Now);
            Assert.True(File.Exists(Path.Combine(Account, previous, "Batteries.json")));

            // A backup whose upload fails, here as the account is gone, is not stamped as made.
            DateTime last = Data.options.LastBackup;
            // With the account gone, the upload fails.
            Directory.Delete(Account, true);
            screen.Run("tap 4");
            Assert.Equal(last, Data.options.LastBackup);
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void RestoreBringsBackTheDataWithLocalPhotoPathsAndKeepsTheToken()
        {
            var screen = TestPhone.Start();
            Directory.CreateDirectory(Account);
            AddBattery(screen, "Pack1");
            // Read before backup and restore, to compare the restored path with it.
            string photo = Data.LoadBatteryList().Single().PhotoPath;
            screen.Run("tap 9");
            LogIn(screen);
            screen.Run("tap 4");
            // As if the backup came from another phone, signed in to Dropbox with another token.
            string backup = Path.Combine(Account, "RCLiPoLogBackup");
            string batteries = Path.Combine(backup, "Batteries.json"), options = Path.Combine(backup, "Options.json");
            // Photo paths now point at another phone's data folder, so the restore must map them
            // back to TestPhone.DataDir.
            File.WriteAllText(batteries, File.ReadAllText(batteries).Replace(TestPhone.DataDir, "/other/phone/files"));
            // The quoted token in the backed-up options is replaced, so the restore must keep the
            // local token.
            File.WriteAllText(options, File.ReadAllText(options).Replace("\"" + Token + "\"", "\"other\""));
            // Local batteries and the photo are removed, so only the restore can bring them back.
            Data.SaveBatteries(new List<Battery>());
            File.Delete(photo);

            // Element 6 is Restore; the Yes confirms it.
            screen.Run("tap 6");
            screen.Run("answer Yes");
            Battery b = Assert.Single(Data.LoadBatteryList());
            Assert.Equal("Pack1", b.Name);
            Assert.Equal(photo, b.PhotoPath);
            Assert.True(File.Exists(photo));
            Assert.Equal(Token, Data.options.DropboxToken);
            Assert.IsType<DropboxPage>(screen.Top);

            // A restore whose download fails, here as the account is gone, is not stamped as a backup.
            DateTime last = Data.options.LastBackup;
            // With the account gone, the download fails.
            Directory.Delete(Account, true);
            screen.Run("tap 6");
            screen.Run("answer Yes");
            Assert.Equal(last, Data.options.LastBackup);
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void ImportsOpenTheUnlockPageInTheFreeEditionAndOnceBoughtReplaceTheData()
        {
            var screen = TestPhone.Start();
            // One row per table, each linked by id 1, so the import yields one battery, model,
            // pilot, site, style and flight.
            Database(Path.Combine(Account, "Apps", "rcFlightbook", "rcflightbook.sqlite3"),
                ("rcFlightbookSQL+table_accutype", new { accutype_id = 1, accutype_cells = 3, accutype_cap = 2200, accutype_c = 25 }),
                ("rcFlightbookSQL+table_accu", new { accu_id = 1, accu_name = "FB Pack", accu_type = 1, accu_initcycles = 2 }),
                ("rcFlightbookSQL+table_location", new { location_id = 1, location_name = "FB Field" }),
                ("rcFlightbookSQL+table_pilot", new { pilot_id = 1, pilot_firstname = "Jane", pilot_lastname = "Doe" }),
                ("rcFlightbookSQL+table_style", new { style_id = 1, style_name = "FB Style" }),
                ("rcFlightbookSQL+table_modeltype", new { modeltype_id = 1, modeltype_drivetype = 1 }),
                ("rcFlightbookSQL+table_model", new { model_id = 1, model_name = "FB Plane", model_type = 1 }),
                ("rcFlightbookSQL+table_flight", new { flight_id = 1, flight_pilot = 1, flight_model = 1, flight_date = "2020-01-02 10:00:00", flight_time = 330, flight_accu = 1, flight_capused = 1500, flight_location = 1, flight_style = 1 }));
            // The same small data set in the RC Flight Log layout, with a crashed flight and 2000
            // mAh used.
            Database(Path.Combine(Account, "Apps", "RCFlightLog", "RCFlightLog.sqlite"),
                ("T3chDadImport+table_battery", new { id = 1, name = "FL Pack", cells = 4, capacity = 3000 }),
                ("T3chDadImport+table_site", new { id = 1, name = "FL Field" }),
                ("T3chDadImport+table_pilot", new { id = 1, first_name = "John", last_name = "Roe" }),
                ("T3chDadImport+table_style", new { id = 1, name = "FL Style" }),
                ("T3chDadImport+table_model", new { id = 1, name = "FL Heli", type = "Heli", power = "Nitro" }),
                ("T3chDadImport+table_flight", new { id = 1, model_id = 1, battery_id = 1, pilot_id = 1, site_id = 1, style_id = 1, date = "2021-05-06 07:08:09", duration = 300, mah_used = 2000, crashed = true }));
            OpenDropbox(screen);
            LogIn(screen);

            // Element 13 imports rcFlightbook and element 10 RC Flight Log; in the free edition
            // both open the unlock page.
            screen.Run("tap 13");
            Assert.IsType<UnlockHelpPage>(screen.Top);
            screen.Run("back");
            screen.Run("tap 10");
            Assert.IsType<UnlockHelpPage>(screen.Top);
            screen.Run("back");
            // Neither tap imported anything.
            Assert.Empty(Data.LoadBatteryList());

            Assert.Contains("The data was imported.", Import(screen, 13));
            Assert.Equal("FB Pack 3 2200", string.Join(";", Data.LoadBatteryList().Select(b => $"{b.Name} {b.CellCount} {b.Capacity}")));
            Assert.Equal("FB Plane Nitro 1", string.Join(";", Data.LoadModelList().Select(m => $"{m.Name} {m.Power} {m.FlightCount}")));
            Assert.Equal("FB Plane FB Field FB Style FB Pack", string.Join(";", Data.LoadFlightList().Select(f => $"{f.ModelName} {f.LocationName} {f.Style} {string.Join(",", f.Batteries)}")));
            Assert.Equal("Jane", Data.LoadPilotList().Single().FirstName);
            Assert.Equal("FB Field", Data.LoadLocationList().Single().Name);
            Assert.Contains(Data.options.Styles, s => s.style == "FB Style");

            // The second import replaces the first: every list holds only the RC Flight Log items.
            Assert.Contains("The data was imported.", Import(screen, 10));
            Assert.Equal("FL Pack 4 3000", string.Join(";", Data.LoadBatteryList().Select(b => $"{b.Name} {b.CellCount} {b.Capacity}")));
            Assert.Equal("FL Heli Heli Nitro 1", string.Join(";", Data.LoadModelList().Select(m => $"{m.Name} {m.ModelType} {m.Power} {m.CrashCount}")));
            Assert.Equal("FL Heli FL Field FL Style FL Pack Crash", string.Join(";", Data.LoadFlightList().Select(f => $"{f.ModelName} {f.LocationName} {f.Style} {string.Join(",", f.Batteries)} {f.Reason}")));
            Assert.Equal("John", Data.LoadPilotList().Single().FirstName);
            Assert.Equal("FL Field", Data.LoadLocationList().Single().Name);
            Assert.Contains(Data.options.Styles, s => s.style == "FL Style");
            Assert.Equal(2000, Data.LoadChargeList().Single().mAH);
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void ImportOfAFileThatIsNotADatabaseSaysImportErrorAndKeepsTheData()
        {
            var screen = TestPhone.Start();
            string file = Path.Combine(Account, "Apps", "RCFlightLog", "RCFlightLog.sqlite");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A text file at the database path, so opening it as sqlite fails.
            File.WriteAllText(file, "this is not a database, only some text that is long enough to look like one");
            AddBattery(screen, "Pack1");
            screen.Run("tap 9");
            LogIn(screen);

            Assert.Contains("The import failed.", Import(screen, 10));
            // The failed import leaves the existing battery.
            Assert.Equal("Pack1", Data.LoadBatteryList().Single().Name);
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void ExportWritesTheChosenSectionsToTheAccount()
        {
            var screen = TestPhone.Start();
            Directory.CreateDirectory(Account);
            // A series charge stores mAh per pack.
            Data.SaveCharges(new List<Charge> { new Charge { Batteries = { "A", "B" }, State = Battery.chargeState.Full, mAH = 1800, InSeries = true } });
            OpenDropbox(screen);
            LogIn(screen);
            // Element 7 is Export, which opens its settings page.
            screen.Run("tap 7");
            Assert.IsType<ExportConfigPage>(screen.Top);
            // These two switches leave Flights out while Models stays, as the asserts below check.
            screen.Run("toggle 3");
            screen.Run("toggle 11");

            Assert.Contains("alert: Export data | The data was exported.", screen.Run("tap 24"));
            string text = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(Account, "RCLiPoLogExport"), "Export *.txt")));
            Assert.Contains("[SECTION]\tModels", text);
            Assert.DoesNotContain("[SECTION]\tFlights", text);
            // The line for pack B carries 1800, the stored per-pack value.
            Assert.Matches(@"\nB\tFull\t[^\t]*\t[^\t]*\tNo\t\t1800\t", text);
            Assert.Empty(screen.Errors);
        }

        [Fact]
        public void ExportWhoseFileCannotBeWrittenSaysExportError()
        {
            var screen = TestPhone.Start();
            Directory.CreateDirectory(Account);
            // A folder at the temporary file's path keeps the export file from being written.
            Directory.CreateDirectory(Path.Combine(TestPhone.DataDir, "tmpExport.txt"));
            OpenDropbox(screen);
            LogIn(screen);
            screen.Run("tap 7");

            Assert.Contains("alert: Export data | The export failed.", screen.Run("tap 24"));
            // On failure no export folder is created in the account.
            Assert.False(Directory.Exists(Path.Combine(Account, "RCLiPoLogExport")));
        }
    }
}
