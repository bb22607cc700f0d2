/*
 * Drives whole-server jobs (joining, moving, traversing, exploring, diagnostics, debug commands
 * and pausing) through in-process links: a test sends client messages, runs ticks, then checks
 * what its link drained. GeneratedWorld starts the seed-42 server and exposes the same seed's
 * generator, so places planned by the generator (pond, obstacles, ruin, wolf territory, spawn) are
 * places in the running world. It also adds a teleport addressed in world metres. NoDebugWorld
 * starts the same seed with debug commands refused. Each test class gets its own fixture instance,
 * so the debug and pause tests can disturb their world without touching WorldJobTests.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Exploration;
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Logging;
using ObroLor.Core.Networking;
using ObroLor.Core.Persistence;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.World;
using Client = ObroLor.Core.Tests.WorldFixture.Client;

namespace ObroLor.Core.Tests;

/// <summary>The shared world, and the same seed's generator for finding places in it.</summary>
public sealed class GeneratedWorld : WorldFixture
{
    /// <summary>
    /// Seed 42 matches the seed WorldFixture's parameterless constructor starts the server with, so
    /// the generator's plan describes the served world.
    /// </summary>
    public WorldGenerator Generated => Seed42.Value;

    /// <summary>
    /// Converts world metres to a region and local offset (the height given is 0) and hands them to
    /// the base Teleport, which keeps ticking until a result arrives; only the refusal is kept.
    /// </summary>
    public TeleportRefusal Teleport(Client client, double x, double z)
    {
        var at = WorldPosition.FromWorldMetres(x, 0, z);
        return Teleport(client, at.Region, at.LocalX, at.LocalZ).Refusal;
    }
}

/// <summary>A world whose debug commands are off.</summary>
public sealed class NoDebugWorld() : WorldFixture(42, allowDebugCommands: false);

/// <summary>Start, join, move, traverse, explore and diagnostics on one shared world, a player each.</summary>
public sealed class WorldJobTests(GeneratedWorld world) : IClassFixture<GeneratedWorld>
{
    /// <summary>
    /// xUnit builds a new test-class instance for each fact, so this counter starts at 0 in every
    /// test; each MoveIntent takes the next value, so every intent is newer than the one before.
    /// </summary>
    uint _sequence;

    /// <summary>
    /// The same direction is passed as both the move and the last argument; after the ticks the
    /// newest snapshot holding this client's survivor is returned.
    /// </summary>
    CharacterSnapshot Move(Client client, PlanarVector direction, Gait gait, int ticks = 10)
    {
        client.Send(new MoveIntent(++_sequence, direction, gait, false, direction));
        world.Tick(client, ticks);
        return client.Self;
    }

    /// <summary>
    /// The profile is what ties a rejoin to the earlier survivor: joining again with it must hand
    /// back the same character.
    /// </summary>
    [Fact]
    public void JoinSendsTheWorldAndALeaverComesBackToTheSameSurvivor()
    {
        var profile = new ProfileId(3, 5);
        var ann = world.Join("Ann", profile);
        var got = ann.Received;
        Assert.Equal(world.Server.Seed, got.OfType<Welcome>().Single().WorldSeed);
        Assert.Contains(got.OfType<CharacterAppeared>(), a => a.Role.Length > 0);
        Assert.Contains(got.OfType<CharacterAppeared>(), a => a.Definition == CharacterDefinitionId.Wolf);
        Assert.Contains(got.OfType<InventoryUpdated>(), m => m.Character == ann.Character);
        Assert.Contains(got.OfType<KnowledgeUpdated>(), m => m.Character == ann.Character);
        Assert.Contains(got.OfType<MapRevealed>(), m => m.Character == ann.Character && m.Complete);
        Assert.Contains(got.OfType<BodyUpdated>(), m => m.Character == ann.Character);
        Assert.NotEmpty(got.OfType<RegionEntered>());
        Assert.Equal(ann.Character, ann.Self.Character);

        // A second join on a link that has already joined is refused rather than creating another
        // survivor.
        ann.Send(new JoinRequest("Ann", profile));
        Assert.Equal(JoinRefusalReason.AlreadyJoined, world.Tick(ann).OfType<JoinRefused>().Single().Reason);

        // Leaving, and then closing the link, each keep the survivor away until the profile is back.
        var watcher = world.Join("Watcher");
        // Runs the leave-and-rejoin check twice, once by a LeaveRequest and once by closing the
        // link; after each pass the new client replaces the old one, whose link is no longer
        // usable.
        foreach (var leave in new Action<Client>[] { c => c.Send(new LeaveRequest()), c => c.Link.Client.Close() })
        {
            leave(ann);
            Assert.Contains(world.Tick(watcher), m => m is CharacterRemoved removed && removed.Character == ann.Character);
            var back = world.Join("Ann", profile);
            Assert.Equal(ann.Character, back.Character);
            Assert.Contains(world.Tick(watcher), m => m is WorldSnapshot s && s.Characters.Any(c => c.Character == ann.Character));
            ann = back;
        }
        // Both players leave so the shared world is not left holding them for later tests.
        ann.Send(new LeaveRequest());
        watcher.Send(new LeaveRequest());
        world.Tick(watcher);
    }

    [Fact]
    public void MoveWalksRunsSprintsSwimsAndStreams()
    {
        var mover = world.Join("Mover");
        var east = new PlanarVector(1, 0);
        Assert.Equal(MovementState.Walk, Move(mover, east, Gait.Walk).Movement);
        Assert.Equal(MovementState.Run, Move(mover, east, Gait.Run).Movement);
        // Stamina before sprinting, so the sprint's ten ticks can be shown to have spent some.
        float rested = mover.Self.Stamina;
        var sprinting = Move(mover, east, Gait.Sprint);
        Assert.Equal(MovementState.Sprint, sprinting.Movement);
        Assert.True(sprinting.Stamina < rested);
        // An older intent is not applied over a newer one.
        mover.Send(new MoveIntent(_sequence - 1, PlanarVector.Zero, Gait.Walk, false, east));
        world.Tick(mover);
        Assert.Equal(_sequence, mover.Received.OfType<WorldSnapshot>().Last().LastAppliedIntent);
        Assert.Equal(MovementState.Sprint, mover.Self.Movement);
        // One tick with a zero direction stops the survivor before it is teleported.
        Move(mover, PlanarVector.Zero, Gait.Walk, 1);

        // Across the tile: regions leave the view and others enter it.
        var from = mover.Self.Position.Region;
        int tile = world.Generated.TileSizeInRegions;
        // Takes every region of the generated tile except its border ring, orders them by
        // Manhattan distance from the current region, farthest first, and teleports to 32 m inside
        // each in turn until one is accepted; First stops at that one.
        var far = Enumerable.Range(0, tile * tile).Select(i => new RegionCoord(i % tile, i / tile))
            .Where(r => r.X > 0 && r.Z > 0 && r.X < tile - 1 && r.Z < tile - 1)
            .OrderByDescending(r => Math.Abs(r.X - from.X) + Math.Abs(r.Z - from.Z))
            .First(r => world.Teleport(mover, r.MinWorldX + 32, r.MinWorldZ + 32) == TeleportRefusal.None);
        // Only messages after the accepted teleport's result count, so regions streamed at join
        // time cannot satisfy the checks.
        var streamed = mover.Received.SkipWhile(m => m is not DebugTeleportResult { Refusal: TeleportRefusal.None }).ToList();
        Assert.Contains(streamed, m => m is RegionsLeft { Regions.IsEmpty: false });
        Assert.Contains(streamed, m => m is RegionEntered entered && entered.Region == far);

        // From the pond's bank into its deep water: wading, then swimming.
        var pond = world.Generated.Pond;
        // Tries the eight compass directions at 45° steps, each 1 m beyond the pond's outer
        // radius, and keeps the first where teleporting is allowed.
        var bank = Enumerable.Range(0, 8).Select(i => (X: Math.Cos(i * Math.PI / 4), Z: Math.Sin(i * Math.PI / 4)))
            .First(d => world.Teleport(mover, pond.Centre.X + d.X * (pond.OuterRadius + 1), pond.Centre.Z + d.Z * (pond.OuterRadius + 1)) == TeleportRefusal.None);
        var inward = new PlanarVector((float)-bank.X, (float)-bank.Z);
        // The query is lazy, so moves stop at the first Swim state; if swimming never comes, all
        // 150 moves of 5 ticks run and the count reaches 150.
        var states = Enumerable.Range(0, 150).Select(_ => Move(mover, inward, Gait.Walk, 5).Movement)
            .TakeWhile(m => m != MovementState.Swim).ToList();
        Assert.Contains(MovementState.Wade, states);
        Assert.True(states.Count < 150, "never swam");
    }

    [Fact]
    public void TraverseVaultsAFenceClimbsAWoodpileAndRefusesOpenGround()
    {
        var climber = world.Join("Climber");
        // The survivor stands where it joined, and the test expects no obstacle within reach
        // there.
        climber.Send(new TraverseIntent());
        Assert.Equal(TraversalRefusal.NothingInReach, world.Tick(climber).OfType<TraverseRefused>().Single().Reason);

        var vault = Cross(climber, TraversalClass.Vault);
        // The last snapshot is the first tick after the crossing, so only the ones before it must
        // show the traversal.
        Assert.All(vault.SkipLast(1), s => Assert.Equal(TraversalKind.Vault, s.Traversal));

        var climb = Cross(climber, TraversalClass.Climb);
        Assert.All(climb.SkipLast(1), s => Assert.Equal(TraversalKind.Climb, s.Traversal));
        // Its first tick moves it a little way up, not onto its top.
        double whole = WorldPosition.HorizontalDistance(climb[0].Position, climb[^1].Position);
        Assert.True(WorldPosition.HorizontalDistance(climb[0].Position, climb[1].Position) < whole / 4);
        Assert.True(climb[1].Position.Y - climb[0].Position.Y < 0.5);
    }

    /// <summary>
    /// Stands beside the first obstacle of the class it can get to, walks up to it, asks to
    /// traverse and returns the snapshots from the start of the crossing to its first tick after.
    /// </summary>
    List<CharacterSnapshot> Cross(Client client, TraversalClass kind)
    {
        // The catalog's classification decides which obstacles count as vaults or climbs.
        var catalog = TraversalCatalog.Of(world.Generated);
        var refusals = new List<TraversalRefusal>();
        // Up to 20 obstacles of the class, each tried from both sides; a refused teleport or
        // traversal moves on to the next attempt.
        foreach (var obstacle in world.Generated.Obstacles.Where(o => catalog.Classify(o).Class == kind).Take(20))
        foreach (int side in new[] { 1, -1 })
        {
            var shape = obstacle.Shape;
            // Standing distance from the obstacle's centre line: half its width plus its radius
            // plus a 0.8 m margin, signed by side. For HalfWidth 0.5 and Radius 0.2 that is 1.5 m.
            double away = side * (shape.HalfWidth + shape.Radius + 0.8);
            // The offset runs along (-AxisZ, AxisX), square to the obstacle's axis. With axis (1,
            // 0) and side 1 the survivor stands 1.5 m away in +Z.
            if (world.Teleport(client, shape.X - shape.AxisZ * away, shape.Z + shape.AxisX * away) != TeleportRefusal.None) continue;
            // The walk direction is the opposite of the offset, so the survivor walks straight at
            // the obstacle for 15 ticks; the following single tick stops it before asking.
            Move(client, new PlanarVector((float)(shape.AxisZ * side), (float)(-shape.AxisX * side)), Gait.Walk, 15);
            Move(client, PlanarVector.Zero, Gait.Walk, 1);
            client.Send(new TraverseIntent());
            var answer = world.Tick(client);
            if (answer.OfType<TraverseRefused>().FirstOrDefault() is { } refused) { refusals.Add(refused.Reason); continue; }
            // First snapshot after the accepted intent, before the crossing has advanced.
            var crossing = new List<CharacterSnapshot> { client.Self };
            Assert.Equal(0f, crossing[0].TraversalProgress);
            // Ticks until the traversal ends, capped at 200 snapshots so a stuck crossing cannot
            // loop forever.
            while (crossing[^1].Traversal != TraversalKind.None && crossing.Count < 200)
            {
                world.Tick(client);
                crossing.Add(client.Self);
            }
            // Progress of every crossing snapshot must lie in [0, 1] and equal its own sorted
            // order, so it never goes backwards.
            var progress = crossing.SkipLast(1).Select(s => s.TraversalProgress).ToList();
            Assert.All(progress, p => Assert.InRange(p, 0f, 1f));
            Assert.Equal(progress.Order(), progress);
            Assert.True(WorldPosition.HorizontalDistance(crossing[0].Position, crossing[^1].Position) > 0.5);
            return crossing;
        }
        // Reports every refusal met so a failure shows why no obstacle worked; the return only
        // satisfies the compiler.
        Assert.Fail($"no {kind} could be crossed: {string.Join(", ", refusals)}");
        return [];
    }

    [Fact]
    public void WalkingRevealsTheMapInPartsThatAddToTheWhole()
    {
        var scout = world.Join("Scout");
        var map = new ExploredMap();
        // The complete reveal sent at join seeds a local map that the partial reveals are then
        // checked against.
        foreach (var cells in scout.Received.OfType<MapRevealed>().Single(m => m.Complete).Regions)
            map.Mark(cells.Region, cells.Cells);
        var start = scout.Self.Position;
        Assert.True(map.IsExploredAt(start.WorldX, start.WorldZ));

        // Moves go north ten times; Move already drains into Received, so the parts are gathered
        // from Received, and Distinct drops any message that appears in both sequences.
        var parts = Enumerable.Range(0, 10).SelectMany(_ => { Move(scout, new PlanarVector(0, 1), Gait.Run, 15); return scout.Drain(); })
            .Concat(scout.Received).OfType<MapRevealed>().Where(m => !m.Complete).Distinct().ToList();
        Assert.NotEmpty(parts);
        foreach (var cells in parts.SelectMany(m => m.Regions))
            Assert.Equal(cells.Cells, map.Mark(cells.Region, cells.Cells));
        var end = scout.Self.Position;
        Assert.True(map.IsExploredAt(end.WorldX, end.WorldZ));

        // The widest radius the data allows reveals its whole stencil, over many regions.
        var widest = new RevealStencil(512);
        var revealed = new List<RegionCells>();
        // On an empty map every stencil cell is new, so the revealed count equals the stencil's
        // whole; more than nine regions means it spills past a 3×3 block.
        Assert.Equal(widest.CellCount, widest.Reveal(new ExploredMap(), 3, 5, revealed));
        Assert.True(revealed.Count > 9);
    }

    [Fact]
    public void DiagnosticsDescribeTheWorldAndALoadedWorldAveragesFromItsFirstTick()
    {
        var watched = world.Join("Watched");
        Move(watched, new PlanarVector(1, 0), Gait.Run, 40);
        var server = world.Server;
        var diagnostics = server.Diagnostics;
        // More than 40 ticks because the join tick and the 40-tick run both count, along with
        // ticks of other tests on the shared world.
        Assert.True(diagnostics.Tick > 40 && diagnostics.Players >= 1 && !diagnostics.Paused);
        var parts = server.DescribeTickParts();
        // Intersect keeps the order of the described parts, so this also requires those three
        // parts to be listed in that order.
        Assert.Equal(["movement", "messages in", "messages out"], parts.Select(p => p.Name).Intersect(["movement", "messages in", "messages out"]));
        Assert.All(parts, p => Assert.True(p.TotalMilliseconds > 0, p.Name));
        Assert.Contains(server.DescribeNpcs(), n => n.TraderCoins >= 0 && !n.Prices.IsEmpty);
        Assert.Contains(server.DescribeStreaming().Players, p => p.Player == watched.Player && p.ViewRegions > 0);
        // Without a tick the digest must not change; after one tick it must.
        ulong digest = server.ComputeStateDigest();
        Assert.Equal(digest, server.ComputeStateDigest());
        world.Tick(watched);
        Assert.NotEqual(digest, server.ComputeStateDigest());

        var lines = new ListSink();
        var save = server.CaptureSave(new SaveStamp("test", world.Digest, DateTimeOffset.UtcNow));
        // The logger writes into the list sink so the load's log line can be checked; the
        // null-forgiving operator assumes a successful load.
        var loaded = WorldServer.Load(save, world.Generation, world.Simulation, world.Digest,
            new StructuredLogger(lines, "test")).Server!;
        Assert.Contains(lines.Entries, e => e.Message == "World loaded");
        loaded.Advance(1d / SimulationRate.TicksPerSecond);
        // After one tick the average equals the last tick's time, so the loaded world's averaging
        // starts afresh rather than from saved history.
        Assert.Equal(loaded.Diagnostics.LastTickMilliseconds, loaded.Diagnostics.AverageTickMilliseconds);
        watched.Send(new LeaveRequest());
        world.Tick(watched);
    }

    /// <summary>
    /// Keeps every log entry in memory for assertions.
    /// </summary>
    sealed class ListSink : ILogSink
    {
        public List<LogEntry> Entries { get; } = [];
        public void Write(in LogEntry entry) => Entries.Add(entry);
    }
}

/// <summary>Debug commands, on their own world so the pack and the survivor can be disturbed.</summary>
public sealed class WorldJobDebugTests(GeneratedWorld world) : IClassFixture<GeneratedWorld>
{
    [Fact]
    public void DebugCommandsResetTheWholePackMoveGiveHealAndKill()
    {
        var tester = world.Join("Tester");
        var server = world.Server;
        // Total characters, active plus dormant; resetting the pack must keep it unchanged.
        int Everyone() => server.Diagnostics.Characters + server.DescribeStreaming().DormantCharacters;
        Assert.True(server.DescribeStreaming().DormantCharacters > 0);
        int everyone = Everyone();
        tester.Send(new DebugCommandRequest(DebugCommand.ResetPack));
        var reset = world.Tick(tester);
        Assert.Equal(everyone, Everyone());
        // Every character removed by the reset is matched by a wolf appearing, so the pack is
        // replaced one for one.
        Assert.Equal(reset.OfType<CharacterRemoved>().Count(), reset.OfType<CharacterAppeared>().Count(a => a.Definition == CharacterDefinitionId.Wolf));

        tester.Send(new DebugCommandRequest(DebugCommand.GoToRuin));
        world.Tick(tester);
        var door = world.Generated.Ruin.ChestFront;
        // Manhattan distance to the ruin's chest front must be within 0.01 m.
        Assert.InRange(Math.Abs(tester.Self.Position.WorldX - door.X) + Math.Abs(tester.Self.Position.WorldZ - door.Z), 0, 0.01);

        tester.Send(new DebugCommandRequest(DebugCommand.GoToWolves));
        world.Tick(tester);
        var territory = world.Generated.Plan.GetSite(SiteKind.WolfTerritory);
        double fromCentre = Math.Sqrt(Math.Pow(tester.Self.Position.WorldX - territory.Centre.X, 2) + Math.Pow(tester.Self.Position.WorldZ - territory.Centre.Z, 2));
        // GoToWolves places the survivor on the territory's edge, at its radius within 0.01 m.
        Assert.InRange(fromCentre, territory.Radius - 0.01, territory.Radius + 0.01);
        world.Tick(tester, 2);
        Assert.Contains(server.DescribeCreatures(), c => Math.Abs(c.X - territory.Centre.X) < territory.Radius * 2);

        var spawn = world.Generated.Plan.Spawn;
        Assert.Equal(TeleportRefusal.None, world.Teleport(tester, spawn.X, spawn.Z));
        Assert.InRange(Math.Abs(tester.Self.Position.WorldX - spawn.X), 0, 0.01);
        // A NaN coordinate is refused as NotAPlace instead of moving the survivor.
        tester.Send(new DebugTeleportRequest(default, double.NaN, 0));
        Assert.Equal(TeleportRefusal.NotAPlace, world.Tick(tester).OfType<DebugTeleportResult>().Single().Refusal);

        tester.Send(new DebugGiveItemRequest("flint", 3, 4));
        Assert.Contains(world.Tick(tester).OfType<InventoryUpdated>().Single().Slots, s => s.Definition.Value == "flint" && s.Count == 3);

        // Sequence 1 is newer than anything this fresh player has sent.
        tester.Send(new MoveIntent(1, new PlanarVector(1, 0), Gait.Sprint, false, default));
        world.Tick(tester, 20);
        // Twenty sprinting ticks take stamina below 100; the heal must bring it back above 99.
        Assert.True(tester.Self.Stamina < 100);
        tester.Send(new DebugCommandRequest(DebugCommand.Heal));
        Assert.Contains(world.Tick(tester), m => m is BodyUpdated);
        Assert.True(tester.Self.Stamina > 99);

        tester.Send(new DebugCommandRequest(DebugCommand.KillSelf));
        var died = world.Tick(tester);
        Assert.Contains(died, m => m is SurvivorDied);
        Assert.Contains(died, m => m is CharacterRemoved removed && removed.Character == tester.Character);
    }
}

/// <summary>Pause and debug-off, on a world of their own: pausing needs a lone player.</summary>
public sealed class WorldJobPauseTests(NoDebugWorld world) : IClassFixture<NoDebugWorld>
{
    /// <summary>
    /// The pause world is shared by this class only, so the host joins alone and pausing is
    /// allowed.
    /// </summary>
    [Fact]
    public void TheHostAlonePausesAndASecondPlayerResumes()
    {
        var host = world.Join("Host", host: true);
        host.Send(new PauseRequest(true));
        // Compares by value, so both the paused flag and the empty refusal must match.
        Assert.Contains(new PauseChanged(true, PauseRefusal.None), world.Tick(host));
        long tick = world.Server.Clock.Tick;
        // While paused, a whole second of time runs no tick and the clock stays put.
        Assert.Equal(0, world.Server.Advance(1));
        Assert.Equal(tick, world.Server.Clock.Tick);
        Assert.True(world.Server.Diagnostics.Paused);

        var guest = world.Join("Guest");
        // Join already ran the tick, so the host's resume notice is drained directly.
        Assert.Contains(new PauseChanged(false, PauseRefusal.PlayerJoined), host.Drain());
        Assert.False(world.Server.IsPaused);
        guest.Send(new PauseRequest(true));
        Assert.Contains(new PauseChanged(false, PauseRefusal.NotHost), world.Tick(guest));
        host.Send(new PauseRequest(true));
        Assert.Contains(new PauseChanged(false, PauseRefusal.OtherPlayers), world.Tick(host));
        // Unpaused again, one frame's time runs exactly one tick.
        Assert.True(world.Server.Advance(1d / SimulationRate.TicksPerSecond) == 1);
        host.Send(new LeaveRequest());
        guest.Send(new LeaveRequest());
        world.Tick(guest);
    }

    [Fact]
    public void DebugCommandsDoNothingWhenTheyAreOff()
    {
        var player = world.Join("Player");
        var before = player.Self.Position;
        player.Send(new DebugCommandRequest(DebugCommand.GoToRuin));
        player.Send(new DebugCommandRequest(DebugCommand.KillSelf));
        player.Send(new DebugGiveItemRequest("flint", 1, 2));
        player.Send(new DebugTeleportRequest(before.Region, 1, 1));
        // All four debug requests are handled in one tick; only the teleport answers, refused
        // because debug commands are off.
        var got = world.Tick(player);
        Assert.Equal(TeleportRefusal.DebugCommandsOff, got.OfType<DebugTeleportResult>().Single().Refusal);
        Assert.DoesNotContain(got, m => m is InventoryUpdated or SurvivorDied or CharacterRemoved);
        Assert.Equal(before, player.Self.Position);
        player.Send(new LeaveRequest());
        world.Tick(player);
    }
}
