/*
 * Each tick, asks the controller for an NPC's role for a decision. The decision is written into
 * that NPC's character as sanitised control intent and an indoor flag, with an optional instant
 * relocation, and the NPC's own updated state is stored. NPCs missing a character, a plan, a role
 * definition or a registered controller are skipped and keep their previous control. NPC states
 * are collected during the loop and written only after it, so the collection being iterated is not
 * changed mid-loop.
 */
using ObroLor.Core.Characters;
using ObroLor.Core.Npcs;
using ObroLor.Core.World;

namespace ObroLor.Core.Simulation.Systems;

/// <summary>
/// Runs each NPC's controller and applies the decision as that NPC's control
/// state, the same intent a player sends, so one movement system serves both.
/// Controllers are chosen by role.
/// </summary>
internal sealed class NpcSystem : ISimulationSystem
{
    /// <summary>
    /// Only the trader role has a controller; role lookups match the string exactly, case included.
    /// </summary>
    private readonly Dictionary<string, INpcController> _controllers =
        new(System.StringComparer.Ordinal)
        {
            ["trader"] = new TraderController(),
        };

    /// <summary>
    /// Reused across ticks and cleared at the start of each Run.
    /// </summary>
    private readonly List<NpcState> _updated = new();

    public string Name => "npc";

    public void Run(WorldState world, float tickSeconds)
    {
        _updated.Clear();
        foreach (var npc in world.Npcs.All)
        {
            if (!world.Characters.TryGet(npc.Character, out var character)
                || !world.NpcPlans.TryGetValue(npc.Id, out var plan)
                || world.Definitions.Npcs.Find(npc.Id.Role) is not { } role
                || !_controllers.TryGetValue(npc.Id.Role, out var controller))
            {
                continue;
            }

            var decision = controller.Decide(npc, character, plan, role, world.Clock);
            character = character with
            {
                Control = IntentRules.Sanitise(decision.Intent),
                Indoors = decision.Indoors,
            };
            if (decision.Relocate is { } position)
            {
                // A relocation places the body at once, on the ground.
                character = character with
                {
                    Position = WorldPosition.FromWorldMetres(
                        position.X,
                        world.Terrain.HeightAt(position.X, position.Z),
                        position.Z),
                    Velocity = PlanarVector.Zero,
                    Facing = decision.Facing.IsZero ? character.Facing : decision.Facing,
                };
            }

            world.Characters.Set(character);
            _updated.Add(decision.Npc);
        }

        foreach (var npc in _updated)
        {
            world.Npcs.Set(npc);
        }
    }
}
