/*
 * Runs the authoritative game world at a fixed thirty ticks a second. Advance turns elapsed wall
 * time into whole ticks, and each RunTick does three things in order: it drains every connection's
 * messages into player state and a per-tick command list, runs the simulation systems over the
 * shared WorldState, and then clears the commands and sends region changes, events and snapshots,
 * each cut to what that player's streamed view holds. Start builds a fresh world over a fully
 * generated tile, and Load checks a save's manifest, decodes the save and lays it over a
 * regenerated tile. Joining, leaving, pausing, debug commands and pending map teleports are all
 * handled while messages are read, before any system runs. Per-system and per-message-phase
 * timings live in fixed arrays indexed by running order, and the Describe methods read those
 * arrays.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using ObroLor.Core.Networking;
using ObroLor.Core.Logging;
using ObroLor.Core.Combat;
using ObroLor.Core.Items;
using ObroLor.Core.Loot;
using ObroLor.Core.Creatures;
using ObroLor.Core.Persistence;
using ObroLor.Core.Simulation.Definitions;
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Players;
using ObroLor.Core.Streaming;
using ObroLor.Core.World;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Actions;
using ObroLor.Core.Characters;
using ObroLor.Core.Exploration;
using ObroLor.Core.Knowledge;
using ObroLor.Core.Npcs;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.Simulation.Systems;
using ObroLor.Core.Trade;
using ObroLor.Core.Trees;

namespace ObroLor.Core.Simulation;

/// <summary>
/// The one place the world changes.  The client sends intent; this applies it, at a
/// fixed tick.  It starts no threads, and the bounded work it does is reported
/// rather than hidden.
/// 
/// A fresh world comes from <c>Start</c>, a saved one from <c>Load</c>.
/// </summary>
public sealed class WorldServer
{
    /// <summary>
    /// The parts a tick reports on, in running order, with the two networking parts
    /// last.  Fixed before the first tick and never resized, so timing the world
    /// allocates nothing.
    /// </summary>
    public ImmutableArray<SystemTiming> DescribeTickParts()
    {
        // There is one entry per timing slot: the systems in running order, then the inbound and
        // outbound message parts, so index i lines up with the arrays RecordPart writes. The
        // builder is given its exact final count, which MoveToImmutable needs: it throws if the
        // count and the capacity differ.
        var result = ImmutableArray.CreateBuilder<SystemTiming>(_timingNames.Length);
        for (int i = 0; i < _timingNames.Length; i++)
            result.Add(new SystemTiming(_timingNames[i], _partAverageMs[i], _partPeakMs[i],
                _partTotalMs[i]));
        return result.MoveToImmutable();
    }

    /// <summary>
    /// Every villager: where it is, what it is doing, how long its route is, and for
    /// a trader its purse and its stock as priced right now.  Recomputed on demand
    /// rather than stored, like the other diagnostics.
    /// </summary>
    public ImmutableArray<NpcDiagnostics> DescribeNpcs()
    {
        var result = ImmutableArray.CreateBuilder<NpcDiagnostics>();
        foreach (var npc in _world.Npcs.All)
        {
            // A villager appears only when both its character and its plan exist. One that is
            // missing either is skipped rather than reported with blank fields, so the list can be
            // shorter than the villager count.
            if (!_world.Characters.TryGet(npc.Character, out var character)) continue;
            if (!_world.NpcPlans.TryGetValue(npc.Id, out var plan)) continue;

            // Villagers who do not trade keep these defaults: -1 coins, a restock day of 0 and an
            // empty stock. The -1 sets a missing purse apart from a trader holding zero coins. A
            // trader whose definition cannot be found also keeps these defaults.
            int coins = -1;
            long lastRestockDay = 0;
            var stock = ImmutableArray<TraderQuote>.Empty;
            if (_world.Traders.TryGet(npc.Id, out var trader))
            {
                var traderDefinition = _world.Definitions.Trade.Find(trader.Definition);
                if (traderDefinition is not null)
                {
                    // The stock and its prices as they stand now: on its budget, under
                    // the trader's terms, in what the items have become, so the panel
                    // shows exactly what the counter would say.
                    coins = trader.Coins;
                    lastRestockDay = trader.LastRestockDay;
                    stock = TraderPricing.Quote(traderDefinition, trader, _world.Definitions.Items);
                }
            }

            // The position and indoor flag are read from the character, not the villager record.
            // The route length is the count of the plan's route at this moment.
            result.Add(new NpcDiagnostics(
                npc.Id, npc.Character, npc.Activity, npc.Waypoint, plan.Route.Count,
                character.Indoors,
                character.Position.WorldX, character.Position.WorldZ,
                coins, lastRestockDay, stock));
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// Every wolf: where it stands, what it is thinking, and how light it is right
    /// now — recomputed into a fresh snapshot, never stored.
    /// </summary>
    public ImmutableArray<CreatureDiagnostics> DescribeCreatures()
    {
        // Light depends only on the hour of the day, so it is computed once per call, and every
        // creature's row carries the same value.
        double light = _world.Definitions.Clock.Light.LevelAt(_world.Clock.HourOfDay);

        var result = ImmutableArray.CreateBuilder<CreatureDiagnostics>();
        foreach (var creature in _world.Creatures.All)
        {
            // A creature whose character record cannot be found has no position to report and is
            // left out.
            if (!_world.Characters.TryGet(creature.Character, out var body)) continue;

            result.Add(new CreatureDiagnostics(
                creature.Character, creature.Mind, creature.Suspicion, creature.Target,
                body.Position.WorldX, body.Position.WorldZ, light, creature.Phase));
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// Every character's body and what it costs them: their health against their
    /// ceiling and every wound with its kind.  The point of playtesting a number is
    /// watching it change, and this is where the change is read.
    /// </summary>
    public ImmutableArray<BodyDiagnostics> DescribeBodies()
    {
        var result = ImmutableArray.CreateBuilder<BodyDiagnostics>();
        foreach (var character in _world.Characters.All)
        {
            // Characters without a body record are left out, so the result can be shorter than the
            // character count.
            if (!_world.Bodies.TryGet(character.Id, out var body)) continue;

            // Current health comes from the body and the ceiling comes from the character's
            // definition, so each row puts both numbers side by side.
            var definition = _world.Definitions.CharacterOf(character);
            result.Add(new BodyDiagnostics(
                character.Id, definition.DefinitionId, body.Health, definition.Health,
                BodySystem.Readout(body, _world.Definitions.BodyPlanOf(definition),
                    _world.Definitions.Injuries)));
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// Every container within the radius and what is in it for each player: the
    /// ruin's chest always, a corpse once there is one.
    /// </summary>
    public ImmutableArray<LootDiagnostics> DescribeLoot(double x, double z, double radius)
    {
        // The chest first: it is the fixed landmark and the one container that is not
        // a creature, so it reads as the ruin's content rather than someone's pocket.
        var references = new List<ContainerRef>
        {
            ContainerRef.Chest(_world.Generated.Ruin.Chest.Id),
        };
        // Each corpse is addressed by its character id value. ResetPack uses the same value when
        // it removes a wolf corpse's lootable.
        foreach (var corpse in _world.Corpses.All)
            references.Add(new ContainerRef(ContainerKind.Corpse, corpse.Character.Value));

        var result = ImmutableArray.CreateBuilder<LootDiagnostics>();
        foreach (var reference in references)
        {
            // A reference that no longer resolves, such as one for a corpse that has been removed,
            // is skipped without a row.
            if (!ContainerSystem.TryResolve(_world, reference, out var source))
                continue;

            // Only where someone is looking, so a long list of corpses does not grow
            // without bound over a long session.
            double dx = source.X - x;
            double dz = source.Z - z;
            // Squared distances are compared, so no square root is needed, and a container exactly
            // on the radius is kept. With radius 10 and a corpse at offset (6, 8), 36 + 64 = 100
            // is not greater than 100, so it is included.
            if (dx * dx + dz * dz > radius * radius) continue;

            // Each player's reading of this container, because what is visible
            // depends on who is reading it.
            var perPlayer = ImmutableArray.CreateBuilder<(PlayerId Player,
                ImmutableArray<ItemStack> Contents)>();
            // Every joined player gets an entry for every nearby container, whatever that player's
            // own distance from it.
            foreach (var player in _world.Players.All)
                perPlayer.Add((player.Id,
                    ContainerSystem.ContentsFor(_world, source, player.Id)));

            // The flag passed is true when the resolved source carries no lootable record.
            result.Add(new LootDiagnostics(
                reference, source.X, source.Z,
                source.Lootable is null, perPlayer.ToImmutable()));
        }
        return result.ToImmutable();
    }

    /// <summary>
    /// How many rows each save table holds right now, computed from the live world
    /// rather than from a save — the same numbers a save and a restore would
    /// report, read before either version exists.
    /// </summary>
    public SaveTableCounts DescribeSaveTables() =>
        SaveTableCounts.Of(SaveCapture.Capture(_world));

    /// <summary>
    /// Where the server's streamed world is: every player's view, what is
    /// simulating, and what is lying dormant out there now.
    /// </summary>
    public StreamingDiagnostics DescribeStreaming()
    {
        var players = ImmutableArray.CreateBuilder<PlayerStreamingDiagnostics>();
        // Each player's view is walked region by region, counting regions that are simulated,
        // regions whose ground is ready, and the dormant characters lying in each one.
        foreach (var (id, view) in _world.Streaming.Views)
        {
            int simulated = 0;
            int ready = 0;
            int dormant = 0;
            foreach (var region in view.Regions)
            {
                if (_world.Streaming.IsSimulated(region)) simulated++;
                if (_world.Regions.IsReady(region)) ready++;
                // The loop variable is unused: dormant characters are counted by walking each
                // region's collection.
                foreach (var character in _world.DormantCharacters.InRegion(region)) dormant++;
            }
            // The unsimulated count is the view size minus the simulated count. A view of 9
            // regions with 4 simulated reports 5 not simulated.
            players.Add(new PlayerStreamingDiagnostics(
                id, view.Focus, view.Regions.Count, ready, simulated,
                view.Regions.Count - simulated, dormant));
        }

        // World-wide totals sit beside the per-player rows: the region store's own diagnostics,
        // the simulated region count, and the simulated and dormant character counts.
        return new StreamingDiagnostics(
            _world.Regions.Diagnostics, _world.Streaming.Simulated.Count,
            _world.Characters.Count, _world.DormantCharacters.Count, players.ToImmutable());
    }

    /// <summary>
    /// Gives code in the same assembly the world state this server runs its systems over.
    /// </summary>
    internal WorldState State => _world;

    /// <summary>
    /// Builds and populates a fresh world: the whole tile generated, its people
    /// and its wolves placed, and every system ready to run.
    /// </summary>
    public static WorldServer Start(ulong seed, GenerationDefinitions generation, SimulationDefinitions simulation,
        StructuredLogger? log = null,
        bool allowDebugCommands = false)
    {
        // Only the simulation definitions are checked here. The generation definitions go straight
        // into the generation context.
        ArgumentNullException.ThrowIfNull(simulation);

        var context = new GenerationContext(seed, generation);
        // The stopwatch covers building the generator and prefetching the whole tile, so
        // generation_ms includes the wait for every region.
        var timer = Stopwatch.StartNew();
        var generated = new WorldGenerator(context);
        // The tile is complete before the server exists, so the first tick never runs over ground
        // that is still loading.
        var regions = PrefetchedTile(generated, simulation);
        log?.Info("World session started",
            new LogField("seed", seed),
            new LogField("generation_version", context.Version.Value),
            new LogField("generation_ms", timer.Elapsed.TotalMilliseconds),
            new LogField("regions", regions.ReadyCount));

        // Populate keeps its default of true here, so the constructor spawns the villagers and the
        // wolf pack into this fresh world.
        return new WorldServer(generated, regions, simulation, log, allowDebugCommands);
    }

    /// <summary>
    /// A store built from a slice every region of which is already generated, so
    /// it never has to submit a job.
    /// </summary>
    static RegionStore Preloaded(GeneratedSlice slice, SimulationDefinitions definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);

        // The store shares the slice's generator and the configured worker count. Regions already
        // generated are added directly instead of being requested.
        var store = new RegionStore(slice.Generator, definitions.Streaming.Workers);
        foreach (var region in slice.GeneratedRegions) store.Add(region);
        return store;
    }

    /// <summary>
    /// The whole tile: every region of it requested up front and waited for, so
    /// neither view nor movement ever reads ground that is not there.
    /// </summary>
    static RegionStore PrefetchedTile(WorldGenerator generated, SimulationDefinitions definitions)
    {
        var store = new RegionStore(generated, definitions.Streaming.Workers);
        // Every region of the tile is requested, all with the same second argument.
        foreach (var region in SliceGenerator.AllRegions(generated.Context))
            store.Request(region, 0);
        // This blocks the calling thread until the store has nothing outstanding, so Start and
        // Load return only with the whole tile present.
        store.WaitUntilIdle();
        return store;
    }

    /// <summary>Captures the whole simulated world as a save, with the stamp the
    /// host filled in.  The snapshot reads state but changes nothing: the tick before
    /// and the tick after a capture are indistinguishable, except for the file the
    /// capture returned.</summary>
    public WorldSave CaptureSave(SaveStamp stamp)
    {
        // A null stamp is rejected before any capture work starts.
        ArgumentNullException.ThrowIfNull(stamp);

        // The measured time ends after the manifest is built, so it covers capturing, encoding,
        // checksumming and building the manifest.
        long started = Stopwatch.GetTimestamp();
        var data = SaveCapture.Capture(_world);
        byte[] world = WorldSaveCodec.Encode(data);

        // The manifest records the encoded length and its Crc32 value, so Load can reject a
        // damaged or mismatched file before decoding it. Elapsed simulated time is the tick count
        // times DeltaTime: at tick 900 that is 900 × (1/30) = 30 seconds. DeltaTime is widened to
        // double before the multiplication.
        var manifest = new SaveManifest(
            SaveSchemaVersion, data.GenerationVersion, data.Seed,
            stamp.GameBuild, stamp.SavedAtUtc, data.Clock.Tick, data.Clock.InGameSeconds,
            data.Clock.Tick * (double)DeltaTime, stamp.DataDigest, world.Length,
            Crc32.Of(world));
        return new WorldSave(manifest, world, SaveTableCounts.Of(data),
            Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    /// <summary>
    /// Rebuilds a world from a save.  The tile is regenerated from the saved seed,
    /// then every character, item, container, loot offer, creature, corpse and the
    /// sky they were saved with are put back over it.  A save this build cannot
    /// honestly read is refused, for a reason that says what to do about it.
    /// <paramref name="dataDigest"/> is the definitions this host loaded; a save made
    /// under different data is still loaded, and the difference is reported rather
    /// than hidden.</summary>
    public static LoadResult Load(WorldSave save, GenerationDefinitions generation,
        SimulationDefinitions simulation, string? dataDigest = null,
        StructuredLogger? log = null, bool allowDebugCommands = false)
    {
        ArgumentNullException.ThrowIfNull(save);
        ArgumentNullException.ThrowIfNull(generation);
        ArgumentNullException.ThrowIfNull(simulation);

        // The manifest is read before the try block, so the refusal path can return it alongside
        // the reason.
        var manifest = save.Manifest;
        try
        {
            // Refuse on the manifest, before any of the world is decoded: a save that
            // says it is for another build or another generation has nothing to
            // tell us about this one.
            if (manifest.SchemaVersion > SaveSchemaVersion)
                throw new SaveLoadException(LoadRefusal.NewerSchema,
                    $"The save was written by a newer build (save schema {manifest.SchemaVersion}; this build reads {SaveSchemaVersion}).");
            // Only an exact generation version match passes, so a save from an older generation is
            // refused as well as one from a newer generation.
            if (manifest.GenerationVersion != GenerationVersion.Current.Value)
                throw new SaveLoadException(LoadRefusal.GenerationVersionMismatch,
                    $"The world was generated with Generation Version {manifest.GenerationVersion}; this build generates {GenerationVersion.Current.Value} only, so its untouched content would differ.");

            // The length is compared first, and the || stops there, so a wrong size skips the
            // checksum pass over the bytes.
            if (manifest.WorldBytes != save.World.Length || manifest.WorldCrc != Crc32.Of(save.World))
                throw new SaveLoadException(LoadRefusal.ChecksumMismatch,
                    "The world file does not match its manifest (size or checksum): it is damaged or from another save.");

            // Decoded before the tile is generated, so a file that disagrees with
            // its manifest is refused before that work is done.
            var decodeTimer = Stopwatch.StartNew();
            // The decoded data is checked against the manifest. The schema test here requires
            // equality, so a save with a lower schema number passes the first check but is refused
            // here as a bad manifest.
            var data = WorldSaveCodec.Decode(save.WorldArray);
            if (data.Seed != manifest.Seed
                || data.GenerationVersion != manifest.GenerationVersion
                || manifest.SchemaVersion != SaveSchemaVersion)
                throw new SaveLoadException(LoadRefusal.BadManifest,
                    "The manifest and the world file disagree on the seed, the Generation Version or the save schema.");
            // Decoding time is not reported alone. It is folded into the restore time below.
            double decodeMilliseconds = decodeTimer.Elapsed.TotalMilliseconds;

            var restoreTimer = Stopwatch.StartNew();
            // The tile is regenerated from the saved seed with this host's generation definitions
            // and fully prefetched, just as Start does, before any saved state is laid over it.
            var generated = new WorldGenerator(new GenerationContext(data.Seed, generation));
            var regions = PrefetchedTile(generated, simulation);
            double generationMilliseconds = restoreTimer.Elapsed.TotalMilliseconds;

            restoreTimer.Restart();
            // Populate is false, so the constructor spawns no villagers or wolves, and
            // SaveRestore.Apply is the only thing that places them.
            var server = new WorldServer(generated, regions, simulation, log,
                allowDebugCommands, populate: false);
            SaveRestore.Apply(data, server._world);
            // The reported restore time includes decoding. For example, 12 ms of decoding plus 30
            // ms of applying gives restore_ms of 42, while generation_ms stays separate.
            double restoreMilliseconds = decodeMilliseconds + restoreTimer.Elapsed.TotalMilliseconds;

            // Rows saved without a table are not corruption, but each one is named
            // in the log rather than only counted.
            foreach (var unreadable in data.Warnings)
                log?.Warning("Save loaded without a table", new LogField("reason", unreadable));

            // A difference is flagged only when both digests are present and unequal. With no host
            // digest, or none recorded in the save, the two are not compared and no difference is
            // reported.
            bool differentData = dataDigest is not null && manifest.DataDigest.Length > 0
                                 && dataDigest != manifest.DataDigest;
            if (differentData)
                log?.Warning("Save was made under different data definitions; loading anyway",
                    new LogField("saved_digest", manifest.DataDigest),
                    new LogField("current_digest", dataDigest!));

            log?.Info("World loaded",
                new LogField("seed", data.Seed),
                new LogField("tick", data.Clock.Tick),
                new LogField("generation_ms", generationMilliseconds),
                new LogField("restore_ms", restoreMilliseconds),
                new LogField("world_bytes", manifest.WorldBytes));

            // A load under different data still succeeds. The difference travels back to the
            // caller in the result, together with both timings.
            return new LoadResult(server, Refusal: null, Message: string.Empty,
                manifest, differentData, generationMilliseconds, restoreMilliseconds);
        }
        catch (SaveLoadException refusal)
        {
            // Only SaveLoadException becomes a refusal. An exception of any other type from
            // decoding, generating or restoring propagates to the caller.
            log?.Warning("Save refused",
                new LogField("reason", refusal.Reason.ToString()),
                new LogField("message", refusal.Message));
            return LoadResult.Refused(refusal.Reason, refusal.Message, manifest);
        }
    }

    /// <summary>
    /// Gives the server an open connection to use.  It has no player until a
    /// <see cref="JoinRequest"/> arrives; <paramref name="host"/> marks the
    /// connection that may pause the world.
    /// </summary>
    public void Accept(IServerConnection connection, bool host = false)
    {
        // A connection starts with no player. Intents from it are ignored until a JoinRequest is
        // admitted, because every handler returns or skips while Player is none.
        ArgumentNullException.ThrowIfNull(connection);
        // IsHost is init-only, so whether a link may pause the world is fixed for the life of the
        // link.
        _links.Add(new ClientLink(connection) { IsHost = host });
    }

    /// <summary>
    /// Runs the ticks owed for the time that passed, up to a cap per call so a pause
    /// cannot turn into an unbounded catch-up.  Returns the ticks run.
    /// 
    /// A paused server runs one tick per call and <see cref="RunTick"/> discards
    /// whatever was buffered, so a held request never replays on resume.
    /// </summary>
    public int Advance(double elapsedSeconds)
    {
        // A non-finite, zero or negative elapsed time runs nothing and returns 0, so a bad clock
        // reading never reaches the accumulator.
        if (!double.IsFinite(elapsedSeconds) || elapsedSeconds <= 0d)
            return 0;

        if (IsPaused)
        {
            // A paused server must still answer its clients, so it runs a tick at a
            // time and discards what those ticks buffered.
            _accumulator = 0d;
            long before = SimulatedTicks;
            RunTick();
            // This is usually 0, because a paused RunTick returns before counting. It is 1 when
            // the inbound pass of that same tick unpauses the world, because the tick then runs in
            // full.
            return (int)(SimulatedTicks - before);
        }

        _accumulator += elapsedSeconds;
        int ran = 0;
        // This is a fixed-step loop. With 0.1 s elapsed and an empty accumulator, roughly three
        // intervals of 1/30 s fit, so about three ticks run. No more than MaxTicksPerAdvance ticks
        // run per call.
        while (_accumulator >= TickInterval && ran < MaxTicksPerAdvance)
        {
            RunTick();
            _accumulator -= TickInterval;
            ran++;
        }

        if (_accumulator >= TickInterval)
        {
            // Still behind after the cap: the work is real and is reported, rather than
            // run forever or silently thrown away.
            long dropped = (long)(_accumulator / TickInterval);
            _accumulator -= dropped * TickInterval;
            // The running total is exposed through Diagnostics, so a host can see how far the
            // server has fallen behind.
            _droppedTicks += dropped;
            _log?.Warning("Server fell behind; ticks dropped",
                new LogField("dropped", dropped), new LogField("tick", _world.Clock.Tick));
        }
        return ran;
    }

    /// <summary>Runs one fixed tick: read requests, advance, send the results.
    /// A paused world does none of the middle part — no clock, no movement —
    /// but still reads requests and still answers.</summary>
    public void RunTick()
    {
        long started = Stopwatch.GetTimestamp();
        // Events are cleared at the start of the tick, not the end, so anything queued while
        // messages are handled, such as a join's death notice or a reset pack, is sent in this
        // same tick.
        _world.Events.Clear();
        ProcessInbound();
        long last = Stopwatch.GetTimestamp();

        if (IsPaused)
        {
            // A paused tick reads input and sends events but skips teleports, streaming, the
            // systems and snapshots. Commands queued during it are dropped so they never run on
            // resume, and nothing is timed or counted.
            _world.Commands.Clear();
            SendEvents();
            return;
        }

        // Pending teleports are completed before the streaming update and the systems run in this
        // tick.
        CompleteTeleports();
        // Before the systems run, so a player who has just crossed an edge is
        // being planned for before they arrive, not after.
        StreamingService.Update(_world);
        last = Stopwatch.GetTimestamp();
        // Inbound message handling, teleport completion and the streaming update are all charged
        // to the "messages in" slot.
        RecordPart(MessagesInPart, Stopwatch.GetElapsedTime(started, last).TotalMilliseconds);

        long after = last;
        // Index i is both the running order and the timing slot, so each system's numbers are
        // recorded under its own name.
        for (int i = 0; i < _systems.Length; i++)
        {
            _systems[i].Run(_world, DeltaTime);
            // Charged to the part that ran, under the name the running order gives it:
            // reading the clock between parts instead of around each one keeps the
            // per-tick allocation this path is meant to have.
            long now = Stopwatch.GetTimestamp();
            RecordPart(i, Stopwatch.GetElapsedTime(after, now).TotalMilliseconds);
            after = now;
        }
        // Each tick decides on what it was asked, and is not entitled to replay
        // yesterday's request just because no new one arrived.
        _world.Commands.Clear();

        // Region changes go out before events and snapshots, so a client gets a region's settled
        // contents before any change or character placed in it.
        SendRegionChanges();
        SendEvents();
        SendSnapshots();
        // The "messages out" slot is measured from the end of the last system, so it also covers
        // clearing the commands.
        RecordPart(MessagesOutPart, Stopwatch.GetElapsedTime(after).TotalMilliseconds);

        // The count goes up only after a full, unpaused tick.
        SimulatedTicks++;
        RecordTickTime(Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    /// <summary>A hash of the state that matters, for the host's recovery check.</summary>
    public ulong ComputeStateDigest()
    {
        // The digest is computed from the world state each time it is asked for and changes
        // nothing.
        return SimulationDigest.Of(_world);
    }

    public void Shutdown()
    {
        // Disconnect is not called, so no survivor is sent away, dropped or removed. Every
        // connection is closed and the links are forgotten.
        foreach (var link in _links)
            link.Connection.Close();
        _links.Clear();
        _log?.Info("World session ended", new LogField("tick", _world.Clock.Tick));
    }

    // ---- inbound ----

    void ProcessInbound()
    {
        foreach (var link in _links)
        {
            // Messages are drained until the queue is empty or the link is removed partway
            // through, for example by a refused join or a LeaveRequest, so nothing more is read
            // from a link once it goes.
            while (!link.Removed && link.Connection.TryReceive(out var message))
            {
                switch (message)
                {
                    case JoinRequest join:
                        HandleJoin(link, join);
                        break;
                    case MoveIntent move:
                        HandleIntent(link, move);
                        break;
                    case LeaveRequest:
                        Disconnect(link, "left");
                        break;
                    case NewSurvivorRequest:
                        HandleNewSurvivor(link);
                        break;
                    case PauseRequest pause:
                        HandlePause(link, pause.Paused);
                        break;
                    case DebugCommandRequest debug:
                        // Only when the server allows debug commands; otherwise the
                        // request is refused and logged.
                        if (_allowDebugCommands)
                            HandleDebugCommand(link, debug.Command);
                        else
                            _log?.Warning("Debug command refused; debug commands are off",
                                new LogField("player", link.Player.Value));
                        break;
                    // HandleDebugTeleport checks the debug flag itself, after checking the
                    // coordinates, so a refused request can still be answered with a result
                    // message.
                    case DebugTeleportRequest teleport:
                        // A click on the map, behind the same gate as every other
                        // command that moves or changes this survivor.
                        HandleDebugTeleport(link, teleport);
                        break;
                    case DebugGiveItemRequest give:
                        // Behind the gate like every other debug command.
                        if (_allowDebugCommands)
                        {
                            // The give request is queued like a gameplay intent, for the systems
                            // to act on. A connection that has not joined is ignored without a
                            // reply.
                            if (!link.Player.IsNone)
                                _world.Commands.Add(new PlayerCommand(link.Player, give));
                        }
                        else
                            _log?.Warning("Debug command refused; debug commands are off",
                                new LogField("player", link.Player.Value));
                        break;
                    // These intents are not acted on here. Each is queued with its player for the
                    // systems of this tick and cleared afterwards. A message type not listed in
                    // the switch matches no case and is dropped.
                    case PrimaryActionIntent:
                    case SelectHotbarSlotIntent:
                    case InteractIntent:
                    case DropHeldItemIntent:
                    case MoveItemIntent:
                    case TradeOfferIntent:
                    case CloseTradeIntent:
                    case CombineIntent:
                    case MakeIntent:
                    case OpenContainerIntent:
                    case TakeFromContainerIntent:
                    case CloseContainerIntent:
                    case ChargeAttackIntent:
                    case TraverseIntent:
                        if (!link.Player.IsNone)
                            _world.Commands.Add(new PlayerCommand(link.Player, message));
                        break;
                }
            }

            // A connection closed from the other side is disconnected only after the messages it
            // had already delivered have been read.
            if (!link.Removed && !link.Connection.IsOpen)
                Disconnect(link, "connection closed");
        }

        // Removed links are pruned after the loop. Removing them during the foreach over the same
        // list would invalidate its enumerator.
        _links.RemoveAll(link => link.Removed);

        if (IsPaused)
        {
            // A second player, or no host left to hold the pause: the world
            // resumes.
            bool host = _links.Exists(link => link.IsHost && !link.Player.IsNone);
            // This runs after every inbound pass. A pause holds only while there is one player and
            // a joined host link. For example, a second player joining ends the pause in the same
            // tick.
            if (_world.Players.Count > 1 || !host)
                SetPaused(false, PauseRefusal.PlayerJoined);
        }
    }

    /// <summary>
    /// A single-player game pauses when its one player does, and the server
    /// decides which links those are: the one that joined as host, while that
    /// player is the only one on the server.  Anyone else, or a second
    /// player, asking is refused and told so.
    /// </summary>
    void HandlePause(ClientLink link, bool pause)
    {
        if (link.Player.IsNone)
            return;

        // Resuming is never refused. Pausing needs a host link and a lone player, so a host asking
        // to pause while a second player is connected gets OtherPlayers.
        var refusal = !pause ? PauseRefusal.None
            : !link.IsHost ? PauseRefusal.NotHost
            : _world.Players.Count > 1 ? PauseRefusal.OtherPlayers
            : PauseRefusal.None;

        if (refusal != PauseRefusal.None)
        {
            _log?.Info("Pause refused",
                new LogField("player", link.Player.Value),
                new LogField("reason", refusal.ToString()));
            // The refusal goes only to the player who asked, together with the current pause
            // state.
            link.Connection.Send(new PauseChanged(IsPaused, refusal));
            return;
        }

        if (pause == IsPaused)
        {
            // Asked for the state it is already in, perhaps because the message
            // it answers never arrived: say so again, so a client that missed
            // it still learns where things stand.
            link.Connection.Send(new PauseChanged(IsPaused, PauseRefusal.None));
            return;
        }

        // A real change reaches every joined host link through SetPaused, including the link that
        // asked.
        SetPaused(pause, PauseRefusal.None);
    }

    /// <summary>
    /// Changes between states, logs it, and tells every joined host link.
    /// </summary>
    void SetPaused(bool paused, PauseRefusal reason)
    {
        IsPaused = paused;
        // The accumulator is zeroed on both transitions, so time owed before a change never bursts
        // into extra ticks after it.
        _accumulator = 0d;
        _log?.Info(paused ? "World paused" : "World resumed",
            new LogField("tick", _world.Clock.Tick), new LogField("reason", reason.ToString()));

        foreach (var link in _links)
        {
            // Only joined host links are told. Other clients learn nothing directly from this
            // message.
            if (!link.IsHost || link.Removed || link.Player.IsNone)
                continue;
            link.Connection.Send(new PauseChanged(paused, reason));
        }
    }

    void HandleJoin(ClientLink link, JoinRequest request)
    {
        // A second JoinRequest on a joined link is refused, but the link stays open and keeps its
        // player.
        if (!link.Player.IsNone)
        {
            link.Connection.Send(new JoinRefused(
                JoinRefusalReason.AlreadyJoined, "This connection has already joined."));
            return;
        }

        var outcome = _world.Players.TryJoin(request.DisplayName, request.Profile);
        if (!outcome.Admitted)
        {
            _log?.Info("Join refused",
                new LogField("reason", outcome.Refusal!.ToString()),
                new LogField("players", _world.Players.Count));
            link.Connection.Send(new JoinRefused(outcome.Refusal.Value, outcome.Message));
            // A refused admission closes the link and marks it removed, which also ends the
            // message loop for it.
            link.Connection.Close();
            link.Removed = true;
            return;
        }

        link.Player = outcome.Player;
        // The player record is read back so its Character field can be pointed at the survivor
        // below.
        _world.Players.TryGet(outcome.Player, out var player);

        // A profile that went away comes back to its own survivor; one whose
        // survivor died is told so again rather than handed a new one.
        CharacterState? existing = null;
        // There are three outcomes. A survivor kept while its player was away comes back. A
        // returning player whose survivor died gets no body and a SurvivorDied notice. Anyone
        // else, including a returning player with no death record, gets a fresh survivor.
        if (_world.AwayCharacters.TryTake(outcome.Player, out var away))
        {
            CharacterAbsence.Return(_world, away);
            existing = away.Character;
        }
        else if (outcome.Returning && LastDeathOf(outcome.Player) is { } death)
        {
            // Admitted after the systems have put this tick's events away, so
            // what they are told goes out with their welcome.
            _world.Events.PlayerMessages.Add((outcome.Player, new SurvivorDied(death)));
        }
        else
            existing = CreateCharacter(outcome.Player);
        // The player record is updated only when a survivor came back or was created. After a
        // death the player stays without one until a NewSurvivorRequest arrives.
        if (existing is { } fresh)
            _world.Players.Set(player with { Character = fresh.Id });

        // The welcome carries what the client needs to rebuild the same world and keep time with
        // it: seed, generation version, tick rate and current tick.
        link.Connection.Send(new Welcome(outcome.Player, _world.Seed,
            _world.Generated.Context.Version.Value, TicksPerSecond, _world.Clock.Tick));

        // Everyone, with who it belongs to — sent to the one who asked, not
        // broadcast, because those that joined earlier already know them.
        foreach (var character in AllCharacters())
            link.Connection.Send(new CharacterAppeared(
                character.Id, character.Owner, character.Appearance, RoleOf(character.Id),
                character.Definition));

        // Other clients learn only of the newcomer's survivor. A player who joins without one is
        // announced to nobody.
        if (existing is { } detail)
            Broadcast(new CharacterAppeared(detail.Id, detail.Owner, detail.Appearance,
                RoleOf(detail.Id), detail.Definition), except: link);

        // The character field is logged as 0 when the player came back without a survivor.
        _log?.Info("Player joined",
            new LogField("player", outcome.Player.Value),
            new LogField("name", player.DisplayName),
            new LogField("returning", outcome.Returning),
            new LogField("character", existing?.Id.Value ?? 0),
            new LogField("players", _world.Players.Count));
    }

    /// <summary>The newest death recorded for this player, from the world's own
    /// death records rather than a survivor that still exists — that one is the
    /// very thing that died.</summary>
    DeathRecord? LastDeathOf(PlayerId player)
    {
        // The list is walked from its end, so the record nearest the end for this player is
        // returned. The cost grows with the total number of deaths.
        for (int i = _world.DeathRecords.Count - 1; i >= 0; i--)
        {
            if (_world.DeathRecords[i].Player == player)
                return _world.DeathRecords[i];
        }
        return null;
    }

    /// <summary>
    /// A new survivor: full health, full stamina, an empty inventory, in the
    /// settlement.  Two players never share a body, so each new one gets its own.
    /// </summary>
    CharacterState CreateCharacter(PlayerId owner)
    {
        var definitions = _world.Definitions;
        var id = _world.Characters.AllocateId();
        // The spawn point is chosen with the survivor's collision radius, and the height is read
        // from the terrain at the chosen x and z.
        var (x, z) = SpawnPlacement.Choose(_world, definitions.Survivor.CollisionRadius);
        // The appearance is generated from the world seed and the new character id.
        var state = new CharacterState(
            id,
            owner,
            AppearanceGenerator.Generate(_world.Seed, id, definitions.Appearance),
            WorldPosition.FromWorldMetres(x, _world.Terrain.HeightAt(x, z), z),
            PlanarVector.Zero,
            SpawnFacing,
            (float)definitions.Survivor.Stamina.Max,
            false,
            0f,
            MovementState.Idle,
            CharacterControl.None,
            default(ActionState),
            false,
            false,
            CharacterDefinitionId.Survivor,
            default(CombatState),
            default(TraversalState));
        _world.Characters.Add(state);

        // The body starts unhurt, against the survivor's body plan and health.
        _world.Bodies.Set(id, InjuryRules.Unhurt(
            definitions.BodyPlanOf(definitions.Survivor), definitions.Survivor.Health));
        // These four events make SendEvents send the owner their body, inventory, knowledge and
        // full map in this tick. CharactersAppeared is not raised here, so each caller announces
        // the survivor in its own way.
        _world.Events.BodiesChanged.Add(id);

        _world.Inventories.Set(id, InventoryRules.Empty(definitions.Survivor.Carry));
        _world.Events.InventoriesChanged.Add(id);
        _world.Events.KnowledgeChanged.Add(id);
        _world.Events.MapsToSend.Add(id);
        return state;
    }

    /// <summary>
    /// A player without a survivor asks for a new one.  A player who still has
    /// one is ignored: no request makes a second survivor.
    /// </summary>
    void HandleNewSurvivor(ClientLink link)
    {
        if (link.Player.IsNone || !_world.Players.TryGet(link.Player, out var player))
            return;

        // A player who still has a survivor is ignored without a reply, so repeated requests
        // cannot create extra bodies.
        if (player.Character.HasValue)
            return;

        var fresh = CreateCharacter(link.Player);
        _world.Players.Set(player with { Character = fresh.Id });
        // Announced through the events rather than sent directly, so SendEvents broadcasts it to
        // every joined client, including the one that asked.
        _world.Events.CharactersAppeared.Add(fresh.Id);
        _log?.Info("New survivor",
            new LogField("player", link.Player.Value),
            new LogField("character", fresh.Id.Value));
    }

    /// <summary>
    /// Applies what a debug menu asked for: resetting the wolves, or acting on the
    /// survivor this player controls — killing it, healing it, or moving it to the
    /// ruin or the wolves.
    /// </summary>
    void HandleDebugCommand(ClientLink link, DebugCommand command)
    {
        // The reset needs no survivor to act on, so it is decided before one is
        // looked for: a spectating client, or a player who died, can still ask.
        if (command == DebugCommand.ResetPack)
        {
            ResetPack();
            return;
        }

        // Without a controlled survivor the command is dropped without a reply.
        if (!_world.TryGetControlledCharacter(link.Player, out var character))
            return;

        var definition = _world.Definitions.CharacterOf(character);
        switch (command)
        {
            case DebugCommand.KillSelf:
                // Recorded with the debug cause and with no killer.
                DeathSystem.Kill(_world, character, DeathCause.Debug, killer: null);
                break;

            case DebugCommand.Heal:
                // A full heal sets an unhurt body, full stamina and no exhaustion. Every other
                // field of the character is left as it was.
                _world.Bodies.Set(character.Id, InjuryRules.Unhurt(
                    _world.Definitions.BodyPlanOf(definition), definition.Health));
                _world.Events.BodiesChanged.Add(character.Id);
                _world.Characters.Set(character with
                {
                    Stamina = (float)definition.Stamina.Max,
                    Exhausted = false,
                });
                break;

            case DebugCommand.GoToRuin:
                // The doorway, not the chest: a click that put someone inside a wall
                // would be a worse coordinate than the one it replaced.
                var door = _world.Generated.Ruin.ChestFront;
                // Unlike a map teleport, this move is not checked against TeleportRules and does
                // not wait for ground to load.
                Teleport(character, door.X, door.Z);
                break;

            case DebugCommand.GoToWolves:
                // To the edge of the wolves' territory, on the side facing the
                // spawn.
                var territory = _world.Generated.Plan.GetSite(SiteKind.WolfTerritory);
                double fromCentreX = _world.Generated.Plan.Spawn.X - territory.Centre.X;
                double fromCentreZ = _world.Generated.Plan.Spawn.Z - territory.Centre.Z;
                // The direction is a unit vector from the territory's centre towards the spawn,
                // scaled to the radius. With centre (0, 0), radius 50 and spawn (300, 400), the
                // length is 500 and the target is (30, 40). The floor on the length avoids
                // dividing by zero when the spawn is the centre, and the target is then the centre
                // itself.
                double length = Math.Max(Math.Sqrt(fromCentreX * fromCentreX + fromCentreZ * fromCentreZ), 1e-6);
                Teleport(character,
                    territory.Centre.X + fromCentreX / length * territory.Radius,
                    territory.Centre.Z + fromCentreZ / length * territory.Radius);
                break;
        }
    }

    /// <summary>
    /// Moves the survivor to where the map was clicked — but only once the server
    /// itself has the ground to stand on there.  The ground around the target is
    /// requested now and held until the teleport completes.
    /// </summary>
    void HandleDebugTeleport(ClientLink link, DebugTeleportRequest request)
    {
        if (link.Player.IsNone)
            return;

        // Non-finite coordinates are answered as NotAPlace at the region's origin. This check
        // comes before the debug gate, so it applies even when debug commands are off.
        if (!double.IsFinite(request.X) || !double.IsFinite(request.Z))
        {
            link.Connection.Send(new DebugTeleportResult(
                TeleportRefusal.NotAPlace,
                WorldPosition.Create(request.Region, 0f, 0f, 0f)));
            return;
        }

        // The target's height is 0 for now. The ground height is filled in when the teleport
        // completes.
        var target = WorldPosition.FromOffset(request.Region, request.X, 0d, request.Z);
        if (!_allowDebugCommands)
        {
            _log?.Warning("Debug teleport refused; debug commands are off",
                new LogField("player", link.Player.Value));
            link.Connection.Send(new DebugTeleportResult(
                TeleportRefusal.DebugCommandsOff, target));
            return;
        }

        var centre = target.Region;
        // The target region and its eight neighbours are requested, the same 3×3 block that
        // GroundReady waits on.
        for (long dz = -TeleportReadyRadius; dz <= TeleportReadyRadius; dz++)
        for (long dx = -TeleportReadyRadius; dx <= TeleportReadyRadius; dx++)
            _world.Regions.Request(new RegionCoord(centre.X + dx, centre.Z + dz), 0);

        // A link has at most one pending teleport, so a new click replaces an earlier one that has
        // not finished.
        _pendingTeleports.RemoveAll(pending => ReferenceEquals(pending.Link, link));
        _pendingTeleports.Add(new PendingTeleport(link, target));
        PinTeleportGround();
    }

    /// <summary>Holds the ground around every pending teleport, the target region
    /// and its eight neighbours, against shedding until the teleport is done.</summary>
    void PinTeleportGround()
    {
        var pinned = _world.Streaming.Pinned;
        // The pinned set is rebuilt from scratch each time, so pins for finished or replaced
        // teleports disappear. It has to be rebuilt after every change to the pending list.
        pinned.Clear();
        foreach (var (_, target) in _pendingTeleports)
        {
            var centre = target.Region;
            for (long dz = -TeleportReadyRadius; dz <= TeleportReadyRadius; dz++)
            for (long dx = -TeleportReadyRadius; dx <= TeleportReadyRadius; dx++)
                pinned.Add(new RegionCoord(centre.X + dx, centre.Z + dz));
        }
    }

    /// <summary>
    /// Completes a pending teleport once the nine regions around its target are
    /// ready, or drops it when its link is gone.  The target is checked against the
    /// rules first, and a refusal is sent back instead of a move.  Runs every tick,
    /// because the ground loads over several; cheap while nothing is pending.
    /// </summary>
    void CompleteTeleports()
    {
        // Returning early leaves the pins untouched. They were already emptied when the last
        // pending teleport was removed.
        if (_pendingTeleports.Count == 0) return;

        for (int i = 0; i < _pendingTeleports.Count; i++)
        {
            var (link, target) = _pendingTeleports[i];
            if (link.Removed || GroundReady(target.Region))
            {
                // RemoveAt with i-- keeps the index on the entry that moves into the freed slot,
                // so no entry is skipped.
                _pendingTeleports.RemoveAt(i--);
                if (link.Removed) continue;

                // The survivor is looked up at completion, not at request, so a player whose
                // survivor died while the ground loaded gets NoSurvivor.
                if (!_world.TryGetControlledCharacter(link.Player, out var character))
                {
                    link.Connection.Send(
                        new DebugTeleportResult(TeleportRefusal.NoSurvivor, target));
                    continue;
                }

                var definition = _world.Definitions.CharacterOf(character);
                // The check uses the target region's own terrain frame and local coordinates, so
                // slope and collision are tested against the ground that was loaded for it.
                var frame = _world.Terrain.FrameAt(target.Region);
                var refusal = TeleportRules.Check(frame, target.LocalX, target.LocalZ,
                    definition.CollisionRadius, definition.MaxWalkSlope);
                if (refusal != TeleportRefusal.None)
                {
                    link.Connection.Send(new DebugTeleportResult(refusal, target));
                    continue;
                }

                // The returned position carries the real ground height and replaces the height-0
                // target in the result sent back.
                target = Teleport(character, frame, target.LocalX, target.LocalZ);
                _log?.Info("Debug teleport",
                    new LogField("player", link.Player.Value),
                    new LogField("region", target.Region.ToString()));
                link.Connection.Send(new DebugTeleportResult(refusal, target));
            }
        }
        PinTeleportGround();
    }

    bool GroundReady(RegionCoord centre)
    {
        // A store with no workers never loads anything, so there is nothing to
        // wait for.
        if (_world.Regions.WorkerCount == 0) return true;
        // Readiness means all nine regions of the 3×3 block around the target. One missing region
        // keeps the teleport waiting another tick.
        for (long dz = -TeleportReadyRadius; dz <= TeleportReadyRadius; dz++)
        for (long dx = -TeleportReadyRadius; dx <= TeleportReadyRadius; dx++)
            if (!_world.Regions.IsReady(new RegionCoord(centre.X + dx, centre.Z + dz)))
                return false;
        return true;
    }

    /// <summary>Moves a character to a point within a given frame without checking
    /// anything, at the ground's height there and at rest.</summary>
    WorldPosition Teleport(CharacterState character, IMovementTerrain frame,
        double x, double z)
    {
        // Velocity is zeroed so no momentum is carried to the new spot. Facing, stamina and every
        // other field stay as they were.
        var position = WorldPosition.FromOffset(frame.Origin, x,
            frame.HeightAt(x, z), z);
        _world.Characters.Set(character with { Position = position, Velocity = PlanarVector.Zero });
        return position;
    }

    void Teleport(CharacterState character, double x, double z)
    {
        // The world's terrain is used as the frame, with the coordinates passed straight through.
        Teleport(character, _world.Terrain, x, z);
    }

    /// <summary>
    /// Removes every wolf and every wolf's corpse, and spawns the pack fresh.  A
    /// survivor's own corpse is not the pack's to touch and is left alone by what it
    /// is, not where it lies.
    /// </summary>
    void ResetPack()
    {
        // Copies are walked because each removal changes the collection being iterated.
        foreach (var wolf in new List<WolfState>(_world.Creatures.All))
        {
            // Each wolf is removed from the creature, body and character stores, and clients are
            // told through CharactersRemoved.
            _world.Creatures.Remove(wolf.Character);
            _world.Bodies.Remove(wolf.Character);
            _world.Characters.Remove(wolf.Character);
            _world.DormantCharacters.Remove(wolf.Character);
            _world.Events.CharactersRemoved.Add(wolf.Character);
        }

        foreach (var corpse in new List<CorpseState>(_world.Corpses.All))
        {
            // Corpses are matched by the pack's character definition, so any other corpse, a
            // survivor's included, stays where it is.
            if (corpse.Definition != _world.Definitions.WolfPack.Character) continue;

            _world.Corpses.Remove(corpse.Character);
            // The corpse's loot record goes with it, keyed by the same character id value used to
            // address the corpse as a container.
            _world.LootStates.RemoveLootable(new LootableId(LootableKind.Corpse, corpse.Character.Value));
            _world.Events.CorpsesRemoved.Add(corpse.Character);
        }

        WolfSpawning.CreatePack(_world);

        // A player's client only keeps a wolf it was told about, so the fresh ones are
        // told about or they stand on the map invisible to the player who asked.
        foreach (var wolf in _world.Creatures.All)
            _world.Events.CharactersAppeared.Add(wolf.Character);

        _log?.Info("Wolf pack reset", new LogField("wolves", _world.Creatures.Count));
    }

    void HandleIntent(ClientLink link, MoveIntent intent)
    {
        var player = link.Player;
        // A sequence equal to the last accepted one is also ignored, so a resent intent changes
        // nothing.
        if (player.IsNone || !_world.Players.TryGet(link.Player, out var state))
            return;

        // Intents can arrive out of order, so an older one must not overwrite a newer one.
        if (intent.Sequence <= state.LastIntentSequence)
            return;

        // Clamped to what the rules allow, so a bad intent cannot move, turn or
        // work the character faster than the game allows.
        _world.Players.Set(state with
        {
            Control = IntentRules.Sanitise(intent),
            LastIntentSequence = intent.Sequence,
        });
    }

    void Disconnect(ClientLink link, string reason)
    {
        // The link is marked removed first, so the inbound loop stops reading it and every send
        // skips it. The link leaves the list only after the inbound pass.
        link.Removed = true;
        link.Connection.Close();

        if (link.Player.IsNone)
            return;

        // Only a survivor found among the simulated characters is sent away or removed. A player
        // with no survivor just leaves.
        if (_world.Players.TryGet(link.Player, out var player)
            && player.Character is { } id
            && _world.Characters.TryGet(id, out var character))
        {
            // A player with a profile keeps their survivor for when they come
            // back; a guest's survivor drops what it carried and goes.
            if (_world.Players.HasProfile(link.Player))
                CharacterAbsence.SendAway(_world, link.Player, character);
            else
            {
                // A guest's survivor drops its inventory on the ground, and then its knowledge,
                // map, body and character are removed.
                GroundItemSpawning.DropInventory(_world, character);
                _world.Knowledge.Remove(id);
                _world.ExploredMaps.Remove(id);
                _world.Bodies.Remove(id);
                _world.Characters.Remove(id);
            }
            // Every other client removes this survivor the tick it stops being
            // there.
            Broadcast(new CharacterRemoved(id), except: link);
        }

        // Anything asked of it has nobody left to serve.
        _world.TradeSessions.Remove(link.Player);
        _world.OpenContainers.Remove(link.Player);

        // The player leaves only after everything keyed by their id has been handled, and the
        // count in the log is read after leaving.
        _world.Players.Leave(link.Player);
        _log?.Info("Player left", new LogField("player", link.Player.Value),
            new LogField("reason", reason), new LogField("players", _world.Players.Count));
    }

    // ---- outbound ----

    void SendEvents()
    {
        var events = _world.Events;

        // No player is named: every client keeps what it knows about the world around
        // it, and none of them is supposed to know what someone else owns.
        foreach (var character in events.CharactersRemoved)
            Broadcast(new CharacterRemoved(character), except: null);

        // Removed corpses are broadcast to every joined client, wherever the corpse lay.
        foreach (var character in events.CorpsesRemoved)
            Broadcast(new CorpseRemoved(character), except: null);

        // Where it was seen — not a broadcast, because what this says only exists
        // where it happened.
        foreach (var corpse in events.CorpsesAppeared)
            SendWhereSeen(corpse.Position.Region, new CorpseAppeared(corpse));

        // An appearance is announced only if the character still exists, simulated or dormant,
        // when events are sent.
        foreach (var character in events.CharactersAppeared)
            if (_world.Characters.TryGet(character, out var spawned)
                || _world.DormantCharacters.TryGet(character, out spawned))
                Broadcast(new CharacterAppeared(spawned.Id, spawned.Owner, spawned.Appearance,
                    RoleOf(spawned.Id), spawned.Definition), except: null);

        // Blows: to each player near one, never everyone.
        if (events.Blows.Count > 0)
            SendBlows(events.Blows);

        // Each batch below is cut to the regions in that player's view, with at most one message
        // per kind. A player with no view yet gets none of these.
        foreach (var link in _links)
        {
            if (link.Removed || link.Player.IsNone
                || !_world.Streaming.Views.TryGetValue(link.Player, out var view)) continue;

            SendSeen(link, view, events.TreeChanges, change => change.Tree.Region,
                changes => new TreesChanged(changes));
            SendSeen(link, view, events.GroundItemsChanged, item => item.Position.Region,
                items => new GroundItemsChanged(items));
            SendSeen(link, view, events.GroundItemsRemoved, item => item.Position.Region,
                items => new GroundItemsRemoved(items.Select(item => item.Id).ToImmutableArray()));
            SendSeen(link, view, events.PickupsTaken, pickup => pickup.Region,
                pickups => new PickupsTaken(pickups));
        }

        // Carried state is private: only the character's owner learns of it.  Weight
        // rides alongside the inventory so the client can show it without knowing
        // the definitions.
        var carry = _world.Definitions.Survivor.Carry;
        foreach (var character in events.InventoriesChanged)
        {
            // A character without an owner, or without an inventory, sends nothing.
            if (!_world.Characters.TryGet(character, out var state) || state.Owner.IsNone ||
                !_world.Inventories.TryGet(character, out var inventory)) continue;

            SendTo(state.Owner, new InventoryUpdated(
                character, inventory.Slots, inventory.HotbarSlots, inventory.SelectedSlot,
                inventory.Weight, carry.Threshold, carry.Limit, inventory.OffHandSlot));
        }

        foreach (var character in events.KnowledgeChanged)
        {
            if (_world.Characters.TryGet(character, out var state) && !state.Owner.IsNone)
                SendTo(state.Owner, new KnowledgeUpdated(character,
                    [.. _world.Knowledge.EntriesOf(character)]));
        }

        // A full map is the character's whole explored set, read at send time and sorted.
        foreach (var character in events.MapsToSend)
        {
            if (!_world.Characters.TryGet(character, out var state) || state.Owner.IsNone) continue;

            SendTo(state.Owner, new MapRevealed(character,
                [.. _world.ExploredMaps.Of(character).Sorted()], Complete: true));
        }

        // Only the regions explored since the full map was sent.
        foreach (var (character, list) in events.MapReveals)
        {
            // A character that gets its full map in this tick skips the partial reveal, since the
            // full map is read after this tick's exploration.
            if (list.Count == 0 || events.MapsToSend.Contains(character)
                || !_world.Characters.TryGet(character, out var state)
                || state.Owner.IsNone) continue;

            // The event list is sorted in place, by region, so the reveal arrives in a stable
            // order.
            list.Sort((a, b) => a.Region.CompareTo(b.Region));
            SendTo(state.Owner, new MapRevealed(character, [.. list], Complete: false));
        }

        // A survivor's wounds are private, like everything else a survivor carries —
        // only their own player is told what their body now costs.
        foreach (var character in events.BodiesChanged)
        {
            if (!_world.Characters.TryGet(character, out var state) || state.Owner.IsNone
                || !_world.Bodies.TryGet(character, out var body)) continue;

            var definition = _world.Definitions.CharacterOf(state);
            SendTo(state.Owner, new BodyUpdated(character,
                BodySystem.Readout(body, _world.Definitions.BodyPlanOf(definition),
                    _world.Definitions.Injuries)));
        }

        // Messages meant for one player alone.
        foreach (var (target, message) in events.PlayerMessages)
        {
            SendTo(target, message);
        }
    }

    void SendBlows(List<Blow> blows)
    {
        foreach (var link in _links)
        {
            if (link.Removed) continue;
            if (link.Player.IsNone) continue;

            // A player with no controlled survivor gets every blow, and so does a blow whose
            // target is no longer a character. All other blows are filtered by distance.
            bool found = _world.TryGetControlledCharacter(link.Player, out var controlled);

            var near = ImmutableArray.CreateBuilder<Blow>();
            foreach (var blow in blows)
            {
                // A blow is skipped when its target is more than BlowAudienceRadius away
                // horizontally. A target 70 away is skipped, and one 50 away is sent.
                if (found && _world.Characters.TryGet(blow.Target, out var struck)
                    && WorldPosition.HorizontalDistance(controlled.Position, struck.Position)
                    > BlowAudienceRadius)
                    continue;
                near.Add(blow);
            }
            if (near.Count > 0)
                link.Connection.Send(new BlowsSeen(near.ToImmutable()));
        }
    }

    void SendTo(PlayerId player, ServerMessage message)
    {
        // Every live link joined as that player receives the message. With no such link it is
        // dropped.
        foreach (var link in _links)
        {
            if (!link.Removed && link.Player == player)
                link.Connection.Send(message);
        }
    }

    /// <summary>Who a character is, for the client: its role when it is a
    /// villager, empty when it is not one.</summary>
    string RoleOf(CharacterId character)
    {
        return _world.Npcs.TryGetByCharacter(character, out var npc)
            ? npc.Id.Role
            : string.Empty;
    }

    /// <summary>Every character that exists, simulated or dormant: what a player
    /// joining learns, rather than only what they can already see.  Sorted by id,
    /// so it is handed over in order.</summary>
    List<CharacterState> AllCharacters()
    {
        // The list is sized for both stores up front, so adding them does not grow it.
        var result = new List<CharacterState>(_world.Characters.Count
                                              + _world.DormantCharacters.Count);
        result.AddRange(_world.Characters.All);
        result.AddRange(_world.DormantCharacters.All);
        // Simulated and dormant characters are merged and then sorted by id, so the order does not
        // depend on which store a character is in.
        result.Sort((a, b) => a.Id.CompareTo(b.Id));
        return result;
    }

    /// <summary>A happening that belongs to one region, to those who can see it and
    /// to nobody else.</summary>
    void SendWhereSeen(RegionCoord region, ServerMessage message)
    {
        foreach (var link in _links)
        {
            // Only live, joined links with a view that includes the region receive the message.
            if (link.Removed || link.Player.IsNone
                || !_world.Streaming.Views.TryGetValue(link.Player, out var view)
                || !view.Sees(region)) continue;
            link.Connection.Send(message);
        }
    }

    /// <summary>Sends a link only what its view holds out of a batch of entries —
    /// one message, and none at all where nothing is visible.</summary>
    static void SendSeen<T>(ClientLink link, PlayerView view, List<T> entries,
        Func<T, RegionCoord> regionOf,
        Func<ImmutableArray<T>, ServerMessage> message)
    {
        // An empty batch returns before a builder is made.
        if (entries.Count == 0) return;

        var visible = ImmutableArray.CreateBuilder<T>();
        foreach (var entry in entries)
            if (view.Sees(regionOf(entry))) visible.Add(entry);
        if (visible.Count > 0) link.Connection.Send(message(visible.ToImmutable()));
    }

    /// <summary>
    /// Tells each player whose view changed what happened to their regions: those
    /// that left the view, and those that entered it in full.  An entering region
    /// carries its tree changes, its taken pickups, its loose items and its
    /// corpses, so the client starts from a settled picture rather than a bare
    /// plane.  Whoever is there follows on the ordinary snapshots.
    /// </summary>
    void SendRegionChanges()
    {
        foreach (var link in _links)
        {
            if (link.Removed || link.Player.IsNone ||
                !_world.Streaming.Views.TryGetValue(link.Player, out var view)) continue;

            // All the regions that left the view go in one message. Each region that entered gets
            // its own message, filled from the stored tree changes, taken pickups, ground items
            // and corpses.
            if (view.Left.Count > 0)
                link.Connection.Send(new RegionsLeft([.. view.Left]));

            foreach (var region in view.Entered)
            {
                link.Connection.Send(new RegionEntered(
                    region,
                    [.. _world.TreeChanges.InRegion(region)],
                    [.. _world.TakenPickups.InRegion(region)],
                    [.. _world.GroundItems.InRegion(region)],
                    [.. _world.Corpses.InRegion(region)]));
            }
        }
    }

    /// <summary>The picture of what one character is doing "now".  Built once per
    /// tick and sent to every client that can see it, rather than recomputed per
    /// recipient — the same numbers, guaranteed.</summary>
    CharacterSnapshot SnapshotOf(CharacterState character)
    {
        bool hasInventory = _world.Inventories.TryGet(character.Id, out var inventory);
        bool climbing = character.Traversal.Kind == TraversalKind.Climb;
        // The main hand reads as empty while climbing.
        var held = hasInventory && !climbing
            ? inventory.Held.Definition
            : ItemDefinitionId.None;
        // The main hand is empty while climbing; the off hand shows what it holds
        // either way.
        var offHand = hasInventory
            ? inventory.OffHand.Definition
            : ItemDefinitionId.None;
        bool bleeding = false;
        var condition = CharacterCondition.Unhurt;
        // A character without a body record reads as not bleeding and Unhurt.
        if (_world.Bodies.TryGet(character.Id, out var body))
        {
            bleeding = body.IsBleeding;
            condition = InjuryRules.ConditionOf(body, _world.Definitions.CharacterOf(character).Health, _world.Definitions.Injuries);
        }

        return new CharacterSnapshot(
            character.Id,
            character.Owner,
            character.Position,
            character.Velocity,
            character.Facing,
            character.Stamina,
            character.Movement,
            held,
            character.Action.Definition,
            character.Action.ElapsedTicks,
            character.Aiming,
            character.Indoors,
            character.Combat.IsGuarding,
            character.Combat.IsCharging,
            character.Combat.FlinchTicks > 0,
            character.Combat.IsStaggered,
            bleeding,
            condition,
            offHand,
            _world.Creatures.TryGet(character.Id, out var wolf) ? wolf.Phase : WolfPhase.None,
            character.Traversal.Kind,
            (float)character.Traversal.Progress,
            character.Traversal.Material);
    }

    void SendSnapshots()
    {
        // The cache is keyed by character id and lasts for this call only, so each character's
        // snapshot is built once however many clients see it.
        var snapshots = new Dictionary<CharacterId, CharacterSnapshot>();
        foreach (var link in _links)
        {
            // A link without a joined player record gets no snapshot.
            if (link.Removed || !_world.Players.TryGet(link.Player, out var player))
                continue;

            // The view stays null when the player has none yet. Every simulated character is then
            // sent, and no dormant ones.
            _world.Streaming.Views.TryGetValue(link.Player, out var view);

            // Every character in a region this client sees, and every one while
            // it has no view yet; dormant ones in its view are read rather than
            // simulated.
            var characters = new List<CharacterState>();
            foreach (var character in _world.Characters.All)
            {
                if (view is not null && !view.Sees(character.Position.Region)) continue;
                characters.Add(character);
            }

            if (view is not null && _world.DormantCharacters.Count > 0)
            {
                foreach (var region in view.Regions)
                    characters.AddRange(_world.DormantCharacters.InRegion(region));
                // Dormant characters are appended after the simulated ones, so the combined list
                // is sorted by id again.
                characters.Sort((a, b) => a.Id.CompareTo(b.Id));
            }

            // One snapshot per character per tick, shared by every client that
            // sees it.
            var entries = ImmutableArray.CreateBuilder<CharacterSnapshot>(characters.Count);
            foreach (var character in characters)
            {
                if (!snapshots.TryGetValue(character.Id, out var snapshot))
                {
                    snapshot = SnapshotOf(character);
                    snapshots[character.Id] = snapshot;
                }
                entries.Add(snapshot);
            }

            // Each player's last accepted intent sequence is sent back to that player in every
            // snapshot.
            link.Connection.Send(new WorldSnapshot(
                _world.Clock.Tick,
                _world.Clock.InGameSeconds,
                player.LastIntentSequence,
                entries.MoveToImmutable()));
        }
    }

    void Broadcast(ServerMessage message, ClientLink? except)
    {
        foreach (var link in _links)
        {
            // Only live, joined links receive the message. The except link is excluded by
            // reference, and a null except excludes nobody.
            if (ReferenceEquals(link, except) || link.Removed)
                continue;

            if (!link.Player.IsNone)
                link.Connection.Send(message);
        }
    }

    // ---- timing ----

    // Each part keeps a running total, an average that leans on recent ticks, and
    // its peak within the current console window.
    void RecordPart(int part, double milliseconds)
    {
        // The total keeps growing for the life of the server.
        _partTotalMs[part] += milliseconds;
        // This is an exponential average with weight 0.1, so each sample moves it a tenth of the
        // way. An average of 2.0 and a sample of 5.0 give 2.3. The first sample, taken before any
        // tick is counted, seeds the average.
        _partAverageMs[part] = SimulatedTicks == 0 ? milliseconds
            : _partAverageMs[part] + AverageWeight * (milliseconds - _partAverageMs[part]);
        // The window peak is published into the visible peaks by RecordTickTime when the window
        // closes.
        if (milliseconds > _partWindowPeakMs[part])
            _partWindowPeakMs[part] = milliseconds;
    }

    void RecordTickTime(double milliseconds)
    {
        _lastTickMs = milliseconds;
        // The average is seeded from this server's first simulated tick, so a loaded world's
        // starts from its own first tick too, then smoothed like the part averages.
        _averageTickMs = SimulatedTicks <= 1
            ? milliseconds
            : _averageTickMs + AverageWeight * (milliseconds - _averageTickMs);
        // The peak is tracked over a window of 30 recorded tick times, about one second at 30
        // ticks per second. When the window closes the peak is published and the window starts
        // again from zero.
        if (milliseconds > _windowPeakMs) _windowPeakMs = milliseconds;

        // The console reports the peak since it last printed.
        if (++_windowTicks >= TicksPerConsoleLine)
        {
            _peakTickMs = _windowPeakMs;
            _windowPeakMs = 0;
            _windowTicks = 0;

            // The same window, per part: what the console prints next to the tick time.
            Array.Copy(_partWindowPeakMs, _partPeakMs, _partPeakMs.Length);
            // The per-part peaks are published at the same moment, so DescribeTickParts and the
            // tick peak describe the same window.
            Array.Clear(_partWindowPeakMs);
        }
    }

    /// <summary>Which way a new survivor faces when it appears.</summary>
    static readonly PlanarVector SpawnFacing = new(0f, 1f);

    /// <summary>Whether the host has paused the world.</summary>
    public bool IsPaused { get; private set; }


    /// <summary>A teleport asked for on the map, waiting for the ground around its
    /// target to be ready.</summary>
    readonly record struct PendingTeleport(ClientLink Link, WorldPosition Target);

    /// <summary>A connection and the player it has joined as, if any.</summary>
    sealed class ClientLink(IServerConnection connection)
    {
        public IServerConnection Connection { get; } = connection;
        public PlayerId Player { get; set; }
        /// <summary>
        /// This is set by Disconnect or by a refused join. Removed links are pruned after the
        /// inbound pass.
        /// </summary>
        public bool Removed { get; set; }
        /// <summary>
        /// This is fixed when Accept creates the link.
        /// </summary>
        public bool IsHost { get; init; }
    }

    /// <summary>Ticks actually simulated; a paused tick does not count.</summary>
    public long SimulatedTicks { get; private set; }


    /// <summary>The seed the world was generated from.</summary>
    public ulong Seed => _world.Seed;

    /// <summary>The generation version every region of this world is made under.</summary>
    public GenerationVersion GenerationVersion => _world.Generated.Context.Version;

    public WorldClock Clock => _world.Clock;

    public int PlayerCount => _world.Players.Count;

    /// <summary>Deaths of survivors that belonged to a player.</summary>
    public int SurvivorDeaths
    {
        get
        {
            // Records with no player are not counted. A player who died several times counts once
            // for each death.
            int deaths = 0;
            foreach (var record in _world.DeathRecords)
                deaths += record.Player.IsNone ? 0 : 1;
            return deaths;
        }
    }

    /// <summary>
    /// Built fresh on each read, so it is a copy taken at that moment.
    /// </summary>
    public ServerDiagnostics Diagnostics => new ServerDiagnostics(
        _world.Clock.Tick,
        _lastTickMs,
        _averageTickMs,
        _peakTickMs,
        _droppedTicks,
        _links.Count,
        _world.Players.Count,
        _world.Characters.Count,
        IsPaused);

    readonly WorldState _world;
    /// <summary>
    /// The array order is the running order, and each system's index is also its timing slot.
    /// </summary>
    readonly ISimulationSystem[] _systems;
    readonly StructuredLogger? _log;
    readonly bool _allowDebugCommands;
    /// <summary>
    /// This holds every accepted connection, joined or not, until it is removed and pruned.
    /// </summary>
    readonly List<ClientLink> _links = new();
    /// <summary>
    /// This holds at most one entry per link. It is completed or dropped in CompleteTeleports and
    /// mirrored into the pinned regions.
    /// </summary>
    readonly List<PendingTeleport> _pendingTeleports = new();

    // Fixed before the first tick and never resized, so that timing the world does
    // not allocate per tick.  The two networking parts are last.
    readonly string[] _timingNames;
    /// <summary>
    /// These arrays are all the same length as the timing names, so one slot index means the same
    /// part in each.
    /// </summary>
    readonly double[] _partAverageMs;
    readonly double[] _partPeakMs;
    readonly double[] _partWindowPeakMs;
    readonly double[] _partTotalMs;

    /// <summary>
    /// These are the timing slots just past the systems. With the 17 systems listed in the
    /// constructor, "messages in" is slot 17 and "messages out" is slot 18.
    /// </summary>
    int MessagesInPart => _systems.Length;
    int MessagesOutPart => _systems.Length + 1;

    const int TicksPerSecond = SimulationRate.TicksPerSecond;
    /// <summary>
    /// The tick interval is a double for the accumulator arithmetic. The same step is a float as
    /// DeltaTime for the systems and the save manifest.
    /// </summary>
    const double TickInterval = 1d / TicksPerSecond;
    const float DeltaTime = 1f / TicksPerSecond;
    /// <summary>
    /// The cap lets one Advance call simulate at most about 0.167 s. Anything owed beyond that is
    /// dropped and counted.
    /// </summary>
    const int MaxTicksPerAdvance = SimulationRate.MaxCatchUpTicks;
    /// <summary>
    /// The length of a timing window, in recorded ticks.
    /// </summary>
    const int TicksPerConsoleLine = 30;
    const double AverageWeight = 0.1;
    /// <summary>
    /// This is measured with WorldPosition.HorizontalDistance between a player's survivor and the
    /// struck character.
    /// </summary>
    const double BlowAudienceRadius = 60d;
    /// <summary>
    /// Load accepts only a save with exactly this schema number. A higher number is refused as
    /// newer, and a lower one as a bad manifest.
    /// </summary>
    const int SaveSchemaVersion = 1;

    /// <summary>
    /// The unspent wall time in seconds. It stays below one tick interval after Advance, and is
    /// zeroed on pause changes and during paused ticks.
    /// </summary>
    double _accumulator;
    const int TeleportReadyRadius = 1;
    /// <summary>
    /// The duration of the last full tick, its smoothed average and the published window peak, all
    /// in milliseconds and reported through Diagnostics.
    /// </summary>
    double _lastTickMs;
    double _averageTickMs;
    double _peakTickMs;
    /// <summary>
    /// The peak and tick count of the window still open. The peak is copied into the published peak
    /// when the window closes.
    /// </summary>
    double _windowPeakMs;
    int _windowTicks;
    long _droppedTicks;

    /// <summary>Builds the world state over the generated tile, populates it when
    /// it is fresh, and fixes the running order of the systems and their timing
    /// names.</summary>
    internal WorldServer(WorldGenerator generated, RegionStore regions, SimulationDefinitions definitions,
        StructuredLogger? log = null, bool allowDebugCommands = false, bool populate = true)
    {
        ArgumentNullException.ThrowIfNull(definitions);

        // The world state is built over the given generator and region store, so the regions
        // prefetched by Start or Load are the ones it uses.
        _world = new WorldState(generated, regions, definitions);
        _log = log;
        _allowDebugCommands = allowDebugCommands;
        // Populate is false only when a save will supply the villagers and wolves.
        if (populate)
        {
            // A fresh world gets its people and its wolves, which a resumed one
            // already has and is not given a second copy of.
            NpcSpawning.CreateAll(_world);
            WolfSpawning.CreatePack(_world);
        }

        // Every system, in running order.
        _systems =
        [
            new ControlSystem(),
            // After intent is sanitised and before the inventory answers.
            new NpcSystem(),
            new InventorySystem(),
            new ContainerSystem(),
            new TradeSystem(),
            new CraftingSystem(),
            new ActionSystem(),
            new CombatSystem(),
            new ChoppingSystem(),
            // After the swing and before the dead are removed: a struck body's
            // wounds settle the tick they land.
            new BodySystem(),
            new DeathSystem(),
            new CreatureSystem(),
            new TraversalSystem(),
            new MovementSystem(),
            new ExplorationSystem(),
            new StaminaSystem(),
            new ClockSystem(),
        ];

        // The names come from each system's Name, in order, followed by the two message slots. All
        // four timing arrays are sized from this array and never resized.
        _timingNames = new string[_systems.Length + 2];
        for (int i = 0; i < _systems.Length; i++)
            _timingNames[i] = _systems[i].Name;
        _timingNames[MessagesInPart] = "messages in";
        _timingNames[MessagesOutPart] = "messages out";
        _partAverageMs = new double[_timingNames.Length];
        _partPeakMs = new double[_timingNames.Length];
        _partWindowPeakMs = new double[_timingNames.Length];
        _partTotalMs = new double[_timingNames.Length];
    }
}
