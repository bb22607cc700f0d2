/*
 * Holds the settlement layout as a single object that can be passed around, with its site, centre,
 * ground height, fence radius and the lists of everything placed in it. The constructor stores the
 * lists it is given as they are. Two read-only helpers run over that data: StructureCount scans
 * buildings and objects for the highest structure index, and FindBuilding does a linear search by
 * identifier. StructureId gives structures a site-then-index ordering, and StructureObstacle links
 * a reserved shape back to its owning structure.
 */
using ObroLor.Core.Generation.Planning;

namespace ObroLor.Core.Generation.Settlements;

/// <summary>The exact node set that will be written for one settlement.</summary>
public sealed class SettlementLayout
{
    public SettlementLayout(
        SiteKind site,
        PlanPoint centre,
        double baseHeight,
        double fenceRadius,
        IReadOnlyList<BuildingLayout> buildings,
        IReadOnlyList<PlacedObject> objects,
        IReadOnlyList<StructureObstacle> obstacles,
        IReadOnlyList<VillagePath> paths,
        StallLayout stall,
        PlanPoint well,
        IReadOnlyList<PlannedNpc> npcs,
        IReadOnlyList<PlanNote> notes)
    {
        // A null list or stall throws ArgumentNullException before any property is assigned, so a
        // constructed layout never holds null for these; the site, centre, heights and well are
        // stored without checks.
        ArgumentNullException.ThrowIfNull(buildings); ArgumentNullException.ThrowIfNull(objects);
        ArgumentNullException.ThrowIfNull(obstacles); ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(stall); ArgumentNullException.ThrowIfNull(npcs);
        ArgumentNullException.ThrowIfNull(notes);
        Site = site; Centre = centre; BaseHeight = baseHeight; FenceRadius = fenceRadius;
        Buildings = buildings; Objects = objects; Obstacles = obstacles; Paths = paths;
        Stall = stall; Well = well; Npcs = npcs; Notes = notes;
    }

    public SiteKind Site { get; }
    public PlanPoint Centre { get; }
    public double BaseHeight { get; }
    /// <summary>Edge of the fence boundary, measured from the centre.</summary>
    public double FenceRadius { get; }
    public IReadOnlyList<BuildingLayout> Buildings { get; }
    public IReadOnlyList<PlacedObject> Objects { get; }
    public IReadOnlyList<StructureObstacle> Obstacles { get; }
    public IReadOnlyList<VillagePath> Paths { get; }
    public StallLayout Stall { get; }
    public PlanPoint Well { get; }
    public IReadOnlyList<PlannedNpc> Npcs { get; }
    public IReadOnlyList<PlanNote> Notes { get; }

    /// <summary>
    /// One more than the highest structure index used by a building or
    /// placed object in this settlement.
    /// </summary>
    public int StructureCount
    {
        get
        {
            // Starting at -1 makes an empty settlement report 0. For example, indices 0, 3 and 1
            // give highest 3 and a count of 4, even though index 2 is unused. Obstacles are not
            // scanned.
            int highest = -1;
            foreach (var building in Buildings) highest = Math.Max(highest, building.Id.Index);
            foreach (var placed in Objects) highest = Math.Max(highest, placed.Id.Index);
            return highest + 1;
        }
    }

    public BuildingLayout? FindBuilding(StructureId id)
    {
        // Returns the first building whose Id matches by record value equality on both site and
        // index, or null when none matches.
        foreach (var building in Buildings)
            if (building.Id == id) return building;
        return null;
    }
}

/// <summary>Where the merchant stands, sells and faces.</summary>
public sealed record StallLayout(
    StructureId Structure,
    PlanPoint Stand,
    PlanPoint Approach,
    PlanPoint Front,
    double FacingX,
    double FacingZ);

/// <summary>
/// Identifies one structure built during planning by its site and index.
/// Identifiers order by site first, then by index.
/// </summary>
public readonly record struct StructureId(SiteKind Site, int Index) : IComparable<StructureId>
{
    public int CompareTo(StructureId other)
    {
        // Index is compared only when the sites tie, so every structure of an earlier-sorting site
        // comes before any of a later one, whatever the indices.
        int sites = Site.CompareTo(other.Site);
        return sites != 0 ? sites : Index.CompareTo(other.Index);
    }

    public override string ToString() => $"{Site}/structure {Index}";
}

/// <summary>
/// A shape reserved by a structure, optionally tied to one of its pieces and
/// to a part number.
/// </summary>
public readonly record struct StructureObstacle(
    StructureShape Shape, StructureId Structure, ComponentId? Piece, int Part);
