// Stand-in for the Dropbox download response (Dropbox.Api.Stone): the content of the downloaded file.
using System;
using System.Threading.Tasks;

namespace Dropbox.Api.Stone
{
    public interface IDownloadResponse<T> : IDisposable
    {
        T Response { get; }
        Task<byte[]> GetContentAsByteArrayAsync();
    }

    /// <summary>
    /// The file's metadata and the bytes it held when it was downloaded.
    /// </summary>
    internal class DownloadResponse<T> : IDownloadResponse<T>
    {
        readonly byte[] content;

        internal DownloadResponse(T response, byte[] content)
        {
            Response = response;
            this.content = content;
        }

        public T Response { get; }

        public Task<byte[]> GetContentAsByteArrayAsync() => Task.FromResult(content);

        public void Dispose()
        {
        }
    }
}
