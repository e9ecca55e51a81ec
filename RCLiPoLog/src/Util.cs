/*
 * Turns the values the app stores into the text and units the user picked in Data.options, and
 * back. Durations and money are formatted from the NoDays and Currency options, and TimeSpanParse
 * reads back what TimeSpanToString writes. Each unit has a From/To pair that divides or multiplies
 * by the same factor, so values stay metric in storage and change only for display or entry.
 * Number parsing never throws and returns a fallback instead.
 */
using System;
using System.Globalization;
using System.Linq;

namespace RCLiPoLog
{
    /// <summary>
    /// Text forms of durations and money, tolerant number parsing and unit conversions. Stored
    /// values are metric: millilitres, grams, degrees C and km/h.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Battery sort orders, in the order of the sort picker.
        /// </summary>
        public static class sortOrder
        {
            /// <summary>
            /// The values are picker positions, so inserting an order shifts every later value.
            /// </summary>
            public const int ChargeState = 0;
            public const int Name = 1;
            public const int Cells = 2;
            public const int Capacity = 3;
            public const int DateLastUsed = 4;
            public const int PurchaseDate = 5;
            public const int ChargeCycles = 6;
            public const int Chemistry = 7;
            public const int IR = 8;
        }

        /// <summary>
        /// "1d 02:03:04", or "26:03:04" when options.NoDays is set or under a day.
        /// </summary>
        public static string TimeSpanToString(TimeSpan t)
        {
            // TotalHours keeps the days in the hour count: 1 day 2:03:04 gives "26:03:04", where
            // Hours alone would give "02".
            if (Data.options.NoDays || t.Days == 0)
                return string.Format("{0:00}:{1:00}:{2:00}", (int)t.TotalHours, t.Minutes, t.Seconds);
            return string.Format("{0}d {1:00}:{2:00}:{3:00}", t.Days, t.Hours, t.Minutes, t.Seconds);
        }

        /// <summary>
        /// Reads the form TimeSpanToString writes ("[Nd ]h[:m[:s]]"); throws FormatException on other text.
        /// </summary>
        public static TimeSpan TimeSpanParse(string s)
        {
            s = s.Trim();
            int days = 0;
            // The first 'd' splits off the days: "1d 02:03:04" gives days 1 and leaves "02:03:04".
            int d = s.IndexOf('d');
            if (d >= 0)
            {
                days = int.Parse(s.Substring(0, d), CultureInfo.InvariantCulture);
                s = s.Substring(d + 1).Trim();
            }
            // An empty part, as in "1:" or "", makes int.Parse throw FormatException; more than
            // three parts are rejected below.
            int[] p = s.Split(':').Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            if (p.Length > 3)
                throw new FormatException(s);
            // Missing minutes or seconds count as zero, and the TimeSpan constructor carries
            // overflow: "0:90" becomes 01:30:00.
            return TimeSpan.FromDays(days) + new TimeSpan(p[0], p.Length > 1 ? p[1] : 0, p.Length > 2 ? p[2] : 0);
        }

        /// <summary>
        /// Reads a number with '.' or ',' as the decimal separator; fallback when it is no number.
        /// </summary>
        public static double ParseDouble(string s, double fallback = 0)
        {
            double v;
            // Commas become points, so "3,5" reads as 3.5, but text with both, such as "1,234.5",
            // yields the fallback.
            if (s != null && double.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return fallback;
        }

        /// <summary>
        /// Money in the culture's currency, or with options.Currency as the symbol when set.
        /// </summary>
        public static string ToCurrency(double value)
        {
            // "C" takes the symbol and layout from the current culture; otherwise the custom
            // symbol goes directly before N2, so "€" and 12.5 give "€12.50".
            if (string.IsNullOrEmpty(Data.options.Currency))
                return value.ToString("C");
            return Data.options.Currency + value.ToString("N2");
        }

        /// <summary>
        /// A US gallon is 231 cubic inches; a US fl oz is 1/128 of it and a UK fl oz 1/160 of the
        /// UK gallon.
        /// </summary>
        const double mlPerUSGallon = 3785.411784, mlPerUKGallon = 4546.09;
        const double mlPerUSFlOz = 29.5735295625, mlPerUKFlOz = 28.4130625;

        public static double ConvertmlToGallons(double ml, Options.Units units)
        {
            // Any units value other than UKImperial uses US measures.
            return ml / (units == Options.Units.UKImperial ? mlPerUKGallon : mlPerUSGallon);
        }

        public static double ConvertmlToFlOz(double ml, Options.Units units)
        {
            return ml / (units == Options.Units.UKImperial ? mlPerUKFlOz : mlPerUSFlOz);
        }

        public static double ConvertFlOzToMl(double flOz, Options.Units units)
        {
            return flOz * (units == Options.Units.UKImperial ? mlPerUKFlOz : mlPerUSFlOz);
        }

        static double GramsPer(Options.MassUnits units)
        {
            // 453.59237 g is the international pound; any value other than Kilograms or Lbs counts
            // as grams.
            return units == Options.MassUnits.Kilograms ? 1000.0 : units == Options.MassUnits.Lbs ? 453.59237 : 1.0;
        }

        public static double ConvertGramToUnits(double grams, Options.MassUnits units) { return grams / GramsPer(units); }
        public static double ConvertUnitsToGrams(double value, Options.MassUnits units) { return value * GramsPer(units); }

        /// <summary>
        /// Short name of options.WeightUnits.
        /// </summary>
        public static string WeightUnitsString
        {
            get
            {
                switch (Data.options.WeightUnits)
                {
                case Options.MassUnits.Grams: return "g";
                case Options.MassUnits.Lbs: return "lb";
                // Kilograms and any other value show "kg".
                default: return "kg";
                }
            }
        }

        public static double ConvertTempFromC(double c, Options.TemperatureUnits units)
        {
            // 20 °C gives 68 °F or 293.15 K.
            return units == Options.TemperatureUnits.F ? c * 9 / 5 + 32 : units == Options.TemperatureUnits.K ? c + 273.15 : c;
        }

        public static double ConvertTempToC(double value, Options.TemperatureUnits units)
        {
            return units == Options.TemperatureUnits.F ? (value - 32) * 5 / 9 : units == Options.TemperatureUnits.K ? value - 273.15 : value;
        }

        /// <summary>
        /// Beaufort uses the empirical scale v = 0.836 B^1.5 m/s, rounded to a whole force.
        /// </summary>
        public static double ConvertSpeedFromKPH(double kph, Options.WindspeedUnits units)
        {
            switch (units)
            {
            case Options.WindspeedUnits.MPH: return kph / 1.609344;
            case Options.WindspeedUnits.MPS: return kph / 3.6;
            case Options.WindspeedUnits.Knots: return kph / 1.852;
            // 30 km/h is 8.33 m/s; 8.33 / 0.836 = 9.97, raised to 2/3 gives 4.63, rounded to force
            // 5. Results are capped at 12.
            case Options.WindspeedUnits.Beaufort: return kph <= 0 ? 0 : Math.Min(12, Math.Round(Math.Pow(kph / 3.6 / 0.836, 2.0 / 3.0)));
            default: return kph;
            }
        }

        public static double ConvertSpeedToKPH(double value, Options.WindspeedUnits units)
        {
            switch (units)
            {
            case Options.WindspeedUnits.MPH: return value * 1.609344;
            case Options.WindspeedUnits.MPS: return value * 3.6;
            case Options.WindspeedUnits.Knots: return value * 1.852;
            // Gives the speed at the whole force, not the one that was converted: force 5 gives
            // 0.836 × 11.18 × 3.6 = 33.6 km/h, so 30 km/h comes back as 33.6.
            case Options.WindspeedUnits.Beaufort: return value <= 0 ? 0 : 0.836 * Math.Pow(value, 1.5) * 3.6;
            default: return value;
            }
        }

        /// <summary>
        /// Short name of options.WSUnits.
        /// </summary>
        public static string WSUnitsString
        {
            get
            {
                switch (Data.options.WSUnits)
                {
                case Options.WindspeedUnits.MPH: return "mph";
                case Options.WindspeedUnits.MPS: return "m/s";
                case Options.WindspeedUnits.Knots: return "kn";
                case Options.WindspeedUnits.Beaufort: return "Bft";
                // Any value not listed shows "km/h", matching the default of the conversions.
                default: return "km/h";
                }
            }
        }
    }
}
