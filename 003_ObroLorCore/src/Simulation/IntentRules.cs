/*
 * Converts a received MoveIntent into a CharacterControl in one pure step, reading and writing no
 * world state.
 */
using System;
using ObroLor.Core.Characters;
using ObroLor.Core.Networking;

namespace ObroLor.Core.Simulation;

/// <summary>
/// The pure side of one input frame: a received intent becomes a control whose vectors are
/// clamped to unit length, with small deflections read as releases.
/// </summary>
public static class IntentRules
{
    /// <summary>The magnitude below which an analogue deflection counts as released.</summary>
    private const double DeadZone = 0.001;

    /// <summary>
    /// The applied intent. The direction is clamped to a unit vector and small ones read as
    /// a release; the facing is kept only while aiming or guarding; the gait is range-checked.
    /// </summary>
    public static CharacterControl Sanitise(MoveIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);

        var direction = intent.Direction.NormalisedOrZero(DeadZone);
        // A gait value that names no Gait member, such as an arbitrary integer sent by a client,
        // falls back to Walk instead of being rejected.
        var gait = Enum.IsDefined(intent.Gait) ? intent.Gait : Gait.Walk;
        // Facing is zeroed unless aiming or guarding, so a facing sent with plain movement never
        // reaches the control.
        var facing = intent.Aim || intent.Guard ? intent.Facing.NormalisedOrZero(DeadZone) : PlanarVector.Zero;
        return new CharacterControl(direction, gait, intent.Aim, facing, intent.Guard);
    }
}
