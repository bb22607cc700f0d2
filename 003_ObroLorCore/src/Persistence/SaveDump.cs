/*
 * Produces an indented JSON document. The folder's manifest.json is embedded unchanged under
 * "manifest", and world.bin is decoded into "world" by WorldSaveCodec, which writes straight into
 * the same writer.
 */
using System.Text;
using System.Text.Json;

namespace ObroLor.Core.Persistence;

/// <summary>
/// Renders a committed save folder as one JSON document: the manifest comes through verbatim, and
/// the world is decoded from its binary by the same codec a load uses, so the dump cannot disagree
/// with what a load of the folder accepts.
/// </summary>
public static class SaveDump
{
    public static string ToJson(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);

        var manifest = File.ReadAllBytes(Path.Combine(folder, "manifest.json"));
        var rawWorld = File.ReadAllBytes(Path.Combine(folder, "world.bin"));

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("manifest");
            // By default, WriteRawValue checks that the bytes form one valid JSON value, so a
            // malformed manifest throws instead of producing broken output.
            writer.WriteRawValue(manifest);
            writer.WritePropertyName("world");
            try
            {
                WorldSaveCodec.Decode(rawWorld, writer);
            }
            catch (SaveLoadException problem)
            {
                // Surface a refused save as invalid data, with the refusal's reason and message.
                throw new InvalidDataException($"{problem.Reason}: {problem.Message}", problem);
            }
            writer.WriteEndObject();
        }

        // The stream is read only after the writer's using block has ended, because disposing the
        // writer flushes its buffered JSON into the stream.
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
