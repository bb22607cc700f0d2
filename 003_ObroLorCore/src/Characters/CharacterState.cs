using ObroLor.Core.Actions;
using ObroLor.Core.Combat;
using ObroLor.Core.Players;
using ObroLor.Core.Simulation;
using ObroLor.Core.World;

namespace ObroLor.Core.Characters;

/// <summary>Every dynamic fact about one character that later systems need to see, plus what
/// makes its body what it is.</summary>
public record struct CharacterState(
    /// <summary>Stable identity. Assigned when the character spawns; saved games and networked
    /// commands both name characters by it.</summary>
    CharacterId Id,

    /// <summary>Who is driving this body. Two characters are "the same player" when their
    /// <see cref="Owner"/> matches.</summary>
    PlayerId Owner,

    /// <summary>What every other body sees.</summary>
    CharacterAppearance Appearance,

    /// <summary>Where it stands.</summary>
    WorldPosition Position,

    /// <summary>Metres per second, each axis.</summary>
    PlanarVector Velocity,

    /// <summary>The last direction moved in, as a unit vector carried past a stop. (0,0) only for
    /// a character that has never moved.</summary>
    PlanarVector Facing,

    /// <summary>0..1.</summary>
    float Stamina,

    /// <summary>Set when <see cref="Stamina"/> runs out; cleared once it has recovered.</summary>
    bool Exhausted,

    /// <summary>Time left before stamina starts to regenerate.</summary>
    float RegenDelay,

    MovementState Movement,

    CharacterControl Control,

    /// <summary>Current action.</summary>
    ActionState Action = default,

    /// <summary>Whether the character is <i>presenting</i> the ADS framing: zoomed in over a
    /// shoulder. This is a presentation flag for clients, not a combat action.</summary>
    bool Aiming = false,

    /// <summary>Whether the body is under some roof.</summary>
    bool Indoors = false,

    /// <summary>Which definition this body was rolled from.</summary>
    CharacterDefinitionId Definition = default,

    /// <summary>Conscious or not.</summary>
    CombatState Combat = default,

    TraversalState Traversal = default);
