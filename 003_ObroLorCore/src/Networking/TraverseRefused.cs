using ObroLor.Core.Characters;
using ObroLor.Core.Simulation.Movement;

namespace ObroLor.Core.Networking;

/// <summary>
/// The world changed underneath an in-flight transition. The subject remains on their side; they
/// can move on or retry. Graceful, not a violation — see the traversal pacts.
/// </summary>
public sealed record TraverseRefused(CharacterId Character, TraversalRefusal Reason) : ServerMessage;
