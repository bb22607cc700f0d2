using ObroLor.Core.Characters;
using ObroLor.Core.Items;

namespace ObroLor.Core.Networking;

/// <summary>
/// An item ran out of durability and was destroyed -- gone from the slot, no item
/// landing in its place. This is a separate, narrowly scoped announcement: the
/// client holding the affected character hears exactly what broke. The message
/// carries its own target, so each client decides for itself.
/// <para>
/// <paramref name="Item"/> is the snapshot removed, not an identity -- the payload
/// alone names what was lost, which is the whole useful information for the client
/// this announces to.
/// </para>
/// </summary>
public sealed record ItemBroke(CharacterId Character, ItemStack Item) : ServerMessage;
