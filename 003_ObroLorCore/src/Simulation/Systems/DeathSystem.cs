using System.Collections.Generic;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Items;
using ObroLor.Core.Networking;
using ObroLor.Core.Npcs;
using ObroLor.Core.Players;

namespace ObroLor.Core.Simulation.Systems
{
    /// <summary>
    /// Turns fatal wounds into the data model's final document. Conversion is
    /// idempotent within a tick because the body row disappears immediately.
    /// </summary>
    internal sealed class DeathSystem : ISimulationSystem
    {
        /// <inheritdoc />
        public string Name => "death";

        /// <inheritdoc />
        public void Run(WorldState world, float tickSeconds)
        {
            _dying.Clear();

            /// Mutating the registry while enumerating it would either allocate on
            /// every snapshot or invalidate the iterator.
            foreach (var character in world.Characters.All)
            {
                if (!world.Bodies.TryGet(character.Id, out var body) ||
                    body.Health > 0.0f)
                    continue;

                _dying.Add(character);
            }

            foreach (var character in _dying)
            {
                CharacterId? killer = null;
                foreach (var blow in world.Events.Blows)
                {
                    if (blow.Target == character.Id && blow.Outcome == BlowOutcome.Landed)
                        killer = blow.Attacker;
                }

                Kill(world,
                    character,
                    killer is null ? DeathCause.Bleeding : DeathCause.Wounds,
                    killer);
            }
        }

        /// <summary>
        /// Converts a living body into a discovered corpse and a control-free
        /// death document. Both joinable views change in the same synchronous
        /// commit; clients may interpolate after receiving both.
        /// </summary>
        public static void Kill(WorldState world,
                                CharacterState character,
                                DeathCause cause,
                                CharacterId? killer)
        {
            string role = world.Npcs.TryGetByCharacter(character.Id, out var npc)
                ? npc.Id.Role
                : string.Empty;

            var corpse = new CorpseState(
                character.Id,
                character.Owner,
                character.Definition,
                character.Appearance,
                role,
                character.Position,
                character.Facing,
                world.Clock.Tick);

            var record = new DeathRecord(
                character.Id,
                character.Owner,
                character.Definition,
                world.Clock.Tick,
                world.Clock.InGameSeconds,
                character.Position,
                cause,
                killer);

            world.Characters.Remove(character.Id);
            world.Bodies.Remove(character.Id);

            /// A mind describes a living body only. The corpse registry now
            /// carries appearance/role presentation.
            world.Creatures.Remove(character.Id);

            world.Knowledge.Remove(character.Id);

            /// Exploration is fog of war over the LIVING body.
            world.ExploredMaps.Remove(character.Id);
            world.Corpses.Add(corpse);
            world.DeathRecords.Add(record);
            world.Events.CharactersRemoved.Add(character.Id);
            world.Events.CorpsesAppeared.Add(corpse);

            if (!character.Owner.IsNone && world.Players.TryGet(character.Owner, out var player))
            {
                world.Players.Set(player with
                {
                    Character = null,
                    Control = CharacterControl.None
                });
                world.TradeSessions.Remove(player.Id);
                world.OpenContainers.Remove(player.Id);
                world.Events.PlayerMessages.Add((player.Id, new SurvivorDied(record)));
            }
        }
        private readonly List<CharacterState> _dying = new();
    }
}
