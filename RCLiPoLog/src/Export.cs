/*
 * Builds a tab-separated text export of the log and writes it to a file through the platform
 * IFiles service. The public flags pick which sections go in. WriteToFile calls one builder per
 * chosen section in a fixed order, joins their strings and then makes a single write to
 * exportFile. Each builder reads its records fresh from Data and produces a "[SECTION]" tag line,
 * a header row, one row per record and a blank line, so sections can be told apart when read back.
 * Flights, maintenance, charges and IR tests are picked out of shared lists by their reason or
 * state.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;

namespace RCLiPoLog
{
	public class Export
	{
		public bool exportModels;
		public bool exportBatteries;
		public bool exportPilots;
		public bool exportLocations;
		public bool exportFlights;
		public bool exportCharges;
		public bool exportMaintenance;
		public bool exportIRTests;
		public bool exportTasks;
		public bool exportSpares;
		public bool exportSetups;

		/// <summary>
		/// Only flights and charges are chosen by default. The IFiles service is static, so it is
		/// looked up once and reused by later instances.
		/// </summary>
		public Export()
		{
			exportModels = false;
			exportBatteries = false;
			exportPilots = false;
			exportLocations = false;
			exportFlights = true;
			exportCharges = true;
			exportMaintenance = false;
			exportIRTests = false;
			exportTasks = false;
			exportSpares = false;
			exportSetups = false;

			if (files == null)
				files = DependencyService.Get<IFiles>();
			if (files != null)
				dataFolder = files.GetDataFolder();
		}

		/// <summary>
		/// Path handed to IFiles.WriteAllText; it must be set before WriteToFile is called.
		/// </summary>
		public string exportFile;

		static IFiles files;

		readonly string dataFolder;

		const string NWLN = "\r\n";


		/// <summary>
		/// Returns false when any builder or the write throws, for instance when no IFiles service
		/// was found and files is still null. The file is only written once all chosen sections are
		/// built, so a failure in a builder leaves it untouched.
		/// </summary>
		public bool WriteToFile()
		{
			string csv = string.Empty;

			try
			{
				if (exportModels)
					csv += WriteModels();
				if (exportBatteries)
					csv += WriteBatteries();
				if (exportPilots)
					csv += WritePilots();
				if (exportLocations)
					csv += WriteLocations();
				if (exportFlights)
					csv += WriteFlights();
				if (exportCharges)
					csv += WriteCharges();
				// IR tests come before maintenance here, unlike the order of the flags, so the
				// file's section order follows these calls.
				if (exportIRTests)
					csv += WriteIRTests();
				if (exportMaintenance)
					csv += WriteMaintenance();
				if (exportTasks)
					csv += WriteTasks();
				if (exportSpares)
					csv += WriteSpares();
				if (exportSetups)
					csv += WriteSetups();

				files.WriteAllText(exportFile, csv);
			}
			catch
			{
				return false;
			}

			return true;
		}


		protected string WritePilots()
		{
			string csv = string.Empty;
			List<Pilot> pilots = Data.GetPilots();

			csv += "[SECTION]\tPilots\r\n";

			csv += "Name\tDateOfBirth\r\n";
			foreach (Pilot p in pilots)
			{
				// Dates use the short date pattern of the current culture, so the text depends on
				// the device's locale.
				csv += p.Name + "\t" + p.BirthDate.ToString("d");
				csv += NWLN;
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteModels()
		{
			string csv = string.Empty;
			List<Model> models = Data.GetModels();

			csv += "[SECTION]\tModels\r\n";

			csv += "Name\tType\tPower\tMinCells\tMaxCells\tPacks\tMinMAH\tMaxMAH\tFuelCapacity\tPurchased\tState\tFlights"
				+ "\tTotalFlightTime\tTotalFuel (ml)" +
				"\tDescription\tCost\tWeight\tOfficialID\r\n";

			foreach (Model m in models)
			{
				// Enums are written by name, and the column order of each row must match the
				// header line above.
				csv += m.Name + "\t" + m.ModelType.ToString() + "\t" + m.Power.ToString() + "\t";
				csv += m.CellsPerPack.ToString() + "\t" + m.MaxCellsPerPack.ToString() + "\t"  + m.PackCount.ToString() + "\t" + m.minMAH.ToString() + "\t" + m.maxMAH.ToString() + "\t";
				csv += m.FuelUsage.ToString() + "\t" + m.PurchaseDate.ToString("d") + "\t" + m.State.ToString() + "\t";
				csv += m.FlightCount.ToString() + "\t" + m.TotalFlightTime.ToString() + "\t" + m.TotalFuelUsage.ToString() + "\t" + m.Description + "\t";
				csv += m.Cost.ToString() + "\t" + m.WeightGrams.ToString() + "\t" + m.OfficialID;
				csv += NWLN;
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteBatteries()
		{
			string csv = string.Empty;
			List<Battery> batteries = Data.GetBatteries();

			csv += "[SECTION]\tBatteries\r\n";

			csv += "Name\tChemistry\tCapacity\tCells\tParallel\tDischargeC\tChargeC\tPurchased\tState\tRetired\tRxPack\tCycles\tCost\tWeight\r\n";

			foreach (Battery b in batteries)
			{
				csv += b.Name + "\t" + b.Chemistry.ToString() + "\t" + b.Capacity.ToString() + "\t" + b.CellCount.ToString() + "\t" + b.ParallelCount.ToString() + "\t";
				csv += b.DischargeRate.ToString() + "\t" + b.ChargeRate.ToString() + "\t" + b.PurchaseDate.ToString("d") +"\t" + b.ChargeState.ToString() + "\t" + b.Retired.ToString() + "\t";
        // A receiver pack is marked with X and other packs leave the column empty, the same flag
        // style as the crash and repaired columns.
        csv += (b.RxPack ? "X" : string.Empty) + "\t" + b.ChargeCount.ToString() + "\t";
				csv += b.Cost.ToString() + "\t" + b.WeightGrams.ToString();
				csv += NWLN;
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteLocations()
		{
			string csv = string.Empty;
			List<Location> locations = Data.GetLocations();

			csv += "[SECTION]\tLocations\r\n";

			csv += "Name\tLatitude\tLongitude\tNotes\r\n";

			foreach (Location l in locations)
			{
				// Coordinates get five decimals. The trailing tab leaves an extra empty column
				// after Notes.
				csv += l.Name + "\t" + l.Lat.ToString("F5") + "\t" + l.Long.ToString("F5") + "\t" + l.Details + "\t";
				csv += NWLN;
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteFlights()
		{
			string csv = string.Empty;
			List<Flight> flights = Data.GetFlights();
			List<Pilot> pilots = Data.GetPilots();
			int maxBatts = 0;

			csv += "[SECTION]\tFlights\r\n";

			// The widest battery list over every entry, maintenance ones included, sets how many
			// Battery columns the header gets, so every row lines up.
			foreach (Flight f in flights)
				maxBatts = Math.Max(maxBatts, f.Batteries.Count);

			csv += "Model\tDate\tPilot\tTime\tDuration\t";
			for (int i = 0; i < maxBatts; i++)
				csv += "Battery" + (i + 1).ToString() + "\t";
			csv += "Crash\tCrashType\tFuel Used (ml)\tLocation\tStyle\tNotes\r\n";

			foreach (Flight f in flights)
			{
				if (f.Reason == Flight.LogReason.Flight || f.Reason == Flight.LogReason.Crash)
				{
					// A pilot ID with no match leaves the Pilot column empty rather than failing.
					int pilotIdx = pilots.FindIndex(p => p.ID == f.PilotID);
					string pilotname = string.Empty;
					if (pilotIdx >= 0)
						pilotname = pilots[pilotIdx].Name;

					// The Date and Time columns both come from the same Date value, one as the
					// short date and one as the long time.
					csv += f.ModelName + "\t" + f.Date.ToString("d") + "\t" + pilotname + "\t" + f.Date.ToString("T") + "\t" + f.Duration.ToString() + "\t";
					foreach (string s in f.Batteries)
						csv += s + "\t";
					// Pads rows with fewer packs: with maxBatts 3 and one battery, one name is
					// written and then two empty cells.
					for (int i = f.Batteries.Count; i < maxBatts; i++)
						csv += "\t";
					// Crash and CrashType take two cells. A crash writes X and the reason. Any
					// other entry writes one tab, and the tab before the fuel value closes the
					// pair, leaving both cells empty.
					if (f.Reason == Flight.LogReason.Crash)
						csv += "X\t" + f.CrashReason.ToString();
					else
						csv += "\t";
					csv += "\t" + f.FuelUsed.ToString() + "\t" + f.LocationName + "\t" + f.Style + "\t" + f.Details;

					csv += NWLN;
				}
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteMaintenance()
		{
			string csv = string.Empty;
			List<Flight> flights = Data.GetFlights();

			csv += "[SECTION]\tMaintenance\r\n";

			csv += "Model\tDate\tTime\tCost\tRepaired\tNotes\r\n";
			foreach (Flight f in flights)
			{
				// Maintenance rows are the Maintenance and Repaired entries from the same list as
				// flights, and Repaired ones get an X.
				if (f.Reason == Flight.LogReason.Maintenance || f.Reason == Flight.LogReason.Repaired)
				{
					csv += f.ModelName + "\t" + f.Date.ToString("d") + "\t" + f.Date.ToString("T") + "\t" + f.RepairCost.ToString("F") + "\t";
					csv += (f.Reason == Flight.LogReason.Repaired) ? "X" : string.Empty;
					csv += "\t" + f.Details;
					csv += NWLN;
				}
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteCharges()
		{
			string csv = string.Empty;
			List<Charge> charges = Data.GetCharges();

			csv += "[SECTION]\tCharges\r\n";

			csv += "Battery\tState\tDate\tTime\tParallel\tFlownModel\tmAh\tNotes\r\n";
			foreach (Charge c in charges)
			{
				// Only finished charges count. IR test entries share this list and are written by
				// WriteIRTests instead.
				if (c.State == Battery.chargeState.Full || c.State == Battery.chargeState.Partial || c.State == Battery.chargeState.Storage)
				{
					// One row per battery in the charge. The loop body only runs when Count is at
					// least 1, so the division below never divides by zero. The recorded mAh is
					// split by the pack count: 4000 over 2 packs gives 2000 each. A series charge
					// already records mAh per pack and is not in parallel.
					foreach (string s in c.Batteries)
					{
						csv += s + "\t" + c.State.ToString() + "\t" + c.Date.ToString("d") + "\t" + c.Date.ToString("T") + "\t";
						// Parallel is Yes only for a multi-pack charge not done in series. A
						// single pack is always No.
						csv += (c.Batteries.Count > 1 && !c.InSeries) ? "Yes" : "No";
						csv += "\t" + c.FlownModel + "\t" + (c.InSeries ? c.mAH : c.mAH / c.Batteries.Count).ToString() + "\t" + c.Details;
						csv += NWLN;
					}
				}
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteIRTests()
		{
			string csv = string.Empty;
			List<Charge> charges = Data.GetCharges();
			List<Battery> batteries = Data.GetBatteries();

			csv += "[SECTION]\tIR Tests\r\n";

			// Starts at 1 so the header keeps at least one Cell column even with no batteries.
			// After that, the pack with the most cells sets the count.
			int maxCellCount = 1;
			foreach (Battery b in batteries)
				maxCellCount = Math.Max(maxCellCount, b.CellCount);

			csv += "Battery\tDate\tTime\tPack IR\t";
			for (int i = 1; i <= maxCellCount; i++)
				csv += "Cell " + i.ToString() + "\t";
			csv += "Notes\r\n";

			foreach (Charge c in charges)
			{
				if (c.State == Battery.chargeState.IRTest)
				{
					foreach (string s in c.Batteries)
					{
						// Every battery named in one test entry gets the same pack IR and cell
						// values.
						csv += s + "\t" + c.Date.ToString("d") + "\t" + c.Date.ToString("T") + "\t" + c.IR.ToString("F1") + "\t";
						if (c.cellIRs != null)
						{
							foreach (double ir in c.cellIRs)
								csv += ir.ToString("F1") + "\t";
							// Pads to the header width: with six columns and four readings, four
							// values are written and then two empty cells. A test without cell
							// readings gets only empty cells.
							for (int i = c.cellIRs.Count; i < maxCellCount; i++)
								csv += "\t";
						}
						else
						{
							for (int i = 0; i < maxCellCount; i++)
								csv += "\t";
						}
						csv += c.Details;
						csv += NWLN;
					}
				}
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteTasks()
		{
			string csv = string.Empty;
			List<Model> models = Data.GetModels();

			csv += "[SECTION]\tTasks\r\n";

			csv += "Model\tDescription\r\n";
			foreach (Model m in models)
			{
				// Models with no tasks add no rows. Each row repeats its model's name, so rows
				// stand alone.
				foreach (ModelTask t in m.TaskList)
				{
					csv += m.Name + "\t" + t.text;
					csv += NWLN;
				}
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteSpares()
		{
			string csv = string.Empty;
			List<Model> models = Data.GetModels();

			csv += "[SECTION]\tSpares\r\n";

			csv += "Model\tName\tPartNo\tCost\tStock\tNotes\r\n";
			foreach (Model m in models)
			{
				foreach (SparePart t in m.SpareParts)
				{
					// Price is written with two decimals. Models without spares add no rows.
					csv += m.Name + "\t" + t.Name + "\t" + t.PartNo + "\t" + t.Price.ToString("F2") + "\t" + t.Stock.ToString() + "\t" +  t.Notes;
					csv += NWLN;
				}
			}

			csv += NWLN;
			return csv;
		}

		protected string WriteSetups()
		{
			string csv = string.Empty;
			List<Model> models = Data.GetModels();

			csv += "[SECTION]\tSetups\r\n";

			csv += "Model\tName\tDescription\r\n";
			foreach (Model m in models)
			{
				// One row per setup item, prefixed by the model name.
				foreach (ConfigItem t in m.Configuration)
				{
					csv += m.Name + "\t" + t.Name + "\t" + t.Description;
					csv += NWLN;
				}
			}

			csv += NWLN;
			return csv;
		}

	}
}
