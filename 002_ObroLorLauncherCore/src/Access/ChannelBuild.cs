using System.Net.Http.Json;
using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Access;

/// <summary>
///     What the channel server answered for <c>/build/{channel}</c>: the signed manifest to verify,
///     and — when the requester was allowed to build at all — the ticket that authorises its files.
/// </summary>
public sealed record ChannelBuild(SignedManifest Manifest, string? LaunchTicket);
