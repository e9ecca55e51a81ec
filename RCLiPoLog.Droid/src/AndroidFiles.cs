using System;
using System.IO;
using Android.Graphics;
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
        /// The longest side, in pixels, that a stored photo keeps.
        /// </summary>
        const int MaxPhotoSize = 1024;

        /// <summary>
        /// Writes the picture as a JPEG to dstpath, which may be srcpath, scaled down when its longer
        /// side is over MaxPhotoSize. False when the picture can't be read or decoded.
        /// </summary>
        public bool ResizeImage(string srcpath, string dstpath)
        {
            Bitmap bitmap = BitmapFactory.DecodeFile(InData(srcpath));
            if (bitmap == null)
                return false;
            int longer = Math.Max(bitmap.Width, bitmap.Height);
            if (longer > MaxPhotoSize)
                bitmap = Bitmap.CreateScaledBitmap(bitmap, bitmap.Width * MaxPhotoSize / longer, bitmap.Height * MaxPhotoSize / longer, true);
            using (var stream = File.Create(InData(dstpath)))
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, 90, stream);
            return true;
        }

        public Stream OpenStream(string path) => File.OpenRead(InData(path));

        public bool IsNFCEnabled() => NfcAdapter.GetDefaultAdapter(Android.App.Application.Context)?.IsEnabled ?? false;

        /// <summary>
        /// The store's review dialog; here it is printed.
        /// </summary>
        public void RequestReview() => Console.Out.WriteLine("REVIEW");
    }
}
