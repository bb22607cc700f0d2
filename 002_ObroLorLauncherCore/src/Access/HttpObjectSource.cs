/*
 * Opens the bytes behind a link from an offset: over HTTP(S) with a Range request, or straight from
 * disk for a file: link (a build staged in a local folder, see FolderAccess). Answers with the
 * offset the body really starts at, which is 0 when a server ignored the range.
 */
using System.Net;
using System.Net.Http.Headers;

namespace ObroLor.Launcher.Core.Access;

/// <summary>The <see cref="IObjectSource"/> for http(s) and file links.</summary>
public sealed class HttpObjectSource : IObjectSource
{
    private readonly HttpClient _http;

    public HttpObjectSource(HttpClient http) => _http = http ?? throw new ArgumentNullException(nameof(http));

    public async Task<(Stream Body, long Offset)> OpenAsync(Uri link, long offset, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(link);
        if (link.IsFile)
        {
            var file = new FileStream(link.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            file.Seek(Math.Min(offset, file.Length), SeekOrigin.Begin);
            return (file, file.Position);
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, link);
        if (offset > 0)
        {
            request.Headers.Range = new RangeHeaderValue(offset, null);
        }

        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        try
        {
            response.EnsureSuccessStatusCode();
            // Only a partial answer starts where it says; a plain 200 is the whole object.
            long served = response.StatusCode == HttpStatusCode.PartialContent
                ? response.Content.Headers.ContentRange?.From ?? offset
                : 0;
            return (await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false), served);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }
}
