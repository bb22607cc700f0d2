namespace ObroLor.Core.Art;

/// <summary>A rectangle in logical pixels, top-left origin - the one shape the HUD layout works in.</summary>
public readonly record struct UiRect(int X, int Y, int Width, int Height)
{
    /// <summary>One past the rightmost pixel.</summary>
    public int Right => X + Width;

    /// <summary>One past the bottom pixel.</summary>
    public int Bottom => Y + Height;

    /// <summary>Whether the two share any pixel. Edge contact is not an overlap.</summary>
    public bool Intersects(UiRect other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>Whether the whole rectangle is inside a <paramref name="viewWidth"/>x<paramref name="viewHeight"/> view.</summary>
    public bool Inside(int viewWidth, int viewHeight) =>
        X >= 0 && Y >= 0 && Right <= viewWidth && Bottom <= viewHeight;
}
