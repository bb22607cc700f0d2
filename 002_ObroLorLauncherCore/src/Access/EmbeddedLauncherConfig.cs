namespace ObroLor.Launcher.Core.Access;

/// <summary>
/// The values written into a launcher at publish time (<c>launcher_config.json</c>), as text;
/// <see cref="LauncherSettings.Resolve"/> reads and checks them. Any may be missing.
/// </summary>
public sealed record EmbeddedLauncherConfig(
    string? AccessUrl,
    string? LauncherFeed,
    string? Channel,
    string? PublicKey,
    string? DiscordInvite,
    string? BridgeFeed);
