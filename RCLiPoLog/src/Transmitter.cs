using Newtonsoft.Json;

namespace RCLiPoLog
{
    /// <summary>
    /// A transmitter. ID is saved; flights and models refer to it by ID, 0 meaning none.
    /// </summary>
    public class Transmitter
    {
        public int ID;
        public string Name { get; set; }
        public string Make { get; set; }
        public string DefaultPack { get; set; }
        public string PhotoPath { get; set; }
        public double PhotoRotation;

        public Transmitter() { }

        /// <summary>
        /// Make and type; also the picker text that is matched back to the transmitter.
        /// </summary>
        [JsonIgnore]
        public string ListDescription
        {
            get { return ((Make ?? "") + " " + (Name ?? "")).Trim(); }
        }
    }
}
