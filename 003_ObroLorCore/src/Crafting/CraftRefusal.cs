/*
 * Lists why a craft failed, with None as the default zero value.
 */
namespace ObroLor.Core.Crafting;

/// <summary>Why a craft was not made.</summary>
public enum CraftRefusal
{
    None,
    NothingComesOfIt,
    BadSelection,
    NotKnown,
    MissingInputs,
    NoRoom,
}
