// Stand-in for the Dropbox download response (Dropbox.Api.Stone): the content of the downloaded file.
using System;
using System.Threading.Tasks;

namespace Dropbox.Api.Stone
{
    public interface IDownloadResponse<T> : IDisposable
    {
        Task<byte[]> GetContentAsByteArrayAsync();
    }

    /// <summary>
    /// The bytes the file held when it was downloaded.
    /// </summary>
    internal class DownloadResponse<T> : IDownloadResponse<T>
    {
        readonly byte[] content;

        internal DownloadResponse(byte[] content)
        {
            this.content = content;
        }

        public Task<byte[]> GetContentAsByteArrayAsync() => Task.FromResult(content);

        public void Dispose()
        {
        }
    }
}
