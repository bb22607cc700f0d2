/*
 * A stand-in for the Godot engine API (GodotSharp): themes, style boxes, fonts and text lines.
 * They hold what they are given; nothing shapes or draws text.
 */
namespace Godot;

public partial class Theme : Resource
{
    private readonly Dictionary<(string Kind, string Name, string Type), object> _items = [];
    private readonly Dictionary<string, string> _variations = new(StringComparer.Ordinal);

    public Font DefaultFont { get; set; }

    public int DefaultFontSize { get; set; } = -1;

    public void Clear()
    {
        _items.Clear();
        _variations.Clear();
        DefaultFont = null;
        DefaultFontSize = -1;
    }

    public void SetColor(StringName name, StringName themeType, Color color) => _items[("color", name, themeType)] = color;

    public void SetConstant(StringName name, StringName themeType, int constant) => _items[("constant", name, themeType)] = constant;

    public void SetFont(StringName name, StringName themeType, Font font) => _items[("font", name, themeType)] = font;

    public void SetFontSize(StringName name, StringName themeType, int fontSize) => _items[("font_size", name, themeType)] = fontSize;

    public void SetIcon(StringName name, StringName themeType, Texture2D texture) => _items[("icon", name, themeType)] = texture;

    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _items[("stylebox", name, themeType)] = texture;

    public void SetTypeVariation(StringName themeType, StringName baseType) => _variations[themeType] = baseType;

    /// <summary>The constant for a type, or for the type a variation is based on.</summary>
    internal bool TryGetConstant(string name, string type, out int value)
    {
        for (var current = type; current is not null; current = _variations.GetValueOrDefault(current))
        {
            if (_items.TryGetValue(("constant", name, current), out var found))
            {
                value = (int)found;
                return true;
            }
        }

        value = 0;
        return false;
    }
}

public partial class StyleBox : Resource
{
    public float ContentMarginLeft { get; set; } = -1;

    public float ContentMarginTop { get; set; } = -1;

    public float ContentMarginRight { get; set; } = -1;

    public float ContentMarginBottom { get; set; } = -1;

    public void SetContentMarginAll(float offset) =>
        ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;
}

public partial class StyleBoxEmpty : StyleBox
{
}

public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);

    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);

    public bool AntiAliasing { get; set; } = true;

    public int BorderWidthLeft { get; set; }

    public int BorderWidthTop { get; set; }

    public int BorderWidthRight { get; set; }

    public int BorderWidthBottom { get; set; }

    internal int CornerRadius { get; private set; }

    public void SetBorderWidthAll(int width) =>
        BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;

    public void SetCornerRadiusAll(int radius) => CornerRadius = radius;
}

public partial class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = new(0, 0, 0);

    public int Thickness { get; set; } = 1;
}

public partial class Font : Resource
{
}

/// <summary>A font file's bytes and settings; no glyph is ever read from them.</summary>
public partial class FontFile : Font
{
    public byte[] Data { get; set; } = [];

    public bool AllowSystemFallback { get; set; } = true;

    public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;

    public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;

    public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;
}

public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long
    {
        Off = 0,
        Arbitrary = 1,
        Word = 2,
        WordSmart = 3,
    }

    public enum FontAntialiasing : long
    {
        None = 0,
        Gray = 1,
    }

    public enum Hinting : long
    {
        None = 0,
        Light = 1,
    }

    public enum OverrunBehavior : long
    {
        NoTrimming = 0,
        TrimEllipsis = 3,
    }

    public enum SubpixelPositioning : long
    {
        Disabled = 0,
        Auto = 1,
    }
}

/// <summary>One line of text; its ascent is taken as four fifths of the font size, and Draw draws nothing.</summary>
public partial class TextLine : RefCounted
{
    private int _fontSize = 16;

    public float Width { get; set; } = -1;

    public HorizontalAlignment Alignment { get; set; }

    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; } = TextServer.OverrunBehavior.TrimEllipsis;

    /// <summary>
    /// The text and font are ignored and only the size is kept, for the ascent; the call returns
    /// true every time, whereas Godot shapes the string with the font and can return false.
    /// </summary>
    public bool AddString(string text, Font font, int fontSize, string language = "", Variant meta = default)
    {
        _fontSize = fontSize;
        return true;
    }

    public float GetLineAscent() => _fontSize * 0.8f;

    public void Draw(Rid canvas, Vector2 pos, Color? color = null)
    {
    }
}
