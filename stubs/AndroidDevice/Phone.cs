// Stand-in for the phone's launcher: starts the activity marked MainLauncher in the Android head and puts the app it
// loads on a text screen.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Xamarin.Forms.Platform.Android;

namespace AndroidDevice
{
	/// <summary>The phone: launches the app.</summary>
	public static class Phone
	{
		/// <summary>The device folder from RCLIPOLOG_DEVICE_DIR (default $HOME/.rclipolog-device).</summary>
		public static string DeviceDir => Environment.GetEnvironmentVariable("RCLIPOLOG_DEVICE_DIR") ??
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rclipolog-device");

		/// <summary>Creates the device folder, sets the phone's language, starts the MainLauncher activity of the
		/// RCLiPoLog.Droid assembly and returns the screen showing the app once its start work has run.</summary>
		public static Screen Start(TextWriter output = null)
		{
			Directory.CreateDirectory(DeviceDir);
			var culture = new CultureInfo(Environment.GetEnvironmentVariable("RCLIPOLOG_LANGUAGE") ?? "en-US");
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
			CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
			var type = Assembly.Load("RCLiPoLog.Droid").GetTypes().First(t =>
				typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			var activity = (Activity)System.Activator.CreateInstance(type);
			var previous = SynchronizationContext.Current;
			UiContext.Instance = new UiContext();
			SynchronizationContext.SetSynchronizationContext(UiContext.Instance);
			try { activity.PerformCreate(null); }
			finally { SynchronizationContext.SetSynchronizationContext(previous); }
			var screen = new Screen(FormsAppCompatActivity.LoadedApplication, output) { Activity = activity };
			screen.Show();
			return screen;
		}
	}
}
