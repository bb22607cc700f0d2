using ObroLor.Core.Networking;
using ObroLor.Core.Players;

namespace ObroLor.Core.Simulation;

/// <summary>
/// One message, stamped with who sent it, so that commands can be queued and
/// applied to the world in order.
/// </summary>
internal readonly record struct PlayerCommand(PlayerId Player, ClientMessage Message);
