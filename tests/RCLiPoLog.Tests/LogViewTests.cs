using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AndroidDevice;
using Xunit;
using static RCLiPoLog.Tests.TestPhone;

namespace RCLiPoLog.Tests
{
    /// <summary>
    /// Reading what was logged: battery details, charge log and IR chart; a model's tasks, spares, set-up notes and
    /// favourite packs; the flight log, summary, charts and calendar; the backup reminder at start. Records are saved
    /// as a restore would save them, then the pages are driven on the screen.
    /// </summary>
    public class LogViewTests
    {
        static readonly DateTime Day1 = new DateTime(2026, 3, 1, 10, 0, 0), Day8 = new DateTime(2026, 3, 8, 10, 0, 0);

        static Battery Pack(string name) => new Battery { Name = name, Capacity = 2200, CellCount = 3, ChargeState = Battery.chargeState.Full };

        static Flight Fly(string model, int pilot, string site, string style, DateTime date, int minutes, string pack) =>
            new Flight(0) { ModelName = model, PilotID = pilot, LocationName = site, Style = style, Date = date, Duration = TimeSpan.FromMinutes(minutes), Batteries = { pack } };



        static string Tap(Screen s, string page, string text) => s.Run("tap " + N(page, text));

        static Model Cub => Data.GetModels().Single(m => m.Name == "Cub");

        [Fact]
        public void BatteryDetailsShowUseAndCostTheChargeLogDeletesAnEntryAndTheIrChartNeedsTwoTests()
        {
            var s = TestPhone.Start();
            var a = Pack("A");
            a.Cost = 25.5; a.ChargeCount = 3; a.DateLastUsed = Day1; a.LastIR = 12.5; a.IRTestDate = Day8;
            Data.SaveBatteries(new List<Battery> { a, Pack("B") });
            Data.SaveCharges(new List<Charge>
            {
                new Charge { Batteries = { "A", "B" }, Date = Day1, State = Battery.chargeState.Empty, mAH = 1800, InSeries = true, FlownModel = "Cub" },
                new Charge { Batteries = { "A" }, Date = Day1.AddDays(2), State = Battery.chargeState.IRTest, IR = 11, cellIRs = new List<double> { 3.5, 3.6, 3.9 } },
                new Charge { Batteries = { "A" }, Date = Day8, State = Battery.chargeState.IRTest, IR = 12.5, cellIRs = new List<double> { 4, 4.1, 4.4 } },
            });
            var page = Tap(s, s.Run("tab 3"), "| A |");
            Assert.Matches(@"Label: Cost\n\[\d+\] Label: \$25.50\n", page);
            Assert.Matches(@"Label: Charge cycles\n\[\d+\] Label: 3\n", page);
            Assert.Matches(@"Label: Last used\n\[\d+\] Label: Sunday, March 1, 2026\n", page);
            Assert.Matches(@"Label: Last IR test\n\[\d+\] Label: 12.5mΩ \(Sunday, March 8, 2026\)", page);

            page = Tap(s, page, "Button: Log");
            Assert.Contains("ListView: 3 items", page);
            // A series flight entry, whose mAh is per pack, saved unchanged with mAh per pack on keeps its mAh.
            Data.options.mAhPerPack = true;
            page = Tap(s, Tap(s, page, "In Series."), "Button: Save");
            Assert.Equal(1800, Data.GetCharges()[0].mAH);
            // A year chosen in the log stays chosen when an entry moves to an earlier year, which lengthens the list.
            page = Pick(s, page, "Select year", "2026");
            page = Tap(s, page, "In Series.");
            page = Tap(s, s.Run($"date {N(page, "DatePicker:")} 2024-03-01"), "Button: Save");
            Assert.Contains("Picker: Select year = 2026 (", page);
            Assert.Contains("ListView: 2 items", Pick(s, page, "Select contents", "IR tests"));
            Assert.Contains("SfChart: 1: 2026-03-03=3.5, 2026-03-08=4; 2: 2026-03-03=3.6, 2026-03-08=4.1; 3: 2026-03-03=3.9, 2026-03-08=4.4; Packs: 2026-03-03=11, 2026-03-08=12.5", s.Run("tab 2"));
            // Adding up the cells stacks them: the last line is the sum of the three cells.
            Assert.Contains("3: 2026-03-03=11, 2026-03-08=12.5", s.Run("toggle " + N(s.Show(), "Switch:")));

            // Deleting the newest IR test leaves one: the pack's last IR goes back to 11 and the chart has no data.
            page = s.Run("tab 1");
            page = Tap(s, page, "IR test: 12.5");
            Assert.Contains("alert: Delete | Are you sure?", Tap(s, page, "Button: Delete"));
            page = s.Run("answer Yes");
            Assert.Contains("ListView: 1 items", page);
            Assert.Equal(2, Data.GetCharges().Count);
            Assert.Equal(11, Data.GetBatteries()[0].LastIR);
            page = s.Run("tab 2");
            Assert.Contains("Label: No data to show.", page);
            Assert.DoesNotContain("SfChart", page);
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void ModelListsKeepSparesSetupNotesAndFavouritePacksWhichComeFirstWhenLoggingAFlight()
        {
            var s = TestPhone.Start();
            Data.SaveModels(new List<Model> { new Model { Name = "Cub", CellsPerPack = 3 } });
            Data.SaveBatteries(new List<Battery> { Pack("A"), Pack("B"), Pack("C") });

            var page = Tap(s, s.Run("tab 2"), "- Cub |");
            page = Tap(s, Tap(s, page, "Button: Spares"), "Button: New part");
            page = s.Run($"type {int.Parse(N(page, "Label: Name")) + 1} Prop");
            page = s.Run($"type {int.Parse(N(page, "Label: Cost")) + 1} 4.50");
            page = s.Run($"type {N(page, "Stepper:")} 3");
            page = Tap(s, page, "Button: Save");
            Assert.Contains("- Prop | Cost: $4.50, Stock: 3", page);
            // A photo picked for the part and then cancelled is not kept.
            string picture = Path.Combine(TestPhone.DeviceDir, "p.png");
            File.WriteAllText(picture, "picture");
            s.Run("photo " + picture);
            page = Tap(s, Tap(s, Tap(s, page, "- Prop"), "Pick photo"), "Button: Cancel");

            page = Tap(s, s.Run("back"), "Button: Setup");
            page = Tap(s, page, "Button: New item");
            page = s.Run("type " + N(page, "  - ") + " Elevator|5mm up");
            Assert.Contains("- Elevator | 5mm up | off", page);
            s.Run("back");
            Assert.Equal(("Elevator", "5mm up"), (Cub.Configuration.Single().Name, Cub.Configuration.Single().Description));
            Assert.Equal(("Prop", 3, 4.5, ""), (Cub.SpareParts.Single().Name, Cub.SpareParts.Single().Stock, Cub.SpareParts.Single().Price, Cub.SpareParts.Single().PhotoPath ?? ""));
            // A maintenance entry with a spare used names it and takes it from the stock.
            Tap(s, Pick(s, Tap(s, Tap(s, s.Show(), "Button: Maintenance"), "Button: Spares"), "Select spare part", "Prop"), "Button: Save");
            Assert.Equal(("Spares:Prop", 2), (Data.GetFlights().Single().Details, Cub.SpareParts.Single().Stock));

            // Favourites are ticked in the model's setup; the flight page then offers them first.
            s.Run("tap t1");
            page = Tap(s, s.Run("tab 4"), "Button: Model setup");
            page = Tap(s, page, "- Cub |");
            page = Tap(s, s.Run($"type {int.Parse(N(page, "Label: Description")) + 1} Yellow"), "Button: Favourite");
            page = s.Run("toggle " + N(page, "| C |"));
            Assert.Contains("- on | C |", page);
            // Leaving the model by Back after the favourites page saves the edit as Save does.
            s.Run("back");
            s.Run("back");
            Assert.Equal(("Yellow", "C"), (Cub.Description, string.Join(",", Cub.FavouriteBatteries)));
            s.Run("back");
            page = Tap(s, Tap(s, s.Run("tab 2"), "- Cub |"), "Button: Flight");
            Assert.Contains("Flight 1: select pack =  (0 C|", page);
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void ATaskDueAfterFlightsIsAskedOnTheFlightThatReachesItAndADueDateTaskAtStartWhenTheOptionIsOn()
        {
            var s = TestPhone.Start();
            Data.SaveModels(new List<Model> { new Model { Name = "Cub", CellsPerPack = 3 } });
            Data.SaveBatteries(new List<Battery> { Pack("A"), Pack("B") });
            Data.SaveLocations(new List<Location> { new Location { Name = "Field" } });

            var page = Tap(s, Tap(s, s.Run("tab 2"), "- Cub |"), "Button: Tasks");
            page = Tap(s, page, "Button: New task");
            page = s.Run($"type {N(page, "Editor:")} Check prop");
            page = s.Run($"toggle {int.Parse(N(page, "Label: Due after a number of flights")) + 1}");
            page = s.Run($"type {N(page, "hint: Flights remaining")} 1");
            page = Tap(s, page, "Button: Save");
            Assert.Contains("- Check prop | Due in 1 flights.", page);
            // Opened and left again, the task keeps repeat off; a new task left without a name is not kept.
            Tap(s, page, "- Check prop");
            s.Run("back");
            Assert.False(Cub.TaskList.Single().DueAfterRepeat);
            Tap(s, page, "Button: New task");
            Assert.Contains("ListView: 1 items", s.Run("back"));

            page = Tap(s, s.Run("back"), "Button: Flight");
            page = Pick(s, page, "Unknown location", "Field");
            page = Pick(s, page, "Flight 1: select pack", "A");
            Assert.Contains("alert: Task due | Check prop | [Accept] [Ignore]", Tap(s, page, "Button: Save"));
            s.Run("answer Ignore");
            Assert.Contains("- Cub | Task due", s.Run("tap t1"));
            // The next flight asks again; accepted, the reset task is saved for a restart.
            Assert.Contains("alert: Task due", Tap(s, Pick(s, Tap(s, Tap(s, s.Run("tab 2"), "- Cub |"), "Button: Flight"), "Flight 1: select pack", "B"), "Button: Save"));
            s.Run("answer Accept");
            Assert.Equal(-1, Data.LoadModelList().Single().TaskList.Single().RemainingFlights);

            // At start only tasks past their due date are asked about, and only with the option on.
            Cub.TaskList = new List<ModelTask> { new ModelTask("Glue wing") { DueDate = DateTime.Today.AddDays(-1) } };
            Data.SaveModels(Data.GetModels());
            Data.options.CheckTasksOnStart = false;
            Data.SaveOptions();
            Assert.DoesNotContain("alert:", TestPhone.Start(false).Show());
            Data.options.CheckTasksOnStart = true;
            Data.SaveOptions();
            s = TestPhone.Start(false);
            Assert.Contains("alert: Task due | Cub" + Environment.NewLine + "Glue wing | [Accept] [Ignore]", s.Show());
            s.Run("answer Accept");
            Assert.Equal(1900, Cub.TaskList.Single().DueDate.Year);
            Assert.Equal((Flight.LogReason.Maintenance, "Glue wing"), (Data.GetFlights().Last().Reason, Data.GetFlights().Last().Details));
            // An overdue task can be done too.
            Cub.TaskList.Single().DueDate = DateTime.Today.AddDays(-2);
            Tap(s, Tap(s, Tap(s, Tap(s, s.Run("tab 2"), "- Cub |"), "Button: Tasks"), "Glue wing"), "Button: Done, keep the task");
            Assert.Equal(1900, Cub.TaskList.Single().DueDate.Year);
            s.Run("back");
            s.Run("back");
            // A task done before its due date, and kept, is logged today.
            Cub.TaskList.Single().DueDate = DateTime.Today.AddDays(9);
            Tap(s, Tap(s, Tap(s, Tap(s, s.Run("tab 2"), "- Cub |"), "Button: Tasks"), "Glue wing"), "Button: Done, keep the task");
            Assert.Equal(DateTime.Today, Data.GetFlights().Last().Date);
            Assert.Empty(s.Errors);
        }

        static Screen StartWithFlights()
        {
            var s = TestPhone.Start();
            Data.SaveModels(new List<Model>
            {
                new Model { Name = "Cub", FlightCount = 2, TotalFlightTime = TimeSpan.FromMinutes(12), PurchaseDate = Day1.Date.AddDays(-20) },
                new Model { Name = "Heli", ModelType = Model.type.Heli, FlightCount = 1, TotalFlightTime = TimeSpan.FromMinutes(5) },
            });
            Data.SavePilots(new List<Pilot> { new Pilot { ID = 1, FirstName = "Ann" }, new Pilot { ID = 2, FirstName = "Bob" } });
            Data.SaveLocations(new List<Location> { new Location { Name = "Field" }, new Location { Name = "Park" } });
            Data.options.Styles.Add(new FlightStyle("Sport"));
            Data.options.Styles.Add(new FlightStyle("3D"));
            Data.SaveFlights(new List<Flight>
            {
                Fly("Cub", 1, "Field", "Sport", Day1, 6, "A"),
                Fly("Cub", 2, "Park", "3D", Day1.AddHours(1), 6, "B"),
                Fly("Heli", 1, "Field", "Sport", Day8, 5, "C"),
                new Flight(0) { ModelName = "Heli", PilotID = 2, LocationName = "Field", Date = Day1.AddHours(2), Reason = Flight.LogReason.Maintenance },
            });
            return s;
        }

        [Fact]
        public void FlightLogListsByModelAndFilterSummaryTotalsChartsAndCalendarDays()
        {
            var s = StartWithFlights();
            var page = Tap(s, s.Run("tab 2"), "Button: (Log.png)");
            Assert.Matches(@"Label: Flights\n\[\d+\] Label: 3\n\[\d+\] Label: Total flight time\n\[\d+\] Label: 00:17:00", page);
            page = Pick(s, Pick(s, Pick(s, page, "Select year", "2026"), "Select month", "March"), "Select day", "8");
            Assert.Matches(@"Label: Flights\n\[\d+\] Label: 1\n\[\d+\] Label: Total flight time\n\[\d+\] Label: 00:05:00", page);
            // In a period: the last flight is the period's, pilots count flights only, and a section switched off stays off.
            page = Pick(s, page, "Select day", "1");
            Assert.Matches(@"Label: Last flight\n\[\d+\] Label: Sunday, March 1, 2026\n", page);
            Assert.Matches(@"Label: Bob\n\[\d+\] Label: 00:06:00\n\[\d+\] Label: 1\n", page);
            page = s.Run($"toggle {int.Parse(N(page, "Label: Pilots")) + 1}");
            Assert.DoesNotContain("Label: Bob", Pick(s, page, "Select month", "All months"));
            Assert.DoesNotContain("Label: Bob", Pick(s, s.Show(), "Select year", "All years"));

            page = s.Run("tab 3");
            // The month chosen for a chart is kept on coming back to the tab.
            Pick(s, Pick(s, Pick(s, page, "Select Graph", "Flight/Month"), "Picker: Year", "2026"), "Picker: Month", "Mar");
            s.Run("tab 4");
            Assert.Contains("Picker: Month = Mar", page = s.Run("tab 3"));
            var charts = new[] { ("Flights per location", "Flight: Field=2, Park=1, Other=0"), ("Flight styles", "Flight: Sport=2, 3D=1, Other=0"),
                ("Pilots", "Flight: Ann=2, Bob=1, Other=0"), ("Flights per model", "Flight: Cub=2, Heli=1;") };
            foreach (var (graph, series) in charts)
                Assert.Contains("SfChart: " + series, page = Pick(s, page, "Select Graph", graph));

            Assert.Matches(@"ListView: 4 items\n\[\d+\]   - 3/8/2026 @ Field \| Heli", s.Run("tab 4"));
            page = s.Run("tab 2");
            Assert.Contains("SfCalendar: MonthView 2026-03, 2 marked days (1, 8)", s.Run("date " + N(page, "SfCalendar") + " 2026-03-08"));
            page = s.Run("tab 4");
            Assert.Contains("ListView: 1 items", page);
            Assert.Contains("- 3/8/2026 @ Field | Heli (C) | 2: Flight: 00:05:00, Sport", page);

            // The filter by pilot, then by site, narrows the log, the charts and the calendar.
            page = Pick(s, s.Run("tap t2"), "1 Ann|", "Ann");
            page = s.Run("back");
            page = Pick(s, page, "Select day", "All days");
            Assert.Contains("ListView: 2 items", page);
            Assert.Contains("SfChart: Flight: Cub=1, Heli=1;", s.Run("tab 3"));
            page = Pick(s, Pick(s, s.Run("tap t2"), "1 Ann|", "All"), "1 Field|", "Park");
            s.Run("back");
            Assert.Contains("SfCalendar: MonthView 2026-03, 1 marked days (1)", s.Run("tab 2"));
            Assert.Contains("- 3/1/2026 @ Park | Cub (B)", s.Run("tab 4"));
            Assert.Contains("ListView: 1 items", s.Show());

            // One model's log: its flights only, and its purchase day marked on the calendar.
            s.Run("tap t1");
            Data.options.FlightLogLocation = "All";
            page = Tap(s, Tap(s, s.Run("tab 2"), "- Cub |"), "Button: Log");
            Assert.Contains("tabs: *[1] Calendar [2] Graph [3] Log", page);
            page = s.Run("tab 3");
            Assert.Contains("ListView: 2 items", page);
            Assert.DoesNotContain("Heli", page);
            page = s.Run("tab 1");
            Assert.Contains("SfCalendar: MonthView 2026-02, 1 marked days (9)", s.Run("date " + N(page, "SfCalendar") + " 2026-02-09"));
            // A flight dated next year and a crash dated before the charts' first year have no slot and are left out.
            Data.GetFlights().Add(Fly("Cub", 1, "Field", "Sport", DateTime.Today.AddYears(1), 6, "A"));
            Data.GetFlights().Add(new Flight(0) { ModelName = "Cub", Reason = Flight.LogReason.Crash, Date = new DateTime(1985, 5, 5) });
            Assert.Contains("SfChart: Flight: 1990=0", s.Run("tab 2"));
            // Two crashes of one year, of two types, stack to one column that the watermark spans.
            Data.GetFlights().Add(new Flight(0) { ModelName = "Cub", Reason = Flight.LogReason.Crash, CrashReason = Flight.CrashType.OutOfPower, Date = Day8 });
            Data.GetFlights().Add(new Flight(0) { ModelName = "Cub", Reason = Flight.LogReason.Crash, CrashReason = Flight.CrashType.DumbThumb, Date = Day8 });
            page = Pick(s, s.Show(), "Select Graph", "Crash/Year");
            Assert.Contains("Pwr: 1990=0", page);
            Assert.Contains("| strip \"RC LiPo Log\" 0-2", page);
            Assert.Empty(s.Errors);
        }

        [Fact]
        public void BackupReminderAtStartAfterTheDaysOrFlightsTheOptionsSet()
        {
            TestPhone.Start();
            Data.SaveModels(new List<Model> { new Model { Name = "Cub" } });
            Data.options.LastBackup = DateTime.Now.AddDays(-20);
            Data.SaveOptions();
            var s = TestPhone.Start(false);
            Assert.Contains("alert: Backup reminder | Your last backup was 20 days ago. | [OK] [Stop reminding me]", s.Show());
            s.Run("answer OK");
            Assert.Equal("DropboxPage", s.Top.GetType().Name);

            // A recent backup, but more flights since it than the option allows.
            Data.options.LastBackup = DateTime.Now;
            Data.options.ReminderFlightCount = 2;
            Data.options.BackupLastFlightCount = 1;
            Data.SaveOptions();
            Data.SaveFlights(new List<Flight> { new Flight(0), new Flight(1), new Flight(2) });
            s = TestPhone.Start(false);
            Assert.Contains("alert: Backup reminder | You have logged 2 flights since your last backup.", s.Show());
            s.Run("answer Stop reminding me");
            Assert.False(Data.options.BackupReminder);
            Assert.DoesNotContain("alert:", TestPhone.Start(false).Show());
            Assert.Empty(s.Errors);
        }
    }
}
