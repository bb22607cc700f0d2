namespace ObroLor.Launcher.Core.Publishing;

/// <summary>
/// Reads the file directory of a Godot .pck just far enough to list the paths inside,
/// so what a release is made of can be checked without extracting the game.
/// </summary>
public static class PckIndex
{
    private const uint Magic = 0x43504447; // "GDPC"
    /// <summary>
    /// Bit 0 of the header flags; when set, the directory cannot be listed.
    /// </summary>
    private const uint EncryptedDirectory = 1;

    public static IReadOnlyList<string> List(string pckPath)
    {
        using FileStream stream = new(pckPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using BinaryReader reader = new(stream, System.Text.Encoding.UTF8);
        if (reader.ReadUInt32() != Magic)
        {
            throw new InvalidDataException($"{pckPath} is not a Godot resource pack.");
        }

        uint format = reader.ReadUInt32();
        if (format is < 2 or > 4)
        {
            throw new InvalidDataException($"{pckPath} uses pack format {format}; this reader knows formats 2 to 4.");
        }

        reader.ReadUInt32(); // engine version
        reader.ReadUInt32();
        reader.ReadUInt32();
        uint flags = reader.ReadUInt32();
        reader.ReadUInt64(); // base file offset

        if ((flags & EncryptedDirectory) != 0)
        {
            throw new InvalidDataException($"{pckPath} has an encrypted directory.");
        }

        // Formats 3 and 4 store the directory's absolute offset, while format 2 is read as having
        // its directory 64 bytes past this point.
        if (format >= 3)
        {
            long directoryOffset = (long)reader.ReadUInt64();
            stream.Seek(directoryOffset, SeekOrigin.Begin);
        }
        else
        {
            stream.Seek(64, SeekOrigin.Current);
        }

        uint count = reader.ReadUInt32();
        // The count comes from the file, so the up-front allocation is capped at 100,000 entries;
        // the list still grows if more follow.
        var paths = new List<string>((int)Math.Min(count, 100_000));
        for (uint index = 0; index < count; index++)
        {
            int length = reader.ReadInt32();
            // Lengths outside 0 to 4096 are treated as a damaged directory rather than read.
            if (length is < 0 or > 4096)
            {
                throw new InvalidDataException($"{pckPath} has a damaged directory.");
            }

            // Trailing NUL bytes inside the stored length are dropped from the path.
            string path = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(length)).TrimEnd('\0');
            reader.ReadUInt64(); // offset
            reader.ReadUInt64(); // size
            reader.ReadBytes(16); // md5
            reader.ReadUInt32(); // flags
            paths.Add(path.StartsWith("res://", StringComparison.Ordinal) ? path[6..] : path);
        }

        return paths;
    }
}
