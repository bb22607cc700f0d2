/*
 * Carries a client's request to look at one entity, with the target packed into a kind, a region
 * and a single 64-bit local id. The `Of` factories build the packed form and the properties read
 * it back. For pickups, the forage source goes in bits 32 to 39 and the slot goes in the low 32
 * bits.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Generation.Forage;
using ObroLor.Core.Items;
using ObroLor.Core.World;

namespace ObroLor.Core.Networking;

/// <summary>
/// An interaction is a request to look at something: the client names the
/// thing, the server answers with what it is. Looking is the whole of it: it
/// changes no world state, so it travels as an ordinary intent rather than as
/// an action with a delivery phase and a cost.
/// </summary>
public sealed record InteractIntent(InteractTarget Target) : ClientMessage;

/// <summary>
/// The entity an interaction names — one tagged value rather than a field per
/// kind, because a client has exactly one thing under its cursor at a time and
/// three copies of "the id is zero for the others" would be a protocol that
/// could disagree with itself. The region exists because a forage pickup's
/// identity is a position within it; server-local kinds leave it at origin, where
/// the interactor's own region is what is meant. The fields are raw rather than
/// the typed ids so their codec lives in one place — this file.
/// </summary>
public readonly record struct InteractTarget(InteractTargetKind Kind, RegionCoord Region, ulong LocalId)
{
    /// <summary>Names a dropped item in the interactor's region.</summary>
    public static InteractTarget Of(GroundItemId item, RegionCoord region = default) =>
        new(InteractTargetKind.GroundItem, region, item.Value);

    /// <summary>Names a character in the interactor's region.</summary>
    public static InteractTarget Of(CharacterId character, RegionCoord region = default) =>
        new(InteractTargetKind.Character, region, character.Value);

    /// <summary>
    /// Names a generated pickup — the one kind whose identity is a position, not a
    /// number the server minted.
    /// </summary>
    public static InteractTarget Of(GeneratedPickupId pickup)
    {
        // Rejecting negative slots here means every packed pickup id holds a non-negative slot in
        // its low 32 bits.
        if (pickup.Slot < 0)
            throw new ArgumentOutOfRangeException(nameof(pickup), pickup, "A pickup slot is never negative.");

        // The source is narrowed to a byte before shifting, so only its low 8 bits survive. For
        // example, source 2 and slot 7 pack to (2 << 32) | 7 = 0x2_0000_0007.
        return new InteractTarget(InteractTargetKind.Pickup, pickup.Region, ((ulong)(byte)pickup.Source << 32) | (uint)pickup.Slot);
    }

    /// <summary>
    /// Neither this accessor nor `Character` checks `Kind`, so callers must pick the property that
    /// matches `Kind`.
    /// </summary>
    public GroundItemId GroundItem => new(LocalId);
    public CharacterId Character => new(LocalId);
    /// <summary>
    /// This reverses the packing in `Of`: shifting right by 32 recovers the source byte, and the
    /// low 32 bits cast back to int recover the slot.
    /// </summary>
    public GeneratedPickupId Pickup => new(Region, (ForageSource)(byte)(LocalId >> 32), unchecked((int)(uint)LocalId));
}
