using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Managers
{
    /// <summary>
    /// Reads the update server over HTTP(S): the manifest as text, the installer as a file with
    /// progress. Continuations stay on the caller's context, so progress reaches the UI thread the
    /// update flow runs on.
    /// </summary>
    public class HttpClientDownloader : IHttpDownloader
    {
        private const int BufferSize = 81920;

        /// <summary>
        /// One client for the process, as HttpClient is meant to be used.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        public Task<string> GetStringAsync(string url)
        {
            return Client.GetStringAsync(url);
        }

        /// <summary>
        /// Writes the response to <paramref name="destinationPath"/>, replacing an older file; a
        /// failed download throws and may leave a partial file, which the caller deletes.
        /// </summary>
        public async Task DownloadFileAsync(string url, string destinationPath, Action<long, long?> reportProgress)
        {
            using (HttpResponseMessage response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                long? totalBytes = response.Content.Headers.ContentLength;

                string directory = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (var target = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                {
                    byte[] buffer = new byte[BufferSize];
                    long downloaded = 0;
                    int read;
                    reportProgress?.Invoke(0, totalBytes);
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read);
                        downloaded += read;
                        reportProgress?.Invoke(downloaded, totalBytes);
                    }
                }
            }
        }
    }
}
