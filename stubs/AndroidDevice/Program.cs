// Stand-in for the phone: `dotnet run --project stubs/AndroidDevice` starts the app and reads screen commands
// (see Screen.cs) from standard input, printing the page after each.
using System;
using System.IO;

namespace AndroidDevice
{
	static class Program
	{
		static void Main()
		{
			void Default(string name, string value)
			{
				if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
					Environment.SetEnvironmentVariable(name, value);
			}
			Default("RCLIPOLOG_DEVICE_DIR", Phone.DeviceDir);
			Default("RCLIPOLOG_DROPBOX_DIR", Path.Combine(Phone.DeviceDir, "dropbox"));
			Default("RCLIPOLOG_LANGUAGE", "en-US");
			var screen = Phone.Start(Console.Out);
			Console.Write(screen.Show());
			string line;
			while (!screen.Quit && (line = Console.ReadLine()) != null)
				screen.Run(line);
		}
	}
}
