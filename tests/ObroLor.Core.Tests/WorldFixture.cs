using ObroLor.Core.Characters;
using ObroLor.Core.Data;
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Definitions;
using ObroLor.Core.Networking;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.Simulation.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Tests;

/// <summary>
/// One world started from the project's data (seed 42, debug commands on), shared by a test
/// class through <c>IClassFixture&lt;WorldFixture&gt;</c>. The data is read once per test run.
/// </summary>
public class WorldFixture
{
    public static readonly Lazy<(GenerationDefinitions Generation, SimulationDefinitions Simulation, string Digest)> Data = new(() =>
    {
        var source = new DigestingDataSource(new DirectoryDataSource(Path.Combine(AppContext.BaseDirectory, "data")));
        var generation = GenerationDefinitions.Load(source);
        return (generation, SimulationDefinitions.Load(source, generation), source.Digest);
    });

    /// <summary>
    /// The data's generators of seed 42 (this world's) and seed 7, built once per test run for the
    /// tests that only read from them: generation is deterministic and safe on many threads.
    /// </summary>
    public static readonly Lazy<WorldGenerator> Seed42 = new(() => new WorldGenerator(new GenerationContext(42, Data.Value.Generation)));
    public static readonly Lazy<WorldGenerator> Seed7 = new(() => new WorldGenerator(new GenerationContext(7, Data.Value.Generation)));

    public GenerationDefinitions Generation => Data.Value.Generation;
    public SimulationDefinitions Simulation => Data.Value.Simulation;
    public string Digest => Data.Value.Digest;
    public WorldServer Server { get; }

    public WorldFixture() : this(42, allowDebugCommands: true) { }

    protected WorldFixture(ulong seed, bool allowDebugCommands) =>
        Server = WorldServer.Start(seed, Generation, Simulation, allowDebugCommands: allowDebugCommands);

    /// <summary>
    /// Accepts a new link, joins it under <paramref name="name"/> and runs one tick. What came back
    /// is in <see cref="Client.Received"/>; <see cref="Client.Character"/> is its own survivor.
    /// </summary>
    public Client Join(string name, ProfileId profile = default, bool host = false)
    {
        var client = new Client(InProcessConnection.Create());
        Server.Accept(client.Link.Server, host);
        client.Link.Client.Send(new JoinRequest(name, profile));
        Server.RunTick();
        client.Drain();
        return client;
    }

    /// <summary>
    /// Runs ticks as the game does, one frame's time per call (on a running server exactly one
    /// tick each), and returns what arrived.
    /// </summary>
    public List<ServerMessage> Tick(Client client, int ticks = 1)
    {
        for (int i = 0; i < ticks; i++) Server.Advance(1d / SimulationRate.TicksPerSecond);
        return client.Drain();
    }

    public DebugTeleportResult Teleport(Client client, RegionCoord region, double x, double z)
    {
        client.Send(new DebugTeleportRequest(region, x, z));
        // The ground around the target may still be generating on the store's workers.
        for (int i = 0; i < 3000; i++, Thread.Sleep(2))
            if (Tick(client).OfType<DebugTeleportResult>().LastOrDefault() is { } result)
                return result;
        throw new TimeoutException("no teleport result");
    }

    /// <summary>One joined link and everything it has received so far.</summary>
    public sealed class Client(InProcessConnection link)
    {
        public InProcessConnection Link { get; } = link;
        public List<ServerMessage> Received { get; } = [];
        public PlayerId Player => Received.OfType<Welcome>().Last().Player;
        public CharacterId Character
        {
            get
            {
                var player = Player;
                return Received.OfType<CharacterAppeared>().Last(a => a.Owner == player).Character;
            }
        }

        public void Send(ClientMessage message) => Link.Client.Send(message);

        /// <summary>Moves what has arrived into <see cref="Received"/> and returns just that.</summary>
        public List<ServerMessage> Drain()
        {
            var fresh = new List<ServerMessage>();
            while (Link.Client.TryReceive(out var message)) fresh.Add(message);
            Received.AddRange(fresh);
            return fresh;
        }

        /// <summary>This survivor in the latest snapshot that holds it.</summary>
        public CharacterSnapshot Self => Seen(Character);

        /// <summary>The latest snapshot of <paramref name="character"/> this link has.</summary>
        public CharacterSnapshot Seen(CharacterId character)
        {
            // From the end: long runs gather thousands of messages.
            for (int i = Received.Count - 1; i >= 0; i--)
                if (Received[i] is WorldSnapshot snapshot && snapshot.Characters.Any(c => c.Character == character))
                    return snapshot.Characters.First(c => c.Character == character);
            throw new InvalidOperationException($"no snapshot holds {character}");
        }
    }
}

/// <summary>Serves the data with one file changed, as a later build's content would be.</summary>
sealed class EditedSource(IDataSource inner, string path, Func<string, string> edit) : IDataSource
{
    public string Describe(string relativePath) => inner.Describe(relativePath);

    public string? TryReadText(string relativePath) =>
        relativePath == path && inner.TryReadText(path) is { } text ? edit(text) : inner.TryReadText(relativePath);
}
