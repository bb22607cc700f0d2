using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Creatures;
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Items;
using ObroLor.Core.Networking;
using ObroLor.Core.Simulation;
using ObroLor.Core.World;
using Xunit.Abstractions;
using Client = ObroLor.Core.Tests.WorldFixture.Client;

namespace ObroLor.Core.Tests;

/// <summary>A fresh world of seed 42 for one combat test, its clients ticked together.</summary>
public sealed class CombatWorld : WorldFixture
{
    readonly List<Client> _clients = [];
    uint _sequence;

    public WorldGenerator Generated => Seed42.Value;

    public Client Add(string name)
    {
        var client = Join(name);
        _clients.Add(client);
        return client;
    }

    /// <summary>Runs ticks, draining every client; stops early once <paramref name="until"/> holds.</summary>
    public void Tick(int ticks = 1, Func<bool>? until = null)
    {
        for (int i = 0; i < ticks && until?.Invoke() != true; i++)
        {
            Server.RunTick();
            foreach (var client in _clients) client.Drain();
        }
    }

    public TeleportRefusal Teleport(Client client, double x, double z)
    {
        var at = WorldPosition.FromWorldMetres(x, 0, z);
        int before = client.Received.Count;
        client.Send(new DebugTeleportRequest(at.Region, at.LocalX, at.LocalZ));
        // The ground there is generated in the background: waiting for it on the clock rather than
        // in ticks keeps a run's ticks, and so its rolls, the same.
        for (int i = 0; i < 300 && !client.Received.Skip(before).OfType<DebugTeleportResult>().Any(); i++)
        {
            Tick();
            for (int wait = 0; wait < 5000 && Server.DescribeStreaming().Regions is { Queued: > 0 } or { Running: > 0 }; wait++)
                Thread.Sleep(2);
        }
        return client.Received.Skip(before).OfType<DebugTeleportResult>().Single().Refusal;
    }

    public void Move(Client client, PlanarVector direction, Gait gait = Gait.Walk)
        => client.Send(new MoveIntent(++_sequence, direction, gait, false, PlanarVector.Zero));

    /// <summary>Stands still facing <paramref name="facing"/>, guarding or not.</summary>
    public void Face(Client client, PlanarVector facing, bool guard = false)
        => client.Send(new MoveIntent(++_sequence, PlanarVector.Zero, Gait.Walk, !guard, facing, guard));

    /// <summary>Puts <paramref name="defender"/> 1.2 m from <paramref name="attacker"/>, the two facing each other.</summary>
    public void Square(Client attacker, Client defender)
    {
        var at = attacker.Self.Position;
        var toward = Enumerable.Range(0, 8).Select(i => new PlanarVector((float)Math.Cos(i * Math.PI / 4), (float)Math.Sin(i * Math.PI / 4)))
            .First(d => Teleport(defender, at.WorldX + d.X * 1.2, at.WorldZ + d.Z * 1.2) == TeleportRefusal.None);
        Face(attacker, toward);
        Face(defender, toward * -1);
        Tick(15);
    }

    /// <summary>Sends <paramref name="intent"/> and runs ticks until a blow lands, is blocked or parried.</summary>
    public Blow Strike(Client attacker, ClientMessage intent, int within = 25)
    {
        int before = attacker.Received.Count;
        attacker.Send(intent);
        Tick(within, () => attacker.Received.Skip(before).OfType<BlowsSeen>().Any());
        return attacker.Received.Skip(before).OfType<BlowsSeen>().Single().Blows.Single(b => b.Attacker == attacker.Character);
    }

    /// <summary>Teleports <paramref name="client"/> to the first free spot <paramref name="distance"/> from (x, z).</summary>
    public PlanarVector PlaceNear(Client client, double x, double z, double distance) =>
        Enumerable.Range(0, 16).Select(i => new PlanarVector((float)Math.Cos(i * Math.PI / 8), (float)Math.Sin(i * Math.PI / 8)))
            .First(d => Teleport(client, x + d.X * distance, z + d.Z * distance) == TeleportRefusal.None);

    public BodyDiagnostics Body(CharacterId character) => Server.DescribeBodies().Single(b => b.Character == character);
}

/// <summary>Fighting, injuries, wolves, death and a new survivor, each on its own world.</summary>
public sealed class CombatJobTests
{
    [Fact]
    public void FightLandsBlowsOnRolledPartsAndGuardsParryAndBlock()
    {
        var world = new CombatWorld();
        var ann = world.Add("Ann");
        var ben = world.Add("Ben");
        world.Square(ann, ben);

        // Unguarded blows land where the seeded roll puts them, and the struck body flinches and hurts.
        var parts = new HashSet<string>();
        for (int i = 0; i < 6; i++)
        {
            var blow = world.Strike(ann, new PrimaryActionIntent());
            Assert.Equal((ann.Character, ben.Character, BlowOutcome.Landed), (blow.Attacker, blow.Target, blow.Outcome));
            Assert.True(ann.Seen(ben.Character).Flinching);
            parts.Add(blow.Part);
            world.Tick(20);
        }
        Assert.True(parts.Count > 1, string.Join(",", parts));
        Assert.Contains(ben.Received.OfType<BlowsSeen>(), s => s.Blows.Any(b => b.Target == ben.Character));
        Assert.Contains(ben.Received.OfType<BodyUpdated>(), u => u.Character == ben.Character && u.Parts.Any(p => p.Bruise > InjuryLevel.None));
        Assert.NotEqual(CharacterCondition.Unhurt, ben.Self.Condition);

        // A guard raised just before the blow parries it and staggers the striker.
        ann.Send(new PrimaryActionIntent());
        world.Tick(5);
        var toward = ben.Self.Facing;
        world.Face(ben, toward, guard: true);
        var parried = world.Strike(ann, new PrimaryActionIntent());
        Assert.Equal(BlowOutcome.Parried, parried.Outcome);
        Assert.Equal("", parried.Part);
        Assert.True(ben.Seen(ann.Character).Staggered);
        Assert.True(ben.Self.Guarding);

        // Held past the parry window the guard blocks; a charged blow is gathered first.
        world.Tick(30);
        float stamina = ben.Self.Stamina;
        Assert.Equal(BlowOutcome.Blocked, world.Strike(ann, new PrimaryActionIntent()).Outcome);
        Assert.True(ben.Self.Stamina < stamina);
        world.Tick(30);
        ann.Send(new ChargeAttackIntent(true));
        world.Tick(20);
        Assert.True(ann.Self.Charging);
        Assert.Equal(BlowOutcome.Blocked, world.Strike(ann, new ChargeAttackIntent(false)).Outcome);
        Assert.False(ann.Self.Charging);
    }

    [Fact]
    public void BlowsCutAndBruiseCutsBleedBandagesStopThemAndExhaustedSwimmersDrown()
    {
        var world = new CombatWorld();
        var ann = world.Add("Ann");
        var ben = world.Add("Ben");
        world.Square(ann, ben);

        // A heavy punch bruises and does not cut.
        ann.Send(new ChargeAttackIntent(true));
        world.Tick(20);
        var punch = world.Strike(ann, new ChargeAttackIntent(false));
        var bruised = world.Body(ben.Character).Parts.Single(p => p.Part == punch.Part);
        Assert.True(bruised.Bruise > InjuryLevel.None && bruised.Cut == InjuryLevel.None && !bruised.Bleeding);
        world.Tick(20);

        // A hatchet cuts, and the cut bleeds health away.
        ann.Send(new DebugGiveItemRequest("hatchet", 1, 6));
        world.Tick(1);
        Assert.Equal(new ItemDefinitionId("hatchet"), ann.Self.HeldItem);
        var cut = world.Strike(ann, new PrimaryActionIntent());
        Assert.Contains(ben.Received.OfType<BodyUpdated>().Last().Parts, p => p.Part == cut.Part && p.Cut > InjuryLevel.None && p.Bleeding);
        Assert.True(ben.Self.Bleeding);
        float health = world.Body(ben.Character).Health;
        world.Tick(30);
        Assert.True(world.Body(ben.Character).Health < health);

        // A bandage binds the cut: no more bleeding, no more blood lost.
        ben.Send(new DebugGiveItemRequest("bandage", 1, 6));
        world.Tick(1);
        ben.Send(new PrimaryActionIntent());
        world.Tick(60);
        Assert.Contains(ben.Received.OfType<BodyUpdated>().Last().Parts, p => p.Part == cut.Part && p.Bandaged && !p.Bleeding);
        Assert.False(ben.Self.Bleeding);
        health = world.Body(ben.Character).Health;
        world.Tick(30);
        Assert.True(world.Body(ben.Character).Health >= health);

        // A swimmer who has spent her stamina starts to drown.
        var pond = world.Generated.Pond;
        var bank = Enumerable.Range(0, 8).Select(i => new PlanarVector((float)Math.Cos(i * Math.PI / 4), (float)Math.Sin(i * Math.PI / 4)))
            .First(d => world.Teleport(ben, pond.Centre.X + d.X * (pond.OuterRadius + 1), pond.Centre.Z + d.Z * (pond.OuterRadius + 1)) == TeleportRefusal.None);
        var swimmer = ben.Character;
        world.Move(ben, bank * -1);
        world.Tick(600, () => ben.Seen(swimmer).Movement == MovementState.Swim);
        world.Move(ben, PlanarVector.Zero);
        world.Tick(1200, () => ben.Seen(swimmer).Stamina <= 0);
        health = world.Body(swimmer).Health;
        world.Tick(60);
        Assert.Equal(MovementState.Swim, ben.Seen(swimmer).Movement);
        Assert.True(world.Body(swimmer).Health < health - 1);
    }

    [Fact]
    public void WolvesSpawnAtTheDenHuntBiteBackOffGiveUpAndGoHome()
    {
        var world = new CombatWorld();
        var den = world.Generated.Den;
        var pack = world.Server.DescribeCreatures();
        Assert.InRange(pack.Length, 2, 3);
        Assert.All(pack, w => Assert.True(den.InClearing(w.X, w.Z) && w.Mind == WolfMind.Unaware));

        // A watcher far off keeps the den's ground simulated; Ann is brought close to the pack.
        var watcher = world.Add("Watcher");
        Assert.Equal(pack.Length, watcher.Received.OfType<CharacterAppeared>().Count(a => a.Definition == CharacterDefinitionId.Wolf));
        world.PlaceNear(watcher, den.Centre.X, den.Centre.Z, 70);
        var ann = world.Add("Ann");

        // Standing still behind a wolf she goes unseen; running there she is heard.
        world.PlaceNear(ann, den.Centre.X, den.Centre.Z, 45);
        var wolf = ann.Seen(pack[0].Character);
        Assert.Equal(TeleportRefusal.None, world.Teleport(ann, wolf.Position.WorldX - wolf.Facing.X * 9, wolf.Position.WorldZ - wolf.Facing.Z * 9));
        Assert.Equal(WolfMind.Unaware, world.Server.DescribeCreatures()[0].Mind);
        world.Move(ann, wolf.Facing * -1, Gait.Run);
        world.Tick(20, () => world.Server.DescribeCreatures()[0].Mind != WolfMind.Unaware);
        Assert.Equal((WolfMind.Suspicious, ann.Character), (world.Server.DescribeCreatures()[0].Mind, world.Server.DescribeCreatures()[0].Target));

        world.Move(ann, PlanarVector.Zero);
        world.PlaceNear(ann, den.Centre.X, den.Centre.Z, 10);
        var minds = new HashSet<WolfMind>();
        var phases = new HashSet<WolfPhase>();
        var last = new Dictionary<CharacterId, WolfMind>();
        var home = new Dictionary<CharacterId, (double X, double Z)>();
        bool Watch(Func<bool> done)
        {
            foreach (var wolf in world.Server.DescribeCreatures())
            {
                minds.Add(wolf.Mind);
                phases.Add(wolf.Phase);
                if (last.GetValueOrDefault(wolf.Character) == WolfMind.Return && wolf.Mind == WolfMind.Unaware) home[wolf.Character] = (wolf.X, wolf.Z);
                last[wolf.Character] = wolf.Mind;
            }
            return done();
        }

        // Seen, she is stalked, hunted and bitten; the biter backs off.
        world.Tick(1200, () => Watch(() => ann.Received.OfType<BlowsSeen>().Any(s => s.Blows.Any(b => b.Target == ann.Character))));
        var bite = ann.Received.OfType<BlowsSeen>().SelectMany(s => s.Blows).First(b => b.Target == ann.Character);
        Assert.Contains(bite.Attacker, pack.Select(w => w.Character));
        Assert.Contains(ann.Received.OfType<BodyUpdated>(), u => u.Character == ann.Character && u.Parts.Any(p => p.Cut > InjuryLevel.None));
        world.Tick(60, () => Watch(() => false));
        Assert.Superset(new HashSet<WolfMind> { WolfMind.Suspicious, WolfMind.Aware, WolfMind.Pursuing, WolfMind.Attack }, minds);
        Assert.Superset(new HashSet<WolfPhase> { WolfPhase.WindUp, WolfPhase.Lunge, WolfPhase.Recover }, phases);

        // Gone beyond the leash, she is lost, searched for, and given up; the pack goes home.
        var territory = world.Generated.Plan.GetSite(SiteKind.WolfTerritory);
        world.PlaceNear(ann, territory.Centre.X, territory.Centre.Z, territory.Radius + 120);
        minds.Clear();
        world.Tick(3000, () => Watch(() => home.Count == pack.Length));
        Assert.Superset(new HashSet<WolfMind> { WolfMind.LoseTarget, WolfMind.Search, WolfMind.Return }, minds);
        Assert.All(home.Values, at => Assert.True(Math.Sqrt(Math.Pow(at.X - den.Front.X, 2) + Math.Pow(at.Z - den.Front.Z, 2)) <= den.ClearingRadius));
    }

    [Fact]
    public void AKilledSurvivorLeavesACorpseNamesItsKillerAndMayStartOver()
    {
        var world = new CombatWorld();
        var ann = world.Add("Ann");
        var ben = world.Add("Ben");
        var far = world.Add("Far");
        var from = ann.Self.Position;
        world.PlaceNear(far, from.WorldX, from.WorldZ, 600);
        world.Square(ann, ben);
        ann.Send(new DebugGiveItemRequest("hatchet", 1, 6));
        for (int i = 0; i < 30 && !ben.Received.OfType<SurvivorDied>().Any(); i++)
        {
            world.Strike(ann, new PrimaryActionIntent());
            world.Tick(15);
        }

        // The dead survivor's player learns who killed it; a corpse lies where those near can see it.
        var died = ben.Received.OfType<SurvivorDied>().Single().Death;
        Assert.Equal((ben.Character, ann.Character, DeathCause.Wounds), (died.Character, died.Killer, died.Cause));
        foreach (var client in new[] { ann, ben, far })
            Assert.Contains(client.Received.OfType<CharacterRemoved>(), r => r.Character == ben.Character);
        Assert.Contains(ann.Received.OfType<CorpseAppeared>(), c => c.Corpse.Character == ben.Character);
        Assert.DoesNotContain(far.Received.OfType<CorpseAppeared>(), c => c.Corpse.Character == ben.Character);

        // Asking again gives a new body, once.
        var old = ben.Character;
        ben.Send(new NewSurvivorRequest());
        ben.Send(new NewSurvivorRequest());
        world.Tick(2);
        Assert.NotEqual(old, ben.Character);
        Assert.Single(ben.Received.OfType<CharacterAppeared>(), a => a.Owner == ben.Player && a.Character != old);
        Assert.Contains(ann.Received.OfType<CharacterAppeared>(), a => a.Character == ben.Character);
        Assert.Contains(ben.Received.OfType<BodyUpdated>(), u => u.Character == ben.Character);
        Assert.Equal(CharacterCondition.Unhurt, ben.Self.Condition);
    }
}

/// <summary>A survivor with a hatchet and the pack trade blows until one of them dies; the run is written to the test output.</summary>
public sealed class CombatDuel(ITestOutputHelper output)
{
    [Fact]
    public void CombatJobSurvivorAndWolfTradeBlowsUntilOneDies()
    {
        var world = new CombatWorld();
        var den = world.Generated.Den;
        var ann = world.Add("Ann");
        world.PlaceNear(ann, den.Centre.X, den.Centre.Z, 12);
        ann.Send(new DebugGiveItemRequest("hatchet", 1, 6));
        var wolves = world.Server.DescribeCreatures().Select(w => w.Character).ToHashSet();
        var self = ann.Character;
        int read = ann.Received.Count, tick = 0;
        CharacterId? died = null;

        // Ann faces the nearest wolf.
        bool Fight()
        {
            tick++;
            for (; read < ann.Received.Count; read++)
            {
                if (ann.Received[read] is BlowsSeen seen)
                    foreach (var blow in seen.Blows)
                        output.WriteLine($"tick {tick}: {blow.Attacker} -> {blow.Target} {blow.Outcome} {blow.Part}");
                if (ann.Received[read] is SurvivorDied survivor) died = survivor.Death.Character;
                if (ann.Received[read] is CharacterRemoved removed && wolves.Contains(removed.Character)) died = removed.Character;
            }
            var me = ann.Seen(self);
            var near = world.Server.DescribeCreatures().OrderBy(w => Math.Pow(w.X - me.Position.WorldX, 2) + Math.Pow(w.Z - me.Position.WorldZ, 2)).FirstOrDefault();
            if (near is not null)
            {
                var toward = new PlanarVector((float)(near.X - me.Position.WorldX), (float)(near.Z - me.Position.WorldZ));
                world.Face(ann, toward);
                // She answers a lunge rather than striking first, so the wolves get their bites in too.
                if (toward.Length < 2.2 && me.Action.IsNone && near.Phase == WolfPhase.Lunge)
                    ann.Send(new PrimaryActionIntent());
            }
            return died is not null;
        }

        world.Tick(6000, Fight);
        Assert.NotNull(died);
        output.WriteLine($"{died} died after {tick} ticks; health left: " + string.Join(", ", world.Server.DescribeBodies().Select(b => $"{b.Character} {b.Health:0.0}")));
        var blows = ann.Received.OfType<BlowsSeen>().SelectMany(s => s.Blows).Where(b => b.Outcome == BlowOutcome.Landed).ToList();
        Assert.Contains(blows, b => b.Attacker == self && wolves.Contains(b.Target));
        Assert.Contains(blows, b => b.Target == self && wolves.Contains(b.Attacker));
    }
}
