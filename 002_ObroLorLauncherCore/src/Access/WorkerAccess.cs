/*
 * Asks the tester service for a build over HTTP POST. Every call goes through PostAsync, which
 * sends the credential, channel, platform, device and an optional list of keys as camel-case JSON.
 * PostAsync turns each failure into an AccessUnavailableException, except 401 and 403, which
 * become an AccessDeniedException built by RefusalAsync. GetBuildAsync posts without keys and
 * decodes the base64 manifest and signature into a SignedManifest. GetLinksAsync posts the keys a
 * hundred at a time and collects one HTTPS link for each.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObroLor.Launcher.Core.Access;

/// <summary>
/// Gets a build from the tester service with the same request body whichever way the tester signed
/// in: a session of their own or the old invitation <c>code</c>.
/// </summary>
/// <remarks>
/// <para>
/// Over HTTPS, and a POST. The service gives out only the manifest here and the links in
/// <see cref="GetLinksAsync"/>. The request also says which device the tester is on, when known.
/// </para>
/// <para>
/// No caching of what it says: listings and counters must be live.
/// </para>
/// </remarks>
public sealed class WorkerAccess : IBuildAccess
{
    private readonly HttpClient _http;
    private readonly Uri _endpoint;
    private readonly AccessCredential _credential;
    private readonly string _channel;
    private readonly string _platform;
    private readonly string? _device;

    /// <summary>
    /// Wraps a plain tester code with AccessCredential.FromCode and otherwise behaves like the
    /// credential constructor.
    /// </summary>
    public WorkerAccess(HttpClient http, Uri endpoint, string code, string channel, string platform, string? device = null)
        : this(http, endpoint, AccessCredential.FromCode(code), channel, platform, device)
    {
    }

    /// <summary>
    /// Every argument but device must be non-null or ArgumentNullException is thrown; a null device
    /// is left out of every request body.
    /// </summary>
    public WorkerAccess(HttpClient http, Uri endpoint, AccessCredential credential, string channel, string platform, string? device = null)
    {
        _device = device;
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
        _credential = credential ?? throw new ArgumentNullException(nameof(credential));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
    }

    public async Task<ChannelBuild> GetBuildAsync(CancellationToken cancellation)
    {
        // With no keys, the request carries no keys field, and the reply is read only for
        // manifest, signature and ticket.
        var reply = await PostAsync(null, cancellation).ConfigureAwait(false);
        try
        {
            // A missing manifest or signature decodes to an empty array rather than failing here.
            // Text that is not base64 throws FormatException, which is reported as a damaged
            // reply. An empty ticket becomes null.
            return new ChannelBuild(
                new global::ObroLor.Launcher.Core.Manifests.SignedManifest(
                    Convert.FromBase64String(reply.Manifest ?? string.Empty),
                    Convert.FromBase64String(reply.Signature ?? string.Empty)),
                string.IsNullOrEmpty(reply.Ticket) ? null : reply.Ticket);
        }
        catch (FormatException exception)
        {
            throw new AccessUnavailableException("The update service sent a damaged reply.", exception);
        }
    }

    public async Task<IReadOnlyDictionary<string, Uri>> GetLinksAsync(IReadOnlyCollection<string> keys, CancellationToken cancellation)
    {
        var links = new Dictionary<string, Uri>(StringComparer.Ordinal);
        // Asked for in batches of a hundred.
        foreach (var batch in keys.Chunk(100))
        {
            var reply = await PostAsync(batch, cancellation).ConfigureAwait(false);
            foreach (var key in batch)
            {
                // Every requested key must come back as an absolute https URI. A missing, relative
                // or plain-http link fails the whole call rather than being left out.
                if (reply.Links is null
                    || !reply.Links.TryGetValue(key, out var raw)
                    || !Uri.TryCreate(raw, UriKind.Absolute, out var link)
                    || link.Scheme != Uri.UriSchemeHttps)
                {
                    throw new AccessUnavailableException($"The update service gave no link for {key}; the build may have just changed. Try again.");
                }
                // A key repeated in the input simply overwrites its earlier entry.
                links[key] = link;
            }
        }
        return links;
    }

    private async Task<AccessReply> PostAsync(string[]? keys, CancellationToken cancellation)
    {
        HttpResponseMessage response;
        try
        {
            var request = new AccessRequest
            {
                Code = _credential.Code,
                Session = _credential.Session,
                Channel = _channel,
                Platform = _platform,
                Device = _device,
                Keys = keys,
            };
            response = await _http.PostAsJsonAsync(_endpoint, request, Json, cancellation).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new AccessUnavailableException("Could not reach the update service. Check the internet connection.", exception);
        }
        catch (TaskCanceledException exception) when (!cancellation.IsCancellationRequested)
        {
            // Cancellation the caller did not ask for is taken as the HttpClient timing out. The
            // caller's own cancellation escapes as TaskCanceledException.
            throw new AccessUnavailableException("The update service did not answer in time.", exception);
        }
        // The response is disposed on every path out of the switch, whether it throws or returns.
        using (response)
        {
            switch (response.StatusCode)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                    throw await RefusalAsync(response, cancellation).ConfigureAwait(false);
                // Only for sign-in sessions. A 503 for a code-only credential falls through to the
                // default branch and reads "failed (503)".
                case HttpStatusCode.ServiceUnavailable when _credential.Session is not null:
                    // The service's own explanation, when it gave one
                    throw new AccessUnavailableException((await ErrorAsync(response, cancellation).ConfigureAwait(false)).Error
                        ?? "The update service is not available (503).");
                case HttpStatusCode.TooManyRequests:
                    throw new AccessUnavailableException("Too many tries in a short time. Wait a minute and start the launcher again.");
                case HttpStatusCode.BadRequest:
                    throw new AccessUnavailableException("The build may have just changed. Try again.");
                case HttpStatusCode.NotFound:
                    throw new AccessUnavailableException("No build has been published for this system yet.");
                case HttpStatusCode.OK:
                    try
                    {
                        // ReadFromJsonAsync yields null for a body that is the JSON literal null,
                        // and that is turned into an empty-reply failure.
                        return await response.Content.ReadFromJsonAsync<AccessReply>(Json, cancellation).ConfigureAwait(false)
                            ?? throw new AccessUnavailableException("The update service sent an empty reply.");
                    }
                    catch (JsonException exception)
                    {
                        throw new AccessUnavailableException("The update service sent a damaged reply.", exception);
                    }
                default:
                    throw new AccessUnavailableException($"The update service failed ({(int)response.StatusCode}).");
            }
        }
    }

    // Without a session, any refusal means the code is wrong or removed; with one, 403 is no Tester
    // role and 401 an ended sign-in
    private async Task<AccessDeniedException> RefusalAsync(HttpResponseMessage response, CancellationToken cancellation)
    {
        // Without a session the body is never read. With one, a 403 passes the body's name on with
        // NoRole, and a 401 gives Session and ignores the body.
        if (_credential.Session is null)
        {
            return new AccessDeniedException("This tester code is not valid any more. Ask for a new one.");
        }
        var error = await ErrorAsync(response, cancellation).ConfigureAwait(false);
        return response.StatusCode == HttpStatusCode.Forbidden
            ? new AccessDeniedException("Ask for the Tester role in the ObroLor Discord.", AccessDeniedReason.NoRole, error.Name)
            : new AccessDeniedException("Your Discord sign-in has ended. Sign in again.", AccessDeniedReason.Session);
    }

    /// <summary>
    /// Reads the body's error and name fields. A body that is not JSON, or has a content type the
    /// reader does not support, gives an ErrorReply with both null, so callers fall back to their
    /// own messages.
    /// </summary>
    private static async Task<ErrorReply> ErrorAsync(HttpResponseMessage response, CancellationToken cancellation)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<ErrorReply>(Json, cancellation).ConfigureAwait(false)
                ?? new ErrorReply();
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return new ErrorReply();
        }
    }

    /// <summary>
    /// Shared by requests and replies. Camel-case names match wire fields such as "manifest" and
    /// "links", and null properties are left out of the request body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed class ErrorReply
    {
        public string? Error { get; set; }
        public string? Name { get; set; }
    }

    // Camel case on the wire: "code", "keys", "links" and so on
    private sealed class AccessRequest
    {
        public string? Code { get; set; }
        public string? Session { get; set; }
        public string? Channel { get; set; }
        public string? Platform { get; set; }
        public string? Device { get; set; }
        public string[]? Keys { get; set; }
    }

    private sealed class AccessReply
    {
        public string? Manifest { get; set; }
        public string? Signature { get; set; }
        public string? Ticket { get; set; }
        public Dictionary<string, string>? Links { get; set; }
    }
}

/// <summary>What a refusal from the tester service means.</summary>
public enum AccessDeniedReason
{
    /// <summary>Unknown or revoked code.</summary>
    Code,

    /// <summary>The session's Discord sign-in has ended.</summary>
    Session,

    /// <summary>Signed in with Discord, but without the Tester role.</summary>
    NoRole,
}
