/*
 * Lets the next decision of a non-player character be computed from its own state, its character,
 * its plan, its role definition and the world clock. The interface is visible only inside its
 * assembly.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Generation.Settlements;
using ObroLor.Core.Npcs.Definitions;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Npcs;

/// <summary>Decides what a non-player character does next.</summary>
internal interface INpcController
{
    NpcDecision Decide(
        NpcState npc,
        CharacterState character,
        PlannedNpc plan,
        NpcRoleDefinition role,
        WorldClock clock);
}
