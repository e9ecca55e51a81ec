/*
 * Backs up the app's data files and photos to Dropbox and restores them, and imports the SQLite
 * files kept by two other logbook apps. BackupFiles and RestoreFiles block on Task.Run until the
 * async upload or download chain finishes, and then check the shared transferFailed flag that
 * Upload and Download set on any exception. One DropboxClient, kept in dbx, is shared by the
 * methods and rebuilt only when DBAccessToken changes. The folder listing cached in dbFileList is
 * reused by every Download call until a caller clears it, so each download routine sets it to null
 * when it finishes with a folder.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace RCLiPoLog
{
    public static class DropBox
    {
        /// <summary>
        /// Platform file access from the Xamarin.Forms DependencyService; every existence check,
        /// stream, read, write, delete and resize goes through it.
        /// </summary>
        private static IFiles files = DependencyService.Get<IFiles>();
        /// <summary>
        /// Shared client; methods build it lazily from DBAccessToken when it is null, and the
        /// setter clears it whenever the token changes.
        /// </summary>
        private static DropboxClient dbx = null;
        private static string DBBackupFolder = "/RCLiPoLogBackup";		// this is where we look to see if there is a backup from another app device
        private static string DBPreviousFolder = "/RCLiPoLogPrevious ";  // this gets the backup when the next backup is made
        private static string dbAccessToken = string.Empty;
        /// <summary>
        /// The token signed in now. The client follows it: another token drops the client built
        /// for the old one.
        /// </summary>
        private static string DBAccessToken
        {
            get { return dbAccessToken; }
            set
            {
                if (value != dbAccessToken)
                    dbx = null;
                dbAccessToken = value;
            }
        }
        /// <summary>
        /// Listing of the last folder read by Download, fetched once and reused for every later
        /// file; it is not keyed by folder, so it must be cleared before another folder is read.
        /// </summary>
        private static ListFolderResult dbFileList = null;
        private static bool transferFailed;     // set when a file could not be uploaded or downloaded

        /// <summary>
        /// Returns true only when no upload threw; on success the options record this backup time
        /// and the current flight count.
        /// </summary>
        public static bool BackupFiles(string accessToken, DateTime date, ProgressBar progressBar)
        {
            DBAccessToken = accessToken;

            // Blocks the caller until every file and photo has been uploaded. The options are then
            // stamped and saved; a file that could not be uploaded leaves them and returns false.
            transferFailed = false;
            // Running the async chain on the thread pool and waiting on it keeps its continuations
            // off the caller's context, so blocking a UI caller here does not deadlock.
            Task.Run(() => UploadFiles(date, progressBar)).Wait();
            if (transferFailed)
                return false;

            // These options are saved only after every upload has been attempted, so the options
            // file sent above still holds the previous backup time and count.
            Data.options.LastBackup = DateTime.Now;
            Data.options.BackupLastFlightCount = Data.LoadFlightList().Count;	// update last backup count
            Data.SaveOptions();
            return true;
        }

        /// <summary>
        /// Returns false if any data file or photo download threw; a file absent from the remote
        /// folder is skipped and does not count as a failure.
        /// </summary>
        public static bool RestoreFiles(string accessToken)
        {
            DBAccessToken = accessToken;

            // Blocks the caller until the data files and photos are downloaded and the photo paths
            // rewritten; a file that could not be downloaded leaves the options and returns false.
            transferFailed = false;
            // Unlike backup, no client is built before this call, so Download builds one for each
            // call from the current token when the shared client is still null.
            Task.Run(() => DownloadFiles()).Wait();
            if (transferFailed)
                return false;

            Data.options.LastBackup = DateTime.Now;
            Data.options.BackupLastFlightCount = Data.LoadFlightList().Count;   // update last backup count so restored data is not backed up on app open
            Data.SaveOptions();
            return true;
        }

        /// <summary>
        /// Uploads the eight data files and then every photo that exists locally, after optionally
        /// moving the previous backup aside; the returned true does not reflect failures, which
        /// only show in transferFailed.
        /// </summary>
        private static async Task<bool> UploadFiles(DateTime backupDate, ProgressBar progressBar)
        {
            // On iOS, battery and model photos are resized in place before upload; spare part,
            // pilot and transmitter photos are not resized.
            if (Device.RuntimePlatform == Device.iOS)
                ResizeAllPhotos();

            // The client is built for the token in use and kept until another token is set.
            if (dbx == null)
                dbx = new Dropbox.Api.DropboxClient(DBAccessToken);

            // The whole backup folder is renamed so this backup starts in an empty folder and the
            // old one survives under a timestamped name.
            if (Data.options.DropboxKeepBackups)
            {
                // the current remote files will be moved to new Previous date/time folder
                string target = DBPreviousFolder + backupDate.ToString("yyyy.MM.dd HH.mm.ss");
                // Any failure of the move, such as no backup folder existing yet, is ignored and
                // the backup carries on.
                try
                {
                    await dbx.Files.MoveV2Async(DBBackupFolder, target, false, false, false);
                }
                catch { }
            }

            // Counts photos with the same conditions the upload loops below use, so the final
            // increment of count equals photoCount and the bar ends at 1.
            int photoCount = GetPhotoCount();
            // Clamped to 1 so UpdateProgress never divides by zero when there are no photos; with
            // no photos the bar is never moved.
            if (photoCount < 1)
                photoCount = 1;
            int count = 0;

            // lets put the data files on Dropbox
            await Upload(dbx, DBBackupFolder, Data.OptionsFile, Data.GetOptionsFile());
            await Upload(dbx, DBBackupFolder, Data.BatteriesFile, Data.GetBatteryListFile());
            await Upload(dbx, DBBackupFolder, Data.ModelFile, Data.GetModelListFile());
            await Upload(dbx, DBBackupFolder, Data.FlightsFile, Data.GetFlightListFile());
            await Upload(dbx, DBBackupFolder, Data.ChargesFile, Data.GetChargeListFile());
            await Upload(dbx, DBBackupFolder, Data.LocationsFile, Data.GetLocationListFile());
            await Upload(dbx, DBBackupFolder, Data.PilotsFile, Data.GetPilotListFile());
            await Upload(dbx, DBBackupFolder, Data.TransmittersFile, Data.GetTransmitterListFile());

            // now the photos
            var bats = Data.LoadBatteryList();
            foreach (Battery b in bats)
            {
                if (!string.IsNullOrEmpty(b.PhotoPath) && files.Exists(b.PhotoPath))
                {
                    // Only the file name is kept remotely, so photos from different folders that
                    // share a name overwrite each other in the backup folder.
                    await Upload(dbx, DBBackupFolder, Path.GetFileName(b.PhotoPath), b.PhotoPath);
                    // ++count passes the value after the increment, so with 4 photos the bar
                    // moves to 0.25, 0.5, 0.75 and 1.
                    UpdateProgress(progressBar, ++count, photoCount);
                }
            }
            var models = Data.LoadModelList();
            foreach (Model m in models)
            {
                if (!string.IsNullOrEmpty(m.PhotoPath) && files.Exists(m.PhotoPath))
                {
                    await Upload(dbx, DBBackupFolder, Path.GetFileName(m.PhotoPath), m.PhotoPath);
                    UpdateProgress(progressBar, ++count, photoCount);
                }
                foreach (var sp in m.SpareParts)
                {
                    if (!string.IsNullOrEmpty(sp.PhotoPath) && files.Exists(sp.PhotoPath))
                    {
                        await Upload(dbx, DBBackupFolder, Path.GetFileName(sp.PhotoPath), sp.PhotoPath);
                        UpdateProgress(progressBar, ++count, photoCount);
                    }
                }
            }
            var pilots = Data.LoadPilotList();
            foreach (Pilot p in pilots)
            {
                if (!string.IsNullOrEmpty(p.PhotoPath) && files.Exists(p.PhotoPath))
                {
                    await Upload(dbx, DBBackupFolder, Path.GetFileName(p.PhotoPath), p.PhotoPath);
                    UpdateProgress(progressBar, ++count, photoCount);
                }
            }
            var transmitters = Data.LoadTransmitterList();
            foreach (Transmitter t in transmitters)
            {
                if (!string.IsNullOrEmpty(t.PhotoPath) && files.Exists(t.PhotoPath))
                {
                    await Upload(dbx, DBBackupFolder, Path.GetFileName(t.PhotoPath), t.PhotoPath);
                    UpdateProgress(progressBar, ++count, photoCount);
                }
            }
            return true;
        }

        /// <summary>
        /// Marshals the animation to the main thread because this is called from the thread-pool
        /// task; the bar glides to count/total over 500 ms.
        /// </summary>
        static void UpdateProgress(ProgressBar progBar, int count, int total)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                await progBar.ProgressTo((double)count / total, 500, Easing.Linear);
            });
        }

        /// <summary>
        /// Uploads one local file to dstFolder/dstFile, replacing any remote file of that name; a
        /// missing source is silently skipped and any upload error sets transferFailed.
        /// </summary>
        public static async Task Upload(DropboxClient dbx, string dstFolder, string dstFile, string srcFilename)
        {
            if (files.Exists(srcFilename))
            {
                using (var mem = files.OpenStream(srcFilename))
                {
                    try
                    {
                        // This assigns the parameter, so a client built here serves only this call
                        // and the shared dbx field keeps its value.
                        if (dbx == null)
                            dbx = new Dropbox.Api.DropboxClient(DBAccessToken);
                        await dbx.Files.UploadAsync(
                            dstFolder + "/" + dstFile,
                            WriteMode.Overwrite.Instance,
                            body: mem);
                    }
                    catch (Exception ex)
                    {
                        var message = ex.Message;
                        transferFailed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Restores the data files first, reloads them, then downloads every photo named in the
        /// restored lists into the local data folder and rewrites each stored path to point there.
        /// </summary>
        private static async Task DownloadFiles()
        {
            await Download(dbx, DBBackupFolder, Data.OptionsFile, Data.GetOptionsFile());
            await Download(dbx, DBBackupFolder, Data.BatteriesFile, Data.GetBatteryListFile());
            await Download(dbx, DBBackupFolder, Data.ModelFile, Data.GetModelListFile());
            await Download(dbx, DBBackupFolder, Data.FlightsFile, Data.GetFlightListFile());
            await Download(dbx, DBBackupFolder, Data.ChargesFile, Data.GetChargeListFile());
            await Download(dbx, DBBackupFolder, Data.LocationsFile, Data.GetLocationListFile());
            await Download(dbx, DBBackupFolder, Data.PilotsFile, Data.GetPilotListFile());
            await Download(dbx, DBBackupFolder, Data.TransmittersFile, Data.GetTransmitterListFile());

            // with our options restored, we need to reload data
            bool updated = false;
            // The token in use before the reload is written back afterwards, so whatever options
            // the reload reads, they keep the token of this device.
            string dbToken = Data.options.DropboxToken;
            Data.ReloadData();
            Data.options.DropboxToken = dbToken;  // no idea why this fixes it afterwards

            // and lets download all the photos... they will all get saved in our data folder, remote folder might be different so filepath will also need updating
            var bats = Data.LoadBatteryList();
            string newname;
            foreach (Battery b in bats)
            {
                if (!string.IsNullOrEmpty(b.PhotoPath))
                {
                    var filename = Path.GetFileName(b.PhotoPath);
                    // For example, a stored path ending in bat1.jpg becomes bat1.jpg inside
                    // Data.GetDataFolder(), whatever folder the backing-up device used.
                    newname = Path.Combine(Data.GetDataFolder(), filename);
                    await Download(dbx, DBBackupFolder, filename, newname);
                    // The path is rewritten even when Download wrote nothing, for instance when
                    // the photo is not in the remote folder.
                    b.PhotoPath = newname;
                    updated = true;
                }
            }
            // Each list is saved only when at least one of its paths was rewritten.
            if (updated)
                Data.SaveBatteries(bats);

            updated = false;
            var models = Data.LoadModelList();
            foreach (Model m in models)
            {
                if (!string.IsNullOrEmpty(m.PhotoPath))
                {
                    var filename = Path.GetFileName(m.PhotoPath);
                    newname = Path.Combine(Data.GetDataFolder(), filename);
                    await Download(dbx, DBBackupFolder, filename, newname);
                    m.PhotoPath = newname;
                    updated = true;
                }
                foreach (var sp in m.SpareParts)
                {
                    if (!string.IsNullOrEmpty(sp.PhotoPath))
                    {
                        var filename = Path.GetFileName(sp.PhotoPath);
                        newname = Path.Combine(Data.GetDataFolder(), filename);
                        await Download(dbx, DBBackupFolder, filename, newname);
                        sp.PhotoPath = newname;
                        updated = true;
                    }
                }
            }
            if (updated)
                Data.SaveModels(models);

            updated = false;
            var pilots = Data.LoadPilotList();
            foreach (Pilot p in pilots)
            {
                if (!string.IsNullOrEmpty(p.PhotoPath))
                {
                    var filename = Path.GetFileName(p.PhotoPath);
                    newname = Path.Combine(Data.GetDataFolder(), filename);
                    await Download(dbx, DBBackupFolder, filename, newname);
                    p.PhotoPath = newname;
                    updated = true;
                }
            }
            if (updated)
                Data.SavePilots(pilots);

            updated = false;
            var transmitters = Data.LoadTransmitterList();
            foreach (Transmitter t in transmitters)
            {
                if (!string.IsNullOrEmpty(t.PhotoPath))
                {
                    var filename = Path.GetFileName(t.PhotoPath);
                    newname = Path.Combine(Data.GetDataFolder(), filename);
                    await Download(dbx, DBBackupFolder, filename, newname);
                    t.PhotoPath = newname;
                    updated = true;
                }
            }
            if (updated)
                Data.SaveTransmitters(transmitters);
            // Clearing the cached listing makes the next Download fetch a fresh one instead of
            // reusing this folder's entries.
            dbFileList = null;
        }

        /// <summary>
        /// Writes srcFolder/srcFile over dstFilename when the name is in the cached listing; a name
        /// not listed writes nothing and raises no failure, while any exception sets
        /// transferFailed.
        /// </summary>
        public static async Task Download(DropboxClient dbx, string srcFolder, string srcFile, string dstFilename)
        {
            try
            {
                // The local size is read before listing so an unchanged photo of the same size can
                // be skipped below.
                ulong currentSize = files.FileSize(dstFilename);

                if (dbx == null)
                    dbx = new Dropbox.Api.DropboxClient(DBAccessToken);

                // The listing is fetched only on the first call after a clear, so all later files
                // in the same pass use that snapshot.
                if (dbFileList == null)
                    dbFileList = await dbx.Files.ListFolderAsync(srcFolder, false, false, false, false, true, null, null);

                foreach (var item in dbFileList.Entries.Where(i => i.IsFile))
                {
                    var file = item.AsFile;
                    // The name match is exact and case-sensitive.
                    if (file.Name == srcFile)
                    {
                        // we only want to download if remote size differs or forcing json
                        if (file.Size != currentSize || file.Name.ToLower().Contains(".json"))
                        {
                            using (var response = await dbx.Files.DownloadAsync(srcFolder + "/" + srcFile))
                            {
                                files.WriteAllBytes(dstFilename, await response.GetContentAsByteArrayAsync());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                transferFailed = true;
            }
        }

        /// <summary>
        /// Returns the newest client-modified time of any file in the backup folder, converted to
        /// local time, and whether the token was accepted.
        /// </summary>
        public static async Task<Tuple<DateTime, bool>> GetDropboxLastSave(string accessToken)
        {
            // The fixed early date stands for no backup found and stays when the folder is empty,
            // missing or unreadable.
            DateTime date = new DateTime(1900, 1, 1);
            bool connectedOk = false;

            DBAccessToken = accessToken;
            if (dbx == null)
                dbx = new Dropbox.Api.DropboxClient(DBAccessToken);

            try
            {
                // Set before the listing so only an authentication error reports a failed
                // connection; any other error still returns true with the early date.
                connectedOk = true;
                var list = await dbx.Files.ListFolderAsync(DBBackupFolder, false, false, false, false, true, null, null);
                foreach (var item in list.Entries.Where(i => i.IsFile))
                {
                    DateTime d = item.AsFile.ClientModified;
                    if (d > date)
                        date = d;
                }
            }
            catch (AuthException)
            {
                connectedOk = false;
            }
            catch { }

            return Tuple.Create(date.ToLocalTime(), connectedOk);
        }

        /// <summary>
        /// Returns the client-modified time of the other app's database file in its Dropbox app
        /// folder, or the fixed early date on any error or when the file is absent.
        /// </summary>
        public static async Task<DateTime> GetDropboxT3chDadDate(string accessToken)
        {
            DateTime date = new DateTime(1900, 1, 1);
            DBAccessToken = accessToken;
            if (dbx == null)
                dbx = new Dropbox.Api.DropboxClient(DBAccessToken);
            try
            {
                var list = await dbx.Files.ListFolderAsync("/Apps/RCFlightLog", false, false, false, false, true, null, null);
                foreach (var item in list.Entries.Where(i => i.IsFile))
                {
                    FileMetadata file = item.AsFile;
                    if (file.Name == "RCFlightLog.sqlite")
                    {
                        DateTime d = file.ClientModified;
                        if (d > date)
                            date = d;
                    }
                }
            }
            catch { }
            return date.ToLocalTime();
        }

        /// <summary>
        /// Returns true only when the other app's database is present locally after the download.
        /// </summary>
        public static bool ImportT3chDad(string accessToken)
        {
            DBAccessToken = accessToken;

            // Deleting the old copy first means the existence check afterwards reflects this
            // download alone, and the missing file cannot match the remote size and skip the
            // download.
            string file = GetT3chDataFile();
            if (files.Exists(file))
                files.DeleteFile(file);

            Task.Run(() => DownloadT3chDad()).Wait();

            return files.Exists(file);
        }

        /// <summary>
        /// Reads from the other app's folder through the shared Download, then clears the cached
        /// listing so later restores list their own folder.
        /// </summary>
        private static async Task DownloadT3chDad()
        {
            await Download(dbx, "/Apps/RCFlightLog", "RCFlightLog.sqlite", GetT3chDataFile());
            dbFileList = null;
        }

        public static string GetT3chDataFile()
        {
            return Path.Combine(Data.dataFolder, "RCFlightLog.sqlite");
        }

        /// <summary>
        /// Same lookup as for the other import, but in the rcFlightbook app folder and for its own
        /// file name.
        /// </summary>
        public static async Task<DateTime> GetDropboxRcFlightbookDate(string accessToken)
        {
            DateTime date = new DateTime(1900, 1, 1);
            DBAccessToken = accessToken;
            if (dbx == null)
                dbx = new Dropbox.Api.DropboxClient(DBAccessToken);
            try
            {
                var list = await dbx.Files.ListFolderAsync("/Apps/rcFlightbook", false, false, false, false, true, null, null);
                foreach (var item in list.Entries.Where(i => i.IsFile))
                {
                    FileMetadata file = item.AsFile;
                    if (file.Name == "rcflightbook.sqlite3")
                    {
                        DateTime d = file.ClientModified;
                        if (d > date)
                            date = d;
                    }
                }
            }
            catch { }
            return date.ToLocalTime();
        }

        /// <summary>
        /// Same delete, download and check sequence as ImportT3chDad, for the rcFlightbook
        /// database.
        /// </summary>
        public static bool ImportRcFlightbook(string accessToken)
        {
            DBAccessToken = accessToken;

            string file = GetRcFlightbookDataFile();
            if (files.Exists(file))
                files.DeleteFile(file);

            Task.Run(() => DownloadRcFlightbook()).Wait();

            return files.Exists(file);
        }

        private static async Task DownloadRcFlightbook()
        {
            await Download(dbx, "/Apps/rcFlightbook", "rcflightbook.sqlite3", GetRcFlightbookDataFile());
            dbFileList = null;
        }

        public static string GetRcFlightbookDataFile()
        {
            return Path.Combine(Data.dataFolder, "rcflightbook.sqlite3");
        }

        /// <summary>
        /// Uploads the given file as an export named with the current time; async void means
        /// callers cannot await it, and a failure only sets transferFailed.
        /// </summary>
        public static async void ExportData(string datafile, string accessToken)
        {
            DBAccessToken = accessToken;
            // The name takes the form Export yyyyMMdd-HHmmss.txt, so exports made in different
            // seconds never overwrite each other.
            string dstFile = "Export " + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
            await Upload(dbx, "/RCLiPoLogExport", dstFile, datafile);
        }

        /// <summary>
        /// Each existing photo is resized onto its own path, replacing the original file.
        /// </summary>
        private static void ResizeAllPhotos()
        {
            var bats = Data.LoadBatteryList();
            foreach (Battery b in bats)
            {
                if (!string.IsNullOrEmpty(b.PhotoPath) && files.Exists(b.PhotoPath))
                {
                    files.ResizeImage(b.PhotoPath, b.PhotoPath);
                }
            }
            var models = Data.LoadModelList();
            foreach (Model m in models)
            {
                if (!string.IsNullOrEmpty(m.PhotoPath) && files.Exists(m.PhotoPath))
                {
                    files.ResizeImage(m.PhotoPath, m.PhotoPath);
                }
            }
        }

        /// <summary>
        /// Must use the same lists and the same non-empty, exists test as UploadFiles, or the
        /// progress total and the number of uploads will differ.
        /// </summary>
        private static int GetPhotoCount()
        {
            int count = 0;
            var bats = Data.LoadBatteryList();
            foreach (Battery b in bats)
            {
                if (!string.IsNullOrEmpty(b.PhotoPath) && files.Exists(b.PhotoPath))
                {
                    count++;
                }
            }
            var models = Data.LoadModelList();
            foreach (Model m in models)
            {
                if (!string.IsNullOrEmpty(m.PhotoPath) && files.Exists(m.PhotoPath))
                {
                    count++;
                }
                foreach (var sp in m.SpareParts)
                {
                    if (!string.IsNullOrEmpty(sp.PhotoPath) && files.Exists(sp.PhotoPath))
                    {
                        count++;
                    }
                }
            }
            var pilots = Data.LoadPilotList();
            foreach (Pilot p in pilots)
            {
                if (!string.IsNullOrEmpty(p.PhotoPath) && files.Exists(p.PhotoPath))
                {
                    count++;
                }
            }
            var transmitters = Data.LoadTransmitterList();
            foreach (Transmitter t in transmitters)
            {
                if (!string.IsNullOrEmpty(t.PhotoPath) && files.Exists(t.PhotoPath))
                {
                    count++;
                }
            }
            return count;
        }
    }
}
