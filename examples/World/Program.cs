// The core library's example: the caller's part and no more. It loads the content data, starts a
// world from a seed, joins a player over an in-process connection, runs ticks, sends a few intents,
// prints what comes back and the diagnostics, then saves to a slot and loads the save back.
// Usage: [DATA] [SEED] [SAVE]; DATA defaults to 003_ObroLorCore/data, SAVE to a temporary folder.
using ObroLor.Core.Characters;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Logging;
using ObroLor.Core.Networking;
using ObroLor.Core.Persistence;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.Simulation.Definitions;

string dataFolder = args.Length > 0 ? args[0] : Path.Combine("003_ObroLorCore", "data");
ulong seed = args.Length > 1 ? ulong.Parse(args[1]) : 42;
string saveFolder = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "obrolor-world-example");

// The content, read through a source that fingerprints what it served.
var source = new DigestingDataSource(new DirectoryDataSource(dataFolder));
var generation = GenerationDefinitions.Load(source);
var simulation = SimulationDefinitions.Load(source, generation);
Console.WriteLine($"data {dataFolder} digest {source.Digest}");

// The library logs through whatever sink its caller hands in.
var log = new StructuredLogger(new ConsoleSink(), "world");
var server = WorldServer.Start(seed, generation, simulation, log, allowDebugCommands: true);

var link = InProcessConnection.Create();
server.Accept(link.Server, host: true);
link.Client.Send(new JoinRequest("Example", new ProfileId(1, 1)));
server.Advance(1d / SimulationRate.TicksPerSecond);
Print(link.Client);

// A few intents: run east, sprint north, stop; then ask for the wolves to be reset.
var east = new PlanarVector(1f, 0f);
var north = new PlanarVector(0f, 1f);
link.Client.Send(new MoveIntent(1, east, Gait.Run, false, east));
for (int i = 0; i < SimulationRate.TicksPerSecond; i++) server.Advance(1d / SimulationRate.TicksPerSecond);
link.Client.Send(new MoveIntent(2, north, Gait.Sprint, false, north));
for (int i = 0; i < SimulationRate.TicksPerSecond; i++) server.Advance(1d / SimulationRate.TicksPerSecond);
link.Client.Send(new MoveIntent(3, PlanarVector.Zero, Gait.Walk, false, north));
link.Client.Send(new DebugCommandRequest(DebugCommand.ResetPack));
server.Advance(1d / SimulationRate.TicksPerSecond);
Print(link.Client);
Console.WriteLine($"diagnostics {server.Diagnostics}");
foreach (var part in server.DescribeTickParts())
    Console.WriteLine($"  {part}");
Console.WriteLine($"streaming {server.DescribeStreaming()}");

// The player leaves (a profiled survivor waits for its return), then the world is saved to a slot,
// read back and loaded.
link.Client.Send(new LeaveRequest());
server.Advance(1d / SimulationRate.TicksPerSecond);
var slot = new SaveSlot(saveFolder);
var written = slot.Write(server.CaptureSave(new SaveStamp("example", source.Digest, DateTimeOffset.UtcNow)));
Console.WriteLine($"saved {written.Succeeded} {written.Bytes} bytes to {slot.Directory}: {written.Message}");
if (!slot.TryRead(out var save, out var refusal, out var message))
{
    Console.WriteLine($"read refused: {refusal} {message}");
    return 1;
}
var loaded = WorldServer.Load(save!, generation, simulation, source.Digest, log, allowDebugCommands: true);
if (!loaded.Loaded)
{
    Console.WriteLine($"load refused: {loaded.Refusal} {loaded.Message}");
    return 1;
}
var again = loaded.Server!;
Console.WriteLine($"loaded tick {again.Clock.Tick} in {loaded.GenerationMilliseconds:0} + {loaded.RestoreMilliseconds:0} ms, data changed {loaded.DataDigestChanged}");
Console.WriteLine($"  saved tables  {server.DescribeSaveTables()}");
Console.WriteLine($"  loaded tables {again.DescribeSaveTables()}");

// The same profile joins the loaded world and is handed its survivor back.
var second = InProcessConnection.Create();
again.Accept(second.Server, host: true);
second.Client.Send(new JoinRequest("Example", new ProfileId(1, 1)));
again.Advance(1d / SimulationRate.TicksPerSecond);
Print(second.Client);
Console.WriteLine($"diagnostics {again.Diagnostics}");
server.Shutdown();
again.Shutdown();
return 0;

// Prints one line per message, but only every tenth snapshot and a count of the regions entered.
static void Print(IClientConnection client)
{
    int entered = 0;
    while (client.TryReceive(out var message))
    {
        if (message is RegionEntered) { entered++; continue; }
        if (message is WorldSnapshot { Tick: var tick } && tick % 10 != 1) continue;
        Console.WriteLine(message switch
        {
            WorldSnapshot s => $"  < WorldSnapshot tick {s.Tick} intent {s.LastAppliedIntent} characters {s.Characters.Length}"
                + string.Concat(s.Characters.Where(c => !c.Owner.IsNone).Select(c => $" [{c.Character} at {c.Position} {c.Movement} stamina {c.Stamina:0.0}]")),
            MapRevealed m => $"  < MapRevealed {m.Regions.Length} regions complete={m.Complete}",
            CharacterAppeared a => $"  < CharacterAppeared {a.Character} {a.Definition} owner {a.Owner} {a.Role}",
            InventoryUpdated i => $"  < InventoryUpdated {i.Character} weight {i.Weight} slots"
                + string.Concat(i.Slots.Select(slot => slot.IsEmpty ? " [-]" : $" [{slot.Definition} x{slot.Count}]")),
            KnowledgeUpdated k => $"  < KnowledgeUpdated {k.Character} {k.Entries.Length} entries" + string.Concat(k.Entries.Select(e => $" [{e.Id} {e.State} {e.Practice}]")),
            BodyUpdated b => $"  < BodyUpdated {b.Character}" + string.Concat(b.Parts.Select(p =>
                $" [{p.Part} cut {p.Cut} bruise {p.Bruise}{(p.Bleeding ? " bleeding" : "")}{(p.Bandaged ? " bandaged" : "")}]")),
            _ => $"  < {message}",
        });
    }
    if (entered > 0) Console.WriteLine($"  < RegionEntered x{entered}");
}

/// <summary>Writes each log entry as one line on the console.</summary>
sealed class ConsoleSink : ILogSink
{
    public void Write(in LogEntry entry) => Console.WriteLine(LogFormatter.Format(entry));
}
