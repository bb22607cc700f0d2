/*
 * Turns each character's control intent into a new position, velocity, facing and movement state
 * once per tick. Run skips characters in a traversal. For the rest it gathers carried weight, a
 * combined speed factor and any dash speed, passes them to Step, and writes the result back at the
 * same index. Step picks the gait and turns the facing. It then builds a target speed from gait
 * and footing, and either sets a flat dash velocity or eases the current velocity toward the
 * target. Finally it adds water current, resolves the move against the terrain and classifies what
 * actually happened. The public static helpers take only their arguments plus world lookups, so
 * each can be called on its own for a single character.
 */
using ObroLor.Core.Actions.Definitions;
using ObroLor.Core.Characters;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Combat;
using ObroLor.Core.Items;
using ObroLor.Core.Simulation.Movement;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// Applies intent to body: desired velocity and facing from the control, the
/// authored motion curves, water depth, mud and currents, then resolved
/// against the terrain. Characters in a traversal are left alone.
/// </summary>
internal sealed class MovementSystem : ISimulationSystem
{
    /// <summary>
    /// Below this speed, measured from the resolved displacement per second, a body that is not
    /// swimming is reported Idle.
    /// </summary>
    private const double StandingSpeed = 0.05;
    /// <summary>
    /// A quarter turn in radians. AimSpeedFactor splits the 0 to pi angle range at this point.
    /// </summary>
    private const double HalfPi = System.Math.PI / 2.0;

    public string Name => "movement";

    public void Run(WorldState world, float tickSeconds)
    {
        // The loop walks by index so SetAt can replace each state in the same slot it was read
        // from.
        for (int index = 0; index < world.Characters.Count; index++)
        {
            var character = world.Characters.All[index];
            if (character.Traversal.IsActive)
            {
                continue;
            }

            var definition = world.Definitions.CharacterOf(character);
            // A character with no inventory counts as carrying nothing.
            var carried = world.Inventories.TryGet(character.Id, out var inventory) ? inventory.Weight : 0d;
            // The terrain frame is chosen from the region the character stands in before moving,
            // and Step works in coordinates relative to that frame's origin.
            world.Characters.SetAt(index, Step(character, world.Terrain.FrameAt(character.Position.Region), definition, tickSeconds, SpeedFactor(world, character, definition), carried, DashSpeed(world, character)));
        }
    }

    /// <summary>The flat dash speed this tick, or 0 outside the window.</summary>
    public static double DashSpeed(WorldState world, CharacterState character)
    {
        ArgumentNullException.ThrowIfNull(world);
        var action = character.Action;
        // Dash speed applies only while an action is active and its hit has not yet resolved.
        if (!action.IsActive || action.HitResolved)
        {
            return 0;
        }

        var dash = world.Definitions.Actions.Find(action.Definition)?.Dash;
        // An action without a dash, or one past its dash window, gives 0. For example, Ticks 3
        // dashes while ElapsedTicks is at most 3.
        return dash is not null && action.ElapsedTicks <= dash.Ticks ? dash.Speed : 0;
    }

    /// <summary>One tick of motion for a character.</summary>
    public static CharacterState Step(
        CharacterState character,
        IMovementTerrain terrain,
        CharacterDefinition definition,
        float tickSeconds,
        double speedFactor = 1,
        double carried = 0,
        double dashSpeed = 0)
    {
        ArgumentNullException.ThrowIfNull(terrain);
        ArgumentNullException.ThrowIfNull(definition);

        var control = character.Control;
        // Every terrain query below takes these local coordinates, not world ones.
        var (localX, localZ) = character.Position.OffsetFrom(terrain.Origin);
        var wantsMove = !control.Direction.IsZero;
        var canSwim = definition.Swim is not null;
        // Swimming needs both a swim definition and water deeper than the wading depth at the
        // start position. Wading and mud are only tested when the earlier cases are false, so at
        // most one of the three holds.
        var swimming = canSwim && terrain.WaterDepth(localX, localZ) > terrain.WadingDepth;
        var wading = !swimming && terrain.IsWadeable(localX, localZ);
        var mud = !swimming && !wading && terrain.IsMud(localX, localZ);

        // Swimmers take the walk gait, but the swim speed replaces the gait speed in the target
        // below.
        var gait = swimming ? Gait.Walk : AllowedGait(character, wading, definition);
        // On mud a sprint becomes a run, so a body on mud is never reported as sprinting.
        if (mud && gait == Gait.Sprint)
        {
            gait = Gait.Run;
        }

        var facing = NextFacing(character, wantsMove, definition, tickSeconds);
        // The base speed is the swim speed, SprintSpeedFor given carried weight and stamina, or
        // the gait speed. It is multiplied by the footing factor and by the external factor
        // clamped to 0..1. For example, run speed 4 with mud factor 0.5 and speedFactor 0.8 gives
        // 1.6. With no commanded direction the target is 0.
        var targetSpeed = wantsMove
            ? (swimming
                ? definition.Swim!.Speed
                : gait == Gait.Sprint
                    ? definition.SprintSpeedFor(carried, character.Stamina)
                    : definition.SpeedOf(gait))
                * (wading ? definition.WadingSpeedFactor : 1d)
                * (mud ? definition.MudSpeedFactor : 1d)
                * System.Math.Clamp(speedFactor, 0d, 1d)
            : 0d;
        if (wantsMove)
        {
            // Alignment is the dot product of the new facing and the commanded direction; for unit
            // vectors, 1 is straight ahead and -1 is directly behind.
            var alignment = Dot(facing, control.Direction);
            if (control.Aim)
            {
                // Aiming scales the speed rather than stopping it, so strafing and backing off
                // still move the body.
                targetSpeed *= AimSpeedFactor(definition.Aim, alignment);
            }
            else if (
                !character.Action.IsActive &&
                !control.Guard &&
                alignment < System.Math.Cos(definition.Motion.SharpTurnRadians))
            {
                // Outside an action or guard, a command further off than the sharp-turn angle
                // stops the body so it turns in place first. For example, with a 90 degree sharp
                // turn the cosine is 0, so any direction behind the facing gives a target of 0.
                targetSpeed = 0;
            }
        }
        // A dash ignores acceleration and the commanded direction, moving at the flat dash speed
        // along the action's facing.
        var (velocityX, velocityZ) = dashSpeed > 0
            ? (character.Action.Facing.X * dashSpeed, character.Action.Facing.Z * dashSpeed)
            : Accelerate(character.Velocity, control.Direction, targetSpeed, definition, tickSeconds);

        if (swimming)
        {
            // The current is added after acceleration, so it carries the body even with no input
            // and is not limited by the target speed.
            var (currentX, currentZ) = terrain.Current(localX, localZ);
            velocityX += currentX;
            velocityZ += currentZ;
        }

        var nextX = localX;
        var nextZ = localZ;
        // Distance is the intended length of this tick's move, current included; the check below
        // uses it to cap what the resolver returns.
        var distance = System.Math.Sqrt((velocityX * velocityX) + (velocityZ * velocityZ)) * tickSeconds;
        // The resolver receives the planned step plus the body's collision radius, walkable slope
        // and swim ability, and returns the new local position.
        if (distance > 0)
        {
            (nextX, nextZ) = MovementResolver.Resolve(
                terrain,
                localX,
                localZ,
                velocityX * tickSeconds,
                velocityZ * tickSeconds,
                definition.CollisionRadius,
                definition.MaxWalkSlope,
                canSwim);
            var stepX = nextX - localX;
            var stepZ = nextZ - localZ;
            var travelled = System.Math.Sqrt((stepX * stepX) + (stepZ * stepZ));
            if (travelled > distance)
            {
                // The terrain can redirect the move, never speed it up.
                nextX = localX + (stepX * distance / travelled);
                nextZ = localZ + (stepZ * distance / travelled);
            }
        }

        // The stored velocity is the distance actually travelled, so a blocked move reports a
        // lower or zero velocity, and the next tick's Accelerate starts from that.
        var displacement = new PlanarVector(
            (float)((nextX - localX) / tickSeconds),
            (float)((nextZ - localZ) / tickSeconds));

        var movement = MovementState.Idle;
        // The assignment re-tests swimming at the destination, so the state and height below
        // follow where the body ended, not where it started.
        if (swimming = canSwim && terrain.WaterDepth(nextX, nextZ) > terrain.WadingDepth)
        {
            // Deep water overrules the footing: you swim, whatever is underneath.
            movement = MovementState.Swim;
        }
        else if (displacement.Length >= StandingSpeed)
        {
            // Wadeable ground reports Wade whatever the gait, and a dash reports Run, which
            // StaminaSystem drains at the run rate. A body moving without input, such as one
            // drifting or slowing down, reports Walk. Otherwise the gait decides.
            movement = terrain.IsWadeable(nextX, nextZ)
                ? MovementState.Wade
                : dashSpeed > 0
                    ? MovementState.Run
                    : !wantsMove
                        ? MovementState.Walk
                        : gait switch
                        {
                            Gait.Run => MovementState.Run,
                            Gait.Sprint => MovementState.Sprint,
                            _ => MovementState.Walk,
                        };
        }

        // A body afloat sits its float depth below the water level, never
        // below the ground. Walking on the bottom, the terrain is the answer.
        return character with
        {
            Position = WorldPosition.FromOffset(
                terrain.Origin,
                nextX,
                swimming
                    ? System.Math.Max(
                        terrain.HeightAt(nextX, nextZ),
                        terrain.WaterLevel(nextX, nextZ) - definition.Swim!.FloatDepth)
                    : terrain.HeightAt(nextX, nextZ),
                nextZ),
            Velocity = displacement,
            Facing = facing,
            Movement = movement,
            Aiming = control.Aim,
        };
    }

    /// <summary>
    /// The gait the body will actually take this tick: the commanded one,
    /// reduced to what the body can currently do. Guarding always walks.
    /// Sprint needs a body that is not wading, not exhausted, has stamina and
    /// either is already sprinting or has the authored minimum to start;
    /// aiming also drops a sprint to a run. Running needs the same body
    /// minus the sprint threshold; otherwise the body walks.
    /// </summary>
    public static Gait AllowedGait(CharacterState character, bool wading, CharacterDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // Able only gates running and sprinting. For example, a character at 0 stamina asking to
        // sprint is first demoted to a run, then to a walk.
        var able = !wading && !character.Exhausted && character.Stamina > 0f;
        var wanted = character.Control.Gait;
        if (character.Combat.IsGuarding)
        {
            return Gait.Walk;
        }

        if (wanted == Gait.Sprint)
        {
            // A body already sprinting keeps sprinting below the start minimum for as long as it
            // stays able, so the minimum only gates starting a sprint.
            var fresh = character.Movement == MovementState.Sprint
                || character.Stamina >= definition.Stamina.SprintStartMinimum;
            if (!able || character.Control.Aim || !fresh)
            {
                wanted = Gait.Run;
            }
        }

        // Demotion falls through: a refused sprint became a run above, and here drops to a walk if
        // the body cannot run either.
        if (wanted == Gait.Run && !able)
        {
            wanted = Gait.Walk;
        }

        return wanted;
    }

    /// <summary>
    /// The authored factor applied to the gait target while aiming, from the
    /// angle between facing and the commanded direction: forward for straight
    /// ahead, sideways at a right angle, backwards for reversing.
    /// </summary>
    public static double AimSpeedFactor(AimDefinition aim, double alignment)
    {
        ArgumentNullException.ThrowIfNull(aim);

        // The clamp keeps Acos inside its domain when the dot product drifts just past -1..1. For
        // example, alignment 0.5 gives an angle of pi/3, so the factor lies two thirds of the way
        // from forward to sideways; alignment -1 gives the backwards factor.
        var angle = System.Math.Acos(System.Math.Clamp(alignment, -1d, 1d));
        return angle <= HalfPi
            ? Lerp(aim.ForwardSpeedFactor, aim.SidewaysSpeedFactor, angle / HalfPi)
            : Lerp(aim.SidewaysSpeedFactor, aim.BackwardsSpeedFactor, (angle - HalfPi) / HalfPi);
    }

    /// <summary>
    /// Turns <paramref name="current"/> toward <paramref name="target"/> by at
    /// most <paramref name="maxRadians"/>, the short way round. A body with no
    /// facing takes the target at once.
    /// </summary>
    public static PlanarVector TurnTowards(PlanarVector current, PlanarVector target, double maxRadians)
    {
        if (current.IsZero)
        {
            return target;
        }

        // Atan2 of the cross and dot products gives the signed angle from current to target in
        // -pi..pi, so the turn always takes the shorter side.
        var turn = System.Math.Atan2(
            ((double)current.X * target.Z) - ((double)current.Z * target.X),
            Dot(current, target));
        // A turn within this tick's allowance returns the target itself, so small corrections land
        // exactly.
        if (System.Math.Abs(turn) <= maxRadians)
        {
            return target;
        }

        // Otherwise current is rotated by the capped angle in the turn's direction. For example, a
        // rate of 3 rad/s over a 0.05 s tick rotates 0.15 rad.
        var amount = System.Math.CopySign(maxRadians, turn);
        var cosine = System.Math.Cos(amount);
        var sine = System.Math.Sin(amount);
        return new PlanarVector(
            (float)((current.X * cosine) - (current.Z * sine)),
            (float)((current.X * sine) + (current.Z * cosine))).NormalisedOrZero(0d);
    }

    private static PlanarVector NextFacing(
        CharacterState character,
        bool wantsToMove,
        CharacterDefinition definition,
        float tickSeconds)
    {
        if (character.Action.IsActive)
        {
            // Committed action movement is directed by the action, not the turn rate.
            return character.Action.Facing;
        }

        var control = character.Control;
        PlanarVector toward;
        // Aiming, or guarding with a control facing, turns toward the control facing; aiming
        // without one holds the current facing. Otherwise the facing follows the move direction,
        // and with no input it stays as it is.
        if (control.Aim || (control.Guard && !control.Facing.IsZero))
        {
            toward = control.Facing.IsZero ? character.Facing : control.Facing;
        }
        else if (wantsToMove)
        {
            toward = control.Direction;
        }
        else
        {
            return character.Facing;
        }

        return TurnTowards(
            character.Facing,
            toward,
            definition.Motion.TurnRateRadiansPerSecond * tickSeconds);
    }

    private static (double X, double Z) Accelerate(
        PlanarVector current,
        PlanarVector direction,
        double targetSpeed,
        CharacterDefinition definition,
        float tickSeconds)
    {
        // A non-finite stored velocity is treated as standing still, so it does not feed into the
        // new velocity.
        var currentX = current.IsFinite ? current.X : 0d;
        var currentZ = current.IsFinite ? current.Z : 0d;
        var targetX = direction.X * targetSpeed;
        var targetZ = direction.Z * targetSpeed;
        var needX = targetX - currentX;
        var needZ = targetZ - currentZ;
        var need = System.Math.Sqrt((needX * needX) + (needZ * needZ));
        var speed = System.Math.Sqrt((currentX * currentX) + (currentZ * currentZ));
        var motion = definition.Motion;

        // Speeding up uses the acceleration time; slowing down uses the
        // authored deceleration, measured from the fastest gait.
        var rate = targetSpeed >= speed
            ? motion.AccelerationSeconds > 0
                ? targetSpeed / motion.AccelerationSeconds
                : double.PositiveInfinity
            : motion.DecelerationSeconds > 0
                ? definition.SprintSpeed / motion.DecelerationSeconds
                : double.PositiveInfinity;
        // Allowed is the most the velocity vector may change this tick. For example, target 6 with
        // AccelerationSeconds 0.5 gives a rate of 12, so 0.6 per 0.05 s tick. Zero seconds makes
        // the rate infinite and the change immediate.
        var allowed = rate * tickSeconds;
        // Within reach, velocity snaps exactly to the target. Otherwise it moves straight toward
        // the target by allowed, which turns it as well as changing its speed.
        if (need <= allowed)
        {
            return (targetX, targetZ);
        }

        return (currentX + (needX * allowed / need), currentZ + (needZ * allowed / need));
    }

    private static double SpeedFactor(WorldState world, CharacterState character, CharacterDefinition definition)
    {
        // The factors multiply. For example, overweight 0.8, injury 0.5 and an action factor of
        // 0.5 give 0.2; Step then clamps the product to 0..1.
        var factor = 1d;

        // Only weight strictly above the threshold slows the body; at the threshold the factor
        // stays 1.
        if (world.Inventories.TryGet(character.Id, out var inventory)
            && inventory.Weight > definition.Carry.Threshold)
        {
            factor *= definition.Carry.OverweightSpeedFactor;
        }

        // The injury factor applies only when the character has a body entry.
        if (world.Bodies.TryGet(character.Id, out var body))
        {
            factor *= InjuryRules.SpeedFactor(body, world.Definitions.BodyPlanOf(definition), world.Definitions.Injuries);
        }

        if (character.Action.IsActive
            && world.Definitions.Actions.Find(character.Action.Definition) is { } action)
        {
            // Commitment to the punch or the shot.
            factor *= action.MoveSpeedFactor;
        }

        return factor;
    }

    /// <summary>
    /// The products are taken in double so that float components do not lose precision.
    /// </summary>
    private static double Dot(PlanarVector a, PlanarVector b) => ((double)a.X * b.X) + ((double)a.Z * b.Z);

    private static double Lerp(double a, double b, double t) => a + ((b - a) * t);
}
