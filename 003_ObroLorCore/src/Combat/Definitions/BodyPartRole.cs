/*
 * Sorts body parts by role, stored in a byte: vital parts, arms and legs.
 */
using ObroLor.Core.Data;
using ObroLor.Core.Items;

namespace ObroLor.Core.Combat.Definitions;

/// <summary>What a body part is to its character as a whole.</summary>
public enum BodyPartRole : byte
{
    Vital,
    Arm,
    Leg,
}
