/*
 * Names the shape each item is drawn as; values start at 1, leaving zero unnamed.
 */
namespace ObroLor.Core.Items.Definitions;

/// <summary>The shape an item is drawn as.</summary>
public enum ItemShape : byte
{
    Log = 1,
    Branch,
    Hatchet,
    Coin,
    Cord,
    Flint,
    Sword,
    Shield,
    Bandage,
    Pelt,
    Meat,
}
