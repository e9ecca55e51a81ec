/*
 * Reads an RC Flight Log SQLite file and replaces the app's battery, model, flight, charge,
 * location and pilot lists, along with the options, with its contents. Import reads the tables in
 * a fixed order: batteries, sites, pilots, styles, models, then flights. The order matters because
 * ReadFlight finds each flight's model, pack, site and style by database id in the lists already
 * filled. After reading, Import derives each model's average flight time, sorts the lists and
 * saves each list and the options through Data. Any exception returns false, and by then
 * Data.options has already been replaced in memory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SQLite;

namespace RCLiPoLog
{
	/// <summary>
	/// Imports the RC Flight Log database that DropBox.ImportT3chDad has downloaded, in the same
	/// way as rcFlightbookSQL: batteries, sites, pilots, styles, models and flights replace the
	/// app's lists, and each flight with packs also logs an empty-state charge.
	/// </summary>
	class T3chDadImport {
		// RC Flight Log's table and column names are declared here, and only here.
		const string DateFormat = "yyyy-MM-dd HH:mm:ss";
		/// <summary>
		/// sqlite-net maps each row to these classes by the Column names, so a column that is not
		/// declared here is not read.
		/// </summary>
		[Table("Battery")] public class table_battery { [Column("id")] public int id { get; set; } [Column("name")] public string name { get; set; } [Column("cells")] public int cells { get; set; } [Column("capacity")] public int capacity { get; set; } [Column("c_rating")] public int c_rating { get; set; } [Column("cycles")] public int cycles { get; set; } [Column("purchased")] public string purchased { get; set; } [Column("notes")] public string notes { get; set; } }
		[Table("Site")] public class table_site { [Column("id")] public int id { get; set; } [Column("name")] public string name { get; set; } [Column("details")] public string details { get; set; } [Column("latitude")] public double latitude { get; set; } [Column("longitude")] public double longitude { get; set; } }
		[Table("Pilot")] public class table_pilot { [Column("id")] public int id { get; set; } [Column("first_name")] public string first_name { get; set; } [Column("last_name")] public string last_name { get; set; } [Column("birth_date")] public string birth_date { get; set; } [Column("registration")] public string registration { get; set; } }
		[Table("Style")] public class table_style { [Column("id")] public int id { get; set; } [Column("name")] public string name { get; set; } }
		[Table("Model")] public class table_model { [Column("id")] public int id { get; set; } [Column("name")] public string name { get; set; } [Column("type")] public string type { get; set; } [Column("power")] public string power { get; set; } [Column("purchased")] public string purchased { get; set; } [Column("price")] public double price { get; set; } [Column("notes")] public string notes { get; set; } }
		[Table("Flight")] public class table_flight { [Column("id")] public int id { get; set; } [Column("model_id")] public int model_id { get; set; } [Column("battery_id")] public int battery_id { get; set; } [Column("pilot_id")] public int pilot_id { get; set; } [Column("site_id")] public int site_id { get; set; } [Column("style_id")] public int style_id { get; set; } [Column("date")] public string date { get; set; } [Column("duration")] public int duration { get; set; } [Column("mah_used")] public int mah_used { get; set; } [Column("crashed")] public bool crashed { get; set; } [Column("notes")] public string notes { get; set; } }

		/// <summary>
		/// These lists start empty for each instance and are filled only by Import and ReadFlight.
		/// </summary>
		List<Battery> listBatteries = new List<Battery>();
		List<Model> listModel = new List<Model>();
		List<Flight> listFlights = new List<Flight>();
		List<Charge> listCharges = new List<Charge>();
		List<Location> listLocation = new List<Location>();
		List<Pilot> listPilot = new List<Pilot>();

		public bool Import() {
			// As with rcFlightbook, import starts from default options (the style list included);
			// only the Dropbox token is carried over.
			string token = Data.options.DropboxToken;
			// The options are replaced before the file is opened, so a failed import still leaves
			// the defaults in memory, with the old token.
			Data.options = new Options { DropboxToken = token };
			try {
				using (SQLiteConnection sql = new SQLiteConnection(DropBox.GetT3chDataFile(), true)) {
					foreach (table_battery t in sql.Table<table_battery>()) {
						Battery b = new Battery { ID = t.id, Name = t.name, CellCount = t.cells, Capacity = t.capacity, DischargeRate = t.c_rating, ChargeCount = t.cycles, Notes = t.notes };
						b.PurchaseDate = ParseDate(t.purchased, b.PurchaseDate);
						listBatteries.Add(b);
					}
					foreach (table_site t in sql.Table<table_site>())
						listLocation.Add(new Location { ID = t.id, Name = t.name, Details = t.details, Lat = t.latitude, Long = t.longitude });
					foreach (table_pilot t in sql.Table<table_pilot>()) {
						Pilot p = new Pilot { ID = t.id, FirstName = t.first_name, LastName = t.last_name, RegistrationNo = t.registration };
						p.BirthDate = ParseDate(t.birth_date, p.BirthDate);
						listPilot.Add(p);
					}
					foreach (table_style t in sql.Table<table_style>())
						Data.options.Styles.Add(new FlightStyle(t.name) { ID = t.id });
					foreach (table_model t in sql.Table<table_model>()) {
						// A CellsPerPack of 0 marks a model for which no pack has been seen yet,
						// and ReadFlight widens the range from it.
						Model m = new Model { ID = t.id, Name = t.name, Cost = t.price, Description = t.notes, CellsPerPack = 0 };
						m.PurchaseDate = ParseDate(t.purchased, m.PurchaseDate);
						// Type and power are stored by name, e.g. "Heli" and "Nitro"; unknown names give
						// Other and Electric.
						m.ModelType = Enum.TryParse(t.type, true, out Model.type mt) ? mt : Model.type.Other;
						m.Power = Enum.TryParse(t.power, true, out Model.power mp) ? mp : Model.power.Electric;
						listModel.Add(m);
					}
					foreach (table_flight t in sql.Table<table_flight>())
						ReadFlight(t);
				}

				// The average is whole seconds, truncated. For example, 3 flights totalling 1000 s
				// give 333 s.
				foreach (Model m in listModel.Where(m => m.FlightCount > 0))
					m.FlightDuration = new TimeSpan(0, 0, (int)m.TotalFlightTime.TotalSeconds / m.FlightCount);
				listBatteries.Sort((b1, b2) => b1.Name.CompareTo(b2.Name));
				listModel.Sort((b1, b2) => b1.Name.CompareTo(b2.Name));
				listCharges.Sort((b1, b2) => b1.Date.CompareTo(b2.Date));
				listFlights.Sort((b1, b2) => b1.Date.CompareTo(b2.Date));

				// Saving renumbers batteries, models, flights, charges and locations to their
				// sorted list positions, so the database ids are lost here. Flights and charges
				// keep their links because they name models and packs. Pilots are not renumbered,
				// so PilotID still matches.
				Data.SaveBatteries(listBatteries);
				Data.SaveModels(listModel);
				Data.SaveFlights(listFlights);
				Data.SaveCharges(listCharges);
				Data.SaveLocations(listLocation);
				Data.SavePilots(listPilot);
				Data.SaveOptions();
				return true;
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Adds one flight, updating its model's and battery's counters as rcFlightbookSQL does.
		/// </summary>
		void ReadFlight(table_flight t) {
			// The duration column holds seconds, so 125 becomes 2:05.
			Flight f = new Flight(t.id) { Details = t.notes, PilotID = t.pilot_id, Duration = new TimeSpan(0, 0, t.duration) };
			f.Date = ParseDate(t.date, f.Date);
			f.Reason = t.crashed ? Flight.LogReason.Crash : Flight.LogReason.Flight;
			Model m = listModel.FirstOrDefault(x => x.ID == t.model_id);
			if (m != null) {
				f.ModelName = m.Name;
				f.FuelType = m.Power;
				// Only a later flight moves LastFlightDate, so the rows can come in any order.
				if (f.Date > m.LastFlightDate) m.LastFlightDate = f.Date;
				m.FlightCount++;
				m.TotalFlightTime += f.Duration;
				if (t.crashed) { m.CrashCount++; if (f.Date > m.LastCrashDate) m.LastCrashDate = f.Date; }
			}
			// An unknown site id keeps the Flight's default LocationName.
			f.LocationName = listLocation.FirstOrDefault(l => l.ID == t.site_id)?.Name ?? f.LocationName;
			// This lookup is why each imported style keeps its table id.
			f.Style = Data.options.Styles.FirstOrDefault(s => s.ID == t.style_id)?.style ?? f.Style;
			Battery b = listBatteries.FirstOrDefault(x => x.ID == t.battery_id);
			if (b != null) {
				// Each flight adds one cycle on top of the cycles count from the battery table.
				b.ChargeCount++;
				f.Batteries.Add(b.Name);
				// Only a flight dated after the last charge moves the last-charged and last-used
				// dates, and both get the flight's date.
				if (f.Date > b.DateLastCharged) b.DateLastUsed = b.DateLastCharged = f.Date;
				if (m != null) {
					// The model's cell and mAh ranges widen to every pack flown in it.
					if (m.CellsPerPack == 0) m.MaxCellsPerPack = m.CellsPerPack = b.CellCount;
					else if (b.CellCount != 0) { m.CellsPerPack = Math.Min(m.CellsPerPack, b.CellCount); m.MaxCellsPerPack = Math.Max(m.MaxCellsPerPack, b.CellCount); }
					// For example, packs of 2200 then 1800 mAh give a minimum of 1800 and a
					// maximum of 2200. A pack with capacity 0 leaves the range as it is.
					if (m.minMAH == 0) m.minMAH = m.maxMAH = b.Capacity;
					else if (b.Capacity != 0) { m.minMAH = Math.Min(m.minMAH, b.Capacity); m.maxMAH = Math.Max(m.maxMAH, b.Capacity); }
				}
				// Each flight with a known pack logs that pack as emptied on the flight's date,
				// with the mAh used.
				Charge c = new Charge { Date = f.Date, State = Battery.chargeState.Empty, mAH = t.mah_used, FlownModel = f.ModelName };
				c.Batteries.Add(b.Name);
				listCharges.Add(c);
			}
			listFlights.Add(f);
		}

		/// <summary>
		/// Reads a date stored as text; a missing or malformed value keeps the given default.
		/// </summary>
		static DateTime ParseDate(string s, DateTime fallback) {
			// Only the exact pattern matches. A value with a 'T' separator, without seconds, or
			// null returns the fallback.
			return DateTime.TryParseExact(s, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d) ? d : fallback;
		}
	}
}
