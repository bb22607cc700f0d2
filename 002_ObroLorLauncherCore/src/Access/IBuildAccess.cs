using ObroLor.Launcher.Core.Manifests;

namespace ObroLor.Launcher.Core.Access;

/// <summary>
/// Where a launcher gets its build: the tester service (<see cref="WorkerAccess"/>).
/// </summary>
public interface IBuildAccess
{
    /// <summary>The signed manifest of the build for this tester, channel and platform.</summary>
    /// <returns>The bytes exactly as they are to be checked, and the ticket when there is one.</returns>
    /// <exception cref="AccessDeniedException">The service refused the tester (code gone, sign-in ended, or not Tester on Discord).</exception>
    /// <exception cref="AccessUnavailableException">The service could not be used; nothing about the build itself was said.</exception>
    Task<ChannelBuild> GetBuildAsync(CancellationToken cancellation);

    /// <summary>
    /// Where to fetch these build keys. Called as late as possible: these are not the bytes
    /// themselves but addresses, and an address can expire while the build is being installed.
    /// </summary>
    Task<IReadOnlyDictionary<string, Uri>> GetLinksAsync(IReadOnlyCollection<string> keys, CancellationToken cancellation);
}
