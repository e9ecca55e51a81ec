using System;
using System.IO;
using Android.Nfc;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(RCLiPoLog.Droid.AndroidFiles))]
namespace RCLiPoLog.Droid
{
    /// <summary>
    /// Android file, image, NFC and review services. Relative names are taken inside the app's
    /// data folder.
    /// </summary>
    public class AndroidFiles : IFiles
    {
        /// <summary>
        /// This is the free package; the paid one answers true.
        /// </summary>
        public bool Full() => false;

        public string GetDataFolder() => FileSystem.AppDataDirectory;

        public string Combine(string folder, string name) => Path.Combine(folder, name);

        string InData(string name) => Path.Combine(GetDataFolder(), name);

        public DateTime GetFileLastWriteTime(string name) => File.GetLastWriteTime(InData(name));

        public bool Exists(string path) => File.Exists(InData(path));

        public ulong FileSize(string path)
        {
            var info = new FileInfo(InData(path));
            return info.Exists ? (ulong)info.Length : 0;
        }

        public string ReadAllText(string path) => File.ReadAllText(InData(path));

        public void WriteAllText(string path, string data) => File.WriteAllText(InData(path), data);

        public void WriteAllBytes(string path, byte[] data) => File.WriteAllBytes(InData(path), data);

        /// <summary>
        /// A full path in the data folder with the supplied file name, numbered ("name_1.jpg") when
        /// that name is taken.
        /// </summary>
        public string GetNewName(string name)
        {
            string stem = Path.GetFileNameWithoutExtension(name);
            string extension = Path.GetExtension(name);
            string path = InData(stem + extension);
            for (int i = 1; File.Exists(path); i++)
                path = InData(stem + "_" + i + extension);
            return path;
        }

        public string CopyFileToDataFolder(string name)
        {
            string path = GetNewName(name);
            File.Copy(name, path);
            return path;
        }

        public string MoveFileToDataFolder(string name)
        {
            if (Path.GetDirectoryName(Path.GetFullPath(name)) == Path.GetFullPath(GetDataFolder()))
                return name;
            string path = GetNewName(name);
            File.Move(name, path);
            return path;
        }

        public bool DeleteFile(string name)
        {
            string path = InData(name);
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }

        /// <summary>
        /// No image library on this device: nothing is resized, and callers keep the picture as it
        /// is.
        /// </summary>
        public bool ResizeImage(string srcpath, string dstpath) => false;

        public Stream OpenStream(string path) => File.OpenRead(InData(path));

        public bool IsNFCEnabled() => NfcAdapter.GetDefaultAdapter(Android.App.Application.Context)?.IsEnabled ?? false;

        /// <summary>
        /// The store's review dialog; here it is printed.
        /// </summary>
        public void RequestReview() => Console.Out.WriteLine("REVIEW");
    }
}
