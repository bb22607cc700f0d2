/*
 * Carries the outcome of a load as data: either a rebuilt WorldServer, or a refusal reason with a
 * message, alongside the manifest and the timings.
 */
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Persistence;

/// <summary>
/// The outcome of reading a save: the rebuilt world, or the reason there is not one
/// — which is never an exception, because an empty or incompatible save folder is
/// what a first run looks like and both hosts must treat it as one.
/// </summary>
public sealed record LoadResult(
    WorldServer? Server,
    LoadRefusal? Refusal,
    string Message,
    SaveManifest? Manifest,
    bool DataDigestChanged,
    double GenerationMilliseconds,
    double RestoreMilliseconds)
{
    /// <summary>
    /// Loaded depends on Server alone, so a result that has a Server counts as loaded whatever
    /// Refusal holds.
    /// </summary>
    public bool Loaded => Server is not null;

    /// <summary>
    /// A refusal has no timings and no digest change, so those fields are false and zero.
    /// </summary>
    internal static LoadResult Refused(LoadRefusal reason, string message, SaveManifest? manifest) =>
        new(null, reason, message, manifest, false, 0, 0);
}
