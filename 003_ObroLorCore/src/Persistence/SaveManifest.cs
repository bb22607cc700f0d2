/*
 * Describes a save as a small indented JSON document and reads one back, turning any manifest that
 * cannot be read into a refused load. ToJson writes each record field under a fixed snake_case
 * key, plus the derived in-game time, and Parse reads the same keys back into the record. The
 * stored world size and CRC let a world file's bytes be checked before that file is opened.
 */
using System;
using System.Globalization;
using ObroLor.Core.Generation;
using ObroLor.Core.Simulation;
using System.Text.Json;

namespace ObroLor.Core.Persistence;

/// <summary>
/// A save's identifying information (ADR-0021): the seed, how far the world got, and the two
/// versions a save match needs. Plain UTF-8 JSON so every field is visible before a world loads —
/// and so it can be reasoned about next to a mod list without a save loader in the way.
/// </summary>
/// <remarks>
/// The digest and sizes are the manifest's acceptance gate: the world file is read only if they
/// match, so a crash between the two promotions cannot leave a manifest describing another world.
/// </remarks>
public sealed record SaveManifest(
    int SchemaVersion,
    int GenerationVersion,
    ulong Seed,
    string GameBuild,
    DateTimeOffset SavedAtUtc,
    long Tick,
    double InGameSeconds,
    double PlayTimeSeconds,
    string DataDigest,
    int WorldBytes,
    uint WorldCrc)
{
    /// <summary>The in-game calendar this save stopped at (ADR-0023/0024).</summary>
    /// <remarks>Derived from the two clock fields rather than stored again, so a manifest cannot disagree with the world it describes.</remarks>
    public string InGameTime => new WorldClock(Tick, InGameSeconds).ToString();

    /// <remarks>Indented, like the other files the game owns, so the save browser's preview reads the same as the data directory does (ADR-0016).</remarks>
    public byte[] ToJson()
    {
        // The writer's inner block disposes it, which flushes it, so the JSON is complete in the
        // buffer before the newline is added.
        using var buffer = new System.IO.MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("save_schema_version", SchemaVersion);
            writer.WriteNumber("generation_version", GenerationVersion);
            // The seed is stored as a string through WorldSeed.Format and is only accepted back
            // through WorldSeed.TryParse.
            writer.WriteString("seed", WorldSeed.Format(Seed));
            writer.WriteString("game_build", GameBuild);
            // The form is fixed UTC with whole seconds and a literal Z. Sub-second precision is
            // dropped, so a parsed SavedAtUtc can be up to a second earlier than the value
            // written.
            writer.WriteString("saved_at_utc", SavedAtUtc.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            writer.WriteNumber("tick", Tick);
            writer.WriteNumber("in_game_seconds", InGameSeconds);
            // Only readers of the file use this key. Parse ignores it, and the property recomputes
            // it from tick and in_game_seconds.
            writer.WriteString("in_game_time", InGameTime);
            writer.WriteNumber("play_time_seconds", PlayTimeSeconds);
            writer.WriteString("data_digest", DataDigest);
            writer.WriteNumber("world_bytes", WorldBytes);
            // Written as eight lowercase, zero-padded hex digits, so 0x1A2B becomes 00001a2b. The
            // hex parse at the end of Parse reads it back.
            writer.WriteString("world_crc32", WorldCrc.ToString("x8", CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }
        buffer.WriteByte((byte)'\n');
        return buffer.ToArray();
    }

    /// <remarks>A manifest that does not parse, names no seed, or is missing a field is a refused load, not an exception (data another machine wrote is untrusted — ADR-0016).</remarks>
    public static SaveManifest Parse(byte[] json)
    {
        ArgumentNullException.ThrowIfNull(json);
        try
        {
            // A missing key throws KeyNotFoundException from GetProperty, and a value of the wrong
            // kind throws InvalidOperationException. Both are caught below and become BadManifest.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A seed that does not parse is refused here. SaveLoadException is not in the filter
            // below, so it passes out unchanged.
            if (!WorldSeed.TryParse(root.GetProperty("seed").GetString(), out ulong seed))
            {
                throw new SaveLoadException(LoadRefusal.BadManifest, "The manifest's seed is not a World Seed.");
            }
            // Null strings become empty. An empty game_build or data_digest is accepted, while an
            // empty date or CRC fails to parse and is refused.
            return new SaveManifest(
                root.GetProperty("save_schema_version").GetInt32(),
                root.GetProperty("generation_version").GetInt32(),
                seed,
                root.GetProperty("game_build").GetString() ?? string.Empty,
                DateTimeOffset.Parse(root.GetProperty("saved_at_utc").GetString() ?? string.Empty, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                root.GetProperty("tick").GetInt64(),
                root.GetProperty("in_game_seconds").GetDouble(),
                root.GetProperty("play_time_seconds").GetDouble(),
                root.GetProperty("data_digest").GetString() ?? string.Empty,
                root.GetProperty("world_bytes").GetInt32(),
                uint.Parse(root.GetProperty("world_crc32").GetString() ?? string.Empty, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or OverflowException or KeyNotFoundException or System.Text.DecoderFallbackException)
        {
            throw new SaveLoadException(LoadRefusal.BadManifest, $"The manifest cannot be read: {ex.Message}");
        }
    }
}
