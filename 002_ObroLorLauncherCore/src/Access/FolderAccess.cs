/*
 * The --local-source path: builds staged into a folder by BuildStager, read the way the tester
 * service would serve them. The channel pointer names the version, the history entry and its .sig
 * are the signed manifest, and each storage key is a file under the folder, handed out as a file:
 * link that HttpObjectSource opens from disk. No launch ticket: nothing here can sign one.
 */
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Access;

/// <summary>Gets builds from a folder <see cref="Publishing.BuildStager"/> staged into.</summary>
public sealed class FolderAccess : IBuildAccess
{
    private readonly string _folder;
    private readonly string _channel;
    private readonly string _platform;

    public FolderAccess(string folder, string channel, string platform)
    {
        _folder = Path.GetFullPath(folder ?? throw new ArgumentNullException(nameof(folder)));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
    }

    public async Task<ChannelBuild> GetBuildAsync(CancellationToken cancellation)
    {
        try
        {
            string pointer = ManifestPaths.ToDisk(_folder, StorageKeys.ChannelPointer(_channel, _platform));
            if (!File.Exists(pointer))
            {
                throw new AccessUnavailableException($"No {_channel} build for {_platform} is staged in {_folder}.");
            }

            string text = (await File.ReadAllTextAsync(pointer, cancellation).ConfigureAwait(false)).Trim();
            if (!GameVersion.TryParse(text, out GameVersion version))
            {
                throw new AccessUnavailableException($"The staged {_channel} pointer in {_folder} names no version.");
            }

            string history = ManifestPaths.ToDisk(_folder, StorageKeys.History(_channel, _platform, version));
            byte[] manifest = await File.ReadAllBytesAsync(history, cancellation).ConfigureAwait(false);
            string signature = await File.ReadAllTextAsync(history + ".sig", cancellation).ConfigureAwait(false);
            return new ChannelBuild(new SignedManifest(manifest, Convert.FromBase64String(signature.Trim())), null);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException)
        {
            throw new AccessUnavailableException($"The build staged in {_folder} could not be read: {exception.Message}", exception);
        }
    }

    public Task<IReadOnlyDictionary<string, Uri>> GetLinksAsync(IReadOnlyCollection<string> keys, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(keys);
        var links = new Dictionary<string, Uri>(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            string file = ManifestPaths.ToDisk(_folder, key);
            if (!ManifestPaths.IsSafe(key) || !File.Exists(file))
            {
                throw new AccessUnavailableException($"{key} is not staged in {_folder}.");
            }

            links[key] = new Uri(file);
        }

        return Task.FromResult<IReadOnlyDictionary<string, Uri>>(links);
    }
}
