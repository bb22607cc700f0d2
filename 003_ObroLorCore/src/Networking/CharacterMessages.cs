using ObroLor.Core.Actions;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Creatures;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Items;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.World;

namespace ObroLor.Core.Networking;

/// <summary>One person's character entered or returned to view.</summary>
public sealed record CharacterAppeared(
    CharacterId Character,
    PlayerId Owner,
    CharacterAppearance Appearance,
    string Role,
    CharacterDefinitionId Definition = default) : ServerMessage;

/// <summary>A character left the world entirely.</summary>
public sealed record CharacterRemoved(CharacterId Character) : ServerMessage;

/// <summary>
/// One character's observable state.
/// </summary>
public readonly record struct CharacterSnapshot(
    CharacterId Character,
    PlayerId Owner,
    WorldPosition Position,
    PlanarVector Velocity,
    PlanarVector Facing,
    float Stamina,
    MovementState Movement,
    ItemDefinitionId HeldItem,
    ActionDefinitionId Action,
    int ActionElapsedTicks,
    bool Aiming,
    bool Indoors,
    bool Guarding = false,
    bool Charging = false,
    bool Flinching = false,
    bool Staggered = false,
    bool Bleeding = false,
    CharacterCondition Condition = CharacterCondition.Unhurt,
    ItemDefinitionId OffHandItem = default,
    WolfPhase Phase = WolfPhase.None,
    TraversalKind Traversal = TraversalKind.None,
    float TraversalProgress = 0f,
    StructureMaterial TraversalMaterial = StructureMaterial.Timber);
