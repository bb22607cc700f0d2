namespace ObroLor.Launcher.Core.Platform;

/// <summary>
/// Keeps the code in a plain file only its owner can read (off Windows, where
/// <see cref="DpapiCodeStore"/> is used instead).
/// </summary>
public sealed class FileCodeStore : ICodeStore
{
    private readonly string _path;

    public FileCodeStore(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

    public string? Load()
    {
        try
        {
            string? code = File.Exists(_path) ? File.ReadAllText(_path).Trim() : null;
            return string.IsNullOrEmpty(code) ? null : code;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(string code)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, string.Empty);
        if (!OperatingSystem.IsWindows())
        {
            // Narrowed before the code is written into it.
            File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        File.WriteAllText(_path, code);
    }

    public void Clear() => File.Delete(_path);
}
