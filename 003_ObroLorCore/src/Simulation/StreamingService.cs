/*
 * Moves each player's streaming window along with the character that player controls, one step at
 * a time. Update runs the stages in a fixed order. The views are refreshed first, then the
 * awake-region set is rebuilt from them. Unowned bodies outside the awake set are cut to dormant
 * records, and records in newly awake regions are restored. Each window is then diffed, region and
 * river generation is requested, and held regions are now and then scanned for release.
 * StreamingState and its per-player PlayerView objects carry everything from one step to the next.
 */
using ObroLor.Core.Actions;
using ObroLor.Core.Characters;
using ObroLor.Core.Creatures;
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Water;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation;

/// <summary>
/// Keeps the awake-region set following each player's character through the world:
/// sends unowned characters dormant when their region falls asleep and wakes them when
/// it comes awake again, keeps each player's window, requests region and river
/// generation around and ahead of the focus, and releases held regions nobody is near.
/// </summary>
internal static class StreamingService
{
    /// <summary>
    /// How many steps may pass without any focus changing region before the held regions
    /// are scanned for release anyway.
    /// </summary>
    private const int ReleaseScanTicks = 30;

    public static void Update(WorldState world)
    {
        ArgumentNullException.ThrowIfNull(world);

        StreamingDefinition rules = world.Definitions.Streaming;
        StreamingState state = world.Streaming;
        // These counters are zeroed at the start of every step, so they count only what this step
        // did.
        state.WentDormant = 0;
        state.Woke = 0;

        // This is true when any view was created, removed or moved into another region. Movement
        // inside a region does not count.
        bool FocusChanged = UpdateFoci(world, state);
        // The awake set is rebuilt before SendDormant reads it. becameSimulated is taken from the
        // dormant records as they stood before this step cut any bodies.
        UpdateSimulated(world, state, rules, out List<RegionCoord> becameSimulated);
        SendDormant(world, state);
        // Wake runs after SendDormant. Bodies cut this step lie in regions that are not awake, so
        // they are never among the regions woken in the same step.
        Wake(world, state, becameSimulated);
        UpdateViews(state, rules);
        Request(world, state, rules);
        // With no views nothing is ever released. When FocusChanged is true the increment is
        // skipped by short-circuiting. Otherwise, with ReleaseScanTicks at 30, the scan runs on
        // the 30th quiet step after the last one.
        if (state.Views.Count > 0 && (FocusChanged || ++state.TicksSinceReleaseScan >= ReleaseScanTicks))
        {
            state.TicksSinceReleaseScan = 0;
            Release(world, state, rules);
        }
    }

    /// <summary>
    /// Where a player is really standing: their controlled character, else where their
    /// latest death was recorded, else the world's spawn.
    /// </summary>
    public static WorldPosition FocusOf(WorldState world, PlayerId player)
    {
        if (world.TryGetControlledCharacter(player, out CharacterState character))
        {
            return character.Position;
        }
        // The search walks backwards so that the most recent death of this player wins over older
        // ones.
        for (int i = world.DeathRecords.Count - 1; i >= 0; i--)
        {
            if (world.DeathRecords[i].Player == player)
            {
                return world.DeathRecords[i].Position;
            }
        }
        // The spawn is given a height of 0 rather than one read from the terrain.
        return WorldPosition.FromWorldMetres(world.Generated.Plan.Spawn.X, 0, world.Generated.Plan.Spawn.Z);
    }

    /// <summary>
    /// The per-player views follow the player set: a view created for a new player, one
    /// removed for a player who is gone, and each focus moved to where its player stands.
    /// Returns whether anything changed region.
    /// </summary>
    private static bool UpdateFoci(WorldState world, StreamingState state)
    {
        bool changed = false;
        HashSet<PlayerId> present = [];
        foreach (PlayerState player in world.Players.All)
        {
            present.Add(player.Id);
            if (!state.Views.TryGetValue(player.Id, out PlayerView? view))
            {
                // A new view starts with a default Focus and no window. It is counted as a change
                // whatever its region turns out to be.
                view = new PlayerView();
                state.Views[player.Id] = view;
                changed = true;
            }
            WorldPosition focus = FocusOf(world, player.Id);
            // Only the region is compared, so a focus that moves within one region leaves changed
            // false.
            changed |= focus.Region != view.Focus.Region;
            view.Focus = focus;
        }
        // Departed ids are gathered first because removing entries from the dictionary while
        // enumerating its Keys would throw.
        List<PlayerId> gone = [];
        foreach (PlayerId id in state.Views.Keys)
        {
            if (!present.Contains(id))
            {
                gone.Add(id);
            }
        }
        foreach (PlayerId id in gone)
        {
            state.Views.Remove(id);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Recomputed outright each step: every region within the simulate radius of some
    /// focus is awake, and a region already awake stays so until it is one region further
    /// out, so a character walking along the boundary does not make it flicker.
    ///
    /// A region is named as newly awake only when it was not awake last step and holds
    /// dormant records, so the wake step has exactly the regions whose records come back.
    /// </summary>
    private static void UpdateSimulated(WorldState world, StreamingState state, StreamingDefinition rules, out List<RegionCoord> becameSimulated)
    {
        // This is the hysteresis. With SimulateRadius 2, a region that was already awake survives
        // at distance 3 from the nearest focus and drops out at 4. A region that was not awake
        // needs distance 2 or less to be added.
        HashSet<RegionCoord> wanted = [.. state.Simulated.Where(region => state.Views.Values.Any(view => StreamingState.Distance(region, view.Focus.Region) <= rules.SimulateRadius + 1))];
        foreach (PlayerView view in state.Views.Values)
        {
            RegionCoord around = view.Focus.Region;
            // Each focus adds a square of (2r+1)² regions. For r = 2 that is a 5 by 5 square, 25
            // regions.
            for (long dz = -rules.SimulateRadius; dz <= rules.SimulateRadius; dz++)
            {
                for (long dx = -rules.SimulateRadius; dx <= rules.SimulateRadius; dx++)
                {
                    wanted.Add(new RegionCoord(around.X + dx, around.Z + dz));
                }
            }
        }
        becameSimulated = [];
        foreach (RegionCoord region in wanted)
        {
            // Regions that become awake with no dormant records in them are left out, so Wake has
            // nothing to skip.
            if (!state.Simulated.Contains(region) && world.DormantCharacters.AnyIn(region))
            {
                becameSimulated.Add(region);
            }
        }
        // Sorting makes the wake order independent of the hash set's iteration order.
        becameSimulated.Sort();
        // The set is replaced wholesale, so regions that are no longer wanted are dropped here.
        state.Simulated.Clear();
        state.Simulated.UnionWith(wanted);
    }

    /// <summary>
    /// Cut every unowned body that is not in an awake region into a dormant record. A wolf
    /// is sent home to its den first, and when home is awake it stays live there instead.
    /// </summary>
    private static void SendDormant(WorldState world, StreamingState state)
    {
        // The list is allocated only when the first candidate is found. Candidates are collected
        // first because the loop below changes world.Characters.
        List<CharacterState>? units = null;
        foreach (CharacterState character in world.Characters.All)
        {
            // Characters with an owner are never sent dormant here, wherever they stand.
            if (character.Owner.IsNone && !state.IsSimulated(character.Position.Region))
            {
                (units ??= []).Add(character);
            }
        }
        if (units is null)
        {
            return;
        }
        foreach (CharacterState seen in units)
        {
            CharacterState body = seen;
            if (world.Creatures.TryGet(seen.Id, out WolfState wolf))
            {
                // A wolf whose den place lies in an awake region is not cut. Its moved body
                // replaces the live one through Set.
                body = SendHome(world, wolf, seen);
                if (state.IsSimulated(body.Position.Region))
                {
                    world.Characters.Set(body);
                    continue;
                }
            }
            // The live entry is removed by seen.Id. The body produced by the with expression keeps
            // that same Id.
            world.Characters.Remove(seen.Id);
            world.DormantCharacters.Add(body);
            state.WentDormant++;
        }
    }

    /// <summary>
    /// Set home and put the body there: dormant records do not run the movement step,
    /// and a body left where it happens to stand when it is cut is not home either.
    /// </summary>
    private static CharacterState SendHome(WorldState world, WolfState wolf, CharacterState body)
    {
        (double X, double Z) place = WolfController.RestPlace(world.Generated.Den, body.Id);
        double x = place.X, z = place.Z;
        // The wolf's creature state is reset to resting at its den place, and only its Walks value
        // is carried over.
        world.Creatures.Set(new WolfState(wolf.Character, WolfMind.Unaware, 0, default, x, z, 0, 0, wolf.Walks, WolfPhase.Rest, 0));
        // The body is placed at terrain height at the den place, with its motion, control, action
        // and combat all cleared.
        CharacterState cut = body with { Position = WorldPosition.FromWorldMetres(x, world.Terrain.HeightAt(x, z), z), Velocity = PlanarVector.Zero, Movement = MovementState.Idle, Control = CharacterControl.None, Action = ActionState.None, Combat = default };
        return cut;
    }

    /// <summary>
    /// Bring the dormant records of each newly awake region back as live characters.
    /// </summary>
    private static void Wake(WorldState world, StreamingState state, List<RegionCoord> regions)
    {
        foreach (RegionCoord region in regions)
        {
            // The region's records are copied first, since each one is removed from
            // DormantCharacters while looping.
            foreach (CharacterState record in new List<CharacterState>(world.DormantCharacters.InRegion(region)))
            {
                world.DormantCharacters.Remove(record.Id);
                world.Characters.Add(record);
                state.Woke++;
            }
        }
    }

    /// <summary>
    /// Diff each view against its previous window: regions beyond the unload radius leave,
    /// regions within the present radius enter, and the entered ones are ordered nearest
    /// first.
    /// </summary>
    private static void UpdateViews(StreamingState state, StreamingDefinition rules)
    {
        foreach (PlayerView view in state.Views.Values)
        {
            // Entered and Left describe only the latest step, so they are cleared before each
            // diff.
            view.Entered.Clear();
            view.Left.Clear();
            RegionCoord centre = view.Focus.Region;
            foreach (RegionCoord region in view.Regions)
            {
                // Regions leave only beyond UnloadRadius but enter within PresentRadius. With
                // PresentRadius 2 and UnloadRadius 3, a region 3 away stays in the window but is
                // not added again after it leaves.
                if (StreamingState.Distance(region, centre) > rules.UnloadRadius)
                {
                    view.Left.Add(region);
                }
            }
            // Removal waits until after the scan because Regions cannot be changed while it is
            // being enumerated.
            foreach (RegionCoord region in view.Left)
            {
                view.Regions.Remove(region);
            }
            for (long dz = -rules.PresentRadius; dz <= rules.PresentRadius; dz++)
            {
                for (long dx = -rules.PresentRadius; dx <= rules.PresentRadius; dx++)
                {
                    RegionCoord region = new(centre.X + dx, centre.Z + dz);
                    // Add returns false for a region that is already in the window, so only new
                    // regions are recorded as entered.
                    if (view.Regions.Add(region))
                    {
                        view.Entered.Add(region);
                    }
                }
            }
            // Ties in distance are broken by region order, so the list order is deterministic.
            view.Entered.Sort((a, b) =>
            {
                int distance = StreamingState.Distance(a, centre).CompareTo(StreamingState.Distance(b, centre));
                return distance != 0 ? distance : a.CompareTo(b);
            });
            view.Left.Sort();
        }
    }

    /// <summary>
    /// Two squares per view: the square around the focus and, when the player's character
    /// is moving, the square where it will be after the lookahead. Each is asked for again
    /// only when its centre changes, and the square ahead ranks one behind at equal
    /// distance from the focus.
    /// </summary>
    private static void Request(WorldState world, StreamingState state, StreamingDefinition rules)
    {
        foreach ((PlayerId player, PlayerView view) in state.Views)
        {
            RegionCoord around = view.Focus.Region;
            RegionCoord ahead = around;
            // Lookahead needs a positive LookaheadSeconds and a controlled character that is
            // moving. A player between bodies gets only the square around the focus.
            if (rules.LookaheadSeconds > 0 && world.TryGetControlledCharacter(player, out CharacterState character) && !character.Velocity.IsZero)
            {
                (double x, double z) = character.Position.OffsetFrom(around);
                // The predicted point is the position plus velocity × LookaheadSeconds. For
                // example, 5 m/s along X with a 10 s lookahead puts it 50 m further along X,
                // measured from the focus region.
                ahead = WorldPosition.FromOffset(around, x + character.Velocity.X * rules.LookaheadSeconds, 0, z + character.Velocity.Z * rules.LookaheadSeconds).Region;
            }
            // RequestedAround starts as null, so the first step always requests the square around
            // the focus.
            if (view.RequestedAround != around)
            {
                view.RequestedAround = around;
                RequestSquare(world, around, around, rules.PresentRadius, 0);
                RequestRiverTiles(world, around);
            }
            // When the character stops, ahead equals around and RequestedAhead keeps its old
            // value. A later move toward that same region is then not asked for again.
            if (ahead != around && view.RequestedAhead != ahead)
            {
                view.RequestedAhead = ahead;
                RequestSquare(world, ahead, around, rules.PresentRadius, 1);
            }
        }
    }

    /// <summary>
    /// Request the river tiles around a view's region. Only when there are workers to
    /// produce them and the regions come from the generated world; otherwise the tiles
    /// are left to be built when they are first read.
    /// </summary>
    private static void RequestRiverTiles(WorldState world, RegionCoord centre)
    {
        if (world.Regions.WorkerCount <= 0 || !ReferenceEquals(world.Regions.Source, world.Generated))
        {
            return;
        }
        Hydrology hydrology = world.Generated.Biomes.Fields.Hydrology;
        // The region's corner is shifted by the fields' origin into the coordinate frame the
        // hydrology tiles use.
        double x = centre.MinWorldX + world.Generated.Biomes.Fields.OriginX;
        double z = centre.MinWorldZ + world.Generated.Biomes.Fields.OriginZ;
        (long x0, long z0) = hydrology.TileAt(x - RiverTileLookahead, z - RiverTileLookahead);
        (long x1, long z1) = hydrology.TileAt(x + RiverTileLookahead, z + RiverTileLookahead);
        // The tile range is inclusive at both ends and covers RiverTileLookahead metres on every
        // side of the region's corner.
        for (long tz = z0; tz <= z1; tz++)
        {
            for (long tx = x0; tx <= x1; tx++)
            {
                hydrology.Request(tx, tz);
            }
        }
    }

    /// <summary>
    /// How far, in metres, past the region's corner the river tiles are asked for.
    /// </summary>
    private const double RiverTileLookahead = 4000;

    /// <summary>
    /// Asks for every region in the square centred on around. Each priority is the Chebyshev
    /// distance from the focus, not from the square's centre, plus extraPriority. The distance is
    /// clamped to int.MaxValue - 1 so the cast fits and adding 1 cannot overflow. For example, an
    /// ahead square centred 3 regions east of the focus gives its own centre 3 + 1 = 4.
    /// </summary>
    private static void RequestSquare(WorldState world, RegionCoord around, RegionCoord focus, int radius, int extraPriority)
    {
        for (long dz = -radius; dz <= radius; dz++)
        {
            for (long dx = -radius; dx <= radius; dx++)
            {
                RegionCoord region = new(around.X + dx, around.Z + dz);
                world.Regions.Request(region, (int)Math.Min(StreamingState.Distance(region, focus), int.MaxValue - 1) + extraPriority);
            }
        }
    }

    /// <summary>
    /// Release every held region that is neither pinned nor within the unload radius of
    /// any view's focus.
    /// </summary>
    private static void Release(WorldState world, StreamingState state, StreamingDefinition rules)
    {
        foreach (RegionCoord region in world.Regions.Held())
        {
            // A pinned region is kept even when no view is near it.
            bool keep = state.Pinned.Contains(region);
            foreach (PlayerView view in state.Views.Values)
            {
                // This uses the same UnloadRadius that UpdateViews uses, so a region kept in some
                // window is not released.
                if (!keep && StreamingState.Distance(region, view.Focus.Region) <= rules.UnloadRadius)
                {
                    keep = true;
                    break;
                }
            }
            if (!keep)
            {
                world.Regions.Release(region);
            }
        }
    }
}

/// <summary>
/// What the streamer carries between steps.
/// </summary>
internal sealed class StreamingState
{
    /// <summary>The regions judged awake.</summary>
    public HashSet<RegionCoord> Simulated { get; } = [];

    /// <summary>Per player presence, keyed by identity so that iteration is sorted. Iterating it is driving content, and must not read a hash order.</summary>
    public SortedDictionary<PlayerId, PlayerView> Views { get; } = new();

    /// <summary>Regions held regardless of any view.</summary>
    public HashSet<RegionCoord> Pinned { get; } = [];

    /// <summary>How many characters went dormant this step.</summary>
    public int WentDormant { get; set; }

    /// <summary>How many dormant characters woke this step.</summary>
    public int Woke { get; set; }

    /// <summary>
    /// The number of steps since the last release scan. Update resets it to 0 whenever a scan runs.
    /// </summary>
    public int TicksSinceReleaseScan { get; set; }

    /// <summary>Whether the region is judged awake.</summary>
    public bool IsSimulated(RegionCoord region) => Simulated.Contains(region);

    /// <summary>
    /// Chebyshev distance between regions, in regions: the radii are measured this way.
    /// </summary>
    public static long Distance(RegionCoord a, RegionCoord b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Z - b.Z));
}

/// <summary>
/// One player's window onto the world, kept separately for each player.
/// </summary>
internal sealed class PlayerView
{
    /// <summary>Where the window is centred: where the player is, or where their death was recorded when they are between bodies.</summary>
    public WorldPosition Focus { get; set; }

    /// <summary>The regions of the window, kept between steps so each step can diff against them.</summary>
    public HashSet<RegionCoord> Regions { get; } = [];

    /// <summary>The regions that entered the window on the last step, nearest first.</summary>
    public List<RegionCoord> Entered { get; } = [];

    /// <summary>
    /// The regions that left the window on the last step, sorted in region order.
    /// </summary>
    public List<RegionCoord> Left { get; } = [];

    /// <summary>The centres of the two squares last asked for, so a square is asked for again only when its centre changes.</summary>
    public RegionCoord? RequestedAround { get; set; }

    /// <summary>
    /// The centre of the last square asked for ahead of the character. Unlike RequestedAround, it
    /// is not updated while the character stands still.
    /// </summary>
    public RegionCoord? RequestedAhead { get; set; }

    /// <summary>Whether this view's window holds the region.</summary>
    public bool Sees(RegionCoord region) => Regions.Contains(region);
}
