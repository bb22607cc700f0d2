/*
 * Body proportions, colors and a preset index for one character, where Apron and Hat may stay
 * null.
 */
namespace ObroLor.Core.Characters;

public record struct CharacterAppearance(
    int PresetIndex,
    float Height,
    float Build,
    float LegRatio,
    float ShoulderWidth,
    Rgb Skin,
    Rgb Hair,
    int HairStyle,
    Rgb Tunic,
    Rgb Trousers,
    Rgb? Apron = null,
    Rgb? Hat = null);
