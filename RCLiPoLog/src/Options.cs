/*
 * Holds the app's saved settings with their defaults, a pilot record with derived display text, an
 * importer that copies an SQLite flight-book database into the app's own lists, and an image
 * control whose bindable Rot value sets its rotation. The importer's constructor resolves the
 * platform file service and data folder. Import then replaces Data.options and reads batteries,
 * locations, pilots, styles, models and finally flights. Flights come last because each flight is
 * matched to the models, locations, styles and batteries already loaded, and it updates their
 * counters and ranges. Only when every reader succeeds are averages computed, lists sorted and
 * everything saved through Data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace RCLiPoLog {
	/// <summary>
	/// Settings object that Data.SaveOptions stores. Fields the constructor does not assign, such
	/// as SelectPackOnBarcode, mAhPerPack and the last-known coordinates, start at the C# defaults
	/// of false, 0 or null.
	/// </summary>
	public class Options {
		public bool HideRetiredModels;
		public bool HideRetiredBatteries;
		public bool SelectPackOnBarcode;
		public bool LogTime;
		public bool LogDischargeWhenFlown;
		public bool AlwaysEnableChargeAndFly;
		public bool AlwaysLogIR;
		public bool LogWeather;
		public bool LogBatteryOnFlight;
		public bool mAhPerPack;

		public int DefaultFuelUsed;
		public double LastKnownLat;
		public double LastKnownLong;
		public double LastTemperature;
		public double LastWindSpeed;

		public int ModelSortOrder;
		public int BatterySortOrder;
		public int SparesSortOrder;
		public bool ModelSortAscending;
		public bool BatterySortAscending;

		/// <summary>
		/// Display filters for the log, model and battery lists. The constructor sets every one of
		/// these flags to true, so a fresh Options hides nothing.
		/// </summary>
		public bool LogShowSummary, LogShowBatteries, LogShowModels, LogShowTransmitters, LogShowPilots, LogShowLocations, LogShowFuel;
		public bool ModelShowPlanes, ModelShowHelis, ModelShowDrones, ModelShowGlider, ModelShowWings, ModelShowJets, ModelShowCars, ModelShowBoats, ModelShowOther;
		public bool ModelShowElectric, ModelShowNitro, ModelShowGas, ModelShowKerosene, ModelShowDiesel, ModelShowJetA, ModelShowNone, ModelShowBenzine;
		public bool BatShowLiPo, BatShowLiPoHV, BatShowLiIon, BatShowLiFe, BatShowNiMH, BatShowNiCad, BatShowPb, BatShowOther;
		/// <summary>
		/// The constructor sets these bounds to 1–16 cells and 0–20000 mAh.
		/// </summary>
		public int BatShowMinCells, BatShowMaxCells;
		public int BatShowMinmAh, BatShowMaxmAh;
		public bool HideSubBatteries, BatShowFlight, BatShowRx, BatShowTx;
		public bool HideRetiredModelsInLog;
		/// <summary>
		/// Unit choices default to Metric, KPH, Celsius and Kilograms in the constructor.
		/// </summary>
		public enum Units { Metric, USImperial, UKImperial };
		public Units WetUnits;
		public enum WindspeedUnits { KPH, MPH, MPS, Knots, Beaufort };
		public WindspeedUnits WSUnits;
		public enum TemperatureUnits { C, F, K };
		public TemperatureUnits TempUnits;
		public enum MassUnits { Grams, Kilograms, Lbs };
		public MassUnits WeightUnits;

		public string AppVersion {
			get;
			set;
		}
		public string LastFlightLocation {
			get;
			set;
		}
		public string FlightLogPilot {
			get;
			set;
		}
		public string FlightLogLocation {
			get;
			set;
		}
		public string Currency {
			get;
			set;
		}

		/// <summary>
		/// Import clears this list and refills it from the database's style table. Imported flights
		/// find their style by matching FlightStyle.ID.
		/// </summary>
		public List<FlightStyle> Styles = new List<FlightStyle>();
		public string UnlockActivate
		{
			get;
			set;
		}
		public string NFCActivate
		{
			get;
			set;
		}
		public bool CountSparesStock;
		public bool NoDays;
		public bool LargeText;
		public bool ReadOnlyQRCode;
		public bool ShowQRCodeButton;
		public bool QRButtomOnRight;
		public bool DoNotTranslate;
		public bool CheckTasksOnStart;
		public bool DropboxKeepBackups;
		public int NextPilotID;
		public int NextTransmitterID;
		public string DropboxToken {
			get;
			set;
		}
		public bool BackupReminder;
		/// <summary>
		/// Set to the moment this object is constructed, not to the time of any real backup.
		/// </summary>
		public DateTime LastBackup;
		public int BackupLastFlightCount;
		public int ReminderFlightCount;
		public int ReminderAfterDays;
		public bool InvertTheme;

		public Options() {
			// A freshly built Options carries the running app's version string.
			AppVersion = Data.GetAppVersion();

			HideRetiredBatteries = false;
			HideRetiredModels = false;
			LogTime = false;
			LogDischargeWhenFlown = false;
			AlwaysEnableChargeAndFly = false;
			AlwaysLogIR = false;

			DefaultFuelUsed = 0;
			ModelSortOrder = 0;
			ModelSortAscending = true;
			BatterySortOrder = 0;
			BatterySortAscending = true;
			SparesSortOrder = 0;

			WetUnits = Units.Metric;
			WSUnits = WindspeedUnits.KPH;
			TempUnits = TemperatureUnits.C;
			WeightUnits = MassUnits.Kilograms;
			Currency = string.Empty;

			CountSparesStock = true;
			NoDays = false;
			DropboxKeepBackups = true;
			LargeText = false;
			ReadOnlyQRCode = true;
			ShowQRCodeButton = true;
			DoNotTranslate = false;
			CheckTasksOnStart = true;
			LogWeather = true;
			LogBatteryOnFlight = true;

			NextPilotID = 1;
			NextTransmitterID = 1;

			LogShowSummary = LogShowBatteries = LogShowModels = LogShowTransmitters = LogShowPilots = LogShowLocations = LogShowFuel = true;
			ModelShowPlanes = ModelShowHelis = ModelShowDrones = ModelShowGlider = ModelShowWings = ModelShowJets = ModelShowCars = ModelShowBoats = ModelShowOther = true;
			ModelShowElectric = ModelShowNitro = ModelShowGas = ModelShowKerosene = ModelShowDiesel = ModelShowJetA = ModelShowNone = ModelShowBenzine = true;
			BatShowLiPo = BatShowLiPoHV = BatShowLiIon = BatShowLiFe = BatShowNiMH = BatShowNiCad = BatShowPb = BatShowOther = true;
			BatShowFlight = BatShowRx = BatShowTx = true;
			FlightLogPilot = "All";
			FlightLogLocation = "All";
			BatShowMinCells = 1; BatShowMaxCells = 16;	// cover the full range of cell counts on flight logging
			BatShowMinmAh = 0; BatShowMaxmAh = 20000;	// cover the full range of mAh on flight logging
			HideSubBatteries = false;

			// ReadFlightData writes this same -100.0 into each imported flight's temperature and
			// wind speed.
			LastTemperature = LastWindSpeed = -100.0;

			BackupReminder = true;
			LastBackup = System.DateTime.Now;
			ReminderAfterDays = 14;
			ReminderFlightCount = 25;

			InvertTheme = false;
		}
	}

	public class Pilot {
		public int ID;

		public string FirstName {
			get;
			set;
		}

		public string LastName {
			get;
			set;
		}

		public string RegistrationNo {
			get;
			set;
		}

		public DateTime BirthDate;

		public string DefFlightStyle {
			get;
			set;
		}

		public string PhotoPath {
			get;
			set;
		}

		public double PhotoRotation;

		/// <summary>
		/// Derived from the name parts and not serialized. For example, "First" and "Last" give
		/// "First Last", a blank first name with "Last" gives "Last", and both blank with ID 3 give
		/// "Pilot 3".
		/// </summary>
		[JsonIgnore]
		public string Name {
			get {
				string strBase = FirstName;
				if (String.IsNullOrWhiteSpace(strBase))
					strBase = LastName;
				else if (!String.IsNullOrWhiteSpace(LastName))
					strBase += " " + LastName;

				if (String.IsNullOrWhiteSpace(strBase))
					strBase = "Pilot " + ID.ToString();
				return strBase;
			}
		}

		/// <summary>
		/// The second line of the pilot list: registration number and default style, when set.
		/// </summary>
		[JsonIgnore]
		public string Description {
			// Empty when neither value is set. When both are set, the two translated label/value
			// pairs are joined with ", ".
			get {
				var parts = new List<string>();
				if (!String.IsNullOrWhiteSpace(RegistrationNo)) parts.Add(Data.Translate("RegistrationNumber") + ": " + RegistrationNo);
				if (!String.IsNullOrWhiteSpace(DefFlightStyle)) parts.Add(Data.Translate("DefaultStyle") + ": " + DefFlightStyle);
				return String.Join(", ", parts);
			}
		}

		public Pilot() {
			// Imported pilots keep this fixed default birth date when their birth text cannot be
			// parsed.
			BirthDate = new DateTime(2000, 1, 1);
			PhotoRotation = 0.0;
		}
	}

	/// <summary>
	/// The nested table_* classes mirror the database columns by property name, so SQLite-net can
	/// map each row onto them. By default SQLite-net also uses each class name as its table name.
	/// </summary>
	class rcFlightbookSQL {
		string dataFolder;
		public class table_accutype { public int accutype_id { get; set; } public String accutype_manufacturer { get; set; } public String accutype_name { get; set; } public int accutype_cells { get; set; } public int accutype_cap { get; set; } public int accutype_c { get; set; } }
		public class table_accu { public int accu_id { get; set; } public string accu_name { get; set; } public int accu_type { get; set; } public string accu_birth { get; set; } public int accu_status { get; set; } public string accu_memo { get; set; } public int accu_initcycles { get; set; } public int accu_chargeamp { get; set; } }
		public class table_location { public int location_id { get; set; } public string location_name { get; set; } public string location_street { get; set; } public string location_city { get; set; } public double location_latitude { get; set; } public double location_longitude { get; set; } public string location_country { get; set; } }
		public class table_model { public int model_id { get; set; } public string model_name { get; set; } public int model_type { get; set; } public string model_birth { get; set; } public double model_price { get; set; } public string model_memo { get; set; } public byte[] model_imagedata { get; set; } public int model_position { get; set; } public int model_maintenance { get; set; } }
		public class table_modeltype { public int modeltype_id { get; set; } public string modeltype_manufacturer { get; set; } public string modeltype_name { get; set; } public int modeltype_drivetype { get; set; } }
		public class table_flight { public int flight_id { get; set; } public int flight_pilot { get; set; } public int flight_model { get; set; } public string flight_date { get; set; } public int flight_time { get; set; } public int flight_accu { get; set; } public int flight_capused { get; set; } public int flight_location { get; set; } public int flight_style { get; set; } public int flight_idle { get; set; } public string flight_memo { get; set; } public int flight_secondaccu { get; set; } }
		public class table_style { public int style_id { get; set; } public string style_name { get; set; } }
		public class table_pilot { public int pilot_id { get; set; } public string pilot_lastname { get; set; } public string pilot_firstname { get; set; } public string pilot_birth { get; set; } public int pilot_location { get; set; } public byte[] pilot_imagedata { get; set; } }

		/// <summary>
		/// Static, so it is shared by all instances and resolved through DependencyService only
		/// once. When no IFiles implementation is registered, dataFolder stays null.
		/// </summary>
		static IFiles files;
		/// <summary>
		/// Working lists filled by the Read* methods and handed to Data only after a fully
		/// successful Import.
		/// </summary>
		List<Battery> listBatteries = new List<Battery>();
		List<Model> listModel = new List<Model>();
		List<Flight> listFlights = new List<Flight>();
		List<Charge> listCharges = new List<Charge>();
		List<Location> listLocation = new List<Location>();
		List<Pilot> listPilot = new List<Pilot>();

		public rcFlightbookSQL() {
			if (files == null)
				files = DependencyService.Get<IFiles>();

			if (files != null)
				dataFolder = files.GetDataFolder();
		}

		public bool Import() {
			bool fResult = true;
			// Data.options is replaced before the database is opened, so styles are read into a
			// fresh Options. That Options is saved only if every read succeeds.
			Data.options = new Options();
			try {
				using SQLite.SQLiteConnection flightData = new SQLite.SQLiteConnection(DropBox.GetRcFlightbookDataFile(), true);
				// &= does not short-circuit, so every reader still runs after an earlier one
				// fails. The order matters because ReadFlightData looks up items from all the
				// earlier lists.
				fResult &= ReadBatteryData(flightData);
				fResult &= ReadLocationData(flightData);
				fResult &= ReadPilotData(flightData);
				fResult &= ReadStyleData(flightData);
				fResult &= ReadModelData(flightData);
				fResult &= ReadFlightData(flightData);

				if (fResult) {
					foreach (Model m in listModel) {
						// Average flight time per model uses integer seconds. For example, 1000 s
						// over 3 flights gives 333 s. Models with no flights are skipped, which
						// avoids dividing by zero.
						if (m.FlightCount > 0)
							m.FlightDuration = new TimeSpan(0, 0, (int)m.TotalFlightTime.TotalSeconds / m.FlightCount);
					}
					// Batteries and models are sorted by name with string.CompareTo, which is
					// culture-sensitive. Charges and flights are sorted by date.
					listBatteries.Sort((b1, b2) => { return b1.Name.CompareTo(b2.Name); });
					listModel.Sort((b1, b2) => { return b1.Name.CompareTo(b2.Name); });
					listCharges.Sort((b1, b2) => { return b1.Date.CompareTo(b2.Date); });
					listFlights.Sort((b1, b2) => { return b1.Date.CompareTo(b2.Date); });

					Data.SaveBatteries(listBatteries);
					Data.SaveModels(listModel);
					Data.SaveFlights(listFlights);
					Data.SaveCharges(listCharges);
					Data.SaveLocations(listLocation);
					Data.SavePilots(listPilot);
					Data.SaveOptions();
				}
			} catch {
				fResult = false;
			}

			return fResult;
		}

		/// <summary>
		/// Converts accu rows into Battery objects. Each pack's capacity, cell count and C rating
		/// come from its accutype row.
		/// </summary>
		bool ReadBatteryData(SQLite.SQLiteConnection sql) {
			bool fResult = true;
			try {
				listBatteries.Clear();
				SQLite.TableQuery<table_accutype> accutypes = sql.Table<table_accutype>();
				foreach (table_accu accu in sql.Table<table_accu>()) {
					Battery b = new Battery();
					b.ID = accu.accu_id;
					b.Name = accu.accu_name;
					// Starts at the recorded initial cycles. ReadFlightData then adds one for each
					// flight that used the pack.
					b.ChargeCount = accu.accu_initcycles;
					b.Notes = accu.accu_memo;
					// The type query is enumerated again for each battery. If several rows match,
					// the last one wins. If none match, those values stay as new Battery left
					// them.
					foreach (table_accutype at in accutypes) {
						if (at.accutype_id == accu.accu_type) {
							b.Capacity = at.accutype_cap;
							b.CellCount = at.accutype_cells;
							b.DischargeRate = at.accutype_c;
						}
					}

					try {
						// The text must match the exact year-month-day hour:minute:second layout.
						// A mismatch or a null value throws, and the empty catch leaves the
						// default date in place.
						b.PurchaseDate = System.DateTime.ParseExact(accu.accu_birth, "yyyy-MM-dd H:mm:ss", CultureInfo.InvariantCulture);
					} catch {
					}

					listBatteries.Add(b);
				}
			} catch {
				fResult = false;
			}
			return fResult;
		}

		bool ReadLocationData(SQLite.SQLiteConnection sql) {
			bool fResult = true;

			try {
				listLocation.Clear();
				foreach (table_location l in sql.Table<table_location>()) {
					Location loc = new Location();

					loc.ID = l.location_id;
					loc.Name = l.location_name;
					// Joins the three parts with ", " even when some are empty or null, so a
					// missing street yields text starting with ", ".
					loc.Details = l.location_street + ", " + l.location_city + ", " + l.location_country;
					loc.Lat = l.location_latitude;
					loc.Long = l.location_longitude;

					listLocation.Add(loc);
				}
			} catch {
				fResult = false;
			}
			return fResult;
		}

		bool ReadPilotData(SQLite.SQLiteConnection sql) {
			bool fResult = true;

			try {
				listPilot.Clear();
				foreach (table_pilot t in sql.Table<table_pilot>()) {
					Pilot p = new Pilot();

					p.ID = t.pilot_id;
					p.FirstName = t.pilot_firstname;
					p.LastName = t.pilot_lastname;
					try {
						p.BirthDate = System.DateTime.ParseExact(t.pilot_birth, "yyyy-MM-dd H:mm:ss", CultureInfo.InvariantCulture);
					} catch {
					}

					if (t.pilot_imagedata != null) {
						// Stored as CleanInput(first + last) + "_" + id + ".png". For example,
						// "Jo" and "Smith" with ID 4 give "JoSmith_4.png". The ID keeps files
						// distinct when cleaned names collide or clean to empty.
						string szPilotImage = Path.Combine(dataFolder, CleanInput(t.pilot_firstname + t.pilot_lastname) + "_" + t.pilot_id + ".png");
						// The raw bytes are written unchanged, whatever image format they hold.
						files.WriteAllBytes(szPilotImage, t.pilot_imagedata);
						p.PhotoPath = szPilotImage;
						p.PhotoRotation = 0;
					}

					listPilot.Add(p);
				}
			} catch {
				fResult = false;
			}
			return fResult;
		}

		bool ReadStyleData(SQLite.SQLiteConnection sql) {
			bool fResult = true;

			try {
				Data.options.Styles.Clear();
				foreach (table_style s in sql.Table<table_style>()) {
					// The style's database ID is kept because flight rows refer to styles by that
					// number.
					FlightStyle fl = new FlightStyle(s.style_name);

					fl.ID = s.style_id;

					Data.options.Styles.Add(fl);
				}
			} catch {
				fResult = false;
			}
			return fResult;
		}

		bool ReadModelData(SQLite.SQLiteConnection sql) {
			bool fResult = true;
			try {
				listModel.Clear();
				SQLite.TableQuery<table_modeltype> modeltypes = sql.Table<table_modeltype>();
				foreach (table_model mod in sql.Table<table_model>()) {
					Model m = new Model();
					m.ID = mod.model_id;
					m.Name = mod.model_name;
					try {
						m.PurchaseDate = System.DateTime.ParseExact(mod.model_birth, "yyyy-MM-dd H:mm:ss", CultureInfo.InvariantCulture);
					} catch {
					}
					foreach (table_modeltype mt in modeltypes) {
						// Drive type 0 maps to Electric and 1 to Nitro. Any other value leaves
						// Power as new Model set it.
						if (mt.modeltype_id == mod.model_type) {
							if (mt.modeltype_drivetype == 0)
								m.Power = Model.power.Electric;
							else if (mt.modeltype_drivetype == 1)
								m.Power = Model.power.Nitro;
						}
					}
					m.Cost = mod.model_price;
					m.Description = mod.model_memo;
					// Every imported model becomes type Other. CellsPerPack is reset to 0 so the
					// first battery flown in ReadFlightData starts the pack range.
					m.ModelType = Model.type.Other;
					m.CellsPerPack = 0;

					if (mod.model_imagedata != null) {
						String szModelImage = Path.Combine(dataFolder, CleanInput(mod.model_name) + "_" + mod.model_id + ".png");
						files.WriteAllBytes(szModelImage, mod.model_imagedata);
						m.PhotoPath = szModelImage;
						m.PhotoRotation = 0;
					}

					listModel.Add(m);
				}
			} catch {
				fResult = false;
			}
			return fResult;
		}

		bool ReadFlightData(SQLite.SQLiteConnection sql) {
			bool fResult = true;

			try {
				listFlights.Clear();
				foreach (table_flight tf in sql.Table<table_flight>()) {
					Flight f = new Flight(tf.flight_id);

					f.Details = tf.flight_memo;
					f.PilotID = tf.flight_pilot;
					try {
						f.Date = System.DateTime.ParseExact(tf.flight_date, "yyyy-MM-dd H:mm:ss",
							CultureInfo.InvariantCulture);
					} catch {
					}
					// The stored flight time is a count of seconds.
					f.Duration = new TimeSpan(0, 0, tf.flight_time);
					f.TemperatureC = f.WindSpeedKPH = -100.0;
					// This query is lazy and is re-evaluated each time it is enumerated, here and
					// inside the battery loop below. If no model matches, ModelName stays unset
					// and no model counters change.
					IEnumerable<Model> models = listModel.Where(m => m.ID == tf.flight_model);
					foreach (Model m in models) {
						f.ModelName = m.Name;
						// Keeps the latest flight date seen for the model, whatever order the rows
						// arrive in.
						if (f.Date > m.LastFlightDate)
							m.LastFlightDate = f.Date;
						m.FlightCount++;
						m.TotalFlightTime = m.TotalFlightTime + f.Duration;
					}
					foreach (Location loc in listLocation.Where(l => l.ID == tf.flight_location)) {
						f.LocationName = loc.Name;
					}
					foreach (FlightStyle fs in Data.options.Styles.Where(s => s.ID == tf.flight_style)) {
						f.Style = fs.style;
					}
					// Matches either the first or the second pack. A battery that is both is still
					// listed once, because this filters the battery list. The query is lazy and is
					// enumerated three times below.
					IEnumerable<Battery> batts = listBatteries.Where(b => b.ID == tf.flight_accu || b.ID == tf.flight_secondaccu);
					foreach (Battery b in batts) {
						b.ChargeCount++;
						f.Batteries.Add(b.Name);
						// Last-used and last-charged dates move together, and only forward.
						if (f.Date > b.DateLastCharged)
							b.DateLastUsed = b.DateLastCharged = f.Date;

						// Adjust min/max range of packs
						foreach (Model m in models) {
							// Tracks the smallest and largest pack flown in each model. For
							// example, packs of 3, 4 and 2 cells give CellsPerPack 2 and
							// MaxCellsPerPack 4. Zero values are ignored once a range exists. A
							// zero from the first pack leaves the field at 0, so the next pack
							// starts the range again. Capacity is handled the same way.
							if (m.CellsPerPack == 0)
								m.MaxCellsPerPack = m.CellsPerPack = b.CellCount;
							else if (b.CellCount != 0) {
								m.CellsPerPack = Math.Min(m.CellsPerPack, b.CellCount);
								m.MaxCellsPerPack = Math.Max(m.MaxCellsPerPack, b.CellCount);
							}
							if (m.minMAH == 0)
								m.minMAH = m.maxMAH = b.Capacity;
							else if (b.Capacity != 0) {
								m.minMAH = Math.Min(m.minMAH, b.Capacity);
								m.maxMAH = Math.Max(m.maxMAH, b.Capacity);
							}
						}
					}

					// Creates one empty-state Charge per flight that matched at least one pack. It
					// records the mAh used and the model name, and lists every pack used on that
					// flight.
					if (batts.Count() > 0) {
						Charge c = new Charge();
						c.Date = f.Date;
						c.State = Battery.chargeState.Empty;
						c.mAH = tf.flight_capused;
						c.FlownModel = f.ModelName;
						foreach (Battery b in batts) {
							c.Batteries.Add(b.Name);
						}
						listCharges.Add(c);
					}

					listFlights.Add(f);
				}
			} catch {
				fResult = false;
			}
			return fResult;
		}

		/// <summary>
		/// Keeps word characters, dots, @ and hyphens and drops everything else, so "Jo Smith!"
		/// becomes "JoSmith". The regex is limited to 1.5 seconds, and a timeout yields an empty
		/// string.
		/// </summary>
		static string CleanInput(String strIn) {
			// Replace invalid characters with empty strings.
			try {
				return System.Text.RegularExpressions.Regex.Replace(strIn, @"[^\w\.@-]",
									   "", System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1.5));
			}
			// If we timeout when replacing invalid characters, 
			// treat the filename as Empty.
			catch (System.Text.RegularExpressions.RegexMatchTimeoutException) {
				return String.Empty;
			}
		}
	}

	/// <summary>
	/// The bindable property is registered under the name "Rotation", while its CLR accessor is
	/// Rot. The final lambda is the coerce callback: each time a value is set, it copies the value
	/// into VisualElement.Rotation in degrees and returns the value unchanged.
	/// </summary>
	public class RotatedImage : Image {
		public static readonly BindableProperty RotProperty = BindableProperty.Create("Rotation", typeof(double), typeof(RotatedImage), 0.0, BindingMode.OneWay, null, null, null,
			(BindableObject bindable, object value) => {
				(bindable as RotatedImage).Rotation = (double)value;
				return value;
			});

		public double Rot {
			get { return (double)GetValue(RotProperty); }
			set { SetValue(RotProperty, value); }
		}

		public RotatedImage() {
			// At construction Rot still holds its 0.0 default, so the image starts unrotated.
			Rotation = Rot;
		}
	}
}
