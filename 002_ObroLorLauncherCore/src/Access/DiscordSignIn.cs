/*
 * The launcher's half of signing in with Discord through the tester service, in the shape of a
 * PKCE exchange: the launcher keeps a random verifier, the browser carries only its challenge, and
 * the launcher then asks for the session with the verifier, which only it has. Every path is
 * relative to the access URL (treated as a folder), so http://127.0.0.1:PORT/ gives
 * http://127.0.0.1:PORT/discord/start and so on.
 *
 *   challenge         = base64url(SHA-256(ASCII verifier)), unpadded
 *   confirmation code = the first six bytes of that SHA-256, each & 31 picking from
 *                       0123456789ABCDEFGHJKMNPQRSTVWXYZ, written XXX-XXX; the service shows the
 *                       same code on its page, so the player can see both ends are one sign-in.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObroLor.Launcher.Core.Access;

/// <summary>Signs a tester in with Discord, and out again.</summary>
public sealed class DiscordSignIn
{
    /// <summary>How long <see cref="WaitAsync"/> waits for the browser's side to finish.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    /// <summary>How often <see cref="WaitAsync"/> asks whether the sign-in has finished.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private readonly HttpClient _http;
    private readonly Uri _root;

    public DiscordSignIn(HttpClient http, Uri accessUrl)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        ArgumentNullException.ThrowIfNull(accessUrl);
        _root = accessUrl.AbsoluteUri.EndsWith('/') ? accessUrl : new Uri(accessUrl.AbsoluteUri + "/");
    }

    /// <summary>A fresh secret for one sign-in: 32 random bytes as unpadded base64url.</summary>
    public static string NewVerifier() => LaunchTicket.Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>The short code shown in the launcher while the browser signs in.</summary>
    public static string ConfirmationCode(string verifier)
    {
        byte[] hash = Hash(verifier);
        var code = new StringBuilder(7);
        for (int i = 0; i < 6; i++)
        {
            code.Append(i == 3 ? "-" : string.Empty).Append(Alphabet[hash[i] & 31]);
        }

        return code.ToString();
    }

    /// <summary>
    /// The page the browser opens: <c>GET discord/start?challenge=CHALLENGE</c>. The service sends the
    /// browser on to Discord and, once Discord answers, ties that account to the challenge.
    /// </summary>
    public Uri StartUri(string verifier) => new(_root, "discord/start?challenge=" + LaunchTicket.Base64Url(Hash(verifier)));

    /// <summary>
    /// Waits for the sign-in the browser was sent to: <c>POST discord/session</c> with
    /// <c>{"verifier": VERIFIER}</c>, asked every <see cref="PollInterval"/>. The service answers
    /// 202 while the sign-in is under way, 200 with <c>{"name": DISCORD NAME, "token": SESSION}</c>
    /// once it is done, and 404 or 410 for a challenge it does not know or has let expire.
    /// </summary>
    /// <exception cref="SignInTimedOutException">Not finished within <see cref="Timeout"/>, or the service let it expire.</exception>
    /// <exception cref="AccessUnavailableException">The service could not be reached or answered something else.</exception>
    public async Task<DiscordSession> WaitAsync(string verifier, CancellationToken cancellation)
    {
        DateTimeOffset deadline = DateTimeOffset.UtcNow + Timeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            using HttpResponseMessage response = await PostAsync("discord/session", new { verifier }, cancellation).ConfigureAwait(false);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    return DiscordSession.Parse(await response.Content.ReadAsStringAsync(cancellation).ConfigureAwait(false))
                           ?? throw new AccessUnavailableException("The sign-in service sent a damaged reply.");
                case HttpStatusCode.Accepted:
                    await Task.Delay(PollInterval, cancellation).ConfigureAwait(false);
                    break;
                case HttpStatusCode.NotFound or HttpStatusCode.Gone:
                    throw new SignInTimedOutException("The Discord sign-in expired. Try again.");
                default:
                    throw new AccessUnavailableException($"The sign-in service failed ({(int)response.StatusCode}).");
            }
        }

        throw new SignInTimedOutException("The Discord sign-in was not finished in time. Try again.");
    }

    /// <summary>
    /// Ends the session on the service: <c>POST discord/sign-out</c> with <c>{"session": TOKEN}</c>,
    /// answered 204 (or 200). Best effort: the launcher has already forgotten the session, so a
    /// service that cannot be reached changes nothing.
    /// </summary>
    public async Task SignOutAsync(string token, CancellationToken cancellation)
    {
        try
        {
            using HttpResponseMessage response = await PostAsync("discord/sign-out", new { session = token }, cancellation).ConfigureAwait(false);
        }
        catch (AccessUnavailableException)
        {
        }
    }

    private async Task<HttpResponseMessage> PostAsync(string path, object body, CancellationToken cancellation)
    {
        try
        {
            return await _http.PostAsJsonAsync(new Uri(_root, path), body, DiscordSession.Json, cancellation).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            throw new AccessUnavailableException("Could not reach the sign-in service. Check the internet connection.", exception);
        }
        catch (TaskCanceledException exception) when (!cancellation.IsCancellationRequested)
        {
            throw new AccessUnavailableException("The sign-in service did not answer in time.", exception);
        }
    }

    private static byte[] Hash(string verifier) => SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
}

/// <summary>A finished Discord sign-in: the name to show and the token requests are made with.</summary>
public sealed record DiscordSession(string Name, string Token)
{
    internal static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>A session from its <see cref="Serialize"/>d text (or the service's reply), or null for none.</summary>
    public static DiscordSession? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            var session = JsonSerializer.Deserialize<DiscordSession>(text, Json);
            return string.IsNullOrEmpty(session?.Token) || session.Name is null ? null : session;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The session as one line of JSON: <c>{"name":…,"token":…}</c>.</summary>
    public string Serialize() => JsonSerializer.Serialize(this, Json);
}

/// <summary>A Discord sign-in was not finished in time.</summary>
public sealed class SignInTimedOutException : Exception
{
    public SignInTimedOutException(string message) : base(message)
    {
    }
}
