/*
 * Models one battery pack so it can be saved and loaded with Json.NET. Plain fields and properties
 * without JsonIgnore are persisted, while JsonIgnore members are either computed for display or
 * held only in memory. The constructors either set defaults or copy another pack; the copy
 * constructor first calls Clone, which resets usage history, and then copies that history back.
 * The display properties build level, icon, names and descriptions from ChargeState, the counts
 * and the flags, with text passed through Data.Translate. EnsureUniqueName changes Name until no
 * other pack in a given list has the same name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace RCLiPoLog
{
    public class Battery
    {
        public enum chargeState { Empty, Storage, Full, IRTest, Partial };
        public enum chemistry { LiPo, LiPoHV, LiIon, LiFe, NiMH, NiCad, Pb, Other };

        public string Name { get; set; }
        /// <summary>
        /// Capacity in mAh, as shown by DefaultName; it stays zero until set.
        /// </summary>
        public int Capacity;
        public chemistry Chemistry;
        public int CellCount;               // Per cell S rating
        public int ParallelCount;
        public string QRCode { get; set; }  // QR Code property
        public string TagID { get; set; }   // NFC Tag ID
        public double ChargeRate;
        public double DischargeRate;
        public DateTime PurchaseDate;
        public string Notes { get; set; }

        public string PhotoPath { get; set; }
        public double PhotoRotation { get; set; }
        [JsonIgnore]
        public bool Selected { get; set; }              // For edit all operation
        [JsonIgnore]
        public bool Favourite { get; set; }             // Not saved as part of .JSON, but persists in memory
        public chargeState ChargeState;
        public int ChargeCount;
        public DateTime DateLastCharged;
        public DateTime DateLastUsed;
        public bool Retired;
        public double Cost;                 // default is zero 
        public int WeightGrams;             // default is zero
        public double LastIR;
        public DateTime IRTestDate;
        [JsonIgnore]
        public int Level // Guess based on chargestate
        {
            // Gives a rough percentage for display. Full and IRTest both fall through to 100.
            get
            {
                if (ChargeState == chargeState.Empty)
                    return 20;
                if (ChargeState == chargeState.Storage)
                    return 50;
                if(ChargeState==chargeState.Partial)
                    return (100- (80 * RxFlightCount / RxFlightsPerCharge));
                return 100;
            }
        }

        // UI Element for battery list
        [JsonIgnore]
        public Color ListColour
        {
            get
            {
                // Both colours are looked up by key in the application's resource dictionary, so
                // those keys must be defined there.
                if (IsMultiPack)
                    return (Color)Application.Current.Resources["FavouriteTextColor"];
                else
                    return (Color)Application.Current.Resources["PrimaryTextColor"];
            }
        }

        [JsonIgnore]
        public int ID;

        // New in v2.0
        public bool TxPack;                                 // Low discharge TX Pack
        public bool RxPack;                                 // Rx Pack
        public int RxFlightsPerCharge;                      // How many flights you can do from fully charged Rx Pack to empty
        public int RxFlightCount;                           // For Partial charged Rx packs, only full when partial used up

        public List<string> SubBatteries;                   // If null, single battery, otherwise multi-pack
        public bool SubsInParallel;                         // true if multi-pack is in parallel, false if in series (e.g. stick pack)

        /// <summary>
        /// A new pack is a 1S1P LiPo in Storage state, bought today, with no history and no
        /// sub-batteries.
        /// </summary>
        public Battery()
        {
            Name = String.Empty;
            Capacity = 0;
            Chemistry = chemistry.LiPo;
            CellCount = 1;
            ParallelCount = 1;
            ChargeRate = 1.0;
            DischargeRate = 0;  // Zero is infinite/off-scale or Unknown
            PurchaseDate = DateTime.Today;
            PhotoRotation = 0;
            ChargeState = chargeState.Storage;
            ChargeCount = 0;
            Retired = false;
            LastIR = 0;
            TxPack = false;
            RxPack = false;
            RxFlightsPerCharge = 1;
            RxFlightCount = 0;
            SubBatteries = null;
            SubsInParallel = false;
        }
        /// <summary>
        /// Produces a full copy that keeps the source's history. TagID, ID, Selected and Favourite
        /// are not copied, and the copy never gets sub-batteries.
        /// </summary>
        public Battery(Battery b)
        {
            // Clone has to run first because it zeroes RxFlightCount, ChargeState, ChargeCount,
            // Retired and LastIR. The lines below then restore those values from the source.
            Clone(b);
            QRCode = b.QRCode;
            RxFlightCount = b.RxFlightCount;
            LastIR = b.LastIR;
            IRTestDate = b.IRTestDate;
            DateLastCharged = b.DateLastCharged;
            DateLastUsed = b.DateLastUsed;
            ChargeCount = b.ChargeCount;
            ChargeState = b.ChargeState;
            Retired = b.Retired;
            SubBatteries = null;    // Deliberate - sub batteries are added on by GUI
            SubsInParallel = false;
        }
        // Copies the pack details and resets its usage history
        public void Clone(Battery b)
        {
            Name = b.Name;
            Notes = b.Notes;
            Capacity = b.Capacity;
            Chemistry = b.Chemistry;
            CellCount = b.CellCount;
            ParallelCount = b.ParallelCount;
            ChargeRate = b.ChargeRate;
            DischargeRate = b.DischargeRate;
            PurchaseDate = b.PurchaseDate;
            PhotoPath = b.PhotoPath;
            PhotoRotation = b.PhotoRotation;
            TxPack = b.TxPack;
            RxPack = b.RxPack;
            RxFlightsPerCharge = b.RxFlightsPerCharge;
            // The copy starts as a fresh pack in Storage state with no cycles or IR reading.
            // QRCode, TagID, the charge and use dates and IRTestDate keep whatever values this
            // object already had.
            RxFlightCount = 0;
            ChargeState = chargeState.Storage;
            ChargeCount = 0;
            Retired = false;
            LastIR = 0;
            Cost = b.Cost;
            WeightGrams = b.WeightGrams;
        }
        [JsonIgnore]
        public string Description
        {
            get
            {
                // The IR text is added only when a reading exists. For example, Storage, 3 cycles
                // and LastIR 4.5 give "<Storage> 3 <cycles>. IR 4.5mΩ. LiPo 2200mAh 3S". When
                // there are zero cycles, the cycle count is left out.
                string ir = String.Empty;
                if (LastIR > 0)
                    ir = "IR " + LastIR.ToString() + "mΩ. ";
                if (ChargeCount == 0)
                    return TranslateChargeState(ChargeState) + " " + ir + DefaultName;
                else if (ChargeCount == 1)
                    return TranslateChargeState(ChargeState) +" 1 " + Data.Translate("cycle") + ". " + ir + DefaultName;
                return TranslateChargeState(ChargeState) + " " + ChargeCount.ToString() + " " + Data.Translate("cycles")+ ". " + ir + DefaultName;
            }
        }

        [JsonIgnore]
        public string ChargeStateString
        {
            get
            {
                return TranslateChargeState(ChargeState);
            }
        }
        [JsonIgnore]
        public string ChargeIcon
        {
            get
            {
                // Full.png is the default, so both Full and IRTest use it.
                string icon_name = "Full.png";
                switch (ChargeState)
                {
                    case chargeState.Empty: icon_name = "Empty.png"; break;
                    case chargeState.Storage: icon_name = "Storage.png"; break;
                    case chargeState.Partial: icon_name = "Partial.png"; break;
                }
                return icon_name;
            }
        }
        [JsonIgnore]
        public string DefaultName
        {
            get
            {
                // Chemistry is formatted by its enum name. A LiPo with 2200 mAh and 3 cells gives
                // "LiPo 2200mAh 3S". With ParallelCount 2 it becomes "LiPo 2200mAh 3S2P", and a
                // series multi-pack also gets " Stick".
                var name = String.Format("{0} {1}mAh {2}S", Chemistry, Capacity, CellCount);
                if (ParallelCount > 1)
                    name += String.Format("{0}P", ParallelCount);
                if (SubBatteries != null && SubsInParallel == false)
                    name += " Stick";
                if (RxPack)
                    name += " " + Data.Translate("RxPack");
                if (TxPack)
                    name += " " + Data.Translate("TxPack");
                // This is applied last so the retired marker comes before every other part of the
                // name.
                if (Retired)
                    name = Data.Translate("Retired") + ": " + name;
                return name;
            }
        }

        [JsonIgnore]
        public bool IsMultiPack
        {
            // A non-null SubBatteries list marks a multi-pack even when the list is empty.
            get { return SubBatteries != null; }
        }

        [JsonIgnore]
        public bool FlightPack
        {
            // A pack counts as a flight pack only when it is marked as neither an Rx nor a Tx
            // pack.
            get { return (!RxPack && !TxPack); }
        }
        [JsonIgnore]
        public bool PhotoVisible
        {
            get { return !string.IsNullOrEmpty(PhotoPath); }
        }

        /// <summary>
        /// Repeats full passes over the list until a pass finds no clash, because each rename can
        /// clash with a name that was already passed. excludeIdx skips the pack's own position, so
        /// a pack being edited does not clash with itself.
        /// </summary>
        public void EnsureUniqueName(List<Battery> existing, int excludeIdx = -1)
        {
            // If name exists
            bool recheckName = false;
            do
            {
                // This is reset on each pass, so the loop ends only after a pass with no renames.
                recheckName = false;
                int idx = 0;
                foreach (Battery b in existing)
                {


                    if (b.Name == Name && idx != excludeIdx)
                    {
                        // 1 Does it have a trailing number
                        var spacePos = Name.LastIndexOf(" ");
                        if (spacePos < 0)
                        {
                            Name += " 2";
                            recheckName = true;
                        }
                        else
                        {
                            // 2/3 etc
                            try
                            {
                                // If the last word is not a valid Int32, Convert throws, and the
                                // catch below appends " 2" instead. For example, "My Pack" becomes
                                // "My Pack 2".
                                var n = Convert.ToInt32(Name.Substring(spacePos + 1));
                                Name = Name.Substring(0, spacePos + 1) + (n + 1);
                                recheckName = true;
                            }
                            catch
                            {
                                Name += " 2";
                                recheckName = true;
                            }

                        }

                    }
                    // Incremented for every entry, including the skipped one, so idx stays equal
                    // to the list position that excludeIdx refers to.
                    idx++;
                }
            } while (recheckName);
        }

        /// <summary>
        /// Empty is the starting value, so both Empty and IRTest are shown with the Empty text.
        /// </summary>
        private static string TranslateChargeState(chargeState s)
        {
            string ss = Data.Translate("StateEmpty");
            switch (s)
            {
                case chargeState.Full: ss = Data.Translate("StateFull"); break;
                case chargeState.Storage: ss = Data.Translate("StateStorage"); break;
                case chargeState.Partial: ss = Data.Translate("StatePartial"); break;
            }
            return ss;
        }


    }
}
