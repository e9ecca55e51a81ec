// Stand-in for Xamarin.Essentials' file services (FileSystem, FileResult, MediaPicker) of the phone:
// folders live under the device folder (RCLIPOLOG_DEVICE_DIR), and the picker returns the file the
// text screen's photo command names.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// The app's private folders on the device.
    /// </summary>
    public static class FileSystem
    {
        /// <summary>
        /// The device folder: RCLIPOLOG_DEVICE_DIR, else $HOME/.rclipolog-device.
        /// </summary>
        internal static string DeviceDirectory
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("RCLIPOLOG_DEVICE_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rclipolog-device");
                return dir;
            }
        }

        static string Folder(string name)
        {
            string dir = Path.Combine(DeviceDirectory, name);
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string AppDataDirectory => Folder("files");

        public static string CacheDirectory => Folder("cache");
    }

    /// <summary>
    /// A file chosen or captured by the user.
    /// </summary>
    public class FileResult
    {
        public FileResult(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }

        public string FileName { get; set; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    /// <summary>
    /// Camera and gallery. The phone's user is the text screen: its photo command sets PhotoPath,
    /// and the next capture or pick returns that file once.
    /// </summary>
    public static class MediaPicker
    {
        /// <summary>
        /// Stand-in control: the file the next capture or pick returns; null means the user cancels.
        /// </summary>
        public static string PhotoPath { get; set; }

        public static bool IsCaptureSupported => true;

        public static Task<FileResult> PickPhotoAsync() => Task.FromResult(Take());

        public static Task<FileResult> CapturePhotoAsync() => Task.FromResult(Take());

        static FileResult Take()
        {
            string path = PhotoPath;
            PhotoPath = null;
            return path == null ? null : new FileResult(path);
        }
    }
}
