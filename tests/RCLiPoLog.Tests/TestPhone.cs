using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AndroidDevice;
using RCLiPoLog;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RCLiPoLog.Tests
{
    /// <summary>
    /// Starts the app as the phone does, on a device folder of the test run's own. Data is static and keeps its
    /// data folder for the whole process, so every test shares that folder; a clean start empties it first.
    /// </summary>
    static class TestPhone
    {
        public static readonly string DeviceDir = Path.Combine(Path.GetTempPath(), "rclipolog-tests-" + Guid.NewGuid().ToString("N"));

        static bool started;

        public static string DataDir => Path.Combine(DeviceDir, "files");

        /// <summary>Starts (or restarts) the app; with clean, on an empty data folder.</summary>
        public static Screen Start(bool clean = true)
        {
            Environment.SetEnvironmentVariable("RCLIPOLOG_DEVICE_DIR", DeviceDir);
            Environment.SetEnvironmentVariable("RCLIPOLOG_DROPBOX_DIR", Path.Combine(DeviceDir, "dropbox"));
            if (clean && Directory.Exists(DeviceDir))
                Directory.Delete(DeviceDir, true);
            Directory.CreateDirectory(DataDir);
            // Before the first start Data isn't loaded yet, and it needs Forms.Init, which the start runs.
            if (started)
                Data.ReloadData();
            started = true;
            return Phone.Start();
        }

        /// <summary>The number of the first element line of the page that contains text.</summary>
        public static string N(string page, string text) =>
            (page.Split('\n').FirstOrDefault(l => l.StartsWith("[") && l.Contains(text)) ?? throw new Exception(text + " not on\n" + page)).Split(']')[0].TrimStart('[');

        /// <summary>Picks the named item of the picker whose line contains picker.</summary>
        public static string Pick(Screen s, string page, string picker, string item)
        {
            var line = page.Split('\n').First(l => l.StartsWith("[") && l.Contains(picker));
            var index = Regex.Match(line, @"[(|](\d+) " + Regex.Escape(item) + @"[|)]").Groups[1].Value;
            return s.Run($"pick {N(page, picker)} {index}");
        }
    }
}
