/*
 * Server message giving a client its player id, world seed, generation version, tick rate and
 * tick.
 */
using ObroLor.Core.Players;

namespace ObroLor.Core.Networking;

public sealed record Welcome(
    PlayerId Player,
    ulong WorldSeed,
    int GenerationVersion,
    int TicksPerSecond,
    long Tick) : ServerMessage;
