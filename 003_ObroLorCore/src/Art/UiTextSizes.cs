/*
 * Holds the fixed glyph metrics of the retro display text and turns a UI pixel scale into font
 * sizes; the display size goes through FontSizeFor, so both clamp the scale to at least one.
 */
namespace ObroLor.Core.Art;

public static class UiTextSizes
{
    /// <summary>Native width and height of the C64 ROM and screen glyphs.</summary>
    public const int EmPixels = 8;

    /// <summary>Horizontal advance between adjacent characters, in C64 pixels.</summary>
    public const int LetterAdvance = 6;

    /// <summary>Non-tile event banners enlarge the authentic metric by an integer factor.</summary>
    public const int DisplayScale = 3;

    /// <summary>The tile prose keeps its established proportional body size, set in the retro face.</summary>
    public const int TileFontPixels = 46;

    /// <summary>Font size corresponding to one 1080-height rendering pixel per C64 em.</summary>
    public static int FontSizeFor(int uiPixel)
    {
        // A scale of zero or below counts as 1, so 0 gives 8 and 2 gives 16.
        return EmPixels * Math.Max(1, uiPixel);
    }

    /// <summary>Font size corresponding to the enlarged non-tile UI metric, itself one-to-one at 1080 height.</summary>
    public static int DisplayFontSize(int uiPixel)
    {
        // With uiPixel 2 this gives 8 × 3 × 2 = 48.
        return FontSizeFor(DisplayScale * Math.Max(1, uiPixel));
    }
}
