using Newtonsoft.Json;

namespace RCLiPoLog
{
    /// <summary>
    /// A named flight style, kept in Options.Styles. ID is the key of imported styles.
    /// </summary>
    public class FlightStyle
    {
        public string style { get; set; }
        public int ID;

        /// <summary>
        /// Ticked in the style list for deletion; not saved.
        /// </summary>
        [JsonIgnore]
        public bool Selected { get; set; }

        public FlightStyle(string style)
        {
            this.style = style;
        }
    }
}
