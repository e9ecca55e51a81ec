// Stand-in for the Dropbox file calls (Dropbox.Api.Files.Routes): real file work in the account folder
// <root>/<token>/, paths like "/RCLiPoLogBackup/x.json" matched without regard to case, as the server does.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dropbox.Api.Files.Routes
{
    public class FilesUserRoutes
    {
        readonly string token;

        internal FilesUserRoutes(string token)
        {
            this.token = token;
        }

        /// <summary>
        /// Lists the folder's files and folders by name; recursive lists every level below it too.
        /// </summary>
        public Task<ListFolderResult> ListFolderAsync(string path, bool recursive = false, bool includeMediaInfo = false, bool includeDeleted = false, bool includeHasExplicitSharedMembers = false, bool includeMountedFolders = true, uint? limit = null, SharedLink sharedLink = null)
        {
            return Run(() =>
            {
                string account = Account();
                string dir = Local(account, path);
                if (!Directory.Exists(dir))
                    throw new IOException("path/not_found/ " + path);
                var entries = Directory.EnumerateFileSystemEntries(dir, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .OrderBy(e => e, StringComparer.Ordinal).Select(Describe).ToList();
                return new ListFolderResult { Entries = entries };
            });
        }

        /// <summary>
        /// Writes the body to the path, making the folders on the way; an existing file is replaced only with
        /// WriteMode.Overwrite.
        /// </summary>
        public Task<FileMetadata> UploadAsync(string path, WriteMode mode = null, Stream body = null)
        {
            return Run(() =>
            {
                string account = Account();
                string file = Local(account, path);
                if (Directory.Exists(file) || (File.Exists(file) && !(mode is WriteMode.Overwrite)))
                    throw new IOException("path/conflict/ " + path);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (var stream = File.Create(file))
                    body?.CopyTo(stream);
                return (FileMetadata)Describe(file);
            });
        }

        /// <summary>
        /// The file's content.
        /// </summary>
        public Task<Stone.IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            return Run<Stone.IDownloadResponse<FileMetadata>>(() =>
            {
                string account = Account();
                string file = Local(account, path);
                if (!File.Exists(file))
                    throw new IOException("path/not_found/ " + path);
                return new Stone.DownloadResponse<FileMetadata>(File.ReadAllBytes(file));
            });
        }

        /// <summary>
        /// Moves a file or folder to a path that does not exist yet, making the folders on the way.
        /// </summary>
        public Task MoveV2Async(string fromPath, string toPath, bool allowSharedFolder = false, bool autorename = false, bool allowOwnershipTransfer = false)
        {
            return Run<object>(() =>
            {
                string account = Account();
                string from = Local(account, fromPath), to = Local(account, toPath);
                if (!File.Exists(from) && !Directory.Exists(from))
                    throw new IOException("from_lookup/not_found/ " + fromPath);
                if (File.Exists(to) || Directory.Exists(to))
                    throw new IOException("to/conflict/ " + toPath);
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                if (Directory.Exists(from))
                    Directory.Move(from, to);
                else
                    File.Move(from, to);
                return null;
            });
        }

        /// <summary>
        /// The account's folder; AuthException when the token names none.
        /// </summary>
        string Account()
        {
            if (string.IsNullOrEmpty(token) || token != Path.GetFileName(token) || token.Trim('.').Length == 0)
                throw new AuthException("invalid_access_token/");
            string account = Path.Combine(DropboxClient.Root(), token);
            if (!Directory.Exists(account))
                throw new AuthException("invalid_access_token/");
            return account;
        }

        /// <summary>
        /// The local path of a Dropbox path: each part takes the name of an existing entry that differs only in
        /// case, else the name as given.
        /// </summary>
        static string Local(string account, string path)
        {
            string local = account;
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = Path.Combine(local, part);
                if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(local))
                    next = Directory.EnumerateFileSystemEntries(local).FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase)) ?? next;
                local = next;
            }
            return local;
        }

        static Metadata Describe(string local)
        {
            if (Directory.Exists(local))
                return new Metadata { Name = Path.GetFileName(local) };
            var info = new FileInfo(local);
            long ticks = info.LastWriteTimeUtc.Ticks;
            return new FileMetadata
            {
                Name = info.Name,
                Size = (ulong)info.Length,
                ClientModified = new DateTime(ticks - ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Runs the work now and hands back its result, or its error, as a task.
        /// </summary>
        static Task<T> Run<T>(Func<T> work)
        {
            try
            {
                return Task.FromResult(work());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }
    }
}
