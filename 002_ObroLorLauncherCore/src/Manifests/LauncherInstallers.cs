/*
 * The signed list of the new launcher's installers that the bridge moves to: installers.json with
 * a detached base64 signature in installers.json.sig. Open verifies before parsing, For picks a
 * platform's entry, and VerifyDownload compares a downloaded installer with its entry.
 *
 * installers.json:
 *   { "packId": "ObroLor", "version": "1.0.0",
 *     "installers": { "windows-x64": { "file": "ObroLor-win-Setup.exe", "size": 123,
 *                                      "sha256": "<64 lowercase hex>", "program": "ObroLor.exe" } } }
 */
using System.Text.Json;

namespace ObroLor.Launcher.Core.Manifests;

/// <summary>The new launcher's installers, one per platform, as signed.</summary>
public sealed class LauncherInstallers
{
    private readonly IReadOnlyDictionary<string, LauncherInstaller> _installers;

    private LauncherInstallers(string packId, string version, IReadOnlyDictionary<string, LauncherInstaller> installers)
    {
        PackId = packId;
        Version = version;
        _installers = installers;
    }

    /// <summary>The new launcher's Velopack pack id, which names its install folder.</summary>
    public string PackId { get; }

    public string Version { get; }

    /// <exception cref="ManifestRejectedException">The list is not signed with this key, or an entry is not usable.</exception>
    public static LauncherInstallers Open(byte[] body, string signatureText, byte[] publicKey)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (!SignedText.Verifies(body, signatureText, publicKey))
        {
            throw new ManifestRejectedException("The launcher installer list is not signed with this launcher's key.");
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            var installers = new Dictionary<string, LauncherInstaller>(StringComparer.Ordinal);
            if (SignedText.Property(document.RootElement, "installers") is { ValueKind: JsonValueKind.Object } list)
            {
                foreach (JsonProperty entry in list.EnumerateObject())
                {
                    var installer = new LauncherInstaller(
                        SignedText.String(entry.Value, "file") ?? string.Empty,
                        SignedText.Property(entry.Value, "size")?.GetInt64() ?? -1,
                        SignedText.String(entry.Value, "sha256") ?? string.Empty,
                        SignedText.String(entry.Value, "program") ?? string.Empty);
                    // The file name is joined to a local folder, so it must be a bare name.
                    if (installer.File.Length == 0 || Path.GetFileName(installer.File) != installer.File || !ManifestPaths.IsSafe(installer.File)
                        || installer.Size < 0 || !Hashes.IsSha256Hex(installer.Sha256) || installer.Program.Length == 0)
                    {
                        throw new ManifestRejectedException($"The launcher installer list's entry for {entry.Name} is not usable.");
                    }

                    installers[entry.Name] = installer;
                }
            }

            return new LauncherInstallers(
                SignedText.String(document.RootElement, "packId") ?? string.Empty,
                SignedText.String(document.RootElement, "version") ?? string.Empty,
                installers);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            throw new ManifestRejectedException("The launcher installer list is not valid: " + exception.Message);
        }
    }

    /// <summary>The installer for <paramref name="platform"/>, or null when the list has none.</summary>
    public LauncherInstaller? For(string platform) => _installers.GetValueOrDefault(platform);

    /// <exception cref="ManifestRejectedException">The file's size or SHA-256 differs from the signed entry.</exception>
    public static void VerifyDownload(string path, LauncherInstaller installer)
    {
        ArgumentNullException.ThrowIfNull(installer);
        if (new FileInfo(path).Length != installer.Size || Hashes.FileSha256(path) != installer.Sha256)
        {
            throw new ManifestRejectedException($"The downloaded {installer.File} does not match the signed installer list.");
        }
    }
}

/// <summary>One platform's installer: its file in the feed folder, and the program it installs.</summary>
public sealed record LauncherInstaller(string File, long Size, string Sha256, string Program);
