/*
 * Holds the game's cue table, read once from the data file and then asked at runtime which clip to
 * play and at what force or gain. Read walks each section through DataObject callbacks; the
 * per-surface and per-material tables need an entry for every enum value, and item-keyed lists
 * reject repeats. With every key filled, the lookups in Footstep, Blow and TreeHit can index
 * directly without a fallback. HowlsIn keeps no state: it rehashes its keys on each call, so the
 * same world, wolf, day and hour always give the same answer. SoundIds lists every clip so the
 * whole table can be checked against what exists.
 */
using System.Text;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Creatures;
using ObroLor.Core.Creatures.Definitions;
using ObroLor.Core.Data;
using ObroLor.Core.Generation.Regions;
using ObroLor.Core.Items;

namespace ObroLor.Core.Audio;

/// <summary>
/// How something sounds — the second half of how it reads, paired with <see cref="HearingDefinition"/>'s answer to how far.
/// </summary>
/// <remarks>
/// <para>
/// <b>What is here, and what is not.</b> This is the whole table of sounds: which file a footstep makes on grass and
/// which on stone, what a heavy strike in wood and one in flesh sound like, which the parry and the block make, the
/// wolf's growl and its bite and the howl that carries across the whole island at night. The simulation decides
/// <i>when</i> and <i>how loud</i>; this class answers <i>what</i> and <i>how heavy</i>, and no driver is asked
/// anything else. A clip that cannot be found is an engine failure, same as a missing item — it cannot be silently
/// dropped, because the road would then say nothing.
/// </para>
/// <para>
/// <b>Footsteps are quiet at the foot of a sprint and loud at its top.</b> That is what a footstep is, so it is what
/// the gain is: <see cref="StepGainFloor"/>, a little above nothing, up to full, and a creature's step is louder again,
/// by <see cref="CreatureStepGain"/>, because a wolf is a wolf.
/// </para>
/// <para>
/// <b>“In the structure, not in the file.”</b> Item defaults carry a category, not a sound. The guards that block a
/// blow are materials, not the bowl and the helmet specifically, and the swing is on the <i>tool</i>, so that a child
/// wielding the same axis makes the same sound, and an item the table has never heard of makes the thud rather than no
/// sound at all.
/// </para>
/// <para>
/// <b>Ids are names, not numbers.</b> This table lives in <c>data/audio/cues.json</c>, where keeping a neat alphabetical
/// order is the normal state of affairs and not a decision anyone made about numbers — and the reader checks for
/// duplicates (a <b>name</b> can only collide with itself).
/// </para>
/// </remarks>
public sealed record AudioCueDefinition(
    IReadOnlyDictionary<SurfaceType, string> SurvivorSteps,
    IReadOnlyDictionary<SurfaceType, string> CreatureSteps,
    string WadeStep,
    double StepGainFloor,
    double CreatureStepGain,
    IReadOnlyDictionary<ItemDefinitionId, string> Swings,
    string UnarmedSwing,
    double SwingLeadSeconds,
    IReadOnlyDictionary<ImpactMaterial, string> Impacts,
    string Parry,
    IReadOnlyDictionary<ItemDefinitionId, ImpactMaterial> GuardMaterials,
    ImpactMaterial UnarmedGuard,
    double LightForce,
    double HeavyForce,
    double CreatureForce,
    string Chop,
    IReadOnlyList<ItemDefinitionId> ChopTools,
    string TreeCreak,
    string TreeFall,
    string Growl,
    string Bite,
    string Yelp,
    string Howl,
    double HowlsPerNightHour,
    InteractionSounds Interactions,
    TraversalSounds Traversal
)
{
    /// <summary>The file the whole table is read from.</summary>
    public const string FilePath = "audio/cues.json";

    /// <summary>What a step of this gait and this weight makes, on this ground.</summary>
    /// <returns>
    /// <c>null</c> when the gait makes no sound (a held breath, <see cref="MovementState.None"/> — it makes none
    /// precisely because its radius is none) or when there is no ground at all (open water, a cell that does not
    /// exist): both mean there is nothing to hear and nothing to read a surface from.
    /// </returns>
    /// <remarks>
    /// <b>Footsteps are quiet at the foot of a sprint and loud at its top</b>, which is what a footstep is:
    /// <c>floor + (1 − floor) · intensity</c>, where intensity is the gait's share of <i>its own defaults'</i>
    /// biggest radius (the creature's sprint), so that a sneak is nearly inaudible outside a few dozen paces and a
    /// sprint is the loudest thing in the wood. A creature's step is louder again, by <see cref="CreatureStepGain"/>,
    /// because a wolf is a wolf — which is the whole reading that makes the heard path readable.
    /// </remarks>
    public SoundCue? Footstep(bool creature, SurfaceType surface, MovementState movement, HearingDefinition hearing)
    {
        // The radius is looked up before the Idle test, so RadiusOf is called for every gait, Idle
        // included.
        ArgumentNullException.ThrowIfNull(hearing);
        double radius = hearing.RadiusOf(movement);

        // Any gait whose radius is zero or less also returns no cue, not just Idle.
        if (movement == MovementState.Idle || radius <= 0.0)
        {
            return null;
        }

        // Swim is not among the candidates, so the biggest radius comes from walk, run, sprint and
        // wade only.
        double biggest = Math.Max(Math.Max(hearing.Walk, hearing.Run), Math.Max(hearing.Sprint, hearing.Wade));
        // Intensity is this gait's radius as a share of the biggest; if every radius is zero the
        // share is taken as 1 rather than dividing by zero.
        double intensity = biggest > 0.0 ? radius / biggest : 1.0;

        // Wading and swimming ignore the surface and the survivor/creature split and always use
        // the single wade clip. Any other gait indexes the surface table directly, which works
        // because Read fills an entry for every SurfaceType.
        string id = movement is MovementState.Wade or MovementState.Swim
            ? WadeStep
            : (creature ? CreatureSteps : SurvivorSteps)[surface];

        // Worked example: a floor of 0.2 with a walk radius of 10 against a biggest of 40 gives
        // intensity 0.25 and gain 0.2 + 0.8 × 0.25 = 0.4. For a creature with a creature gain of
        // 1.5, that becomes 0.6.
        double gain = (StepGainFloor + ((1.0 - StepGainFloor) * intensity)) * (creature ? CreatureStepGain : 1.0);

        return new SoundCue(id, intensity, gain);
    }

    /// <summary>The swing the hand makes with this tool, or the bare hand for none.</summary>
    /// <returns>
    /// <c>null</c> when the tool has no swing listed <b>and</b> there is no bare hand to fall back on (a creature's
    /// jaws, or a table with no <c>unarmed</c>) — a clip cannot be invented, so that is no sound, which is what it
    /// always has been.
    /// </returns>
    public SoundCue? Swing(ItemDefinitionId held, bool heavy)
    {
        // An empty hand takes the unarmed clip, which is null when the file has no "unarmed"
        // entry. A held item missing from the swing table also gives null, so either way there is
        // no cue.
        string? id = held.IsNone ? UnarmedSwing : Swings.GetValueOrDefault(held);
        return id is null ? null : new SoundCue(id, heavy ? HeavyForce : LightForce);
    }

    /// <summary>What the impact <i>was</i>, as it is heard — by the strenuousness of the swing and by what it met.</summary>
    public SoundCue Blow(BlowOutcome outcome, bool attackerIsCreature, bool heavy, ItemDefinitionId guard)
    {
        // A creature attacker always uses CreatureForce, so the heavy flag matters only for
        // survivor blows.
        double force = attackerIsCreature ? CreatureForce : (heavy ? HeavyForce : LightForce);

        // A block sounds as the guard's material and a parry has its own clip. Every other outcome
        // is heard as flesh. Because Read requires a clip for every material, these indexers
        // always find one.
        string id = outcome switch
        {
            BlowOutcome.Blocked => Impacts[MaterialOf(guard)],
            BlowOutcome.Parried => Parry,
            _ => Impacts[ImpactMaterial.Flesh],
        };

        return new SoundCue(id, force);
    }

    /// <summary>What a guard is made of, and what bare flesh is when there is none to speak of.</summary>
    public ImpactMaterial MaterialOf(ItemDefinitionId guard)
        => guard.IsNone ? UnarmedGuard : (GuardMaterials.TryGetValue(guard, out ImpactMaterial material) ? material : UnarmedGuard);

    /// <summary>What the tree sounds like when it is hit — the chop in the wood, or the thud for anything else.</summary>
    /// <remarks>
    /// A tree is hit only with a tool (the action that says so is gated on it), so what is heard is the chop — but a
    /// non-tool that somehow reaches the wood still lands with <i>a sound</i>, the thud in it, at the blow's own
    /// strenuousness: nothing here can fail to produce a sound, which is what keeps the road from going silent.
    /// </remarks>
    public SoundCue TreeHit(ItemDefinitionId held, bool heavy)
    {
        // A chop and a thud both start from the same light or heavy force; only the thud is scaled
        // down below.
        double force = heavy ? HeavyForce : LightForce;

        // This is a plain linear scan with equality on the id; the list is short and is kept in
        // file order.
        foreach (ItemDefinitionId tool in ChopTools)
        {
            if (tool == held)
            {
                return new SoundCue(Chop, force);
            }
        }

        // For anything that is not a chop tool, the wood impact plays at 60% force; a heavy force
        // of 0.8 becomes 0.48.
        return new SoundCue(Impacts[ImpactMaterial.Wood], force * 0.6);
    }

    /// <summary>Whether a wolf is calling this hour, and how far into the hour.</summary>
    /// <remarks>
    /// A stateless roll keyed by the world's seed, the wolf and the hour — the same device the sky uses — so that a
    /// night is the same wherever a person stands in it and a web save never says when the last howl came. At a low
    /// <see cref="HowlsPerNightHour"/> the night is otherwise silent, and the first howl is therefore <i>a reading</i>:
    /// the night meaning that it is dangerous now, said once and then a little while off.
    /// </remarks>
    public bool HowlsIn(ulong worldSeed, ulong wolf, long day, int hour, out double into)
    {
        // Each key is XORed in and then mixed before the next key is added, so swapping day and
        // hour, or two wolves' ids, gives unrelated rolls. The unchecked casts let a negative day
        // map to a large but fixed ulong.
        ulong random = Mix(worldSeed ^ Mix(wolf ^ Mix(unchecked((ulong)day) ^ Mix(unchecked((ulong)hour) ^ 0x686F776C))));
        // The low 16 bits give the offset into the hour, in [0, 1).
        into = (random & 0xFFFF) / (double)0x10000;

        // The next 16 bits give an independent roll in [0, 1), also with a step of 1/65536. Worked
        // example: roll bits of 0x4000 give 0.25, which howls when HowlsPerNightHour is 0.3. A
        // probability of 0 never howls, and 1 always does, since the roll peaks at 65535/65536.
        return ((random >> 16) & 0xFFFF) / (double)0x10000 < HowlsPerNightHour;
    }

    /// <summary>
    /// Scrambles all 64 bits so that inputs differing by one bit give outputs with no visible
    /// relation. Only shifts, XORs and wrapping multiplications are used, so it is deterministic on
    /// every platform.
    /// </summary>
    static ulong Mix(ulong value)
    {
        value += 0x9E3779B97F4A7C15UL;
        value = (value ^ (value >> 30)) * 0xBF58476D1CE4E5B9UL;
        value = (value ^ (value >> 27)) * 0x94D049BB133111EBUL;
        return value ^ (value >> 31);
    }

    /// <summary>The cue table the game is played with, read and checked as any data is — and no sound may go unnamed.</summary>
    /// <exception cref="RetroSchemaException">
    /// A clip with no id, an id listed twice, or a material with no sound: each stands between the road and a silence
    /// that would otherwise have no cause anyone could name.
    /// </exception>
    public static AudioCueDefinition Read(DataObject data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Each GetObject callback returns a tuple that is deconstructed by position, so element
        // order here must match the variable order on the left.
        var (stepsSurvivor, stepsCreature, wade, floor, creatureGain) = data.GetObject("footsteps", static steps => (
            PerSurface(steps, "survivor"),
            PerSurface(steps, "creature"),
            WadeStep: steps.GetString("wade"),
            GainFloor: steps.GetDouble("gain_floor", 0, 1),
            CreatureGain: steps.GetDouble("creature_gain", 0, 2)));

        // "unarmed" is optional and becomes null when absent; every other swing field is required.
        var (swings, unarmed, lead) = data.GetObject("swings", static swing => (
            Swings: ItemMap(swing, "items", static entry => entry.GetString("sound")),
            Unarmed: swing.Has("unarmed") ? swing.GetString("unarmed") : null,
            Lead: swing.GetDouble("lead_seconds", 0, 1)));

        var impacts = new Dictionary<ImpactMaterial, string>();
        var guards = new Dictionary<ItemDefinitionId, ImpactMaterial>();
        ImpactMaterial unarmedGuard = ImpactMaterial.Flesh;
        string parry = string.Empty;
        double light = 0, heavy = 0, bite = 0;

        // This callback is not static because it assigns the locals declared above. It returns 0
        // only because GetObject must produce a value.
        data.GetObject("impacts", impact =>
        {
            impact.GetObject("materials", materials =>
            {
                foreach (ImpactMaterial material in Enum.GetValues<ImpactMaterial>())
                {
                    // Required, like everything else here: a material with no sound would be a silence nobody could hear coming.
                    impacts[material] = materials.GetString(material.ToString().ToLowerInvariant());
                }

                return 0;
            });

            parry = impact.GetString("parry");
            // Guards are a list of item/material pairs, and a repeated item throws through
            // ItemMap.
            guards = ItemMap(impact, "guards", static entry => entry.GetEnum<ImpactMaterial>("material"));
            unarmedGuard = impact.GetEnum<ImpactMaterial>("unarmed_guard");
            light = impact.GetDouble("light_force", 0, 1);
            heavy = impact.GetDouble("heavy_force", 0, 1);
            bite = impact.GetDouble("creature_force", 0, 1);

            return 0;
        });

        // Chop tools arrive as strings and are wrapped into ids here, keeping file order for
        // TreeHit's scan.
        var (chop, tools, creak, fall) = data.GetObject("trees", static trees => (
            Chop: trees.GetString("chop"),
            Tools: trees.GetStringArray("chop_tools", 1).Select(static id => new ItemDefinitionId(id)).ToArray(),
            Creak: trees.GetString("creak"),
            Fall: trees.GetString("fall")));

        var (growl, bitten, yelp, howl, probability) = data.GetObject("wolf", static wolf => (
            Growl: wolf.GetString("growl"),
            Bite: wolf.GetString("bite"),
            Yelp: wolf.GetString("yelp"),
            Howl: wolf.GetString("howl"),
            Probability: wolf.GetDouble("howls_per_night_hour", 0, 1)));

        // Interactions and traversal are read by their own types and stored as given.
        return new AudioCueDefinition(
            stepsSurvivor, stepsCreature, wade, floor, creatureGain,
            swings, unarmed, lead,
            impacts, parry, guards, unarmedGuard,
            light, heavy, bite,
            chop, tools, creak, fall,
            growl, bitten, yelp, howl, probability,
            data.GetObject("interactions", InteractionSounds.Read),
            data.GetObject("traversal", TraversalSounds.Read));
    }

    /// <summary>Every clip the table names, in one place, so that checking one is checking what is actually played.</summary>
    public IEnumerable<string> SoundIds()
    {
        // Clips are yielded in table order and are not de-duplicated, so a clip used in several
        // places appears several times.
        foreach (string id in SurvivorSteps.Values)
        {
            yield return id;
        }

        foreach (string id in CreatureSteps.Values)
        {
            yield return id;
        }

        foreach (string id in Swings.Values)
        {
            yield return id;
        }

        foreach (string id in Impacts.Values)
        {
            yield return id;
        }

        // Only the unarmed swing can be null after Read, so it is the only one guarded.
        if (UnarmedSwing is not null)
        {
            yield return UnarmedSwing;
        }

        foreach (string id in new[] { WadeStep, Parry, Chop, TreeCreak, TreeFall, Growl, Bite, Yelp, Howl })
        {
            yield return id;
        }

        foreach (string id in Interactions.All)
        {
            yield return id;
        }

        foreach (string id in Traversal.All)
        {
            yield return id;
        }
    }

    /// <summary>
    /// Builds a complete surface-to-clip map, requiring a key for every SurfaceType so that
    /// Footstep's indexer cannot miss.
    /// </summary>
    static Dictionary<SurfaceType, string> PerSurface(DataObject data, string name)
        => data.GetObject<Dictionary<SurfaceType, string>>(name, surfaces =>
        {
            var result = new Dictionary<SurfaceType, string>();

            foreach (SurfaceType surface in Enum.GetValues<SurfaceType>())
            {
                result[surface] = surfaces.GetString(SnakeCase(surface.ToString()));
            }

            return result;
        });

    /// <summary>A table keyed by item; a list whose entries each name an item exactly once.</summary>
    static Dictionary<ItemDefinitionId, T> ItemMap<T>(DataObject data, string name, Func<DataObject, T> read)
    {
        var result = new Dictionary<ItemDefinitionId, T>();

        // All entries are read first, then checked, so a field error inside an entry is reported
        // before any repeat.
        var entries = data.GetObjectArray(name, entry => (Item: entry.GetString("item"), Value: read(entry)));

        for (int i = 0; i < entries.Count; i++)
        {
            if (!result.TryAdd(new ItemDefinitionId(entries[i].Item), entries[i].Value))
            {
                // The error path names the list and the index of the second occurrence, such as
                // guards[3].item.
                throw data.Error($"{name}[{i}].item", $"\"{entries[i].Item}\" is listed twice");
            }
        }

        return result;
    }

    /// <summary>
    /// Puts an underscore before each capital except the first and lowercases everything, so an
    /// input such as "TallGrass" becomes "tall_grass". Runs of capitals get one underscore each, so
    /// "ABc" becomes "a_bc".
    /// </summary>
    static string SnakeCase(string pascal)
    {
        // The extra capacity only spares a regrow for a few underscores; the builder grows past it
        // when needed.
        var builder = new StringBuilder(pascal.Length + 4);

        for (int i = 0; i < pascal.Length; i++)
        {
            if (char.IsUpper(pascal[i]) && i > 0)
            {
                builder.Append('_');
            }

            builder.Append(char.ToLowerInvariant(pascal[i]));
        }

        return builder.ToString();
    }
}
