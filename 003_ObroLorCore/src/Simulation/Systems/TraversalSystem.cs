/*
 * Runs the traversal beats once per tick in a fixed order. First, climbs struck by a blow this
 * tick are settled back; then active beats advance one tick; then explicit traverse commands are
 * tried; last, running bodies try an automatic vault. A start is checked by TraversalRules in the
 * body's terrain frame, then refused if another body stands at or is heading for the landing. A
 * started beat charges stamina, delays regeneration, clears guard and charge, and raises a noise.
 * Advancing moves the body along the beat and, at its end, either lands it or lands it and begins
 * a stationary trip beat. Because advancing runs before starting, a beat started this tick first
 * moves on the next tick.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Combat;
using ObroLor.Core.Networking;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation.Definitions;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// The body's traversal beats: the automatic vault a running body takes over a low obstacle in
/// its path, and the explicit traverse a player commands.
///
/// <para>Beats are tested in the owner's current terrain frame.</para>
/// </summary>
internal sealed class TraversalSystem : ISimulationSystem
{
    public string Name => "traversal";

    public void Run(WorldState world, float tickSeconds)
    {
        // First, so a climber struck this tick settles before any beat advances.
        CancelHitClimbs(world);

        // Walked by index and written back with SetAt, so each advanced body replaces its own slot
        // in place while the list is walked.
        for (var index = 0; index < world.Characters.Count; index++)
        {
            var character = world.Characters.All[index];

            if (character.Traversal.IsActive)
            {
                world.Characters.SetAt(index, Advance(world, character));
            }
        }

        foreach (var command in world.Commands)
        {
            // Only a TraverseIntent from a player who controls a body starts a beat, and that beat
            // heads along the body's facing rather than its movement input.
            if (command.Message is TraverseIntent
                && world.TryGetControlledCharacter(command.Player, out var character))
            {
                var refusal = TryStart(world, character, character.Facing, auto: false);

                // A refusal of a commanded beat is reported only to the player who sent the
                // command, carrying the reason.
                if (refusal != TraversalRefusal.None)
                {
                    world.Events.PlayerMessages.Add((command.Player, new TraverseRefused(character.Id, refusal)));
                }
            }
        }

        // Last, the automatic vault for bodies running at an obstacle; a refusal here is silent.
        for (var index = 0; index < world.Characters.Count; index++)
        {
            var character = world.Characters.All[index];

            // This loop runs after the command loop, so a body that has just started a commanded
            // beat is already active and WantsToVault turns it away.
            if (WantsToVault(world, character))
            {
                // The automatic vault heads along the control direction, and its refusal is
                // dropped.
                TryStart(world, character, character.Control.Direction, auto: true);
            }
        }
    }

    /// <summary>What the beat settles the body back to in place.</summary>
    /// <remarks>
    /// A trip has already run its span, so it settles at its end; any other beat cut short goes
    /// back to where it began. Either way the body is left idle and at rest.
    /// </remarks>
    public static CharacterState Settled(CharacterState character)
    {
        // An idle body comes back unchanged, so any body may be passed in.
        if (!character.Traversal.IsActive)
        {
            return character;
        }

        // A trip's Start and End are the same landing point (see Advance), so a tripping body
        // stays put, while a vault or climb cut off halfway snaps back to its Start.
        return character with
        {
            Position = character.Traversal.Kind == TraversalKind.Trip
                ? character.Traversal.End
                : character.Traversal.Start,
            Velocity = PlanarVector.Zero,
            Movement = MovementState.Idle,
            Traversal = TraversalState.None
        };
    }

    // ---- starting ---------------------------------------------------------

    /// <summary>Tests a beat and starts it if it fits.</summary>
    private static TraversalRefusal TryStart(
        WorldState world,
        CharacterState character,
        PlanarVector direction,
        bool auto)
    {
        var definition = world.Definitions.CharacterOf(character);
        var rules = world.Definitions.Traversal;
        var terrain = world.Terrain;
        // This is the frame of the body's own region, and the plan's landing comes back as an
        // offset from that frame's origin.
        var frame = terrain.FrameAt(character.Position.Region);

        // A body with no inventory counts as carrying zero weight, and the same weight feeds both
        // the rules check and the trip test below.
        var carried = world.Inventories.TryGet(character.Id, out var inventory) ? inventory.Weight : 0;
        // When the beat fits, Check fills plan with its kind, landing offset, peak and material;
        // any refusal other than None is returned unchanged.
        var refusal = TraversalRules.Check(
            frame,
            world.Traversables,
            rules,
            definition,
            character,
            carried,
            direction,
            auto,
            out var plan);

        if (refusal != TraversalRefusal.None)
        {
            return refusal;
        }

        // The landing is turned back from a frame offset into a world position before the landing
        // test, which compares world positions.
        var end = WorldPosition.FromOffset(frame.Origin, plan.EndX, plan.EndY, plan.EndZ);

        // Another body standing at the landing, or heading for it, leaves no room.
        if (LandingTaken(world, character, definition, end))
        {
            return TraversalRefusal.NoRoom;
        }

        // Any beat that is not a vault takes the climb motion for its ticks, stamina cost and
        // noise radius.
        var motion = plan.Kind == TraversalKind.Vault ? rules.Vault : rules.Climb;
        // Only an automatic beat is tested for a trip, so a commanded beat always lands cleanly.
        var tripsAfter = auto && Trips(world, character, definition, carried, rules);
        var traversal = new TraversalState(
            plan.Kind,
            ElapsedTicks: 0,
            motion.Ticks,
            character.Position,
            end,
            plan.Peak,
            plan.Material,
            tripsAfter);

        // A beat costs a flat amount of stamina, never dropping below zero.
        var stamina = (float)System.Math.Max(0, character.Stamina - motion.Stamina);

        // Example: with 10 stamina and a cost of 15, the body is left at 0 and marked exhausted;
        // this never clears Exhausted. A vault keeps the velocity of the run, while a climb stops
        // the body dead.
        world.Characters.Set(character with
        {
            Traversal = traversal,
            Velocity = plan.Kind == TraversalKind.Vault ? character.Velocity : PlanarVector.Zero,
            Movement = MovementState.Idle,
            Stamina = stamina,
            Exhausted = character.Exhausted || stamina <= 0f,

            // Regeneration waits at least the definition's delay; a longer wait already running is kept.
            RegenDelay = (float)System.Math.Max(
                character.RegenDelay,
                definition.Stamina.RegenDelaySeconds),

            // A ledge cancels guard and charge both.
            Combat = character.Combat with { GuardTicks = 0, ChargeTicks = 0 }
        });

        // The beat makes a noise at its start.
        world.Events.Noises.Add(new Noise(character.Id, character.Position, motion.NoiseRadius));

        return TraversalRefusal.None;
    }

    /// <summary>
    /// Whether a body tangles up as it lands: too heavy, too tired a body, or one too lamed in a
    /// leg to clear the obstacle without it.
    /// </summary>
    public static bool Trips(
        WorldState world,
        CharacterState character,
        CharacterDefinition kind,
        double carried,
        TraversalDefinition rules)
    {
        ArgumentNullException.ThrowIfNull(world);
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(rules);

        // Weight counts only for a kind that has an inventory, and only when it is strictly above
        // the threshold.
        if (kind.Carry.HasInventory && carried > kind.Carry.Threshold)
        {
            return true;
        }

        // Example: with a LowStaminaShare of 0.25 and a maximum of 100, stamina below 25 trips the
        // body, while exactly 25 does not.
        if (character.Stamina < rules.Trip.LowStaminaShare * kind.Stamina.Max)
        {
            return true;
        }

        // A character with no body record in world.Bodies is never counted as lamed.
        return world.Bodies.TryGet(character.Id, out var body)
            && InjuryRules.HasLegInjury(body, world.Definitions.BodyPlanOf(kind));
    }

    // ---- testing the landing ----------------------------------------------

    /// <summary>
    /// Whether another outdoor body stands at the landing or is already traversing toward it,
    /// measured horizontally against the sum of both collision radii.
    /// </summary>
    private static bool LandingTaken(
        WorldState world,
        CharacterState character,
        CharacterDefinition definition,
        WorldPosition end)
    {
        foreach (var other in world.Characters.All)
        {
            // Only other outdoor bodies can block a landing; the mover's own entry is skipped.
            if (other.Id == character.Id || other.Indoors)
            {
                continue;
            }

            // Example: two radii of 0.4 give a reach of 0.8, so another body 0.7 m from the
            // landing blocks it and one 0.8 m away does not, since both tests are strict.
            var reach = definition.CollisionRadius + world.Definitions.CharacterOf(other).CollisionRadius;

            // What the other body is heading for, not merely where its feet are: across a vault they
            // are not on the same side of the wall until they have landed.
            var settling = other.Traversal.IsActive
                && WorldPosition.HorizontalDistance(end, other.Traversal.End) < reach;

            if (WorldPosition.HorizontalDistance(end, other.Position) < reach || settling)
            {
                return true;
            }
        }

        return false;
    }

    // ---- advancing ---------------------------------------------------------

    /// <summary>Steps one body one tick along its beat, landing it when the beat is done.</summary>
    private static CharacterState Advance(WorldState world, CharacterState character)
    {
        // ElapsedTicks is raised first, so a beat of 4 ticks moves the body on its first three
        // advances and finishes on the fourth.
        var traversal = character.Traversal with { ElapsedTicks = character.Traversal.ElapsedTicks + 1 };

        if (traversal.ElapsedTicks < traversal.Ticks)
        {
            // Mid-beat, the position comes from the beat's own At at its current progress, and
            // Movement is held at Idle throughout.
            return character with
            {
                Traversal = traversal,
                Position = traversal.At(traversal.Progress),
                Movement = MovementState.Idle
            };
        }

        // A trip is the whole of the beat; there is no landing to land on.
        if (traversal.Kind == TraversalKind.Trip)
        {
            // The tripping body already stands at the trip's End, so only the beat is cleared.
            return character with
            {
                Traversal = TraversalState.None,
                Movement = MovementState.Idle
            };
        }

        // A beat that ends in a trip lands the body and starts the trip from the landing.
        if (traversal.TripsAfter)
        {
            var blunder = world.Definitions.Traversal.Trip;

            // This tripping noise is raised at the landing, on top of the noise made when the beat
            // began.
            world.Events.Noises.Add(new Noise(character.Id, traversal.End, blunder.NoiseRadius));

            // The trip beat starts and ends at the landing with no peak, and its TripsAfter is
            // false, so a trip never leads to another trip; velocity is zeroed here, unlike on a
            // clean landing.
            return character with
            {
                Position = traversal.End,
                Velocity = PlanarVector.Zero,
                Movement = MovementState.Idle,
                Traversal = new TraversalState(
                    TraversalKind.Trip,
                    ElapsedTicks: 0,
                    blunder.Ticks,
                    Start: traversal.End,
                    End: traversal.End,
                    Peak: 0f,
                    traversal.Material,
                    TripsAfter: false)
            };
        }

        // A clean landing leaves velocity untouched, so a vault carries the run's speed through
        // it.
        return character with
        {
            Position = traversal.End,
            Movement = MovementState.Idle,
            Traversal = TraversalState.None
        };
    }

    /// <summary>
    /// Cancels every climb a blow reached this tick.
    /// </summary>
    /// <remarks>
    /// Every blow cancels, whatever its kind; the climber settles back where the climb began.
    /// </remarks>
    private static void CancelHitClimbs(WorldState world)
    {
        // Only climbs are cut short; a body hit mid-vault or mid-trip carries on with its beat.
        foreach (var blow in world.Events.Blows)
        {
            if (world.Characters.TryGet(blow.Target, out var character)
                && character.Traversal.Kind == TraversalKind.Climb)
            {
                world.Characters.Set(Settled(character));
            }
        }
    }

    // ---- the impulse -------------------------------------------------------

    /// <summary>Whether the body means to vault through its own running, and may.</summary>
    /// <remarks>
    /// An outdoor body that vaults, moving at or above its kind's auto-vault gait and faster than
    /// walking, tries to vault whatever lies ahead of it.
    /// </remarks>
    private static bool WantsToVault(WorldState world, CharacterState character)
    {
        // A body already in a beat, with no movement input, or indoors never tries an automatic
        // vault.
        if (character.Traversal.IsActive
            || character.Control.Direction.IsZero
            || character.Indoors)
        {
            return false;
        }

        var definition = world.Definitions.CharacterOf(character);
        var traversing = definition.Traversing;

        if (!traversing.Vaults)
        {
            return false;
        }

        var frame = world.Terrain.FrameAt(character.Position.Region);
        // Wadeability is read at the body's offset within its own region's frame.
        var (localX, localZ) = character.Position.OffsetFrom(frame.Origin);
        var wadeable = frame.IsWadeable(localX, localZ);

        // The gait the body is allowed here, given whether the ground under it is wadeable,
        // decides whether it moves fast enough to vault.
        var gait = MovementSystem.AllowedGait(character, wadeable, definition);

        // Gaits are compared by their byte values, so the enum's order ranks them; the speed test
        // is strict, so a body moving at exactly walking speed does not vault.
        return (byte)gait >= (byte)traversing.AutoVaultGait
            && character.Velocity.Length > definition.WalkSpeed;
    }
}
