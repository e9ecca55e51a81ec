using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace RCLiPoLog
{
    /// <summary>
    /// The app's store: options and every list, each kept as one JSON file in the data folder and
    /// cached in memory so pages share the same objects. Also translation, the free-edition limits
    /// and the routing of NFC tags. Touches no UI, as DropBox calls it from worker threads.
    /// </summary>
    public static class Data
    {
        /// <summary>
        /// A handler of an NFC tag id.
        /// </summary>
        public delegate void ProcessTag(string tagId);

        /// <summary>
        /// Bare file names, used locally and as Dropbox backup names. They end in .json, which
        /// DropBox.Download relies on to always fetch them again.
        /// </summary>
        public const string OptionsFile = "Options.json";
        public const string BatteriesFile = "Batteries.json";
        public const string ModelFile = "Models.json";
        public const string FlightsFile = "Flights.json";
        public const string ChargesFile = "Charges.json";
        public const string LocationsFile = "Locations.json";
        public const string PilotsFile = "Pilots.json";
        public const string TransmittersFile = "Transmitters.json";

        /// <summary>
        /// Store product ids of the unlock of the free edition and of NFC tagging.
        /// </summary>
        public const string productFreeUnlock = "free_edition_unlock";
        public const string productNFCTag = "nfc_tagging";

        // Field order is initialisation order: files and folder first, then translation, then
        // options (Options() calls GetAppVersion, Model() calls Translate).
        static readonly IFiles files = DependencyService.Get<IFiles>();
        public static string dataFolder = files.GetDataFolder();
        static readonly string unlockKey = ActiveString("unlock");
        static readonly string nfcKey = ActiveString("nfc");
        static readonly ResourceManager texts = new ResourceManager("RCLiPoLog.src.Resources.AppResources", typeof(Data).Assembly) { IgnoreCase = true };
        public static Options options = LoadOptions();

        static List<Battery> batteries;
        static List<Model> models;
        static List<Flight> flights;
        static List<Charge> charges;
        static List<Location> locations;
        static List<Pilot> pilots;
        static List<Transmitter> transmitters;

        /// <summary>
        /// The theme actually shown, after the inversion option.
        /// </summary>
        public static Theme CurrentTheme = Theme.Light;

        /// <summary>
        /// NFC routing flags and handlers, set by the pages.
        /// </summary>
        public static ProcessTag tempTagCallback;
        public static ProcessTag batteryTagCallback;
        public static ProcessTag modelTagCallback;
        public static ProcessTag showNFCPageCallback;
        public static bool disableTagCallback;
        public static bool NFCPageOpen;

        public static string GetAppVersion()
        {
            return typeof(Data).Assembly.GetName().Version.ToString(3);
        }

        public static string GetDataFolder() { return dataFolder; }
        public static string GetOptionsFile() { return files.Combine(dataFolder, OptionsFile); }
        public static string GetBatteryListFile() { return files.Combine(dataFolder, BatteriesFile); }
        public static string GetModelListFile() { return files.Combine(dataFolder, ModelFile); }
        public static string GetFlightListFile() { return files.Combine(dataFolder, FlightsFile); }
        public static string GetChargeListFile() { return files.Combine(dataFolder, ChargesFile); }
        public static string GetLocationListFile() { return files.Combine(dataFolder, LocationsFile); }
        public static string GetPilotListFile() { return files.Combine(dataFolder, PilotsFile); }
        public static string GetTransmitterListFile() { return files.Combine(dataFolder, TransmittersFile); }

        public static bool ModelFileExists() { return files.Exists(GetModelListFile()); }
        public static bool BatteryFileExists() { return files.Exists(GetBatteryListFile()); }

        /// <summary>
        /// Newest write time of the data files; 1900-01-01 when none exists.
        /// </summary>
        public static DateTime GetLocalFilesLastWrite()
        {
            DateTime newest = new DateTime(1900, 1, 1);
            foreach (string f in new[] { GetOptionsFile(), GetBatteryListFile(), GetModelListFile(), GetFlightListFile(),
                GetChargeListFile(), GetLocationListFile(), GetPilotListFile(), GetTransmitterListFile() })
            {
                if (files.Exists(f) && files.GetFileLastWriteTime(f) > newest)
                    newest = files.GetFileLastWriteTime(f);
            }
            return newest;
        }

        /// <summary>
        /// The options file, or default options when it is missing or unreadable.
        /// </summary>
        static Options LoadOptions()
        {
            try
            {
                if (files.Exists(GetOptionsFile()))
                    return JsonConvert.DeserializeObject<Options>(files.ReadAllText(GetOptionsFile())) ?? new Options();
            }
            catch { }
            return new Options();
        }

        /// <summary>
        /// Writes the options, stamped with the running version.
        /// </summary>
        public static void SaveOptions()
        {
            options.AppVersion = GetAppVersion();
            files.WriteAllText(GetOptionsFile(), JsonConvert.SerializeObject(options));
        }

        static List<T> Read<T>(string path)
        {
            if (!files.Exists(path))
                return new List<T>();
            return JsonConvert.DeserializeObject<List<T>>(files.ReadAllText(path)) ?? new List<T>();
        }

        static void Write<T>(string path, List<T> list)
        {
            files.WriteAllText(path, JsonConvert.SerializeObject(list));
        }

        /// <summary>
        /// Sets each unsaved ID to its list position.
        /// </summary>
        static List<T> Number<T>(List<T> list, Action<T, int> setID)
        {
            for (int i = 0; i < list.Count; i++)
                setID(list[i], i);
            return list;
        }

        static List<Battery> NumberBatteries(List<Battery> l) { return Number(l, (b, i) => b.ID = i); }
        static List<Model> NumberModels(List<Model> l) { return Number(l, (m, i) => m.ID = i); }
        static List<Flight> NumberFlights(List<Flight> l) { return Number(l, (f, i) => f.ID = i); }
        static List<Charge> NumberCharges(List<Charge> l) { return Number(l, (c, i) => c.ID = i); }
        static List<Location> NumberLocations(List<Location> l) { return Number(l, (c, i) => c.ID = i); }

        /// <summary>
        /// Load...List reads the file afresh; Get... gives the cached list, loading it on first use;
        /// Save... writes the list and makes it the cache.
        /// </summary>
        public static List<Battery> LoadBatteryList() { return NumberBatteries(Read<Battery>(GetBatteryListFile())); }
        public static List<Model> LoadModelList() { return NumberModels(Read<Model>(GetModelListFile())); }
        public static List<Flight> LoadFlightList() { return NumberFlights(Read<Flight>(GetFlightListFile())); }
        public static List<Charge> LoadChargeList() { return NumberCharges(Read<Charge>(GetChargeListFile())); }
        public static List<Location> LoadLocationList() { return NumberLocations(Read<Location>(GetLocationListFile())); }
        public static List<Pilot> LoadPilotList() { return Read<Pilot>(GetPilotListFile()); }
        public static List<Transmitter> LoadTransmitterList() { return Read<Transmitter>(GetTransmitterListFile()); }

        public static List<Battery> GetBatteries() { return batteries ?? (batteries = LoadBatteryList()); }
        public static List<Model> GetModels() { return models ?? (models = LoadModelList()); }
        public static List<Flight> GetFlights() { return flights ?? (flights = LoadFlightList()); }
        public static List<Charge> GetCharges() { return charges ?? (charges = LoadChargeList()); }
        public static List<Location> GetLocations() { return locations ?? (locations = LoadLocationList()); }
        public static List<Pilot> GetPilots() { return pilots ?? (pilots = LoadPilotList()); }
        public static List<Transmitter> GetTransmitters() { return transmitters ?? (transmitters = LoadTransmitterList()); }

        public static void SaveBatteries(List<Battery> list) { Write(GetBatteryListFile(), batteries = NumberBatteries(list)); }
        public static void SaveModels(List<Model> list) { Write(GetModelListFile(), models = NumberModels(list)); }
        public static void SaveFlights(List<Flight> list) { Write(GetFlightListFile(), flights = NumberFlights(list)); }
        public static void SaveCharges(List<Charge> list) { Write(GetChargeListFile(), charges = NumberCharges(list)); }
        public static void SaveLocations(List<Location> list) { Write(GetLocationListFile(), locations = NumberLocations(list)); }
        public static void SavePilots(List<Pilot> list) { Write(GetPilotListFile(), pilots = list); }
        public static void SaveTransmitters(List<Transmitter> list) { Write(GetTransmitterListFile(), transmitters = list); }

        /// <summary>
        /// Drops every cache and reads options and every list again, e.g. after a restore.
        /// </summary>
        public static void ReloadData()
        {
            options = LoadOptions();
            batteries = LoadBatteryList();
            models = LoadModelList();
            flights = LoadFlightList();
            charges = LoadChargeList();
            locations = LoadLocationList();
            pilots = LoadPilotList();
            transmitters = LoadTransmitterList();
        }

        public static bool DeleteFile(string path) { return files.DeleteFile(path); }

        /// <summary>
        /// Whether any battery, model, spare part, pilot or transmitter in memory uses the photo.
        /// </summary>
        public static bool IsPhotoUsed(string path)
        {
            return GetBatteries().Any(b => b.PhotoPath == path)
                || GetModels().Any(m => m.PhotoPath == path || m.SpareParts.Any(s => s.PhotoPath == path))
                || GetPilots().Any(p => p.PhotoPath == path)
                || GetTransmitters().Any(t => t.PhotoPath == path);
        }

        /// <summary>
        /// Checks the camera permission and asks for it when not yet granted.
        /// </summary>
        public static async Task<bool> GetCameraPermission(Page page)
        {
            PermissionStatus status = await Permissions.CheckStatusAsync<Permissions.Camera>();
            if (status != PermissionStatus.Granted)
                status = await Permissions.RequestAsync<Permissions.Camera>();
            return status == PermissionStatus.Granted;
        }

        /// <summary>
        /// The text of key in the phone's language; English when DoNotTranslate is set or the
        /// language has no text; the key itself when unknown.
        /// </summary>
        public static string Translate(string key)
        {
            CultureInfo culture = options != null && options.DoNotTranslate
                ? CultureInfo.InvariantCulture
                : DependencyService.Get<ILocalize>()?.GetCurrentCultureInfo();
            return texts.GetString(key, culture) ?? key;
        }

        /// <summary>
        /// The paid edition, as the installed package tells.
        /// </summary>
        public static bool FullVersion { get { return files.Full(); } }

        /// <summary>
        /// True only after the purchase wrote this device's unlock string.
        /// </summary>
        public static bool Unlocked { get { return options.UnlockActivate == unlockKey; } }

        /// <summary>
        /// True only after the purchase wrote this device's NFC string.
        /// </summary>
        public static bool tagsActivated { get { return options.NFCActivate == nfcKey; } }

        /// <summary>
        /// The free edition lists 2 models and 8 batteries.
        /// </summary>
        public static int ModelLimit { get { return FullVersion || Unlocked ? int.MaxValue : 2; } }
        public static int BatteryLimit { get { return FullVersion || Unlocked ? int.MaxValue : 8; } }

        /// <summary>
        /// Called only after a purchase: stores the unlock string of this device.
        /// </summary>
        public static void GenerateUnlockActiveString() { options.UnlockActivate = unlockKey; }

        /// <summary>
        /// Called only after a purchase: stores the NFC string of this device.
        /// </summary>
        public static void GenerateNFCActiveString() { options.NFCActivate = nfcKey; }

        /// <summary>
        /// SHA256 of this device's id (data folder and machine name) and a purpose word.
        /// </summary>
        static string ActiveString(string purpose)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(dataFolder + "|" + Environment.MachineName + "|" + purpose));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        public static bool NFCEnabled { get { return files.IsNFCEnabled(); } }

        /// <summary>
        /// Entry of the platform's NFC code with a tag's hex id. Ignored while disableTagCallback.
        /// While tagging is not bought a tag reaches only the NFC page: its own handler while it is
        /// open, else it opens. Once bought, a page's own handler comes first; else the battery and
        /// model tabs handle a tag they hold, and the NFC page opens for any other tag.
        /// </summary>
        public static void ProcessTagID(string tagId)
        {
            if (disableTagCallback)
                return;
            if (!tagsActivated)
            {
                if (NFCPageOpen)
                    tempTagCallback?.Invoke(tagId);
                else
                    showNFCPageCallback?.Invoke(tagId);
                return;
            }
            if (tempTagCallback != null)
            {
                tempTagCallback(tagId);
                return;
            }
            if (GetBatteries().Any(b => b.TagID == tagId) || GetModels().Any(m => m.TagID == tagId))
            {
                batteryTagCallback?.Invoke(tagId);
                modelTagCallback?.Invoke(tagId);
            }
            else if (!NFCPageOpen)
                showNFCPageCallback?.Invoke(tagId);
        }
    }
}
