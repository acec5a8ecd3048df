/*
 * HTTP seam: fetch a string, or download to a file while reporting bytes received and an optional
 * total.
 */
using System;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Managers
{
    public interface IHttpDownloader
    {
        Task<string> GetStringAsync(string url);

        Task DownloadFileAsync(string url, string destinationPath, Action<long, long?> reportProgress);
    }
}
