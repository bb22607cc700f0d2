/*
 * Names which of a theme's three colours an element is drawn with.
 */
namespace ObroLor.Core.Art;

/// <summary>Which of a theme's three colours a drawing element uses.</summary>
public enum PaletteRole
{
    World,
    Accent,
    Interface,
}
