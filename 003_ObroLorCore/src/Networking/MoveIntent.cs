using ObroLor.Core.Characters;
using ObroLor.Core.Simulation;

namespace ObroLor.Core.Networking;

/// <summary>
/// The movement intent a client expresses per frame: a sequence number, a planar direction (zero
/// when the player has released the keys), the gait they want, whether they are aiming, a facing,
/// and whether they want their character guarded.
/// </summary>
public sealed record MoveIntent(
    uint Sequence,
    PlanarVector Direction,
    Gait Gait,
    bool Aim,
    PlanarVector Facing,
    bool Guard = false) : ClientMessage;
