using ObroLor.Core.Combat;
using ObroLor.Core.Networking;

namespace ObroLor.Core.Creatures;

/// <summary>
/// The server-side wolf loop's per-tick decision record: the advanced animation state, the
/// movement intent fed to the creature's walk, whether a bite resolved, whether the wolf
/// howled, and whether it was staggered. Carried between consecutive ticks, it is the tick
/// function's only state besides the world.
/// </summary>
internal record struct WolfDecision(
    WolfState Wolf,
    MoveIntent Intent,
    bool Bite,
    bool Howled,
    bool Staggered = false);
