using System;
using System.IO;

namespace RCLiPoLog
{
    /// <summary>
    /// Device file, image, NFC and review services behind one contract so shared code stays
    /// platform-neutral.
    /// </summary>
    public interface IFiles
    {
        bool Full();
        string GetDataFolder();
        string Combine(string folder, string name);
        DateTime GetFileLastWriteTime(string name);
        bool Exists(string path);
        ulong FileSize(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string data);
        void WriteAllBytes(string path, byte[] data);
        /// <summary>
        /// The copy and move methods return the name actually used, which may differ from the
        /// supplied one.
        /// </summary>
        string GetNewName(string name); // get a new file name based on the supplied name
        string CopyFileToDataFolder(string name); // returns the file name copied to
        string MoveFileToDataFolder(string name); // returns the file name moved to
        bool DeleteFile(string name);
        bool ResizeImage(string srcpath, string dstpath);
        Stream OpenStream(string path);
        bool IsNFCEnabled();
        void RequestReview();
    }
}
