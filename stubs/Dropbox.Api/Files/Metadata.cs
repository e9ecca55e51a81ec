// Stand-in for the Dropbox file and folder descriptions (Dropbox.Api.Files): entries of an account folder.
using System;
using System.Collections.Generic;

namespace Dropbox.Api.Files
{
    /// <summary>
    /// A file or folder in the account.
    /// </summary>
    public class Metadata
    {
        public string Name { get; internal set; }
        public bool IsFile => this is FileMetadata;
        public FileMetadata AsFile => this as FileMetadata;
    }

    public class FileMetadata : Metadata
    {
        public ulong Size { get; internal set; }
        /// <summary>
        /// Last change of the file, UTC, to the second.
        /// </summary>
        public DateTime ClientModified { get; internal set; }
    }

    public class ListFolderResult
    {
        public IList<Metadata> Entries { get; internal set; }
    }

    /// <summary>
    /// How an upload treats a file already at the path; only Overwrite replaces it.
    /// </summary>
    public class WriteMode
    {
        WriteMode()
        {
        }

        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    /// <summary>
    /// A shared link to list through; the stand-in lists only the account's own folders.
    /// </summary>
    public class SharedLink
    {
    }
}
