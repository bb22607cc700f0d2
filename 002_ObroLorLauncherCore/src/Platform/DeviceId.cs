namespace ObroLor.Launcher.Core.Platform;

/// <summary>
/// A random name for this machine's launcher, kept in a file so every request from it says the
/// same; it tells the tester service one device from another and nothing else about it.
/// </summary>
public static class DeviceId
{
    /// <summary>The id stored at <paramref name="path"/>, made and stored first when there is none; null when the file cannot be used.</summary>
    public static string? LoadOrCreate(string path)
    {
        try
        {
            string? stored = File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            if (!string.IsNullOrEmpty(stored))
            {
                return stored;
            }

            string id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The request goes without a device rather than not at all.
            return null;
        }
    }
}
