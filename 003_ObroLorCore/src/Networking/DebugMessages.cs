using System.Collections.Immutable;
using ObroLor.Core.Combat;
using ObroLor.Core.World;

namespace ObroLor.Core.Networking;

/// <summary>
/// Client → server: start a second survivor and bind this connection to it in
/// place of the one created at session start (DESIGN.md §6.7).
/// </summary>
public sealed record NewSurvivorRequest : ClientMessage;

/// <summary>Client → server: run a debug command against this connection's survivor.</summary>
public sealed record DebugCommandRequest(DebugCommand Command) : ClientMessage;

/// <summary>Server → client: blows the survivor has seen.</summary>
public sealed record BlowsSeen(ImmutableArray<Blow> Blows) : ServerMessage;

/// <summary>
/// Client → server: give this connection's survivor <see cref="Count"/> of an
/// item. <see cref="Item"/> is an item identifier (DESIGN.md §12.4) and
/// <see cref="QualityHalfStars"/> a quality in half stars (§12.3).
/// </summary>
public sealed record DebugGiveItemRequest(string Item, int Count, int QualityHalfStars) : ClientMessage;

/// <summary>
/// Client → server: teleport this connection's survivor to (<see cref="X"/>, <see
/// cref="Z"/>) in <see cref="Region"/> (DESIGN.md §9.8). The coordinates are
/// taken as floating point.
/// </summary>
public sealed record DebugTeleportRequest(RegionCoord Region, double X, double Z) : ClientMessage;

/// <summary>
/// Server → client (DESIGN.md §9.8): the outcome of a
/// <see cref="DebugTeleportRequest"/> — the refusal, if any, and the
/// survivor's resulting position.
/// </summary>
public sealed record DebugTeleportResult(TeleportRefusal Refusal, WorldPosition Position) : ServerMessage;
