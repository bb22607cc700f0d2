/*
 * The fetch half of GameUpdater: one object into the staging folder, retried when a transfer ends
 * short, breaks or arrives damaged. Each retry resumes from the part file the Downloader kept (a
 * damaged one it has already deleted), so a dropped connection costs only the bytes not yet
 * written.
 */
using System.Net.Http;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Install;

public sealed partial class GameUpdater
{
    /// <summary>Fetches <paramref name="key"/> to its staged file, trying up to <see cref="Attempts"/> times.</summary>
    /// <returns>The bytes transferred by the attempt that succeeded.</returns>
    private async Task<long> FetchAsync(Uri link, string key, long size, string sha256, IProgress<long> progress, CancellationToken cancellation)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return await _downloader.DownloadAsync(link, Staged(key), size, sha256, progress, cancellation).ConfigureAwait(false);
            }
            catch (Exception exception) when (attempt < Attempts && !cancellation.IsCancellationRequested
                                              && exception is IOException or HttpRequestException or IntegrityException)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(250 * attempt), cancellation).ConfigureAwait(false);
            }
        }
    }
}
