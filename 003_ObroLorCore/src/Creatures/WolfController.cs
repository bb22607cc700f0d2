/*
 * Runs one decision step for a pack wolf: Decide advances the wolf's tick counters, lets low
 * health force flight and a blow from a non-wolf force attention, then dispatches on the wolf's
 * mind to a helper that returns a WolfDecision carrying the next WolfState, a MoveIntent and the
 * bite, howl and stagger flags. WolfState is copied with `with` throughout. Enter resets the mind
 * timer and phase, and Phase resets only the phase timer, so every timer counts from the tick its
 * mind or phase began. Pursuit runs Hunt, then Attack, then Circle, and Circle asks RankOf so
 * wolves on the same prey spread over separate flanks. Random choices come from SeededHash over
 * the world seed, the wolf id and the tick or walk count, so the same state always gives the same
 * decision.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Combat;
using ObroLor.Core.Creatures.Definitions;
using ObroLor.Core.Determinism;
using ObroLor.Core.Generation.Dens;
using ObroLor.Core.Generation.Planning;
using ObroLor.Core.Networking;
using ObroLor.Core.Simulation;
using ObroLor.Core.World;

namespace ObroLor.Core.Creatures;

/// <summary>
/// Decides each wolf's movement, bite and howl from the committed world
/// state, through the same move intents that players use.
/// </summary>
internal static class WolfController
{
    /// <summary>
    /// Distance from a wander goal within which the wolf counts as arrived and stops walking.
    /// </summary>
    const double ArriveDistance = 1d;
    /// <summary>
    /// Prey this close counts as followed even when the senses report nothing, so a wolf at its
    /// prey's heels never loses it.
    /// </summary>
    const double TouchDistance = 2d;
    /// <summary>
    /// Radius of the wandering done around the last focus point while in Search.
    /// </summary>
    const double SearchRadius = 6d;
    /// <summary>
    /// Multiplies EngageRange to set when the approach gives up. With an EngageRange of 2, a bite
    /// begun inside 2 is abandoned only beyond 3.2, so prey at the boundary does not flip the wolf
    /// between Attack and Pursuing every tick.
    /// </summary>
    const double EngageHysteresis = 1.6;
    /// <summary>
    /// How far beyond the pack's circle radius a pursuing wolf starts circling
    /// its prey rather than running straight at it.
    /// </summary>
    const double CircleBand = 2.5;

    /// <summary>
    /// How close a wolf must be to its flank to hold there.
    /// </summary>
    const double PlaceTolerance = 0.4;

    /// <summary>
    /// How far from its flank a wolf still runs rather than walks.
    /// </summary>
    const double PlaceRunDistance = 3d;

    /// <summary>
    /// The smallest cosine between the wolf's bearing from the prey and its
    /// flank at which it heads straight for the flank; below it, the wolf
    /// swings around the prey instead of crossing it.
    /// </summary>
    const double AcrossCosine = 0.3;

    /// <summary>
    /// How close the inward leg of a feint may carry the wolf.
    /// </summary>
    const double FeintClosest = 1.8;

    /// <summary>
    /// How far apart wolves resting at the den front lie.
    /// </summary>
    const double RestSpacing = 0.9;

    /// <summary>
    /// Returns the wolf's next state and intent for one tick. light goes only to
    /// WolfSenses.Strongest. attackers is looked up by prey id and compared with this wolf's id to
    /// decide whether another wolf already holds the bite on that prey.
    /// </summary>
    public static WolfDecision Decide(
        WorldState world,
        WolfState wolf,
        CharacterState body,
        double light,
        IReadOnlyDictionary<CharacterId, CharacterId> attackers)
    {
        WolfPackDefinition pack = world.Definitions.WolfPack;
        CharacterDefinition definition = world.Definitions.CharacterOf(body);
        PlannedSite territory = world.Generated.Plan.GetSite(SiteKind.WolfTerritory);
        DenLayout den = world.Generated.Den;
        // Per-second rates in the pack definition are turned into per-tick amounts with this fixed
        // step.
        float tick = SimulationRate.TickSeconds;
        WolfState next = wolf;
        // Both counters advance before any transition. Enter and Phase then set them to zero, so
        // the tick on which a mind or phase is entered counts as 0.
        next.StateTicks = wolf.StateTicks + 1;
        next.PhaseTicks = wolf.PhaseTicks + 1;
        // Health as a share of the definition's maximum. A wolf with no body record counts as
        // unhurt and is never forced to flee.
        double health = world.Bodies.TryGet(body.Id, out BodyState bodyState)
            ? bodyState.Health / definition.Health
            : 1d;

        // Fight and flight override every mood from one consistent place.
        if (wolf.Mind != WolfMind.Flee && health < pack.FleeHealthShare)
        {
            // The Flee guard keeps this from re-entering Flee every tick, which would reset its
            // timers.
            next = Enter(next, WolfMind.Flee);
            // A non-wolf striker this tick becomes the thing to run from; otherwise the previous
            // target is kept.
            next.Target = AttackerOf(world, body.Id) is { } struck ? struck : wolf.Target;
        }

        // A fleeing wolf senses nothing, so no stimulus can pull it out of Flee.
        Stimulus? sensed = next.Mind == WolfMind.Flee ? null : WolfSenses.Strongest(world, body, light);

        // A wolf that is struck turns on whoever struck it.
        if (next.Mind is not WolfMind.Aware and not WolfMind.Pursuing and not WolfMind.Attack and not WolfMind.Flee
            && AttackerOf(world, body.Id) is { } hitter
            && world.Characters.TryGet(hitter, out CharacterState attacker))
        {
            // Retaliation skips Suspicious and Investigating and goes straight to full suspicion.
            // Wolves already engaged or fleeing are left as they are.
            next = Enter(next, WolfMind.Aware);
            next.Target = hitter;
            next.Suspicion = 1f;
            next.FocusX = attacker.Position.WorldX;
            next.FocusZ = attacker.Position.WorldZ;
        }

        // Flee, and any mind not listed, falls to the default case.
        switch (next.Mind)
        {
            case WolfMind.Unaware:
                if (sensed is { } noticed)
                {
                    next = Enter(next, WolfMind.Suspicious);
                    next.Target = noticed.Target;
                    next.FocusX = noticed.X;
                    next.FocusZ = noticed.Z;
                    // Suspicion starts from zero plus one tick's gain for this stimulus.
                    next.Suspicion = Gain(0f, noticed, pack, tick);
                    return Face(next, body, noticed.X, noticed.Z);
                }

                // Idle roaming around the den centre, within a share of the territory radius.
                return Wander(world, next, body, den.Centre, territory.Radius * pack.WanderRadiusShare, pack, den);

            case WolfMind.Suspicious:
            case WolfMind.Investigating:
                // Sense raises suspicion while something is sensed and lets it decay otherwise.
                next = Sense(next, sensed, pack, tick);
                if (next.Suspicion >= 1f)
                {
                    // Reaching full suspicion howls once, on the tick the wolf becomes Aware.
                    return Howl(Enter(next, WolfMind.Aware), body);
                }

                if (next.Suspicion <= 0f)
                {
                    next = Enter(next, WolfMind.Return);
                    next.Target = null;
                    return Stand(next);
                }

                // Crossing InvestigateAt moves a Suspicious wolf to Investigating. Nothing here
                // moves it back.
                if (next.Mind == WolfMind.Suspicious && next.Suspicion >= pack.InvestigateAt)
                {
                    next = Enter(next, WolfMind.Investigating);
                }

                // A Suspicious wolf only turns toward the focus; an Investigating one walks to it.
                return next.Mind == WolfMind.Suspicious
                    ? Face(next, body, next.FocusX, next.FocusZ)
                    : WalkTo(next, body, next.FocusX, next.FocusZ, Gait.Walk);

            case WolfMind.Aware:
                // A target that is gone or no longer prey ends awareness.
                if (!TryTarget(world, next, out CharacterState sighted))
                {
                    return Stand(Enter(next, WolfMind.LoseTarget));
                }

                next.FocusX = sighted.Position.WorldX;
                next.FocusZ = sighted.Position.WorldZ;

                // Enter zeroed StateTicks, so the wolf watches for AwareTicks ticks before it
                // runs.
                if (next.StateTicks < pack.AwareTicks)
                {
                    // The pause is watching, not running in place: the wolf
                    // faces what it has seen while it decides.
                    return Face(next, body, sighted.Position.WorldX, sighted.Position.WorldZ);
                }

                return WalkTo(Enter(next, WolfMind.Pursuing), body,
                    sighted.Position.WorldX, sighted.Position.WorldZ, Gait.Run);

            case WolfMind.Pursuing:
            case WolfMind.Attack:
                return Hunt(world, next, body, sensed, territory, pack, attackers);

            case WolfMind.LoseTarget:
                // The wolf stands for LostTicks, then starts searching.
                if (next.StateTicks < pack.LostTicks)
                {
                    return Stand(next);
                }

                next = Enter(next, WolfMind.Search);
                // In Search, UnsensedTicks counts the ticks spent searching.
                next.UnsensedTicks = 0;
                return Stand(next);

            case WolfMind.Search:
                next.UnsensedTicks = next.UnsensedTicks + 1;
                if (sensed is { } heard)
                {
                    next = Enter(next, WolfMind.Investigating);
                    next.Target = heard.Target;
                    next.FocusX = heard.X;
                    next.FocusZ = heard.Z;
                    // A stimulus heard during a search starts at the investigate threshold, so the
                    // wolf walks to it at once instead of first standing Suspicious.
                    next.Suspicion = (float)pack.InvestigateAt;
                    return WalkTo(next, body, heard.X, heard.Z, Gait.Walk);
                }

                // A search that hears nothing for SearchTicks gives up and heads home with a clean
                // slate.
                if (next.UnsensedTicks >= pack.SearchTicks)
                {
                    next = Enter(next, WolfMind.Return);
                    next.Target = null;
                    next.Suspicion = 0f;
                    return Stand(next);
                }

                // Centres on the focus as it stood at the start of this tick. keepFocus stops
                // Wander from moving that centre, and it also rules out resting during a search.
                return Wander(world, next, body, new PlanPoint(wolf.FocusX, wolf.FocusZ), SearchRadius, pack, den, true);

            case WolfMind.Return:
                // A wolf heading home reacts to a stimulus just as an Unaware one does.
                if (sensed is { } returnNoticed)
                {
                    next = Enter(next, WolfMind.Suspicious);
                    next.Target = returnNoticed.Target;
                    next.FocusX = returnNoticed.X;
                    next.FocusZ = returnNoticed.Z;
                    next.Suspicion = Gain(0f, returnNoticed, pack, tick);
                    return Face(next, body, returnNoticed.X, returnNoticed.Z);
                }

                // Home once inside the den clearing.
                if (Distance(body, den.Front.X, den.Front.Z) <= den.ClearingRadius)
                {
                    next = Enter(next, WolfMind.Unaware);
                    next.FocusX = body.Position.WorldX;
                    next.FocusZ = body.Position.WorldZ;
                    // Starting StateTicks at WanderPauseTicks counts the wander pause as already
                    // served, so the wolf does not stand through a full pause on arrival.
                    next.StateTicks = pack.WanderPauseTicks;
                    return Stand(next);
                }

                return WalkTo(next, body, den.Front.X, den.Front.Z, Gait.Walk);

            default:
                // Flee, and any mind not named above, is handled here.
                return Flee(world, next, body, pack, health);
        }
    }

    /// <summary>
    /// An engaged wolf. It bites only when no other wolf is fighting its prey,
    /// circles at its own flank when near, feints now and then, and otherwise
    /// runs at the prey.
    /// </summary>
    static WolfDecision Hunt(
        WorldState world,
        WolfState next,
        CharacterState body,
        Stimulus? sensed,
        PlannedSite territory,
        WolfPackDefinition pack,
        IReadOnlyDictionary<CharacterId, CharacterId> attackers)
    {
        // The hunt ends if the target is gone, is no longer prey, or has left the territory plus
        // LeashDistance, measured from the territory centre.
        if (!TryTarget(world, next, out CharacterState prey)
            || Distance(prey, territory.Centre.X, territory.Centre.Z) > territory.Radius + pack.LeashDistance)
        {
            return Stand(Enter(next, WolfMind.LoseTarget));
        }

        double targetDistance = Distance(body, prey.Position.WorldX, prey.Position.WorldZ);
        // A prey within touch, or still sensed, keeps the wolf's focus fresh.
        bool following = targetDistance <= TouchDistance
            || (sensed is { } held && held.Target == prey.Id);
        if (following)
        {
            next.UnsensedTicks = 0;
            next.FocusX = prey.Position.WorldX;
            next.FocusZ = prey.Position.WorldZ;
        }
        else
        {
            next.UnsensedTicks = next.UnsensedTicks + 1;
        }

        // Losing the prey for too long ends the hunt, whatever the wolf is
        // doing at the moment.
        if (next.UnsensedTicks > pack.LoseTargetTicks)
        {
            return Stand(Enter(next, WolfMind.LoseTarget));
        }

        // The bite is in flight; only its own choreography moves the wolf.
        if (next.Mind == WolfMind.Attack)
        {
            // Once in Attack, Attack alone decides until it hands the wolf back to Pursuing.
            return Attack(world, next, body, prey, targetDistance, pack);
        }

        // A bite starts only when no other wolf is recorded as fighting this prey, the prey is
        // within EngageRange, and the wolf has spent BitePauseTicks in Pursuing. Yield re-enters
        // Pursuing with StateTicks at zero, so this also spaces one wolf's bites.
        if ((!attackers.TryGetValue(prey.Id, out CharacterId fighting) || fighting == body.Id)
            && targetDistance <= pack.EngageRange
            && next.StateTicks >= pack.BitePauseTicks)
        {
            next = Phase(Enter(next, WolfMind.Attack), WolfPhase.Close);
            return Attack(world, next, body, prey, targetDistance, pack);
        }

        // Near the prey the wolf circles and may feint, rather than running straight in.
        if (targetDistance <= pack.CircleRadius + CircleBand)
        {
            return Circle(world, next, body, prey, pack, true);
        }

        // Out of circling range any feint or leftover phase is dropped, so it does not resume when
        // the wolf comes back.
        next.Phase = WolfPhase.None;

        return WalkTo(next, body, prey.Position.WorldX, prey.Position.WorldZ, Gait.Run);
    }

    /// <summary>
    /// The lunge-and-bite: close in, wind up, lunge, recover and yield. A blow
    /// taken during the wind-up staggers the wolf straight into recovery.
    /// </summary>
    static WolfDecision Attack(
        WorldState world,
        WolfState next,
        CharacterState body,
        CharacterState prey,
        double distance,
        WolfPackDefinition pack)
    {
        BiteChoreography bite = pack.Bite;
        // Phases run in order: Close, WindUp, Lunge, Recover, Yield. Each Phase call restarts
        // PhaseTicks.
        switch (next.Phase)
        {
            case WolfPhase.WindUp:
                // Being hit during the wind-up cancels the bite and goes straight to recovery,
                // with the stagger flag set.
                if (IsStruck(world, body.Id))
                {
                    WolfDecision struck = Stand(Phase(next, WolfPhase.Recover));
                    struck.Staggered = true;
                    return struck;
                }

                if (next.PhaseTicks < bite.WindUpTicks)
                {
                    return Face(next, body, prey.Position.WorldX, prey.Position.WorldZ);
                }

                // Bite is set only on the tick the wind-up ends, so each wind-up asks for one
                // bite.
                WolfDecision strike = Stand(Phase(next, WolfPhase.Lunge));
                strike.Bite = true;
                return strike;

            case WolfPhase.Lunge:
                // The wolf holds still while its body's action is active, then recovers.
                return body.Action.IsActive ? Stand(next) : Stand(Phase(next, WolfPhase.Recover));

            case WolfPhase.Recover:
                if (next.PhaseTicks >= bite.RecoverTicks)
                {
                    // Recovery over: the wolf yields and circles without feints.
                    return Circle(world, Phase(next, WolfPhase.Yield), body, prey, pack, false);
                }

                // A landed bite does not carry a wolf onto the prey.
                return distance < pack.CircleRadius
                    ? Away(next, body, prey, Gait.Run)
                    : Face(next, body, prey.Position.WorldX, prey.Position.WorldZ);

            case WolfPhase.Yield:
                // Yield keeps the wolf circling for GapTicks. Entering Pursuing afterwards
                // restarts StateTicks, which the BitePauseTicks gate in Hunt then counts.
                return next.PhaseTicks < bite.GapTicks
                    ? Circle(world, next, body, prey, pack, false)
                    : Circle(world, Enter(next, WolfMind.Pursuing), body, prey, pack, false);

            // The approach: give up when it takes too long or the prey gets
            // away, otherwise close in, back off when too near, and wind up
            // in between.
            default:
                // PhaseTicks is not reset when Close is reassigned below, so CloseMaxTicks counts
                // from the first Close tick.
                if (next.PhaseTicks > bite.CloseMaxTicks || distance > pack.EngageRange * EngageHysteresis)
                {
                    return WalkTo(Enter(next, WolfMind.Pursuing), body,
                        prey.Position.WorldX, prey.Position.WorldZ, Gait.Run);
                }

                next.Phase = WolfPhase.Close;
                // Beyond LungeRange the wolf runs in while facing the prey. Inside BackOffRange it
                // steps away, and between the two it starts the wind-up.
                if (distance > bite.LungeRange)
                {
                    return WalkTo(next, body, prey.Position.WorldX, prey.Position.WorldZ, Gait.Run, true);
                }

                return distance < bite.BackOffRange
                    ? Away(next, body, prey, Gait.Walk)
                    : Face(Phase(next, WolfPhase.WindUp), body, prey.Position.WorldX, prey.Position.WorldZ);
        }
    }

    /// <summary>
    /// Circles the prey: each wolf makes for its own flank at the pack's circle
    /// radius, facing the prey, and while circling may feint a short run in
    /// and back out.
    /// </summary>
    static WolfDecision Circle(
        WorldState world,
        WolfState next,
        CharacterState body,
        CharacterState prey,
        WolfPackDefinition pack,
        bool feints)
    {
        double dx = prey.Position.WorldX - body.Position.WorldX;
        double dz = prey.Position.WorldZ - body.Position.WorldZ;
        // Floored just above zero so dividing by it when normalising below cannot divide by zero
        // when wolf and prey coincide.
        double currentDistance = Math.Max(Math.Sqrt((dx * dx) + (dz * dz)), 1e-6);
        PlanarVector lookDirection = new((float)dx, (float)dz);

        // A feint is continued only when the caller allows feints. Otherwise a leftover feint or
        // Close phase is cleared below.
        if (feints && next.Phase == WolfPhase.Feint)
        {
            // A finished feint drops back to None and falls through, which may start another feint
            // on a check tick.
            if (next.PhaseTicks >= pack.Feint.Ticks)
            {
                next = Phase(next, WolfPhase.None);
            }
            else
            {
                // The first half of a feint runs in, no closer than
                // FeintClosest; the rest backs out again.
                bool firstHalf = next.PhaseTicks < pack.Feint.Ticks / 2;
                PlanarVector feint = firstHalf && currentDistance > FeintClosest
                    ? lookDirection
                    : new PlanarVector((float)-dx, (float)-dz);
                return new WolfDecision(next,
                    new MoveIntent(0, feint, Gait.Run, true, lookDirection),
                    false,
                    false,
                    false);
            }
        }
        else if (next.Phase is WolfPhase.Close or WolfPhase.Feint)
        {
            next = Phase(next, WolfPhase.None);
        }

        // Only phase None can start a feint, so a Yield wolf never feints.
        if (feints && next.Phase is WolfPhase.None)
        {
            // A roll happens only once every CheckTicks, offset by wolf id. With CheckTicks 30,
            // wolf 7 rolls on ticks 23, 53, 83 and so on, so wolves roll on different ticks.
            if ((world.Clock.Tick + (long)body.Id.Value) % pack.Feint.CheckTicks == 0)
            {
                // The roll depends only on seed, wolf id and tick, so replaying the same tick
                // repeats it.
                ulong key = SeededHash.Hash(
                    world.Seed,
                    (long)body.Id.Value,
                    world.Clock.Tick,
                    SimulationHashChannels.WolfFeint);
                if (SeededHash.ToUnitDouble(key) < pack.Feint.Chance)
                {
                    return new WolfDecision(
                        Phase(next, WolfPhase.Feint),
                        new MoveIntent(0, lookDirection, Gait.Run, true, lookDirection),
                        false,
                        false,
                        false);
                }
            }
        }

        // Prey with no facing are treated as facing +Z.
        PlanarVector facing = prey.Facing.IsZero ? new PlanarVector(0f, 1f) : prey.Facing;
        // Rank picks the flank; an eighth wolf wraps back to the first angle.
        double angle = FlankAngles[RankOf(world, body.Id, prey.Id) % FlankAngles.Length];
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        // Rotates the prey's facing by the flank angle. Facing (0,1) at PI/2 gives (-1,0).
        double forwardX = facing.X * cos - facing.Z * sin;
        double forwardZ = facing.X * sin + facing.Z * cos;
        // The flank point lies CircleRadius from the prey along that rotated direction.
        double pathX = prey.Position.WorldX + (forwardX * pack.CircleRadius);
        double pathZ = prey.Position.WorldZ + (forwardZ * pack.CircleRadius);
        // Unit vector from the prey out toward this wolf.
        double outwardX = -dx / currentDistance;
        double outwardZ = -dz / currentDistance;
        // Vector from the wolf to its flank point; its length decides holding and gait.
        double pointX = pathX - body.Position.WorldX;
        double pointZ = pathZ - body.Position.WorldZ;
        double flankDistance = Math.Sqrt((pointX * pointX) + (pointZ * pointZ));
        // Close enough to the flank: stand and keep facing the prey.
        if (flankDistance <= PlaceTolerance)
        {
            return new WolfDecision(next,
                new MoveIntent(0, PlanarVector.Zero, Gait.Walk, true, lookDirection),
                false,
                false,
                false);
        }

        // A wolf whose flank lies across the prey swings around it rather
        // than crossing through, easing out to the circle radius as it goes.
        PlanarVector place;
        // The dot product is the cosine between the wolf's bearing from the prey and its flank
        // direction.
        if (outwardX * forwardX + outwardZ * forwardZ < AcrossCosine)
        {
            // The sign of the cross product picks the tangent that turns toward the flank the
            // shorter way round.
            double side = outwardX * forwardZ - outwardZ * forwardX >= 0d ? 1d : -1d;
            // Pushes outward when inside the radius and inward when outside. With CircleRadius 4,
            // a distance of 3 adds 0.25 outward and a distance of 6 pulls 0.5 inward.
            double blend = (pack.CircleRadius - currentDistance) / pack.CircleRadius;
            place = new PlanarVector(
                (float)(-outwardZ * side + outwardX * blend),
                (float)(outwardX * side + outwardZ * blend));
        }
        else
        {
            place = new PlanarVector((float)pointX, (float)pointZ);
        }
        return new WolfDecision(
            next,
            new MoveIntent(
                0,
                place,
                flankDistance > PlaceRunDistance ? Gait.Run : Gait.Walk,
                true,
                lookDirection),
            false,
            false,
            false);
    }

    /// <summary>
    /// The flank angles from the prey's facing, handed out by rank: the two
    /// sides first, then behind, then the rear and front diagonals.
    /// </summary>
    static readonly double[] FlankAngles =
    [
        Math.PI / 2,
        -Math.PI / 2,
        Math.PI,
        3 * Math.PI / 4,
        -3 * Math.PI / 4,
        Math.PI / 4,
        -Math.PI / 4
    ];

    /// <summary>
    /// Where this wolf ranks among the ones already at the same prey - pursuing,
    /// or yielding after a bite there - so each of them takes its own flank instead
    /// of all heading for the first one's spot. Stable on wolf id.
    /// </summary>
    static int RankOf(WorldState world, CharacterId wolf, CharacterId prey)
    {
        int rank = 0;
        // Counts only wolves with a lower id on the same prey, so the lowest id gets rank 0.
        // Wolves 3, 5 and 9 all pursuing get the flanks PI/2, -PI/2 and PI. Wolves biting in other
        // phases are not counted, so ranks can shift when one starts a bite.
        foreach (WolfState other in world.Creatures.All)
        {
            if (other.Character.CompareTo(wolf) >= 0 || other.Target != prey)
            {
                continue;
            }

            if (other.Mind == WolfMind.Pursuing || other.Phase == WolfPhase.Yield)
            {
                rank++;
            }
        }

        return rank;
    }

    static bool IsStruck(WorldState world, CharacterId wolf)
    {
        // Any hit on the wolf counts here, including one from another wolf, unlike AttackerOf.
        foreach (Blow blow in world.Events.Blows)
        {
            if (blow.Target == wolf && blow.Outcome == BlowOutcome.Landed)
            {
                return true;
            }
        }

        return false;
    }

    static WolfDecision Flee(
        WorldState world,
        WolfState next,
        CharacterState body,
        WolfPackDefinition pack,
        double health)
    {
        // Follows the threat while it exists; otherwise the wolf flees from the last focus it
        // kept.
        if (next.Target is { } prey && world.Characters.TryGet(prey, out CharacterState threat))
        {
            next.FocusX = threat.Position.WorldX;
            next.FocusZ = threat.Position.WorldZ;
        }

        double dx = body.Position.WorldX - next.FocusX;
        double dz = body.Position.WorldZ - next.FocusZ;
        // Inside FleeDistance the wolf sprints straight away from the focus, without a facing
        // request.
        if (Math.Sqrt((dx * dx) + (dz * dz)) < pack.FleeDistance)
        {
            return new WolfDecision(next, Move(new(
                        (float)dx,
                        (float)dz),
                    Gait.Sprint),
                false,
                false,
                false);
        }

        // Past FleeDistance the wolf stands still until health reaches RecoverHealthShare, then
        // heads home.
        if (health >= pack.RecoverHealthShare)
        {
            next = Enter(next, WolfMind.Return);
            next.Target = null;
            next.Suspicion = 0f;
            return Stand(next);
        }

        return Stand(next);
    }

    /// <summary>
    /// Roams to a freshly drawn point for its own walk (<paramref name="keepFocus"/>
    /// false) or around a point a search keeps (true), pausing between walks. On its
    /// own walks a wolf sometimes makes for a rest place at the den instead and lies
    /// down there; see <see cref="RestPlace"/>.
    /// </summary>
    static WolfDecision Wander(
        WorldState world,
        WolfState next,
        CharacterState body,
        PlanPoint centre,
        double radius,
        WolfPackDefinition pack,
        DenLayout den,
        bool keepFocus = false)
    {
        // The rest roll is hashed on the walk count, so it stays the same for a whole walk and
        // changes only when Walks advances.
        bool rest = !keepFocus
            && SeededHash.ToUnitDouble(SeededHash.Hash(world.Seed, (long)body.Id.Value, next.Walks, SimulationHashChannels.WolfRest)) < pack.Rest.Chance;

        // While resting the wolf lies still for Rest.Ticks, then counts that walk as done and
        // restarts its timer.
        if (next.Phase == WolfPhase.Rest)
        {
            if (next.PhaseTicks < pack.Rest.Ticks)
            {
                return Stand(next);
            }

            next = Phase(next, WolfPhase.None);
            next.Walks = next.Walks + 1;
            next.StateTicks = 0;
            next.FocusX = body.Position.WorldX;
            next.FocusZ = body.Position.WorldZ;
            return Stand(next);
        }

        (double goalX, double goalZ) = rest
            ? RestPlace(den, body.Id)
            : Goal(world.Seed, body.Id, next.Walks, centre, radius);
        bool walking = Distance(body, goalX, goalZ) > ArriveDistance;

        // Still short of the chosen goal: walk.
        if (walking && next.StateTicks < pack.WanderPauseTicks * 6)
        {
            return WalkTo(next, body, goalX, goalZ, Gait.Walk);
        }

        // Settled on a rest spot: lie down, facing the way the den entrance faces.
        if (rest && !walking)
        {
            return Face(Phase(next, WolfPhase.Rest), body, body.Position.WorldX + den.EntranceX, body.Position.WorldZ + den.EntranceZ);
        }

        // StateTicks counts from the start of the walk, so the pause is only what is left of
        // WanderPauseTicks; a longer walk ends with no pause at all.
        if (next.StateTicks < pack.WanderPauseTicks)
        {
            return Stand(next);
        }

        // A new walk count draws a new goal next tick.
        next = next with
        {
            Walks = next.Walks + 1,
            StateTicks = 0
        };

        // Only the wolf's own walks move the focus; a search keeps its centre.
        if (!keepFocus)
        {
            next = next with
            {
                FocusX = body.Position.WorldX,
                FocusZ = body.Position.WorldZ
            };
        }

        return Stand(next);
    }

    /// <summary>
    /// Where a wolf rests: at the den's front, or a step to either side of it
    /// across the entrance, chosen by the wolf's id.
    /// </summary>
    internal static (double X, double Z) RestPlace(DenLayout den, CharacterId wolf)
    {
        // The id's remainder mod 3 sets the side. Id 4 lies at the front itself and id 5 lies
        // RestSpacing to one side.
        double side = (long)((wolf.Value % 3) - 1) * RestSpacing;
        // (-EntranceZ, EntranceX) is the entrance direction turned a quarter turn, so resting
        // wolves line up across the entrance, with spacing scaled by that vector's length.
        double x = den.Front.X - den.EntranceZ * side;
        double z = den.Front.Z + den.EntranceX * side;
        return (x, z);
    }

    /// <summary>
    /// A different point every walk, spread evenly within the radius around the
    /// centre.
    /// </summary>
    static (double X, double Z) Goal(
        ulong seed,
        CharacterId wolf,
        int walk,
        PlanPoint centre,
        double radius)
    {
        // Uniform angle around the centre, taken from the first of two hashes per walk.
        double angle = SeededHash.ToUnitDouble(
            SeededHash.Hash(seed, (long)wolf.Value, walk, 0, SimulationHashChannels.WolfWander)) * Math.PI * 2;
        // The square root spreads points evenly by area. A draw of 0.25 places the goal at half
        // the radius.
        double distance = radius * Math.Sqrt(
            SeededHash.ToUnitDouble(
                SeededHash.Hash(seed, (long)wolf.Value, walk, 1, SimulationHashChannels.WolfWander)));
        return (centre.X + (Math.Cos(angle) * distance), centre.Z + (Math.Sin(angle) * distance));
    }

    static WolfState Sense(
        WolfState wolf,
        Stimulus? sensed,
        WolfPackDefinition pack,
        float tick)
    {
        if (sensed is { } noticed)
        {
            // Something sensed refreshes the target and focus, clears the unsensed count and adds
            // suspicion.
            return wolf with
            {
                Target = noticed.Target,
                FocusX = noticed.X,
                FocusZ = noticed.Z,
                UnsensedTicks = 0,
                Suspicion = Gain(wolf.Suspicion, noticed, pack, tick)
            };
        }

        // With nothing sensed, suspicion decays and is floored at zero. A ForgetPerSecond of 0.3
        // removes 0.01 per tick, so 0.5 fades out in 50 ticks.
        return wolf with
        {
            UnsensedTicks = wolf.UnsensedTicks + 1,
            Suspicion = Math.Max(0f, (float)(wolf.Suspicion - (pack.ForgetPerSecond * tick)))
        };
    }

    static float Gain(float suspicion, Stimulus sensed, WolfPackDefinition pack, float tick)
    {
        // Capped at 1. With NoticePerSecond 0.9 and strength 1 the gain is 0.03 per tick, so
        // suspicion fills from zero in about 34 ticks.
        return Math.Min(1f, (float)(suspicion + (pack.NoticePerSecond * sensed.Strength * tick)));
    }

    static bool TryTarget(WorldState world, WolfState wolf, out CharacterState prey)
    {
        prey = default;
        // The target must still exist and still count as prey.
        return wolf.Target is { } id
            && world.Characters.TryGet(id, out prey)
            && WolfSenses.IsPrey(world, prey);
    }

    /// <summary>
    /// The first striker that is not a wolf among the blows against this wolf.
    /// </summary>
    static CharacterId? AttackerOf(WorldState world, CharacterId wolf)
    {
        foreach (Blow blow in world.Events.Blows)
        {
            // Blows from wolves are skipped, so one wolf's blow never makes another wolf its
            // target.
            if (blow.Target == wolf && !WolfSenses.IsWolf(world, blow.Attacker))
            {
                return blow.Attacker;
            }
        }

        return null;
    }

    static WolfState Enter(WolfState wolf, WolfMind mind)
    {
        // Target, focus and suspicion are left alone; callers set them after entering.
        return wolf with
        {
            Mind = mind,
            StateTicks = 0,
            Phase = WolfPhase.None,
            PhaseTicks = 0
        };
    }

    static WolfState Phase(WolfState wolf, WolfPhase phase)
    {
        // Leaves the mind and StateTicks unchanged.
        return wolf with
        {
            Phase = phase,
            PhaseTicks = 0
        };
    }

    static WolfDecision Howl(WolfState wolf, CharacterState body)
    {
        WolfDecision decision = Face(wolf, body, wolf.FocusX, wolf.FocusZ);
        decision.Howled = true;
        return decision;
    }

    static WolfDecision Stand(WolfState wolf)
    {
        // No movement and no facing request.
        return new WolfDecision(wolf, Move(PlanarVector.Zero, Gait.Walk), false, false, false);
    }

    static WolfDecision Face(WolfState wolf, CharacterState body, double x, double z)
    {
        // No movement; the look vector points at the given spot and is not normalised.
        return new WolfDecision(wolf,
            new MoveIntent(
                0,
                PlanarVector.Zero,
                Gait.Walk,
                true,
                new PlanarVector(
                    (float)(x - body.Position.WorldX),
                    (float)(z - body.Position.WorldZ))),
            false,
            false,
            false);
    }

    /// <summary>
    /// Backing off keeps the wolf facing the prey.
    /// </summary>
    static WolfDecision Away(
        WolfState wolf,
        CharacterState body,
        CharacterState prey,
        Gait gait)
    {
        // Moves directly away from the prey while facing it.
        PlanarVector toward = new(
            (float)(prey.Position.WorldX - body.Position.WorldX),
            (float)(prey.Position.WorldZ - body.Position.WorldZ));
        return new WolfDecision(wolf,
            new MoveIntent(0, new(-toward.X, -toward.Z), gait, true, toward),
            false,
            false,
            false);
    }

    static WolfDecision WalkTo(
        WolfState wolf,
        CharacterState body,
        double x,
        double z,
        Gait gait,
        bool face = false)
    {
        PlanarVector toward = new(
            (float)(x - body.Position.WorldX),
            (float)(z - body.Position.WorldZ));
        // Facing is requested only when face is true; otherwise the look vector is zero.
        return new WolfDecision(wolf,
            new MoveIntent(0, toward, gait, face, face ? toward : PlanarVector.Zero),
            false,
            false,
            false);
    }

    static MoveIntent Move(PlanarVector direction, Gait gait)
    {
        // Movement with no facing request, as used for the flee sprint.
        return new MoveIntent(0, direction, gait, false, PlanarVector.Zero);
    }

    static double Distance(CharacterState character, double x, double z)
    {
        // Planar distance over X and Z only.
        double dx = character.Position.WorldX - x;
        double dz = character.Position.WorldZ - z;
        return Math.Sqrt((dx * dx) + (dz * dz));
    }
}
