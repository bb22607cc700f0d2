/*
 * Names the uses that wear an item down, numbered from 1.
 */
namespace ObroLor.Core.Items.Definitions;

/// <summary>What use wears an item down.</summary>
public enum WearKind : byte
{
    Chop = 1,
    Hit,
    Block,
}
