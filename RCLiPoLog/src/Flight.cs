/*
 * Holds one log entry for a model, which can be a flight, a crash or a maintenance or repair note,
 * told apart by Reason. The export and list code read the fields directly. The JsonIgnore
 * properties build display text and colours on demand from these fields plus the options, theme
 * and transmitter list in Data. Wind speed and temperature use -100 to mean not recorded. The
 * crash description arrays are indexed by CrashType value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

using Xamarin.Forms;


namespace RCLiPoLog
{
    public class Flight
    {
        /// <summary>
        /// Not serialized; the constructor's id sets it, and Description shows it first.
        /// </summary>
        [JsonIgnore]
        public int ID;
        public int PilotID;
        public LogReason Reason;
        public string ModelName { get; set; }
        public string Style { get; set; }
        public FlightType FlightResult;
        public CrashType CrashReason;
        public DateTime Date;
        public TimeSpan Duration;
        public int FuelUsed;
        public Model.power FuelType;
        public string RxPack { get; set; }
        public string RxPack2 { get; set; }
        public double RepairCost;
        public string Details { get; set; }
        public string LocationName { get; set; }
        /// <summary>
        /// -100 marks no reading; Description only shows values above it.
        /// </summary>
        public double WindSpeedKPH = -100;
        public double TemperatureC = -100;
        /// <summary>
        /// 0 means no transmitter; Description looks one up only when the ID is above 0.
        /// </summary>
        public int TransmitterID = 0;
        /// <summary>
        /// Names of the batteries used on this entry; the export and ModelAndPower list them in
        /// this order.
        /// </summary>
        public List<string> Batteries = new List<string>();

        public Flight(int id)
        {
            ID = id;
            Reason = LogReason.Flight;
            CrashReason = CrashType.Unknown;
            FlightResult = FlightType.Good;
            RepairCost = 0;
            LocationName = string.Empty;
            FuelUsed = 0;
            FuelType = Model.power.None;
            WindSpeedKPH = -100;
            TemperatureC = -100;
        }

        [JsonIgnore]
        public int PackCount { get { return Batteries.Count; } }

        [JsonIgnore]
        public string LogEntry
        {
            get
            {
                // Date and time are shown together only for flights and crashes when the LogTime
                // option is on. Maintenance entries always show the short date.
                string s = Data.options.LogTime ? (((Reason == LogReason.Crash) || (Reason == LogReason.Flight)) ? Date.ToString() : Date.ToString("d"))
                  : Date.ToString("d");

                if (!string.IsNullOrEmpty(LocationName))
                    s += " @ " + LocationName;

                return s;
            }
        }

        [JsonIgnore]
        public Color LogColour
        {
            get
            {
                // Crashes are red, maintenance and repairs blue and flights green, each with a
                // lighter shade on the dark theme.
                if (Reason == LogReason.Crash)
                {
                    if (Data.CurrentTheme != Theme.Dark)
                        return Color.Red;
                    else
                        return Color.FromHex("FF6060");
                }

                else if ((Reason == LogReason.Maintenance) || (Reason == LogReason.Repaired))
                {
                    if (Data.CurrentTheme != Theme.Dark)
                        return Color.Blue;
                    else
                        return Color.FromHex("6060FF");
                }

                else
                {
                    if (Data.CurrentTheme != Theme.Dark)
                        return Color.Green;
                    else
                        return Color.LimeGreen;
                }
            }
        }

        [JsonIgnore]
        public string Description
        {
            get
            {
                string desc = ID.ToString() + ": " + Reason.ToString() + ": ";

                if (Reason == LogReason.Flight)
                {
                    // An aborted flight replaces the whole ID and reason prefix with the
                    // translated text.
                    if( FlightResult == FlightType.Aborted)
                        desc = Data.Translate("StatusAbortedFlight") + ": ";

                    desc += Util.TimeSpanToString(Duration);
                    if (!string.IsNullOrEmpty(Details))
                        desc += ", " + Details;

                    if (TransmitterID > 0)
                    {
                        // An ID with no matching transmitter adds nothing.
                        var txs = Data.GetTransmitters().Where(t => t.ID == TransmitterID);
                        if( txs.Count() > 0)
                            desc += ", " + txs.ElementAt(0).Name;
                    }

                    if ((Style != null) && (Style.Length > 0))
                        desc += ", " + Style;

                    if (TemperatureC > -100)
                        desc += ", " + Util.ConvertTempFromC(TemperatureC, Data.options.TempUnits).ToString("N1") + Data.options.TempUnits.ToString();

                    if (WindSpeedKPH > -100)
                        desc += ", " + Util.ConvertSpeedFromKPH(WindSpeedKPH, Data.options.WSUnits).ToString("N1") + Util.WSUnitsString;

                }
                else if (Reason == LogReason.Crash)
                {
                    if (CrashReason != CrashType.Unknown)
                        desc = ID.ToString() + ": " + Reason.ToString() + " (" + CrashTypeDesc[(int)CrashReason] + "): ";
                    desc += Util.TimeSpanToString(Duration) + ", " + Details;
                }
                else // Maintenance or repaired
                {
                    desc += Details;
                    if (RepairCost > 0)
                        desc += " (" + Util.ToCurrency(RepairCost) + ")";
                }

                return desc;
            }
        }



        [JsonIgnore]
        public string ModelAndPower
        {
            get
            {
                string sPow = ModelName;
                string powerText = string.Empty;

                // Fuel wins over batteries: an entry with fuel used shows the amount and never its
                // packs. Non-metric units show gallons to three decimals.
                if (FuelUsed > 0)
                {
                    powerText = "(";
                    if (Data.options.WetUnits == Options.Units.Metric)
                        powerText += FuelUsed.ToString() + "ml";
                    else
                        powerText += Util.ConvertmlToGallons(FuelUsed, Data.options.WetUnits).ToString("F3") + " gal";
                    powerText += ")";
                }
                else if (Batteries.Count > 0)
                {
                    powerText = "(";
                    for (int i = 0; i < Batteries.Count; i++)
                    {
                        if (i > 0)
                            powerText += ",";
                        powerText += Batteries[i];
                    }
                    powerText += ")";
                }

                // A bare "()" is 2 characters long, so a single empty battery name adds no bracket
                // text.
                if (powerText.Length > 2)
                    sPow += " " + powerText;

                return sPow;
            }
        }

        [JsonIgnore]
        public bool FlightOrCrash { get { return (Reason == LogReason.Crash) || (Reason == LogReason.Flight); } }

        /// <summary>
        /// Both arrays hold eight entries, one per CrashType value in order. A new crash type needs
        /// an entry in each.
        /// </summary>
        public static string[] CrashTypeDesc = { "Unknown", "Battery/fuel/power", "Dumb Thumb", "External", "Mechanical", "Orientation", "Radio Problem", "Too low" };
        public static string[] CrashTypeShortDesc = { "??", "Pwr", "Dumb", "Ext", "Mech", "Orient", "Radio", "Low" };
        public enum CrashType { Unknown, OutOfPower, DumbThumb, External, Mechanical, Orientation, RadioProblem, TooLow }

        public enum FlightType { Unknown, Good, Aborted }

        public enum LogReason { Flight, Crash, Maintenance, Repaired }
    }

}
