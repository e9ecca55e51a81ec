// Stand-in for the Dropbox server and its client library (Dropbox.Api): each account is the folder <root>/<token>/
// on this machine, root = RCLIPOLOG_DROPBOX_DIR (default <device dir>/dropbox); a token with no folder is refused.
using System;
using System.IO;
using Dropbox.Api.Files.Routes;

namespace Dropbox.Api
{
    /// <summary>
    /// A client signed in with one access token. Building it does no I/O; each call checks the account.
    /// </summary>
    public class DropboxClient
    {
        public DropboxClient(string oauth2AccessToken)
        {
            Files = new FilesUserRoutes(oauth2AccessToken);
        }

        public FilesUserRoutes Files { get; }

        /// <summary>
        /// The folder holding every account, read from the settings at each call.
        /// </summary>
        internal static string Root()
        {
            string root = Environment.GetEnvironmentVariable("RCLIPOLOG_DROPBOX_DIR");
            if (!string.IsNullOrEmpty(root))
                return root;
            string device = Environment.GetEnvironmentVariable("RCLIPOLOG_DEVICE_DIR");
            if (string.IsNullOrEmpty(device))
                device = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rclipolog-device");
            return Path.Combine(device, "dropbox");
        }
    }

    /// <summary>
    /// The server refused the access token.
    /// </summary>
    public class AuthException : Exception
    {
        public AuthException(string message) : base(message)
        {
        }
    }
}
