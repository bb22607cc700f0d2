/*
 * Tests what the game client reads from the core to present the world. Sound tests load the audio
 * definitions from the shipped data folder and check footstep, swing, blow, tree, howl and
 * traversal cues against the sound bank. Ambience tests weigh beds and events by TimeOfDay and by
 * an AmbiencePlace judged at points of the seed-7 world. Other tests check place names, palette
 * and style rules, the day's lighting, and HUD placement across resolutions and GUI scales. The
 * data source, the simulation definitions and the seed-7 generator are shared statics, and regions
 * generated for ambience judgement are cached for the whole class.
 */
using System.Text.Json.Nodes;
using ObroLor.Core.Art;
using ObroLor.Core.Audio;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Data;
using ObroLor.Core.Generation;
using ObroLor.Core.Generation.Naming;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Items;
using ObroLor.Core.Simulation.Definitions;
using ObroLor.Core.World;

namespace ObroLor.Core.Tests;

/// <summary>What the game client reads from the core to present the world: sound, ambience, colour, light and HUD.</summary>
public sealed class PresentationTests
{
    private static readonly string DataRoot = Path.Combine(AppContext.BaseDirectory, "data");
    private static readonly IDataSource Source = new DirectoryDataSource(DataRoot);
    /// <summary>
    /// Taken from the shared WorldFixture data, so the clock, the wolf-pack hearing and the items
    /// are the ones the other tests use.
    /// </summary>
    private static SimulationDefinitions Simulation => WorldFixture.Data.Value.Simulation;
    private static readonly Lazy<WorldGenerator> World = WorldFixture.Seed7;
    /// <summary>
    /// A thread-safe cache filled by JudgeOnSeed7; each region coordinate is generated once and
    /// then reused by every ambience test.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<RegionCoord, RegionData> Regions = new();

    [Fact]
    public void AudioCuesNameBankSoundsForEveryUse()
    {
        // Loads the audio definitions against the simulation's items.
        AudioDefinitions audio = AudioDefinitions.Load(Source, Simulation.Items);
        AudioCueDefinition cues = audio.Cues;
        var hearing = Simulation.WolfPack.Hearing;

        // For every surface, for both survivors and creatures, standing idle makes no step. Walk,
        // run and sprint use the bank's step for that surface with strictly rising gain, and
        // swimming uses the wade step whatever the surface.
        foreach (SurfaceType surface in Enum.GetValues<SurfaceType>())
        {
            foreach (bool creature in new[] { false, true })
            {
                Assert.Null(cues.Footstep(creature, surface, MovementState.Idle, hearing));
                double last = 0;
                foreach (MovementState gait in new[] { MovementState.Walk, MovementState.Run, MovementState.Sprint })
                {
                    SoundCue step = cues.Footstep(creature, surface, gait, hearing)!.Value;
                    Assert.Equal((creature ? cues.CreatureSteps : cues.SurvivorSteps)[surface], step.Sound);
                    Assert.True(step.Gain > last, $"{gait} on {surface} is not louder than the gait below it");
                    last = step.Gain;
                }

                Assert.Equal(cues.WadeStep, cues.Footstep(creature, surface, MovementState.Swim, hearing)!.Value.Sound);
            }
        }

        var hatchet = new ItemDefinitionId("hatchet");
        // A heavy hatchet swing uses the hatchet's own swing sound at heavy force; a light swing
        // with no item falls back to the unarmed swing at light force.
        Assert.Equal(new SoundCue(cues.Swings[hatchet], cues.HeavyForce), cues.Swing(hatchet, heavy: true));
        Assert.Equal(new SoundCue(cues.UnarmedSwing!, cues.LightForce), cues.Swing(ItemDefinitionId.None, heavy: false));
        // A blocked hatchet blow sounds the impact for the hatchet's guard material at heavy
        // force. The landed blow here sounds flesh at creature force, and a parry uses the parry
        // sound with no item given.
        Assert.Equal(new SoundCue(cues.Impacts[cues.GuardMaterials[hatchet]], cues.HeavyForce), cues.Blow(BlowOutcome.Blocked, false, true, hatchet));
        Assert.Equal(new SoundCue(cues.Impacts[ImpactMaterial.Flesh], cues.CreatureForce), cues.Blow(BlowOutcome.Landed, true, true, hatchet));
        Assert.Equal(cues.Parry, cues.Blow(BlowOutcome.Parried, false, false, ItemDefinitionId.None).Sound);
        // A heavy hatchet on a tree is a chop at heavy force; a light branch falls back to the
        // wood impact at 60% of light force.
        Assert.Equal(new SoundCue(cues.Chop, cues.HeavyForce), cues.TreeHit(hatchet, heavy: true));
        Assert.Equal(new SoundCue(cues.Impacts[ImpactMaterial.Wood], cues.LightForce * 0.6), cues.TreeHit(new ItemDefinitionId("branch"), heavy: false));

        // Over a long night the howl chance of the data is met roughly, and the same hour always answers alike.
        int howls = Enumerable.Range(0, 400).Count(hour => cues.HowlsIn(42, 7, hour / 24, hour % 24, out _));
        // Hours 0 to 399 are passed as night index hour / 24 and hour of day hour % 24. If
        // HowlsPerNightHour were 0.25, 100 howls would be expected, and any count from 70 to 130
        // passes.
        Assert.InRange(howls, 400 * cues.HowlsPerNightHour * 0.7, 400 * cues.HowlsPerNightHour * 1.3);
        // The same arguments twice must give the same answer and out value, so a howl depends only
        // on the numbers passed and not on a running random state.
        Assert.Equal(cues.HowlsIn(42, 7, 3, 22, out double into), cues.HowlsIn(42, 7, 3, 22, out double again));
        Assert.Equal(into, again);

        // Traversal cues follow the structure's material; the data's own cue names are made distinct to tell them apart.
        TraversalSounds moves = cues.Traversal with { VaultWood = "vw", VaultStone = "vs", ClimbWood = "cw", ClimbStone = "cs" };
        // Planks and thatch take the wood cues, and stone and plaster the stone cues. A trip uses
        // the data's trip sound on timber, and no traversal gives no sound.
        Assert.Equal("vw", moves.StartOf(TraversalKind.Vault, StructureMaterial.Planks));
        Assert.Equal("vs", moves.StartOf(TraversalKind.Vault, StructureMaterial.Stone));
        Assert.Equal("cw", moves.StartOf(TraversalKind.Climb, StructureMaterial.Thatch));
        Assert.Equal("cs", moves.StartOf(TraversalKind.Climb, StructureMaterial.Plaster));
        Assert.Equal(cues.Traversal.Trip, moves.StartOf(TraversalKind.Trip, StructureMaterial.Timber));
        Assert.Null(moves.StartOf(TraversalKind.None, StructureMaterial.Timber));

        // Every cue, interaction and traversal sound is a recipe in the bank; a saw layer is read with its pitch.
        Assert.All(cues.SoundIds().Concat(cues.Interactions.All), id => audio.Sounds.Get(id));
        var layers = audio.Sounds.Sounds.Values.SelectMany(sound => sound.Layers).ToList();
        // Checks the first saw layer found for a low frequency above 0, and the first noise layer
        // for a high frequency of 0.
        Assert.True(layers.First(layer => layer.Source == SoundSource.Saw).Frequency.Low > 0);
        Assert.Equal(0.0, layers.First(layer => layer.Source == SoundSource.Noise).Frequency.High);
    }

    [Fact]
    public void AmbienceBedsAndEventsFollowTheTimeOfDayAndPlace()
    {
        AmbienceDefinition ambience = AudioDefinitions.Load(Source).Ambience;
        var light = Simulation.Clock.Light;
        // At 12, 0 and 6 the weights are pure day, night and dawn (checked in LightFollowsTheDay),
        // so each expected level below is a plain product of one time weight and one place weight.
        TimeOfDay noon = TimeOfDay.At(light, 12), midnight = TimeOfDay.At(light, 0), dawn = TimeOfDay.At(light, 6);
        var forest = AmbiencePlace.Open with { Forest = 1 };

        AmbienceBed wind = ambience.Beds.Single(bed => bed.Id == "wind");
        // For example, a bed at level 0.5 with a day weight of 0.8 and an open weight of 1 plays
        // at 0.4 at noon in the open.
        Assert.Equal(wind.Level * wind.Times.Day * wind.Places.Open, wind.LevelAt(noon, AmbiencePlace.Open), 9);
        Assert.Equal(wind.Level * wind.Times.Night * wind.Places.Open, wind.LevelAt(midnight, AmbiencePlace.Open), 9);
        Assert.Equal(wind.Level * wind.Times.Day * wind.Places.Forest, wind.LevelAt(noon, forest), 9);
        Assert.True(wind.LevelAt(noon, AmbiencePlace.Open) > 0);

        AmbienceEvent birds = ambience.Events.Single(e => e.Id == "birdsong");
        // Event rates are per minute in the data and per second at run time, hence the division by
        // 60.
        Assert.Equal(birds.PerMinute.Night * birds.Places.Forest / 60, birds.PerSecondAt(midnight, forest), 9);
        Assert.Equal(birds.PerMinute.Dawn * birds.Places.Forest / 60, birds.PerSecondAt(dawn, forest), 9);
        Assert.Equal(birds.PerMinute.Day * birds.Places.Open / 60, birds.PerSecondAt(noon, AmbiencePlace.Open), 9);
        // The village weight is full at the near distance and nothing at the far one.
        Assert.Equal((1.0, 0.0), (ambience.VillageWeight(ambience.VillageNear), ambience.VillageWeight(ambience.VillageFar)));
    }

    [Fact]
    public void AmbienceJudgesTheRiverTheLakeTheForestAndTheVillage()
    {
        WorldGenerator world = World.Value;
        AmbienceDefinition ambience = AudioDefinitions.Load(Source).Ambience;
        AmbiencePlace Judge(double x, double z, double forest = 0, double village = 0) => JudgeOnSeed7(ambience, x, z, forest, village);

        // The middle point of the planned stream, so the listener stands on the creek itself.
        var creek = world.Plan.Stream.Points[world.Plan.Stream.Points.Count / 2];
        AmbiencePlace byCreek = Judge(creek.X, creek.Z);
        // The creek's river weight lies between the data's quietest river value and 1, and the
        // creek reads as neither lake nor sea.
        Assert.InRange(byCreek.River, ambience.Features.QuietestRiver, 1);
        Assert.Equal((0.0, 0.0), (byCreek.Lake, byCreek.Sea));

        // In the village, away from water, under the forest biome: the place values the caller gives and the land's.
        PlanPoint square = world.Plan.GetSite(SiteKind.Village).Centre;
        // The village weight at distance 0, handed to the judgement together with a forest value
        // of 0.25.
        double village = ambience.VillageWeight(0);
        AmbiencePlace inVillage = Judge(square.X, square.Z, forest: 0.25, village);
        // Forest and village come back as they were given, and river and lake stay 0 at the
        // village centre.
        Assert.Equal((0.25, village, 0.0, 0.0), (inVillage.Forest, inVillage.Village, inVillage.River, inVillage.Lake));
        // The biome weights are normalised to 1, to 6 places, and include the forest biome.
        Assert.Equal(1.0, inVillage.Biomes.Sum(biome => biome.Weight), 6);
        Assert.Contains(inVillage.Biomes, biome => biome.Id == "forest");

        // The river bed is heard beside the creek and not in the village, away from water.
        AmbienceBed river = ambience.Beds.Single(bed => bed.Id == "river");
        TimeOfDay noon = TimeOfDay.At(Simulation.Clock.Light, 12);
        Assert.True(river.LevelAt(noon, byCreek) > 0);
        Assert.Equal(0.0, river.LevelAt(noon, inVillage));

        // The first lake bed on a coarse walk south-east from the origin is heard as a lake.
        (double X, double Z) lake = (from x in Enumerable.Range(0, 9) from z in Enumerable.Range(0, 10)
            select (X: x * 1000.0, Z: z * -1000.0)).First(p => world.SurfaceAt(p.X, p.Z) == SurfaceType.LakeBed);
        AmbiencePlace byLake = Judge(lake.X, lake.Z);
        // A lake point must read as mostly lake and no river.
        Assert.True(byLake.Lake > 0.5 && byLake.River == 0, $"{byLake}");
        // Beds[0] is whichever bed the data lists first; it must be audible at the lake point at
        // noon.
        Assert.True(ambience.Beds[0].LevelAt(noon, byLake) > 0);
    }

    [Fact]
    public void AmbienceHearsTheSeaOnACoast()
    {
        // The shipped world has inland seas; for seed 7 the walk meets one 8 km by 8 km off the origin.
        WorldGenerator world = World.Value;

        // Sea-level water over the first sea bed on a coarse walk out from the origin is heard as sea, not as lake or river.
        (double X, double Z) sea = (from x in Enumerable.Range(0, 9) from z in Enumerable.Range(0, 9)
            select (X: x * 1000.0, Z: z * 1000.0)).First(p => world.SurfaceAt(p.X, p.Z) == SurfaceType.SeaBed);
        // Forest and village are passed as 0, so only the land and the water decide the result.
        AmbiencePlace bySea = JudgeOnSeed7(AudioDefinitions.Load(Source).Ambience, sea.X, sea.Z, 0, 0);
        Assert.True(bySea.Sea > 0.5 && bySea.Lake == 0 && bySea.River == 0, $"{bySea}");
    }

    /// <summary>The ambience listener's judgement at a point of the seed-7 world, its regions generated once for both ambience tests.</summary>
    private static AmbiencePlace JudgeOnSeed7(AmbienceDefinition ambience, double x, double z, double forest, double village) =>
        AmbienceListener.Judge(World.Value.Biomes, coord => Regions.GetOrAdd(coord, at => World.Value.Generate(at).Data), ambience.Features, x, z, forest, village);

    [Fact]
    public void PlacesOfAGeneratedWorldKeepTheirNames()
    {
        PlaceNames names = PlaceNames.Load(Source);
        WorldPlan plan = World.Value.Plan;
        // The village and ruin centres, the spawn point and the pond centre of the seed-7 plan.
        PlanPoint[] places = [plan.GetSite(SiteKind.Village).Centre, plan.GetSite(SiteKind.Ruin).Centre, plan.Spawn, World.Value.Pond.Centre];
        ulong seed = World.Value.Context.Seed;

        string[] named = places.Select(p => names.NameAt(seed, p.X, p.Z)).ToArray();
        // A name holds across its whole metre, and for another load of the lists.
        Assert.Equal(named, places.Select(p => PlaceNames.Load(Source).NameAt(seed, Math.Floor(p.X) + 0.5, Math.Floor(p.Z) + 0.99)).ToArray());
        // Each name starts with an entry of names.Firsts.
        Assert.All(named, name => Assert.Contains(names.Firsts, first => name.StartsWith(first, StringComparison.Ordinal)));
        // Shifting the seed by one must change at least one of the four names.
        Assert.NotEqual(named, places.Select(p => names.NameAt(seed + 1, p.X, p.Z)).ToArray());
    }

    [Fact]
    public void PaletteAndStyleLoadFromTheData()
    {
        PaletteDefinition palette = PaletteDefinition.Load(Source);
        // The colour count must lie between the palette's own minimum and maximum.
        Assert.InRange(palette.ColourCount, PaletteDefinition.MinColours, PaletteDefinition.MaxColours);
        // The sky_day swatch is shade 3 of the sky ramp, its fourth shade, since shades count from
        // 0.
        Assert.Equal(palette.Ramp("sky").Shades[3], palette.Swatch("sky_day"));
        // Looks up each UI swatch name; the test relies on none of these lookups throwing.
        Assert.All(new[] { "ui_panel", "ui_border", "ui_highlight", "ui_text", "ui_text_muted", "ui_warning" }, name => palette.Swatch(name));
        // ember is a base ramp and not a biome ramp.
        Assert.True(palette.IsBaseRamp("ember") && !palette.IsBiomeRamp("ember"));

        // A biome ramp is found by name and by swatch, but left out of the palette's own colours.
        JsonObject root = PaletteJson();
        // Adds a heath biome ramp of four shades, and a swatch naming its shade 3, to a fresh copy
        // of the shipped palette JSON.
        root["biome_ramps"] = JsonNode.Parse("""[{"name": "heath", "role": "world", "shades": ["#2a2030", "#504060", "#786890", "#a898c0"]}]""");
        root["swatches"]!.AsArray().Add(JsonNode.Parse("""{"name": "heath_top", "ramp": "heath", "shade": 3}"""));
        // Parse takes a name and the JSON text, so the edited palette never touches disk.
        PaletteDefinition withBiome = PaletteDefinition.Parse("palette", root.ToJsonString());
        Assert.True(withBiome.IsBiomeRamp("heath") && !withBiome.IsBaseRamp("heath"));
        // The biome ramp's four shades do not raise ColourCount.
        Assert.Equal(palette.ColourCount, withBiome.ColourCount);
        // The swatch resolves through the biome ramp to its fourth shade.
        Assert.Equal(withBiome.BiomeRamps[0].Shades[3], withBiome.Swatch("heath_top"));

        // One pose lasts an eighth of a second.
        Assert.Equal(1f / 8, StyleDefinition.Load(Source).PoseSeconds);
    }

    [Fact]
    public void PaletteRulesRefuseABrokenPalette()
    {
        // Each edit breaks one rule of an otherwise valid palette, and the note beside it names
        // the rule.
        var breaks = new Action<JsonObject>[]
        {
            root => root["ramps"]!.AsArray().RemoveAt(0),                                    // 44 colours
            root => root["ramps"]![0]!["shades"]![0] = "#ffffff",                            // lighter first
            root => root["ramps"]![0]!["shades"]![3] = "#ffe000",                            // saturated world shade
            root => root["ramps"]![1]!["shades"]![0] = root["ramps"]![0]!["shades"]![0]!.GetValue<string>(), // repeated colour
            root => root["ramps"]![1]!["name"] = "wood",                                     // repeated ramp
            root => root["swatches"]![0]!["shade"] = 4,                                      // past the ramp
            root => root["swatches"]![0]!["ramp"] = "nowhere",
        };

        foreach (Action<JsonObject> breakIt in breaks)
        {
            // A fresh copy for each edit, so exactly one rule is broken at a time.
            JsonObject root = PaletteJson();
            breakIt(root);
            Assert.Throws<DataLoadException>(() => PaletteDefinition.Parse("palette", root.ToJsonString()));
        }
    }

    [Fact]
    public void LightFollowsTheDay()
    {
        var light = Simulation.Clock.Light;
        LightingDefinition lighting = LightingDefinition.Load(Source);
        TimeOfDay previous = TimeOfDay.At(light, 0);
        // Steps of 0.05 h, three minutes each, through one whole day.
        for (double hour = 0.05; hour <= 24; hour += 0.05)
        {
            TimeOfDay now = TimeOfDay.At(light, hour);
            // The four phase weights always sum to 1.
            Assert.Equal(1.0, now.Dawn + now.Day + now.Dusk + now.Night, 9);
            // The weights glide: no phase jumps between two moments a few minutes apart.
            Assert.True(Math.Abs(now.Day - previous.Day) + Math.Abs(now.Night - previous.Night) < 0.2, $"jump at {hour}");
            previous = now;
        }

        // Hour 0 and hour -1 are both pure night, and hour 36 matches hour 12 as pure day.
        Assert.Equal(new TimeOfDay(0, 0, 0, 1), TimeOfDay.At(light, 0));
        Assert.Equal(new TimeOfDay(0, 0, 0, 1), TimeOfDay.At(light, -1));
        Assert.Equal(new TimeOfDay(0, 1, 0, 0), TimeOfDay.At(light, 12));
        Assert.Equal(new TimeOfDay(0, 1, 0, 0), TimeOfDay.At(light, 36));
        Assert.True(TimeOfDay.At(light, 6).Dawn == 1 && TimeOfDay.At(light, 20).Dusk == 1);

        // Blend weighs each lighting key by the phase weights. Pure day at 12 gives the day energy
        // and pure night at 23 the night energy. At 19 the result is the mean of day and dusk, so
        // 19 is half day and half dusk.
        Assert.Equal(lighting.Day.SunEnergy, lighting.Blend(TimeOfDay.At(light, 12), key => key.SunEnergy));
        Assert.Equal(lighting.Night.SunEnergy, lighting.Blend(TimeOfDay.At(light, 23), key => key.SunEnergy));
        Assert.Equal((lighting.Day.SunEnergy + lighting.Dusk.SunEnergy) / 2,
            lighting.Blend(TimeOfDay.At(light, 19), key => key.SunEnergy), 9);
    }

    [Fact]
    public void HudFitsTheViewAtEveryGuiScale()
    {
        // Five 16:9 resolutions, from 960x540 to 3840x2160.
        foreach ((int width, int height) in new[] { (960, 540), (1280, 720), (1920, 1080), (2560, 1440), (3840, 2160) })
        {
            // From Auto up to step 5; each setting must resolve to a scale between 1 and the
            // largest step the screen allows.
            for (int setting = GuiScale.Auto; setting <= 5; setting++)
            {
                int scale = GuiScale.Resolve(setting, width, height);
                Assert.InRange(scale, 1, GuiScale.MaxStep(width, height));
                // The HUD is laid out in a view equal to the screen divided by the scale; for
                // example, 1920x1080 at scale 2 gives 960x540.
                int viewWidth = width / scale, viewHeight = height / scale;

                // A 132x60 status panel and a 300x40 hotbar kept clear of it. The band left
                // between them holds a 300x200 inventory and a 220x200 loot panel side by side,
                // plus a centred 600x400 panel.
                UiRect status = HudLayout.Status(viewWidth, viewHeight, 132, 60);
                UiRect hotbar = HudLayout.Hotbar(viewWidth, viewHeight, 300, 40, status);
                UiRect band = HudLayout.Band(viewWidth, viewHeight, hotbar, status);
                var (inventory, loot) = HudLayout.BesideLoot(band, (300, 200), (220, 200));
                UiRect[] placed = [status, hotbar, inventory, loot, HudLayout.Place(band, 600, 400, HudAlign.Centre)];

                string at = $"{width}x{height} at {setting}";
                // Every panel stays inside the view, no band panel overlaps the status panel or
                // the hotbar, and inventory and loot do not overlap each other.
                Assert.All(placed, rect => Assert.True(rect.Inside(viewWidth, viewHeight), at));
                Assert.False(status.Intersects(hotbar), at);
                Assert.All(placed[2..], panel => Assert.False(panel.Intersects(status) || panel.Intersects(hotbar), at));
                Assert.False(inventory.Intersects(loot), at);
            }
        }

        // Auto at 1920x1080 resolves to 2 and shows it, and a setting of 5 at 1280x720 is labelled
        // 2.
        Assert.Equal("Auto (2)", GuiScale.Label(GuiScale.Auto, 1920, 1080));
        Assert.Equal("2", GuiScale.Label(5, 1280, 720));
        // At scale 2 the text size is 16 and the display size is 48.
        Assert.Equal((16, 48), (UiTextSizes.FontSizeFor(2), UiTextSizes.DisplayFontSize(2)));
    }

    /// <summary>
    /// Reads the shipped palette file anew on each call, so one test's edits never reach another
    /// test or case.
    /// </summary>
    private static JsonObject PaletteJson() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(DataRoot, PaletteDefinition.FilePath)))!.AsObject();
}
