using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace ObroLor.Launcher.Core.Platform;

/// <summary>
/// Keeps the code in a file encrypted for the current Windows user (DPAPI), so a copy of the file
/// on another account or machine reads as nothing.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiCodeStore : ICodeStore
{
    private readonly string _path;

    public DpapiCodeStore(string path) => _path = path ?? throw new ArgumentNullException(nameof(path));

    public string? Load()
    {
        try
        {
            return File.Exists(_path)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser))
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return null;
        }
    }

    public void Save(string code)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllBytes(_path, ProtectedData.Protect(Encoding.UTF8.GetBytes(code), null, DataProtectionScope.CurrentUser));
    }

    public void Clear() => File.Delete(_path);
}
