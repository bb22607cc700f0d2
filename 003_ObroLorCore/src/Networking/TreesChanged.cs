using System.Collections.Immutable;
using ObroLor.Core.Trees;

namespace ObroLor.Core.Networking;

/// <summary>
/// Fallen-tree geometry changed. Not part of the snapshot because clearings are sticky and sparse:
/// binding every region's clearing set into every snapshot would scale with somewhere the player
/// has not been. A client holds only the regions it streams, which is why a change names its region.
/// </summary>
public sealed record TreesChanged(ImmutableArray<TreeChange> Changes) : ServerMessage;
