/*
 * Places the HUD in logical pixels, top-left origin, in a fixed order. Status goes first, Hotbar
 * reads the status rect, and Band reads both to find the free area above them. Place or BesideLoot
 * then put panels inside that band. A status rect with zero width leaves the hotbar centred, and
 * one with zero height leaves the band bottom set by the hotbar alone.
 */
namespace ObroLor.Core.Art;

/// <summary>
/// Where a window-ful of HUD lands, before it is drawn.
/// </summary>
/// <remarks>
/// The status line sits in the bottom-right corner, the hotbar keeps clear of the status line's
/// left edge, and the band that is left keeps the <see cref="ScreenMargin"/> round the whole window.
/// </remarks>
public static class HudLayout
{
    /// <summary>Logical pixels of margin beside the script, and of clear glass round the whole HUD window.</summary>
    public const int ScreenMargin = 8;

    /// <summary>Logical pixels of clear glass between the hotbar and the status line.</summary>
    public const int HotbarClearance = 8;

    /// <summary>Logical pixels between the two panels when they sit side by side.</summary>
    public const int PanelGap = 8;

    /// <summary>
    /// The script's lines, placed in the window's bottom-right corner.
    /// </summary>
    public static UiRect Status(int viewWidth, int viewHeight, int width, int height) =>
        new(viewWidth - ScreenMargin - width, viewHeight - ScreenMargin - height, width, height);

    /// <summary>
    /// The hotbar, centred, and nudged left only when it would cross the status line's left edge.
    /// </summary>
    public static UiRect Hotbar(int viewWidth, int viewHeight, int width, int height, UiRect status)
    {
        // Example: a 640-wide view with a 200-wide hotbar gives x = 220.
        int x = (viewWidth - width) / 2;
        int statusLeft = status.X - HotbarClearance;
        // A 132-wide status in a 640 view sits at X 500, so the limit is 492. A 200-wide hotbar
        // ends at 420 and stays put. A 400-wide one ends at 520 and moves to max(8, 92) = 92.
        if (status.Width > 0 && x + width > statusLeft)
        {
            // Past the window's own margin the rows overlap rather than leaving the glass.
            x = Math.Max(ScreenMargin, statusLeft - width);
        }

        // The hotbar uses the same bottom margin as the status line, so equal heights share a
        // baseline.
        return new UiRect(x, viewHeight - ScreenMargin - height, width, height);
    }

    /// <summary>
    /// The <see cref="ScreenMargin"/> round the window, cut off where the HUD sits - the hotbar at the
    /// bottom and, when it has any, the status line above it. A panel placed here cannot cover either.
    /// </summary>
    public static UiRect Band(int viewWidth, int viewHeight, UiRect hotbar, UiRect status)
    {
        // Example: view height 360, hotbar 40 high at Y 312, status 60 high at Y 292. The bottom
        // is 292 - 8 = 284, so the band is 276 high.
        int bottom = Math.Min(hotbar.Y, status.Height > 0 ? status.Y : hotbar.Y) - ScreenMargin;
        // Max(0, …) keeps the band size non-negative when the window is too small for the margins.
        return new UiRect(ScreenMargin, ScreenMargin, Math.Max(0, viewWidth - 2 * ScreenMargin), Math.Max(0, bottom - ScreenMargin));
    }

    /// <summary>A panel of <c>width</c>x<c>height</c>, clamped to the band, vertically centred, against its left or right edge or centred.</summary>
    public static UiRect Place(UiRect band, int width, int height, HudAlign align)
    {
        // A panel larger than the band shrinks to fit, and a negative size becomes 0.
        int panelWidth = Math.Clamp(width, 0, band.Width);
        int panelHeight = Math.Clamp(height, 0, band.Height);
        // Centred example: a band at X 8, 101 wide, with a 50-wide panel gives 8 + 25 = 33. That
        // leaves 25 pixels free on the left and 26 on the right.
        int x = align switch
        {
            HudAlign.Left => band.X,
            HudAlign.Right => band.Right - panelWidth,
            // An odd leftover pixel ends up on the right.
            _ => band.X + (band.Width - panelWidth) / 2,
        };
        return new UiRect(x, band.Y + (band.Height - panelHeight) / 2, panelWidth, panelHeight);
    }

    /// <summary>
    /// Two panels in the band - side by side, gap between, inventory on the left, when both fit across.
    /// Otherwise the band is split in two halves round the gap: the inventory against the right edge of
    /// the left half, the loot against the left edge of the right half.
    /// </summary>
    public static (UiRect Inventory, UiRect Loot) BesideLoot(UiRect band, (int Width, int Height) inventory, (int Width, int Height) loot)
    {
        // Example: a 624-wide band at X 8 with two 300-wide panels needs 608 and fits, starting at
        // 8 + 8 = 16.
        int pair = inventory.Width + PanelGap + loot.Width;
        if (pair <= band.Width)
        {
            // Centred as a pair.
            int x = band.X + (band.Width - pair) / 2;
            // Each slot is exactly its panel's width, so Place only clamps it and centres it
            // vertically.
            UiRect half = band with { X = x, Width = inventory.Width };
            UiRect inventoryArea = Place(half, inventory.Width, inventory.Height, HudAlign.Left);
            half = band with { X = x + inventory.Width + PanelGap, Width = loot.Width };
            return (inventoryArea, Place(half, loot.Width, loot.Height, HudAlign.Left));
        }

        // Example: a 500-wide band splits at 246, and the right half starts 254 in and is 246
        // wide. An odd leftover pixel goes to the right half, and a panel wider than its half is
        // clamped by Place.
        int splitAt = Math.Max(0, (band.Width - PanelGap) / 2);
        UiRect front = band with { Width = splitAt };
        UiRect back = band with { X = band.X + splitAt + PanelGap, Width = Math.Max(0, band.Width - splitAt - PanelGap) };
        return (Place(front, inventory.Width, inventory.Height, HudAlign.Right),
                Place(back, loot.Width, loot.Height, HudAlign.Left));
    }
}
