namespace ObroLor.Launcher.Core.Manifests;

/// <summary>Where every publishable object lives in the bucket.</summary>
/// <remarks>
/// The tool that publishes and the launcher that reads must agree on these exactly. They are a
/// storage layout, not a secret.
/// </remarks>
public static class StorageKeys
{
    /// <summary>The content addressed object for a file with this SHA-256.</summary>
    public static string Blob(string sha256) => $"game/blobs/{sha256}";

    /// <summary>The pack that turns <paramref name="fromSha256"/> into <paramref name="toSha256"/>.</summary>
    public static string Patch(string fromSha256, string toSha256) =>
        $"game/patches/{fromSha256}-{toSha256}.zst";

    /// <summary>The pointer that names this channel's signed manifest for a platform.</summary>
    public static string ChannelPointer(string channel, string platform) =>
        $"game/{channel}/{platform}/current";

    /// <summary>The manifests kept for a platform, for rolling back.</summary>
    public static string HistoryPrefix(string channel, string platform) =>
        $"game/{channel}/{platform}/history/";

    /// <summary>The history key a given build's manifest is published under.</summary>
    public static string History(string channel, string platform, GameVersion version) =>
        $"{HistoryPrefix(channel, platform)}{version}.json";
}
