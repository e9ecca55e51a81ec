/*
 * Holds one spare part's stored fields and derives a display summary and a photo flag from them;
 * both derived properties are skipped by JSON serialization.
 */
using Xamarin.Forms;

using Newtonsoft.Json;


namespace RCLiPoLog
{
    public class SparePart
    {
        public string Name { get; set; }
        public string PartNo { get; set; }
        public int Stock { get; set; }
        public double Price { get; set; }
        public string Notes { get; set; }
        public string PhotoPath { get; set; }
        public double PhotoRotation { get; set; }

        
        [JsonIgnore]
        public string Description
        {
            get
            {
                // Part number and notes are added only when not blank, each followed by ", ", and
                // stock always ends the text; for example, PartNo "A12" with no notes, price 0 and
                // stock 3 gives "A12, " plus the translated "Stock" and ": 3".
                string s = string.Empty;

                if (!string.IsNullOrWhiteSpace(PartNo))
                {
                    s += PartNo + ", ";
                }

                if (!string.IsNullOrWhiteSpace(Notes))
                {
                    s += Notes + ", ";
                }

                // A zero or negative price leaves out the cost entry.
                if (Price > 0)
                {
                    s += Data.Translate("Cost") + ": " + Util.ToCurrency(Price) + ", ";
                }

                s += Data.Translate("Stock") + ": " + Stock.ToString();
                return s;
            }
        }


        [JsonIgnore]
        public bool PhotoVisible
        {
            get
            {
                // A path of only spaces still counts as visible.
                return !string.IsNullOrEmpty(PhotoPath);
            }
        }


        public override string ToString()
        {
            return Description;
        }
        

        /// <summary>
        /// Only Name is set here; the other properties keep their defaults.
        /// </summary>
        public SparePart(string n)
        {
            Name = n;
        }
    }
    
}
