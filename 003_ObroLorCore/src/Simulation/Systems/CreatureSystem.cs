using System.Collections.Generic;
using ObroLor.Core.Characters;
using ObroLor.Core.Combat;
using ObroLor.Core.Creatures;
using ObroLor.Core.Networking;
using ObroLor.Core.Simulation.Definitions;

namespace ObroLor.Core.Simulation.Systems
{
    /// <summary>Runs hostile animal minds and their continuous mouth controls.</summary>
    internal sealed class CreatureSystem : ISimulationSystem
    {
        /// <inheritdoc />
        public string Name => "creatures";

        /// <inheritdoc />
        public void Run(WorldState world, float tickSeconds)
        {
            _wolves.Clear();
            _wolves.AddRange(world.Creatures.All);

            /// Build the target table before any wolf decides: each prey is held by the first
            /// wolf already attacking it.
            _attackers.Clear();
            _howls.Clear();
            foreach (var wolf in _wolves)
            {
                if (wolf.Mind != WolfMind.Attack || wolf.Target is not { } prey) continue;

                _attackers.TryAdd(prey, wolf.Character);
            }

            double daylight = world.Definitions.Clock.Light.LevelAt(world.Clock.HourOfDay);

            foreach (var wolf in _wolves)
            {
                if (!world.Characters.TryGet(wolf.Character, out var character)) continue;

                var decision = WolfController.Decide(world, wolf, character, daylight, _attackers);
                var advanced = character;
                advanced.Control = IntentRules.Sanitise(decision.Intent);

                if (decision.Staggered)
                {
                    advanced.Combat = advanced.Combat with
                    {
                        StaggerTicks = world.Definitions.Combat.StaggerTicks,
                        ChargeTicks = 0
                    };
                }

                world.Characters.Set(advanced);

                /// The wolf's jaw still goes through the featureless primary action path. It has
                /// no item and no hand choice, so the primary slot means tooth here.
                if (decision.Bite)
                    world.CreatureCommands.Add((wolf.Character, new PrimaryActionIntent()));

                /// Commit ownership changes only for wolves that actually made a decision.
                if (wolf.Target is { } oldTarget &&
                    _attackers.TryGetValue(oldTarget, out var previousAttacker) &&
                    previousAttacker == wolf.Character)
                {
                    _attackers.Remove(oldTarget);
                }

                if (decision.Wolf.Mind == WolfMind.Attack && decision.Wolf.Target is { } newTarget)
                    _attackers[newTarget] = wolf.Character;

                if (decision.Howled) _howls.Add(decision.Wolf);

                world.Creatures.Set(decision.Wolf);
            }

            /// Every wolf has now heard last tick's noises.
            world.Events.Noises.Clear();

            /// A howl alerts every other wolf that is not already hunting, exhausted or fleeing:
            /// it becomes aware of the howler's target and looks where the howler was looking.
            foreach (var speaker in _howls)
            {
                foreach (var listener in _wolves)
                {
                    if (listener.Character == speaker.Character) continue;
                    if (!world.Creatures.TryGet(listener.Character, out var listenerState)) continue;
                    if (listenerState.Mind is WolfMind.Attack or WolfMind.LoseTarget or WolfMind.Return
                        or WolfMind.Flee) continue;

                    world.Creatures.Set(listenerState with
                    {
                        Mind = WolfMind.Aware,
                        StateTicks = 0,
                        Target = speaker.Target,
                        Suspicion = 1f,
                        FocusX = speaker.FocusX,
                        FocusZ = speaker.FocusZ
                    });
                }
            }
        }

        private readonly List<WolfState> _wolves = new();
        private readonly Dictionary<CharacterId, CharacterId> _attackers = new();
        private readonly List<WolfState> _howls = new();
    }
}
