/*
 * Issues and checks launch tickets. Issue writes the claims as compact JSON, signs those exact
 * bytes through ManifestSigning, and joins payload and signature as unpadded base64url around one
 * dot. Check undoes this step by step: it splits, decodes, verifies the signature over the raw
 * payload, parses the payload with Read, then compares version, channel, platform and the two
 * times. It stops at the first failure and names it with a TicketVerdict. FromArguments finds the
 * ticket text on a command line so it can be passed to Check.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Access;

/// <summary>
/// The permission the launcher gives the game in <c>--launch-ticket</c>: who may be in the build,
/// which build it is, and until when.
/// </summary>
/// <remarks>
/// Signed with the key whose public half is built into the game. A program with no such key can
/// produce nothing this accepts.
///
/// Only the <b>shape</b> is signed, never a steam_id.
/// </remarks>
public static class LaunchTicket
{
    /// <summary>
    /// Written into every payload as "format"; Read refuses a payload carrying any other number, so
    /// changing it rejects every ticket issued before.
    /// </summary>
    public const int Format = 1;
    public const string Argument = "--launch-ticket";

    /// <summary>How long an issued ticket is meant to last.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    /// <summary>How far a clock may be off before we stop blaming the other machine.</summary>
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    // Longer than any ticket we issue, so checking before feeding the JSON parser cannot refuse a
    // real one. An argument is attacker-chosen input.
    private const int MaxLength = 4096;

    public static string Issue(LaunchTicketClaims claims, byte[] privateKey)
    {
        ArgumentNullException.ThrowIfNull(claims);
        // Dates not text: the game compares numbers, and "2026-05-06" has no one agreed order.
        var payload = Encoding.UTF8.GetBytes(string.Create(CultureInfo.InvariantCulture,
            $$"""{"format":{{Format}},"code":{{Quote(claims.CodeHash)}},"channel":{{Quote(claims.Channel)}},"platform":{{Quote(claims.Platform)}},"version":{{Quote(claims.Version.ToString())}},"issued":{{claims.Issued.ToUnixTimeSeconds()}},"expires":{{claims.Expires.ToUnixTimeSeconds()}}}"""));
        // The signature covers these exact payload bytes, so Check verifies what it decodes
        // without rebuilding the JSON; base64url has no dot, so the single dot splits the ticket
        // unambiguously.
        return Base64Url(payload) + "." + Base64Url(ManifestSigning.Sign(payload, privateKey));
    }

    /// <summary>
    /// What a launcher should check before handing a ticket to a game that will not say why it refused.
    /// The issued time and the expiry may each be off by <see cref="ClockTolerance"/>.
    /// </summary>
    public static TicketVerdict Check(string? ticket, byte[] publicKey, GameVersion version, string channel, string platform, DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(ticket))
        {
            return TicketVerdict.Missing;
        }

        var parts = ticket.Split('.');
        byte[]? payload, signature;
        // Exactly one dot and a length within MaxLength are required. The length test
        // short-circuits before any decoding, and a part that is not base64url decodes to null;
        // all of these give Malformed.
        if (ticket.Length > MaxLength || parts.Length != 2 || (payload = FromBase64Url(parts[0])) is null || (signature = FromBase64Url(parts[1])) is null)
        {
            return TicketVerdict.Malformed;
        }

        // Before the shape is believed: a ticket signed with another key says nothing.
        if (!ManifestSigning.Verify(payload, signature, publicKey))
        {
            return TicketVerdict.BadSignature;
        }
        var claims = Read(payload);
        if (claims is null)
        {
            return TicketVerdict.Malformed;
        }
        if (claims.Version != version)
        {
            return TicketVerdict.WrongVersion;
        }
        if (!string.Equals(claims.Channel, channel, StringComparison.Ordinal))
        {
            return TicketVerdict.WrongChannel;
        }
        if (!string.Equals(claims.Platform, platform, StringComparison.Ordinal))
        {
            return TicketVerdict.WrongPlatform;
        }
        // Each bound is widened by ClockTolerance. With Expires at 12:15 and ten minutes of
        // tolerance, Expired is returned only after 12:25. A ticket issued at 12:00 is NotYetValid
        // only before 11:50.
        if (now > claims.Expires + ClockTolerance)
        {
            return TicketVerdict.Expired;
        }
        if (now < claims.Issued - ClockTolerance)
        {
            return TicketVerdict.NotYetValid;
        }
        return TicketVerdict.Valid;
    }

    /// <summary>The ticket in the program's own arguments, or none.</summary>
    /// <remarks>Read in both forms: <c>--launch-ticket=value</c> and <c>--launch-ticket value</c>.</remarks>
    public static string? FromArguments(string[] arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // The first matching argument wins. A bare --launch-ticket that is the last argument has
        // no value and is skipped. A "--launch-ticket=" with nothing after it yields an empty
        // string, which Check reports as Missing.
        for (var i = 0; i < arguments.Length; i++)
        {
            if (arguments[i].StartsWith(Argument + "=", StringComparison.Ordinal))
            {
                return arguments[i][(Argument.Length + 1)..];
            }
            if (arguments[i] == Argument && i + 1 < arguments.Length)
            {
                return arguments[i + 1];
            }
        }
        return null;
    }

    private static LaunchTicketClaims? Read(byte[] payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // GetInt32 throws FormatException on a non-integer such as 1.5, and the catch below
            // turns that into null.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("format", out var format) || format.ValueKind != JsonValueKind.Number || format.GetInt32() != Format
                || !GameVersion.TryParse(Text(root, "version"), out var version))
            {
                return null;
            }
            // Missing text claims become empty strings, so Check's Ordinal comparisons fail
            // instead of throwing. A missing time throws KeyNotFoundException, and seconds outside
            // DateTimeOffset's range throw ArgumentOutOfRangeException; both are caught below.
            return new LaunchTicketClaims(
                Text(root, "code") ?? string.Empty,
                Text(root, "channel") ?? string.Empty,
                Text(root, "platform") ?? string.Empty,
                version,
                DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("issued").GetInt64()),
                DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("expires").GetInt64()));
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// Serializes the text as a JSON string literal with its quotes and escapes, so a quote or
    /// backslash inside a claim cannot change the payload's structure.
    /// </summary>
    private static string Quote(string text) => JsonSerializer.Serialize(text);

    /// <summary>
    /// Standard base64 made URL-safe and unpadded: the bytes FB FF give "+/8=", which becomes
    /// "-_8".
    /// </summary>
    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[]? FromBase64Url(string text)
    {
        var base64 = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding Base64Url trimmed, so "-_8" (length 3) gets one "=". A length of 1
        // modulo 4 gets nothing, cannot decode, and so ends as null.
        base64 += (base64.Length % 4) switch { 2 => "==", 3 => "=", _ => string.Empty };
        try
        {
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>The conclusions <see cref="LaunchTicket.Check"/> can reach, named so a log line says why.</summary>
public enum TicketVerdict
{
    Valid,
    Missing,
    Malformed,
    BadSignature,
    WrongVersion,
    WrongChannel,
    WrongPlatform,
    Expired,
    NotYetValid,
}
