using System.Collections.Generic;
using ObroLor.Core.Characters.Definitions;
using ObroLor.Core.Exploration;

namespace ObroLor.Core.Simulation.Systems
{
    /// <summary>
    /// Reveals the region around each PLAYER-OWNED character as it moves: fog of war over the world it has
    /// seen. A wolf's senses are not modelled as map marks, and a dead body reveals nothing.
    ///
    /// Runs once per tick — cheap, because it does nothing until the character has crossed a cell,
    /// and then composites one precomputed stencil.
    /// </summary>
    internal sealed class ExplorationSystem : ISimulationSystem
    {
        /// <inheritdoc />
        public string Name => "exploration";

        /// <param name="tickSeconds">Elapsed time since the previous mutable world step, for callers/benchmarks that vary it.</param>
        public void Run(WorldState world, float tickSeconds)
        {
            for (int i = 0; i < world.Characters.Count; ++i)
            {
                var character = world.Characters.All[i];

                /// Only a survivor: something owns it. A wolf has neither a
                /// `PlayerId` nor a use for a map.
                if (character.Owner.IsNone)
                    continue;

                var definition = world.Definitions.CharacterOf(character);
                if (definition.MapRevealRadius <= 0.0) continue;

                long cellX = ExploredMap.CellOf(character.Position.WorldX);
                long cellZ = ExploredMap.CellOf(character.Position.WorldZ);

                /// Revealing is per CELL, not per tick: a character standing still costs nothing, and one
                /// moving in a straight line reveals a new disc only each time it crosses into a new cell.
                if (!world.ExploredMaps.MoveTo(character.Id, cellX, cellZ)) continue;

                if (!_stencils.TryGetValue(definition.MapRevealRadius, out var stencil))
                {
                    stencil = new RevealStencil(definition.MapRevealRadius);
                    _stencils[definition.MapRevealRadius] = stencil;
                }

                var regions = world.Events.RevealedFor(character.Id);
                stencil.Reveal(world.ExploredMaps.For(character.Id), cellX, cellZ, regions);
            }
        }

        /// <summary>
        /// The disc stencil for each reveal radius used, keyed on radius.
        /// </summary>
        private readonly Dictionary<double, RevealStencil> _stencils = new();
    }
}
