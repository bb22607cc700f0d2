using ObroLor.Core.Characters;

namespace ObroLor.Core.Npcs;

/// <summary>
/// One npc, stored. An npc IDENTITY holds no position: it lives exactly
/// like a player-owned away body — <see cref="Combat.BodyState"/> and <see cref="Items.Inventory"/>
/// already store whereabouts/stock keyed by the <b>character</b>, and a settler is a character
/// whose owner is the NPC pseudo-player, parked (its row in <c>AwayCharacterTable.NpcCharacters</c>)
/// while asleep at home. So what this record holds is only what nothing else does: which character
/// is the identity, the plan phase, and the current loop index.
///
/// <para>
/// Ids are not owner data: an NPC identity predates any lease (it works unclaimed) —
/// the owner of the body that occupies it right now is an attribute of the body, used only to
/// route a player's click onto it.
/// </para>
/// </summary>
/// <param name="Id">The npc HANDLE (wire- and save-facing; not ownership state).</param>
/// <param name="Character">
/// The character that has lived this life: name, appearance, needs, and which HOME it is OF
/// (<c>CharacterState.HomeSettlement</c>). Not necessarily which settlement it is AT now — a
/// migrant walks to a settlement that is not its home.
/// </param>
public readonly record struct NpcState(
    NpcId Id,
    CharacterId Character,
    NpcActivity Activity,
    int Waypoint);
