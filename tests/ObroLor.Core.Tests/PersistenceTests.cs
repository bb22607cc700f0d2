/*
 * Tests saving and loading a world end to end. SavedWorld is a class fixture built once. It plays
 * three joined players through some ticks on the fixture server, makes them all leave, captures a
 * WorldSave and records the state digest one tick later. PersistenceTests writes that save to
 * fresh temporary slot folders, reads it back, and damages its bytes or the content definitions to
 * check the refusal each damage draws. Patched and Crc rebuild the save's checksums after an edit
 * so that only the intended check fails, and the autosave schedule, the JSON dump and the data
 * folder move are tested alongside.
 */
using System.Buffers.Binary;
using ObroLor.Core.Characters;
using ObroLor.Core.Data;
using ObroLor.Core.Networking;
using ObroLor.Core.Persistence;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.Simulation.Definitions;

namespace ObroLor.Core.Tests;

/// <summary>One world started, played a little by a profiled player who then leaves, and saved.</summary>
public sealed class SavedWorld : WorldFixture
{
    /// <summary>
    /// A fixed profile, so that a rejoin after loading can be matched to the character saved for
    /// it.
    /// </summary>
    public static readonly ProfileId Profile = new(7, 11);
    public readonly WorldSave Save;
    public readonly CharacterId Survivor;
    /// <summary>
    /// The live server's digest one tick after the capture; a loaded server run for one tick must
    /// reach the same value.
    /// </summary>
    public readonly ulong DigestOneTickOn;

    public SavedWorld()
    {
        // Ann has a profile, Bo joins with the default profile and Cy with a second profile; each
        // connection is accepted as host before its join request is sent.
        var link = Join("Ann", Profile);
        var guest = Join("Bo", default);
        var victim = Join("Cy", new ProfileId(7, 12));
        Server.RunTick();
        link.Client.Send(new DebugGiveItemRequest("flint", 3, 4));
        link.Client.Send(new DebugGiveItemRequest("branch", 1, 2));
        link.Client.Send(new CombineIntent([0, 1]));
        guest.Client.Send(new DebugGiveItemRequest("branch", 2, 2));
        victim.Client.Send(new DebugCommandRequest(DebugCommand.KillSelf));
        link.Client.Send(new DebugCommandRequest(DebugCommand.GoToRuin));
        for (int i = 0; i < 5; i++) Server.RunTick();
        // The chest of seed 42's ruin, which Ann was sent to by the GoToRuin command five ticks
        // earlier.
        var chest = ContainerRef.Chest(Seed42.Value.Ruin.Chest.Id);
        link.Client.Send(new OpenContainerIntent(chest));
        Server.RunTick();
        link.Client.Send(new TakeFromContainerIntent(chest, -1));
        link.Client.Send(new MoveIntent(1, new PlanarVector(1, 0), Gait.Run, false, new PlanarVector(1, 0)));
        for (int i = 0; i < 60; i++) Server.RunTick();
        // Read before the leave requests. Joined drains every queued message, so it can only be
        // called once per connection.
        Survivor = Joined(link);
        link.Client.Send(new LeaveRequest());
        guest.Client.Send(new LeaveRequest());
        victim.Client.Send(new LeaveRequest());
        Server.RunTick();
        // Captured after the leave tick, so no player is connected in the save; the extra tick
        // after it sets DigestOneTickOn.
        Save = Server.CaptureSave(new SaveStamp("test", Digest, DateTimeOffset.UtcNow));
        Server.RunTick();
        DigestOneTickOn = Server.ComputeStateDigest();
    }

    InProcessConnection Join(string name, ProfileId profile)
    {
        var link = InProcessConnection.Create();
        Server.Accept(link.Server, host: true);
        link.Client.Send(new JoinRequest(name, profile));
        return link;
    }

    /// <summary>The character the Welcome'd player was shown as its own.</summary>
    public static CharacterId Joined(InProcessConnection link)
    {
        // Depends on the Welcome being read before the CharacterAppeared for the player's own
        // character; if several appearances match, the last one wins.
        PlayerId? player = null;
        CharacterId? mine = null;
        while (link.Client.TryReceive(out var message))
        {
            if (message is Welcome welcome) player = welcome.Player;
            if (message is CharacterAppeared appeared && appeared.Owner == player) mine = appeared.Character;
        }
        // Assert.NotNull fails the test when no appearance matched, and otherwise returns the
        // unwrapped id.
        return Assert.NotNull(mine);
    }
}

public sealed class PersistenceTests(SavedWorld world) : IClassFixture<SavedWorld>
{
    /// <summary>
    /// Each call gives a new folder under the temp directory whose last part is "world", so no two
    /// tests share a slot; the FolderMove test uses its parent as a scratch root.
    /// </summary>
    static string Folder() => Path.Combine(Path.GetTempPath(), "obrolor-persist-" + Guid.NewGuid().ToString("N"), "world");

    [Fact]
    public void SaveWritesAVerifiedSlotThatKeepsThePrevious()
    {
        // The counts stored with the save equal what the server describes for its tables, and the
        // played fixture must leave exactly one away character, ground item, corpse and loot
        // state.
        Assert.Equal(world.Server.DescribeSaveTables(), world.Save.Counts);
        Assert.Equal((1, 1, 1, 1), (world.Save.Counts.AwayCharacters, world.Save.Counts.GroundItems, world.Save.Counts.Corpses, world.Save.Counts.LootStates));
        var slot = new SaveSlot(Folder());
        Assert.True(slot.Write(world.Save).Succeeded);
        // Writing the same save a second time must succeed and keep the first copy, whose world
        // file is then found in PreviousDirectory.
        var second = slot.Write(world.Save);
        Assert.True(second.Succeeded, second.Message);
        Assert.Equal(world.Save.Counts, second.Counts);
        Assert.True(File.Exists(Path.Combine(slot.PreviousDirectory, SaveSlot.WorldFile)));
    }

    [Fact]
    public void LoadFallsBackToThePreviousSaveAndRestoresTheWorld()
    {
        var slot = new SaveSlot(Folder());
        slot.Write(world.Save);
        slot.Write(world.Save);
        // Overwrites the current world file with three bytes, so TryRead can only succeed by
        // falling back to the previous copy that the second write kept.
        File.WriteAllBytes(Path.Combine(slot.Directory, SaveSlot.WorldFile), [1, 2, 3]);
        Assert.True(slot.TryRead(out var read, out _, out var message), message);

        var result = WorldServer.Load(read!, world.Generation, world.Simulation, world.Digest);
        Assert.True(result.Loaded, result.Message);
        Assert.False(result.DataDigestChanged);
        Assert.Equal(world.Save.Manifest.Tick, result.Server!.Clock.Tick);
        // A save keeps no difference between live and dormant characters; the first tick sorts them again.
        result.Server.RunTick();
        // The fixture's server also ran one tick after capturing, so equal digests show that the
        // loaded world goes on exactly as the live one did.
        Assert.Equal(world.DigestOneTickOn, result.Server.ComputeStateDigest());

        var link = InProcessConnection.Create();
        result.Server.Accept(link.Server);
        // Rejoining with Ann's profile on the loaded server must hand back the character she had
        // before leaving.
        link.Client.Send(new JoinRequest("Ann", SavedWorld.Profile));
        result.Server.RunTick();
        Assert.Equal(world.Survivor, SavedWorld.Joined(link));
    }

    [Fact]
    public void RefusesSavesItCannotRead()
    {
        var save = world.Save;
        // Each damage is paired with the refusal it must draw. Byte 8 lies in the first 26 bytes,
        // which Patched reseals, so only the schema check can object. Byte 30 is the first byte of
        // the first section. Byte 36 is that section's first payload byte, and with reseal off
        // only its section checksum fails. The last two cases keep the bytes whole and falsify the
        // manifest's length or CRC.
        var cases = new (WorldSave Save, LoadRefusal Refusal)[]
        {
            (new WorldSave(save.Manifest with { SchemaVersion = 2 }, save.World.ToArray(), save.Counts, 0), LoadRefusal.NewerSchema),
            (Patched(save, bytes => bytes[8] = 0), LoadRefusal.OlderSchema),
            (Patched(save, bytes => bytes[30] = 2), LoadRefusal.Corrupt),
            (Patched(save, bytes => bytes[36] ^= 1, reseal: false), LoadRefusal.ChecksumMismatch),
            (new WorldSave(save.Manifest with { WorldBytes = save.World.Length + 1 }, save.World.ToArray(), save.Counts, 0), LoadRefusal.ChecksumMismatch),
            (new WorldSave(save.Manifest with { WorldCrc = save.Manifest.WorldCrc ^ 1 }, save.World.ToArray(), save.Counts, 0), LoadRefusal.ChecksumMismatch),
        };
        foreach (var (damaged, refusal) in cases)
        {
            var result = WorldServer.Load(damaged, world.Generation, world.Simulation, world.Digest);
            Assert.Equal(refusal, result.Refusal);
            Assert.False(result.Loaded);
        }
    }

    [Fact]
    public void RefusesContentThatNoLongerMatches()
    {
        // Loads the shipped data and, through EditedSource, inserts a head part at the start of
        // every "parts" array in the body plans, so the saved body plans no longer match the
        // definitions.
        var source = new DirectoryDataSource(Path.Combine(AppContext.BaseDirectory, "data"));
        var fourParts = SimulationDefinitions.Load(new EditedSource(source, "combat/body_plans.json",
            text => text.Replace("\"parts\": [", "\"parts\": [ { \"id\": \"head\", \"display_name\": \"Head\", \"role\": \"vital\", \"hit_weight\": 1, \"health_factor\": 0.5 },")), world.Generation);
        // Each renamed save spells one id differently, so the load fails on the unknown name
        // rather than on a checksum.
        var cases = new (WorldSave Save, SimulationDefinitions Simulation, LoadRefusal Refusal)[]
        {
            (Renamed(world.Save, "wolf", "wolx"), world.Simulation, LoadRefusal.UnknownCharacterKind),
            (Renamed(world.Save, "flint_hatchet", "flint_hatchex"), world.Simulation, LoadRefusal.UnknownKnowledge),
            (world.Save, fourParts, LoadRefusal.BodyPlanMismatch),
        };
        foreach (var (save, simulation, refusal) in cases)
            Assert.Equal(refusal, WorldServer.Load(save, world.Generation, simulation, world.Digest).Refusal);
    }

    [Fact]
    public void AutosaveFallsDueAfterItsIntervalAndAfterADeathButNotWhilePaused()
    {
        var schedule = new AutosaveSchedule(60, deathsAlreadySaved: 1);
        Assert.Null(schedule.Advance(59, paused: false, survivorDeaths: 1));
        Assert.Null(schedule.Advance(30, paused: true, survivorDeaths: 1));
        // Worked case: 59 unpaused seconds plus 0.5 make 59.5, still under the 60 s interval, but
        // the death count rising from 1 to 2 makes a save due, reported as "death". The 30 paused
        // seconds were not counted.
        Assert.Equal("death", schedule.Advance(0.5, paused: false, survivorDeaths: 2));
        // Another 0.5 s brings unpaused time to exactly 60, so the interval falls due. Reporting
        // the death did not reset the timer, and the same death count is not reported again.
        Assert.Equal("autosave", schedule.Advance(0.5, paused: false, survivorDeaths: 2));
        // Saved restarts the interval, so one more second is not yet due.
        schedule.Saved();
        Assert.Null(schedule.Advance(1, paused: false, survivorDeaths: 2));
    }

    [Fact]
    public void DumpRendersASavedWorldAsJson()
    {
        var slot = new SaveSlot(Folder());
        slot.Write(world.Save);
        using var dump = System.Text.Json.JsonDocument.Parse(SaveDump.ToJson(slot.Directory));
        Assert.Equal(world.Save.Manifest.Tick, dump.RootElement.GetProperty("manifest").GetProperty("tick").GetInt64());
        var away = dump.RootElement.GetProperty("world").GetProperty("away_characters").GetProperty("away");
        // The single away character's first known id in the dump must be flint_hatchet.
        Assert.Equal("flint_hatchet", away[0].GetProperty("knowledge")[0].GetProperty("id").GetString());
    }

    [Fact]
    public void FolderMoveCarriesOldDataOverLeavingWhatIsPresent()
    {
        // root is the parent of a fresh Folder() path, so old and new are sibling folders in an
        // unused temp directory.
        string root = Path.GetDirectoryName(Folder())!, old = Path.Combine(root, "old"), now = Path.Combine(root, "new");
        Directory.CreateDirectory(Path.Combine(old, "Game"));
        File.WriteAllText(Path.Combine(old, "Game", "save.txt"), "old save");
        // With no new folder present yet, the whole old root is renamed across.
        Assert.True(FolderMove.MoveRoot(old, now, ["Launcher", "Game"]).Renamed);
        Assert.Equal("old save", File.ReadAllText(Path.Combine(now, "Game", "save.txt")));

        // Old is rebuilt beside an existing new folder. Launcher is absent there and is moved,
        // while Game already exists, so it is reported as a conflict and the present save is kept
        // over the older one.
        Directory.CreateDirectory(Path.Combine(old, "Game"));
        Directory.CreateDirectory(Path.Combine(old, "Launcher"));
        File.WriteAllText(Path.Combine(old, "Game", "save.txt"), "older save");
        File.WriteAllText(Path.Combine(old, "Launcher", "prefs.json"), "{}");
        var moved = FolderMove.MoveRoot(old, now, ["Launcher", "Game"]);
        Assert.Equal(["Launcher"], moved.Moved);
        Assert.Equal(["Game"], moved.Conflicts);
        Assert.Equal("old save", File.ReadAllText(Path.Combine(now, "Game", "save.txt")));
        Assert.Equal("{}", File.ReadAllText(Path.Combine(now, "Launcher", "prefs.json")));
        // After the move, the old root counts as moved, and a later MoveOnce finds nothing to do.
        Assert.True(FolderMove.WasMoved(old));
        Assert.True(FolderMove.MoveOnce(old, now, ["Launcher", "Game"]).NothingToDo);
    }

    /// <summary>
    /// IndexOf finds only the first occurrence of the name's UTF-8 bytes. The replacement must have
    /// the same byte length, so no neighbouring byte or section length changes.
    /// </summary>
    static WorldSave Renamed(WorldSave save, string name, string sameLength) => Patched(save, bytes =>
        System.Text.Encoding.UTF8.GetBytes(sameLength).CopyTo(bytes, bytes.AsSpan().IndexOf(System.Text.Encoding.UTF8.GetBytes(name))));

    /// <summary>The save with its world bytes changed, then its header, section and manifest checksums made to match again.</summary>
    static WorldSave Patched(WorldSave save, Action<byte[]> change, bool reseal = true)
    {
        // Works on a copy, leaving the fixture's save untouched for the other tests.
        var bytes = save.World.ToArray();
        change(bytes);
        // The first 26 bytes are covered by the CRC stored right after them; this CRC is rewritten
        // even when reseal is false.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(26), Crc(bytes.AsSpan(0, 26)));
        // Each section starts with two bytes, then a 32-bit little-endian payload length at +2,
        // the payload at +6 and its CRC after it, so the next section begins 10 + length bytes on.
        // For example, a section at 30 with a 100-byte payload has its CRC at 136, and the next
        // section starts at 140.
        for (int at = 30, length; reseal && at < bytes.Length; at += 10 + length)
        {
            length = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at + 2));
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(at + 6 + length), Crc(bytes.AsSpan(at + 6, length)));
        }
        // The manifest's byte count and its CRC of the whole world data are set last, after every
        // inner checksum, because they cover those bytes too.
        return new WorldSave(save.Manifest with { WorldBytes = bytes.Length, WorldCrc = Crc(bytes) }, bytes, save.Counts, 0);
    }

    /// <summary>
    /// CRC-32 with the reflected polynomial 0xEDB88320, starting from all ones and inverted at the
    /// end, as in zip and PNG.
    /// </summary>
    static uint Crc(ReadOnlySpan<byte> data)
    {
        uint crc = uint.MaxValue;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return ~crc;
    }
}
