// Stand-in for Android (Mono.Android): the activity lifecycle driven by the launcher program,
// intents, NFC tags, the configuration (night mode from RCLIPOLOG_NIGHT_MODE), the locale (from
// RCLIPOLOG_LANGUAGE) and the resource id manager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Java.Lang
{
    /// <summary>
    /// Root of the Java object tree.
    /// </summary>
    public class Object
    {
    }
}

namespace Java.Util
{
    /// <summary>
    /// A language and country; the phone's own comes from RCLIPOLOG_LANGUAGE (default "en-US").
    /// </summary>
    public sealed class Locale : Java.Lang.Object
    {
        public Locale(string language, string country)
        {
            Language = language;
            Country = country;
        }

        public static Locale Default
        {
            get
            {
                string name = Environment.GetEnvironmentVariable("RCLIPOLOG_LANGUAGE");
                if (string.IsNullOrWhiteSpace(name))
                    name = "en-US";
                string[] parts = name.Trim().Replace('_', '-').Split('-');
                return new Locale(parts[0].ToLowerInvariant(), parts.Length > 1 ? parts[parts.Length - 1].ToUpperInvariant() : "");
            }
        }

        public string Language { get; }

        public string Country { get; }

        public override string ToString() => Country.Length == 0 ? Language : Language + "_" + Country;
    }
}

namespace Android.OS
{
    /// <summary>
    /// Saved instance state; the launcher starts with none.
    /// </summary>
    public sealed class Bundle : Java.Lang.Object
    {
    }

    public interface IParcelable
    {
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Locale = 0x4,
        Orientation = 0x80,
        ScreenLayout = 0x100,
        UiMode = 0x200,
        ScreenSize = 0x400,
        SmallestScreenSize = 0x800,
    }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode
    {
        NightUndefined = 0x00,
        NightNo = 0x10,
        NightYes = 0x20,
        NightMask = 0x30,
        TypeNormal = 0x01,
        TypeMask = 0x0f,
    }

    public sealed class Configuration : Java.Lang.Object
    {
        public UiMode UiMode { get; set; }
    }

    /// <summary>
    /// The app's resources; the configuration follows the phone's settings when read.
    /// </summary>
    public sealed class Resources : Java.Lang.Object
    {
        public Configuration Configuration => new Configuration
        {
            UiMode = UiMode.TypeNormal | (Environment.GetEnvironmentVariable("RCLIPOLOG_NIGHT_MODE") == "1" ? UiMode.NightYes : UiMode.NightNo)
        };
    }
}

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public Resources Resources { get; } = new Resources();
    }

    /// <summary>
    /// A message to an activity: an action and named extras.
    /// </summary>
    public class Intent : Java.Lang.Object
    {
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent(string action)
        {
            Action = action;
        }

        public string Action { get; }

        public Intent PutExtra(string name, Java.Lang.Object value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, byte[] value)
        {
            extras[name] = value;
            return this;
        }

        public byte[] GetByteArrayExtra(string name) => extras.TryGetValue(name, out object v) ? v as byte[] : null;

        public IParcelable GetParcelableExtra(string name) => extras.TryGetValue(name, out object v) ? v as IParcelable : null;
    }
}

namespace Android.App
{
    /// <summary>
    /// The application process; its Context is what services without an activity use.
    /// </summary>
    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    /// <summary>
    /// One screen of the app. The launcher drives the lifecycle through the Perform* methods.
    /// </summary>
    public class Activity : Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnResume()
        {
        }

        /// <summary>Launcher entry: the activity is created.</summary>
        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        /// <summary>Launcher entry: an intent (e.g. an NFC tag) arrives at the running activity.</summary>
        public void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        /// <summary>Launcher entry: the activity comes to the front.</summary>
        public void PerformResume() => OnResume();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    /// <summary>
    /// An intent the activity takes in the manifest; the text screen delivers tags to the activity itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { }
        public string[] Categories { get; set; }
    }
}

namespace Android.Nfc
{
    /// <summary>
    /// An NFC tag that was read.
    /// </summary>
    public sealed class Tag : Java.Lang.Object, IParcelable
    {
        readonly byte[] id;

        Tag(byte[] id)
        {
            this.id = (byte[])id.Clone();
        }

        /// <summary>Stand-in factory: the tag the screen's nfc command holds to the phone.</summary>
        public static Tag FromId(byte[] id) => new Tag(id);

        public byte[] GetId() => (byte[])id.Clone();
    }

    /// <summary>
    /// The phone's NFC reader, switched on.
    /// </summary>
    public sealed class NfcAdapter : Java.Lang.Object
    {
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ActionTechDiscovered = "android.nfc.action.TECH_DISCOVERED";
        public const string ExtraTag = "android.nfc.extra.TAG";
        public const string ExtraId = "android.nfc.extra.ID";

        static readonly NfcAdapter adapter = new NfcAdapter();

        NfcAdapter()
        {
        }

        public static NfcAdapter GetDefaultAdapter(Context context) => adapter;

        public bool IsEnabled => true;
    }
}

namespace Android.Runtime
{
    /// <summary>
    /// Marks the generated Resource class of an assembly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public bool IsApplication { get; set; }
    }

    /// <summary>
    /// Fixes the resource ids once: calls UpdateIdValues of the application's Resource class, if it
    /// has one.
    /// </summary>
    public static class ResourceIdManager
    {
        static bool done;

        public static void UpdateIdValues()
        {
            if (done)
                return;
            done = true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var designer = assembly.GetCustomAttributes<ResourceDesignerAttribute>().FirstOrDefault(a => a.IsApplication);
                MethodInfo update = designer == null ? null : assembly.GetType(designer.FullName)?.GetMethod("UpdateIdValues", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                update?.Invoke(null, null);
            }
        }
    }
}
