/*
 * Describes one model: its power setup, purchase data, running totals and its own lists of tasks,
 * spare parts, favourite batteries and setup items. The constructor gives a new model its
 * defaults. EnsureUniqueName changes the name until no other entry in a list shares it. The
 * JsonIgnore properties turn the fields into the text and colours a model list shows. Whether the
 * model needs attention comes from asking each ModelTask, so ListDescription and
 * ListDescriptionColour both follow AnyDueTasks.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Xamarin.Forms;


namespace RCLiPoLog
{
    public class Model
    {
		[JsonIgnore]
		public int ID;
        public string Name { get; set; }
        public string OfficialID { get; set; }
		public string QRCode { get; set; }
		public string TagID { get; set; }
		public string SubType { get; set; }
        public enum type { Plane, Heli, Drone, Glider, Wing, Jet, Car, Other, Boat };
        public type ModelType;
        public enum power { Electric, Nitro, Gas, Kerosene, None, Diesel, JetA, Benzine };
        public power Power;
        public int CellsPerPack;
        /// <summary>
        /// Set to 0 by the constructor; the export writes it beside CellsPerPack as MaxCells.
        /// </summary>
        public int MaxCellsPerPack;
        public int PackCount;
        public enum packsConfig { Series, Parallel };
        public packsConfig PackConfiguration;
        public int minMAH;
        public int maxMAH;
        public int FuelUsage;
        public TimeSpan FlightDuration;
        public string Description { get; set; }
        public DateTime PurchaseDate;
        public double Cost;
        public int WeightGrams;
        public string PhotoPath { get; set; }
        public double PhotoRotation { get; set; }
        public enum state { Working, Crashed, Retired};
        public state State;
        public bool RxPackRequired;
        public string DefaultRxPack;
		public bool RxPack2Required;
		public string DefaultRxPack2;
		public int TransmitterID;

        public bool Favourite;
        public int FlightCount;
        public TimeSpan TotalFlightTime;
        public DateTime LastFlightDate;
        public int CrashCount;
        public DateTime LastCrashDate;
        public int TotalFuelUsage;

        /// <summary>
        /// Created empty so that the per-model loops in Export and AnyDueTasks can run on a new
        /// model.
        /// </summary>
        public List<ModelTask> TaskList = new List<ModelTask>();
        public List<SparePart> SpareParts = new List<SparePart>();
        public List<string> FavouriteBatteries = new List<string>();
        public List<ConfigItem> Configuration = new List<ConfigItem>();

        /// <summary>
        /// Name comes from a translation, so a new model's name follows the app language.
        /// </summary>
        public Model()
        {
            Name = Data.Translate("NewModel");
            ModelType = type.Plane;
            SubType = string.Empty;
            Power = power.Electric;
            CellsPerPack = 1;
            PackConfiguration = packsConfig.Series;
            MaxCellsPerPack = 0;
            PackCount = 1;
            FlightDuration = new TimeSpan(0, 5, 0);
            PurchaseDate = DateTime.Today;
            State = state.Working;
            PhotoRotation = 180;
            TransmitterID = 0;
            CrashCount = 0;
        }

        /// <summary>
        /// excludeIdx is the model's own position in existing, so an edited model does not clash
        /// with itself; -1 checks every entry.
        /// </summary>
        public void EnsureUniqueName( List<Model> existing, int excludeIdx = -1)
        {
            bool found;
            // After any rename the whole list is checked again, because the new name may match an
            // entry already passed. The loop stops once a pass finds no clash.
            do
            {
                found = false;
                int i = 0;
                foreach (Model m in existing)
                {
                    // A clash bumps a trailing number or adds one: "Spitfire" becomes "Spitfire 2"
                    // and "Spitfire 2" becomes "Spitfire 3". "Mk II" fails the number parse and
                    // becomes "Mk II 2".
                    if ((m.Name == Name) && (i != excludeIdx))
                    {
                        int idx = Name.LastIndexOf(" ");
                        if (idx < 0)
                        {
                            Name += " 2";
                            found = true;
                        }
                        else
                        {
                            try
                            {
                                int num = Convert.ToInt32(Name.Substring(idx + 1));
                                Name = Name.Substring(0, idx + 1) + (num + 1).ToString();
                                found = true;
                            }
                            catch
                            {
                                Name += " 2";
                                found = true;
                            }
                        }
                    }
                    // i counts positions, so it advances for every entry, clash or not, to stay
                    // aligned with excludeIdx.
                    i++;
                }
            } while (found);
        }


        [JsonIgnore]
        public bool IsWetFuel { get { return (Power == power.Gas) || (Power == power.Nitro) || (Power == power.Kerosene) || (Power == power.Diesel) || (Power == power.JetA) || (Power == power.Benzine); } }

        [JsonIgnore]
        public bool AnyDueTasks
        {
            get
            {
                foreach (ModelTask t in TaskList)
                {
                    if (t.HasDueDateElapsed || t.HasFlightCountElapsed || t.HasFlightTimeElapsed)
                        return true;
                }
                return false;

            }
        }

		[JsonIgnore]
		public string ListDescription
		{
			get
			{
				// Due tasks override everything else, so the state and counts are hidden while any
				// task needs action.
				if ( AnyDueTasks)
					return Data.Translate("TaskRequiresAction");

                string s = Data.Translate("Working");
				if (State == state.Crashed)
					s = Data.Translate("Crashed");
				else if (State == state.Retired)
					s = Data.Translate("Retired");

                // The null check lets a model whose TaskList was set to null still build its text.
                if (TaskList?.Count > 0)
                    s += ". " + Data.Translate("Tasks") + ": " + TaskList.Count.ToString();

				s += ". " + Data.Translate("FlightCount") + ": " + FlightCount.ToString();
                
				return s;
			}
		}

		[JsonIgnore]
		public string ListSubDescription
        {
            get
            {
                if (String.IsNullOrWhiteSpace(Description))
                    return Data.Translate("TotalFlightTime") + ": " + Util.TimeSpanToString(TotalFlightTime);
                else
                    return Description;
            }
        }

 
        [JsonIgnore]
        public string StateString
        {
            get
            {
                string s = Data.Translate("Working");

                if (State == state.Crashed)
                    s = Data.Translate("Crashed");
                else if (State == state.Retired)
                    s = Data.Translate("Retired");
                return s;
            }
        }

        [JsonIgnore]
        public string ListDescriptionColour { get { return AnyDueTasks ? "Red" : "Gray"; } }

        [JsonIgnore]
        public Color ListColour
        {
            get
            {
				// Reads the colour from application resources, so it needs a running Application
				// whose resources define both keys.
				if (Favourite)
					return (Color)Application.Current.Resources["FavouriteTextColor"];
				else
					return (Color)Application.Current.Resources["PrimaryTextColor"];
			}
        }

        [JsonIgnore]
        public string ListOfficalID {  get { return string.IsNullOrEmpty(OfficialID) ? "" : "(" + OfficialID + ")"; } }

        [JsonIgnore]
        public bool PhotoVisible { get { return !String.IsNullOrEmpty(PhotoPath); } }

        [JsonIgnore]
        public ImageSource photo { get; set; }
    }


    public class ConfigItem
    {
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Selection state for the UI only; it is not saved.
        /// </summary>
        [JsonIgnore]
        public bool Selected { get; set; }
    }
}
