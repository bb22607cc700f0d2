/*
 * Bundles one finished plan into a read-only object: world size, stream and road routes, fords,
 * sites, spawn point and the notes left by fallbacks. The constructor rejects null routes and
 * lists but stores the lists as given. Spawn is a struct and cannot be null, and the size is not
 * checked. GetSite finds a site by kind and throws when the plan lacks that kind.
 */
namespace ObroLor.Core.Generation.Planning;

// The whole world, decided before any terrain is built.
public sealed class WorldPlan
{
    public WorldPlan(
        double sizeInMetres,
        PlannedPath stream,
        PlannedPath road,
        IReadOnlyList<Ford> fords,
        IReadOnlyList<PlannedSite> sites,
        PlanPoint spawn,
        IReadOnlyList<PlanNote> notes)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(road);
        ArgumentNullException.ThrowIfNull(fords);
        ArgumentNullException.ThrowIfNull(sites);
        ArgumentNullException.ThrowIfNull(notes);
        SizeInMetres = sizeInMetres;
        Stream = stream;
        Road = road;
        Fords = fords;
        Sites = sites;
        Spawn = spawn;
        Notes = notes;
    }

    public double SizeInMetres { get; }

    public PlannedPath Stream { get; }

    public PlannedPath Road { get; }

    public IReadOnlyList<Ford> Fords { get; }

    public IReadOnlyList<PlannedSite> Sites { get; }

    // Throws if asked for a kind the plan does not hold.
    public PlannedSite GetSite(SiteKind kind)
    {
        // A linear scan that returns the first match, so if Sites held two sites of one kind the
        // later one would never be returned.
        foreach (PlannedSite candidate in Sites)
        {
            if (candidate.Kind == kind) return candidate;
        }
        throw new InvalidOperationException($"The plan has no {kind} site.");
    }

    public PlanPoint Spawn { get; }

    public IReadOnlyList<PlanNote> Notes { get; }
}
