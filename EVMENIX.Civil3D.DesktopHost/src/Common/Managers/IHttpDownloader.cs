/*
 * Abstracts HTTP text fetches and file downloads that report progress as received bytes and an
 * optional total.
 */
using System;
using System.Threading.Tasks;

namespace EVMENIX.Civil3D.Common.Managers;

public interface IHttpDownloader
{
    Task<string> GetStringAsync(string url);

    Task DownloadFileAsync(string url, string destinationPath, Action<long, long?> reportProgress);
}
