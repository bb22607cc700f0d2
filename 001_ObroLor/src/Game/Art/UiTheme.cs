/*
 * Builds one shared Godot Theme from a Palette and the current window size, and keeps it in step
 * as the window or the chosen interface scale changes. Install records the root window and
 * palette, fills the shared theme, refills it on every resize, and hands it to each new top-level
 * Control that is not under a node in the plain group. Fill works out the pixel scale first and
 * stores it in static state, so Grid, ToUi and the font-size helpers always read the scale of the
 * latest fill. The sizing and spacing helpers reapply their values whenever a control raises
 * ThemeChanged, and Rebuilt is raised after each refill of the shared theme.
 */
using System;
using Godot;
using ObroLor.Core.Art;

namespace ObroLor.Game.Art;

public static class UiTheme
{
    public const string TitleVariation = "TitleLabel";
    public const string DisplayVariation = "DisplayLabel";
    public const string MutedVariation = "MutedLabel";
    public const string WorldVariation = "WorldLabel";
    /// <summary>
    /// Nodes in this group, and everything below them, are skipped when Install hands out the
    /// shared theme.
    /// </summary>
    public const string PlainGroup = "ui_plain";

    public const string TextFontFile = "Silkscreen-Regular.ttf";

    public const string BoldFontFile = "Silkscreen-Bold.ttf";

    /// <summary>
    /// Set only by Install; until then Refit and SetGuiScale store nothing in the theme.
    /// </summary>
    private static Palette? _palette;

    private static Window? _root;

    /// <summary>
    /// Holds the value already passed through GuiScale.Clean, and is fed to GuiScale when the pixel
    /// scale is resolved.
    /// </summary>
    public static int GuiScaleSetting { get; private set; } = 0;

    public static int Scale => _pixel;

    public static Vector2I WindowSize => _windowSize;

    public static event Action? Rebuilt;

    public static System.Func<string, FontFile?> FontSource { get; set; } = file =>
        ResourceLoader.Exists($"res://fonts/{file}") ? ResourceLoader.Load($"res://fonts/{file}") as FontFile : null;

    /// <summary>
    /// Starts at 1 so the helpers give usable sizes before the first fill; each Fill overwrites it.
    /// </summary>
    private static int _pixel = 1;

    /// <summary>
    /// Read by AutoStep; it holds the size from the last fill, not the live window size.
    /// </summary>
    private static Vector2I _windowSize = new(1920, 1080);

    public static int FontPixel => _pixel;

    public static int TextFontSize() => UiTextSizes.FontSizeFor(_pixel);

    /// <summary>
    /// With the default of 3 at scale 2, UiTextSizes receives 6.
    /// </summary>
    public static int DisplayFontSize(int uiPixelsPerFontPixel = 3) => UiTextSizes.FontSizeFor(uiPixelsPerFontPixel * _pixel);

    /// <summary>
    /// At scale 3, 4 UI pixels become 12 window pixels.
    /// </summary>
    public static float Grid(int uiPixels) => uiPixels * _pixel;

    /// <summary>
    /// Rounds up, so the result always covers the span: 10 window pixels at scale 3 give 3.33,
    /// which becomes 4.
    /// </summary>
    public static int ToUi(float windowPixels) => (int)MathF.Ceiling(windowPixels / _pixel);

    /// <summary>
    /// When set and returning a size, the scale is resolved against that screen as well as the
    /// window; when unset or returning null, only the window size is used.
    /// </summary>
    public static System.Func<Vector2I>? AutoScreen { get; set; }

    public static int ScaleFor(Vector2I windowSize)
    {
        return AutoScreen?.Invoke() is Vector2I screen
            ? GuiScale.ResolveOnScreen(GuiScaleSetting, screen.X, screen.Y, windowSize.X, windowSize.Y)
            : GuiScale.Resolve(GuiScaleSetting, windowSize.X, windowSize.Y);
    }

    public static int AutoStep
    {
        get
        {
            return AutoScreen?.Invoke() is Vector2I screen
                ? GuiScale.AutoStepOnScreen(screen.X, screen.Y, _windowSize.X, _windowSize.Y)
                : GuiScale.AutoStep(_windowSize.X, _windowSize.Y);
        }
    }

    /// <summary>
    /// Does nothing before Install or once the root window has been freed; otherwise it refills
    /// with the root's current size and raises Rebuilt.
    /// </summary>
    public static void Refit()
    {
        if (_palette is not null && _root is not null && GodotObject.IsInstanceValid(_root))
            Refit(_palette, _root.Size);
    }

    /// <summary>
    /// Allows 6 UI pixels per letter, so 10 letters ask for 60 UI pixels; the height of 0 leaves
    /// the current height alone.
    /// </summary>
    public static void WidthForText(Control control, int letters) => SizeForText(control, letters * 6, 0);

    /// <summary>
    /// A width or height of zero or less keeps that axis of the current minimum size. The size is
    /// applied now and again on every ThemeChanged, so it follows later changes of scale.
    /// </summary>
    public static void SizeForText(Control control, int widthUiPixels, int heightUiPixels)
    {
        ArgumentNullException.ThrowIfNull(control);
        Apply();
        control.ThemeChanged += Apply;

        void Apply() => control.CustomMinimumSize = new Vector2(widthUiPixels > 0 ? Grid(widthUiPixels) : control.CustomMinimumSize.X, heightUiPixels > 0 ? Grid(heightUiPixels) : control.CustomMinimumSize.Y);
    }

    /// <summary>
    /// Writes the constant as a theme override, both now and on each ThemeChanged.
    /// </summary>
    public static void Spacing(Control control, string constant, int uiPixels)
    {
        ArgumentNullException.ThrowIfNull(control);
        Apply();
        control.ThemeChanged += Apply;

        void Apply()
        {
            int value = (int)Grid(uiPixels);

            // Skips the write when the override already holds this value, so an unchanged override
            // is not set again on every ThemeChanged.
            if (!control.HasThemeConstantOverride(constant) || control.GetThemeConstant(constant) != value)
                control.AddThemeConstantOverride(constant, value);
        }
    }

    /// <summary>
    /// All four edges go through Spacing, so each one follows the scale on its own.
    /// </summary>
    public static void Margins(MarginContainer margin, int uiPixels)
    {
        foreach (string edge in new[] { "margin_left", "margin_top", "margin_right", "margin_bottom" })
            Spacing(margin, edge, uiPixels);
    }

    /// <summary>
    /// Text wider than width is trimmed with an ellipsis.
    /// </summary>
    public static void DrawTextInWidth(CanvasItem item, Font font, Vector2 baseline, string text, float width, int fontSize, Color colour, HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        ArgumentNullException.ThrowIfNull(item);
        TextLine line = new() { Width = width, Alignment = alignment, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        line.AddString(text, font, fontSize);
        // TextLine draws from its top edge, so the ascent is subtracted to turn the baseline into
        // that top edge. The point is rounded to whole pixels so the pixel font is not drawn
        // between pixels.
        line.Draw(item.GetCanvasItem(), (baseline - new Vector2(0f, line.GetLineAscent())).Round(), colour);
    }

    /// <summary>
    /// The value is cleaned before it is compared, and a setting that is already current returns
    /// without a refill. Before Install the setting is only stored, and the first fill uses it.
    /// </summary>
    public static void SetGuiScale(int setting)
    {
        setting = GuiScale.Clean(setting);

        if (setting == GuiScaleSetting)
            return;

        GuiScaleSetting = setting;

        if (_palette is not null && _root is not null && GodotObject.IsInstanceValid(_root))
            Refit(_palette, _root.Size);
    }

    /// <summary>
    /// Returns a fresh theme, but it still overwrites the static scale and window size, because
    /// Fill writes them.
    /// </summary>
    public static Theme Build(Palette palette, Vector2I windowSize) => Fill(new Theme(), palette, windowSize);

    /// <summary>
    /// Refills Shared in place, so controls that already point at it stay on it and pick up the new
    /// styles.
    /// </summary>
    private static void Refit(Palette palette, Vector2I windowSize)
    {
        Fill(Shared, palette, windowSize);
        Rebuilt?.Invoke();
    }

    private static Theme Fill(Theme theme, Palette palette, Vector2I windowSize)
    {
        ArgumentNullException.ThrowIfNull(palette);
        // The scale is stored before the steps below, because TextFontSize, DisplayFontSize and
        // FontPixel read _pixel.
        int px = ScaleFor(windowSize);
        _pixel = px;
        _windowSize = windowSize;
        // Drops every entry from the previous fill, so nothing from the old scale or palette
        // remains.
        theme.Clear();

        FontFile? body = LoadPixelFont(TextFontFile);
        FontFile? display = LoadPixelFont(BoldFontFile);

        // A missing font file leaves the default font unassigned by this fill.
        if (body is not null)
            theme.DefaultFont = body;

        theme.DefaultFontSize = TextFontSize();

        // This one panel box is shared by the panel types and by the normal states of Button and
        // LineEdit.
        StyleBoxFlat panel = Box(palette.Swatch("ui_panel", 0.85f), palette.Swatch("ui_border"), px);
        StyleBoxFlat hover = Box(palette.Swatch("ui_panel", 0.92f), palette.Swatch("ui_highlight"), px);
        StyleBoxFlat pressed = Box(palette.Swatch("ui_border", 0.9f), palette.Swatch("ui_highlight"), px);
        foreach (string type in new[] { "Panel", "PanelContainer", "PopupPanel" })
            theme.SetStylebox("panel", type, panel);

        theme.SetStylebox("normal", "Button", panel);
        theme.SetStylebox("hover", "Button", hover);
        theme.SetStylebox("pressed", "Button", pressed);
        // The fully transparent background leaves only the highlight border drawn over the focused
        // button.
        theme.SetStylebox("focus", "Button", Box(new Color(palette.Swatch("ui_panel"), 0f), palette.Swatch("ui_highlight"), px));

        theme.SetStylebox("normal", "LineEdit", panel);
        theme.SetStylebox("focus", "LineEdit", hover);

        // Replaces the hover box set earlier and makes its left border thicker: at scale 2 the
        // left edge is 6 window pixels and the other edges are 2.
        StyleBoxFlat menuHover = Box(palette.Swatch("ui_panel", 0.92f), palette.Swatch("ui_highlight"), px);
        menuHover.BorderWidthLeft = 3 * px;
        theme.SetStylebox("hover", "Button", menuHover);
        theme.SetStylebox("disabled", "Button", Box(palette.Swatch("ui_panel", 0.6f), palette.Swatch("ui_border", 0.5f), px));
        theme.SetColor("font_disabled_color", "Button", palette.Swatch("ui_text_muted"));

        StyleBoxFlat sliderTrack = Box(palette.Swatch("ui_panel"), palette.Swatch("ui_border"), px);
        sliderTrack.SetContentMarginAll(2 * px);
        StyleBoxFlat sliderFill = Box(palette.Swatch("ui_border"), palette.Swatch("ui_border"), px);
        sliderFill.SetContentMarginAll(2 * px);
        StyleBoxFlat sliderFillHover = Box(palette.Swatch("ui_highlight"), palette.Swatch("ui_highlight"), px);
        sliderFillHover.SetContentMarginAll(2 * px);
        theme.SetStylebox("slider", "HSlider", sliderTrack);
        theme.SetStylebox("grabber_area", "HSlider", sliderFill);
        theme.SetStylebox("grabber_area_highlight", "HSlider", sliderFillHover);
        theme.SetStylebox("focus", "HSlider", Box(new Color(palette.Swatch("ui_panel"), 0f), palette.Swatch("ui_highlight"), px));
        // The grabber is 5 by 9 UI pixels, with a frame one UI pixel wide.
        theme.SetIcon("grabber", "HSlider", Framed(palette.Swatch("ui_text"), palette.Swatch("ui_panel"), 5 * px, 9 * px, px));
        theme.SetIcon("grabber_highlight", "HSlider", Framed(palette.Swatch("ui_highlight"), palette.Swatch("ui_panel"), 5 * px, 9 * px, px));
        theme.SetIcon("tick", "HSlider", Square(palette.Swatch("ui_border"), px, 3 * px));

        StyleBoxFlat scrollTrack = Box(palette.Swatch("ui_panel", 0.9f), palette.Swatch("ui_border", 0.6f), px);
        scrollTrack.SetContentMarginAll(px);
        // With a border of 0, Box still sets a content margin of 4, so the margin is set again
        // here to one pixel.
        StyleBoxFlat scrollGrabber = Box(palette.Swatch("ui_border"), palette.Swatch("ui_border"), 0);
        scrollGrabber.SetContentMarginAll(px);
        StyleBoxFlat scrollGrabberHover = Box(palette.Swatch("ui_highlight"), palette.Swatch("ui_highlight"), 0);
        scrollGrabberHover.SetContentMarginAll(px);

        foreach (string scrollbar in new[] { "VScrollBar", "HScrollBar" })
        {
            theme.SetStylebox("scroll", scrollbar, scrollTrack);
            theme.SetStylebox("scroll_focus", scrollbar, scrollTrack);
            theme.SetStylebox("grabber", scrollbar, scrollGrabber);
            theme.SetStylebox("grabber_highlight", scrollbar, scrollGrabberHover);
            theme.SetStylebox("grabber_pressed", scrollbar, scrollGrabberHover);
        }

        theme.SetIcon("unchecked", "CheckBox", Framed(palette.Swatch("ui_panel"), palette.Swatch("ui_border"), 8 * px, 8 * px, px));
        // At scale 2 the icon is 16 by 16 pixels: a 2-pixel border, a 12 by 12 panel fill at 2,
        // and an 8 by 8 highlight centre at 4.
        theme.SetIcon("checked", "CheckBox", Checked(palette.Swatch("ui_panel"), palette.Swatch("ui_border"), palette.Swatch("ui_highlight"), 8 * px, px));
        // Empty boxes give the checkbox no backdrop in any state, so only the icon and the text
        // show.
        theme.SetStylebox("normal", "CheckBox", new StyleBoxEmpty());
        theme.SetStylebox("hover", "CheckBox", new StyleBoxEmpty());
        theme.SetStylebox("pressed", "CheckBox", new StyleBoxEmpty());
        theme.SetStylebox("focus", "CheckBox", Box(new Color(palette.Swatch("ui_panel"), 0f), palette.Swatch("ui_highlight"), px));
        theme.SetColor("font_hover_color", "CheckBox", palette.Swatch("ui_highlight"));
        theme.SetColor("font_pressed_color", "CheckBox", palette.Swatch("ui_text"));
        theme.SetConstant("h_separation", "CheckBox", 4 * px);

        // Rows, grids and flow containers all space their children 2 UI pixels apart.
        foreach (string row in new[] { "HBoxContainer", "VBoxContainer" })
            theme.SetConstant("separation", row, 2 * px);

        foreach (string grid in new[] { "GridContainer", "HFlowContainer" })
        {
            theme.SetConstant("h_separation", grid, 2 * px);
            theme.SetConstant("v_separation", grid, 2 * px);
        }

        theme.SetConstant("separation", "HSeparator", 2 * px);
        theme.SetStylebox("separator", "HSeparator", new StyleBoxLine { Color = palette.Swatch("ui_border", 0.6f), Thickness = px });

        theme.SetTypeVariation(MutedVariation, "Label");
        theme.SetColor("font_color", MutedVariation, palette.Swatch("ui_text_muted"));

        Color text = palette.Swatch("ui_text");

        // All text controls share one text colour, with the panel colour used for outlines.
        foreach (string type in new[] { "Label", "Button", "LineEdit", "CheckBox", "RichTextLabel" })
        {
            theme.SetColor("font_color", type, text);
            theme.SetColor("font_outline_color", type, palette.Swatch("ui_panel"));
        }

        theme.SetColor("font_hover_color", "Button", palette.Swatch("ui_highlight"));
        theme.SetColor("font_pressed_color", "Button", palette.Swatch("ui_highlight"));
        theme.SetColor("font_focus_color", "Button", palette.Swatch("ui_highlight"));
        // Plain labels have no outline; WorldVariation below sets its outline to one font pixel.
        theme.SetConstant("outline_size", "Label", 0);

        theme.SetTypeVariation(WorldVariation, "Label");
        theme.SetConstant("outline_size", WorldVariation, FontPixel);
        theme.SetColor("font_outline_color", WorldVariation, palette.Swatch("ui_panel", 0.9f));

        // Title labels keep the body text size but use the bold font when it loads.
        theme.SetTypeVariation(TitleVariation, "Label");
        theme.SetFontSize("font_size", TitleVariation, TextFontSize());
        if (display is not null)
            theme.SetFont("font", TitleVariation, display);

        theme.SetTypeVariation(DisplayVariation, "Label");
        // Display labels use the larger size from DisplayFontSize and an outline 3 pixels wide.
        theme.SetFontSize("font_size", DisplayVariation, DisplayFontSize());
        theme.SetConstant("outline_size", DisplayVariation, 3 * px);
        if (display is not null)
            theme.SetFont("font", DisplayVariation, display);

        return theme;
    }

    /// <summary>
    /// The resize handler refills with the palette passed here.
    /// </summary>
    public static void Install(Window root, Palette palette)
    {
        ArgumentNullException.ThrowIfNull(root);
        _palette = palette;
        _root = root;
        Fill(Shared, palette, root.Size);

        root.SizeChanged += () => Refit(palette, root.Size);

        root.GetTree().NodeAdded += node =>
        {
            // Only top-level Controls, whose parent is not a Control, are given the theme, and
            // only when they have no theme of their own; Godot passes it on to their Control
            // children.
            if (node is Control control && control.GetParent() is not Control && control.Theme is null && !UnderPlainNode(control))
                control.Theme = Shared;
        };
    }

    /// <summary>
    /// The walk starts at the node itself and climbs to the root, so a node in the group is skipped
    /// as well as everything below it.
    /// </summary>
    private static bool UnderPlainNode(Node? node)
    {
        for (Node? current = node; current is not null; current = current.GetParent())
            if (current.IsInGroup(PlainGroup))
                return true;

        return false;
    }

    /// <summary>
    /// Stays the same instance for the whole run; each fill changes its contents in place.
    /// </summary>
    private static readonly Theme Shared = new();

    /// <summary>
    /// Boxes have square corners and no anti-aliasing, so edges sit on whole pixels. The content
    /// margin is 4 times the border, with at least 4 when the border is 0.
    /// </summary>
    private static StyleBoxFlat Box(Color background, Color border, int px)
    {
        StyleBoxFlat box = new()
        {
            BgColor = background,
            BorderColor = border,
            AntiAliasing = false
        };
        box.SetBorderWidthAll(px);
        box.SetCornerRadiusAll(0);
        box.SetContentMarginAll(4 * System.Math.Max(1, px));
        return box;
    }

    private static ImageTexture Square(Color colour, int width, int height)
    {
        Image image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        image.Fill(colour);
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// The border colour fills the whole image, then the inside, inset by px on each side, is
    /// filled: at 5 by 9 with px 1, the inside is 3 by 7.
    /// </summary>
    private static ImageTexture Framed(Color fill, Color border, int width, int height, int px)
    {
        Image image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);
        image.Fill(border);
        image.FillRect(new Rect2I(px, px, width - 2 * px, height - 2 * px), fill);
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Draws three nested squares: the border, a fill inset by px, and a mark inset by 2 px.
    /// </summary>
    private static ImageTexture Checked(Color fill, Color border, Color mark, int size, int px)
    {
        Image image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
        image.Fill(border);
        image.FillRect(new Rect2I(px, px, size - 2 * px, size - 2 * px), fill);
        image.FillRect(new Rect2I(2 * px, 2 * px, size - 4 * px, size - 4 * px), mark);
        return ImageTexture.CreateFromImage(image);
    }

    private static FontFile? LoadPixelFont(string file)
    {
        FontFile? font = FontSource(file);

        if (font is null)
            return null;

        // Turning off smoothing, hinting and subpixel placement keeps the glyphs on whole pixels,
        // and with system fallback off, other fonts are never used in their place.
        font.Antialiasing = TextServer.FontAntialiasing.None;
        font.Hinting = TextServer.Hinting.None;
        font.SubpixelPositioning = TextServer.SubpixelPositioning.Disabled;
        font.AllowSystemFallback = false;
        return font;
    }
}
