using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace RCLiPoLog
{
    public class Charge
    {
        /// <summary>
        /// Every reader of PackCount calls Batteries.Count directly, so this list must never be
        /// null when PackCount is used. Description guards its own count check with ?.
        /// </summary>
        public List<string> Batteries = new List<string>();         // Will be 1 for single charge, null for Model Flown, but many for parallel/series
        public DateTime Date;
        public Battery.chargeState State;
        public string Details { get; set; }  // Notes such as flying time, location
        [JsonIgnore]
        public int PackCount    // Number of batteries
        {
            get
            {

                return Batteries.Count;
            }
        }
        public int mAH;
        /// <summary>
        /// Set to a model name for a flight entry, and LogEntry then adds "in" followed by the
        /// model.
        /// </summary>
        public string FlownModel { get; set; }  // Used with mAH, to calculate model usage. Allows left blank but filled later
        [JsonIgnore]
        public string LogEntry
        {
            get
            {
                var txt = string.Empty;
                if (Data.options.LogTime)
                    txt = Date.ToString();
                else
                    txt = Date.ToString("d");
                if (!string.IsNullOrEmpty(FlownModel))
                    txt += " in " + FlownModel;

                return txt;
            }
        }
        [JsonIgnore]
        public string Description
        {
            get
            {
                var txt = Details;
                // An IR test shows only the reading and the notes, leaving out mAh and state.
                if (State == Battery.chargeState.IRTest)
                {
                    txt = "IR test: " + IR.ToString() + "mΩ " + Details;
                    return txt;
                }
                if (mAH> 0)
                {
                    if (!String.IsNullOrWhiteSpace(txt))
                        txt += ", ";
                    // Get per-pack info
                    if (Data.options.mAhPerPack && PackCount > 1 && InSeries == false)
                        txt += (mAH / PackCount) + "mAh";
                    else
                        txt += mAH + "mAh";
                }
                if (!String.IsNullOrWhiteSpace(txt))
                    txt += ", ";
                if (State == Battery.chargeState.Empty)
                    txt += "Discharge.";
                else
                    txt += State + " charge.";
                if (Batteries?.Count > 1)
                {
                    if (InSeries)
                        txt += " In Series.";
                    else
                        txt += " In Parallel.";
                }
                return txt;
            }

        }
        public bool InSeries;   // New in v2.0, stick packs
        public double IR;       // New in v2.0, IR test
        public List<double> cellIRs;    // For single cell IR measurements
        /// <summary>
        /// A position kept in memory only. It is not saved to JSON.
        /// </summary>
        [JsonIgnore]
        public int ID;
    }
}
