using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Install;

/// <summary>What an update check found, and the signature material for the newest build.</summary>
public sealed record UpdateCheck(
    SignedManifest Signed,
    BuildManifest Manifest,
    bool UpToDate,
    string? LaunchTicket);
