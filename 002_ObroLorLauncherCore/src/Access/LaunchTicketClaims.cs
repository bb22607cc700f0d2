using System;

namespace ObroLor.Launcher.Core.Access;

/// <summary>What a served manifest binds a launch ticket to.</summary>
/// <param name="CodeHash">The hash of the code the ticket was issued for.</param>
/// <param name="Channel">The channel the manifest was read from.</param>
/// <param name="Platform">The platform the manifest was prepared for.</param>
/// <param name="Version">The prepared version.</param>
/// <param name="Issued">When the ticket was signed.</param>
/// <param name="Expires">When the ticket stops being accepted.</param>
public sealed record LaunchTicketClaims(
    string CodeHash,
    string Channel,
    string Platform,
    Manifests.GameVersion Version,
    DateTimeOffset Issued,
    DateTimeOffset Expires);
