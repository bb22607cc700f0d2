/*
 * Hands out item instance identities from a counter that starts at 1 and only grows; Restore sets
 * the counter when loading.
 */
namespace ObroLor.Core.Items;

/// <summary>
/// Hands out item instances.
/// </summary>
public sealed class ItemInstanceAllocator
{
    /// <summary>
    /// The identity the next instance will be given.
    /// </summary>
    public ulong Next { get; private set; } = 1;

    public ItemInstanceId Allocate() => new(Next++);

    /// <summary>
    /// Puts back where the counter was, for loading a save.
    /// </summary>
    internal void Restore(ulong next)
    {
        // Zero is never a valid next identity.
        if (next < 1)
        {
            throw new System.InvalidOperationException("The item instance counter starts at 1.");
        }

        Next = next;
    }
}
