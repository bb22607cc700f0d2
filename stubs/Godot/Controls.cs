/*
 * A stand-in for the Godot engine API (GodotSharp): canvas items and controls. They hold their
 * properties and raise their signals as C# events; there is no layout and no drawing, so a size is
 * what was set and _Draw runs only to let the item issue its (ignored) draw calls.
 */
namespace Godot;

public partial class CanvasItem : Node
{
    private static ulong _lastRid;
    private readonly Rid _rid = new(Interlocked.Increment(ref _lastRid));
    private bool _redraw;

    public enum TextureFilterEnum : long
    {
        ParentNode = 0,
        Nearest = 1,
    }

    public bool Visible { get; set; } = true;

    public Color Modulate { get; set; } = new(1, 1, 1);

    public TextureFilterEnum TextureFilter { get; set; }

    public virtual void _Draw()
    {
    }

    public Rid GetCanvasItem() => _rid;

    public void QueueRedraw() => _redraw = true;

    /// <summary>Visible, and so is every canvas item above it, inside the tree.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree) return false;
        for (Node node = this; node is CanvasItem item; node = node.GetParent())
            if (!item.Visible) return false;
        return true;
    }

    /// <summary>Takes the call and draws nothing: there is no renderer.</summary>
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false)
    {
    }

    internal override void Entered() => _redraw = true;

    internal void DrawIfQueued()
    {
        if (!_redraw || !IsVisibleInTree()) return;
        _redraw = false;
        _Draw();
    }
}

public partial class CanvasLayer : Node
{
}

public partial class Control : CanvasItem
{
    public const long NotificationThemeChanged = 45;

    private readonly Dictionary<string, object> _overrides = new(StringComparer.Ordinal);
    private Vector2 _customMinimumSize;
    private Theme _theme;

    public delegate void GuiInputEventHandler(InputEvent @event);

    public event GuiInputEventHandler GuiInput;

    public event Action MinimumSizeChanged;

    public event Action ThemeChanged;

    public enum CursorShape : long
    {
        Arrow = 0,
        PointingHand = 2,
    }

    public enum LayoutPreset : long
    {
        FullRect = 15,
    }

    public enum MouseFilterEnum : long
    {
        Stop = 0,
        Pass = 1,
        Ignore = 2,
    }

    [Flags]
    public enum SizeFlags : long
    {
        ShrinkBegin = 0,
        Fill = 1,
        Expand = 2,
        ExpandFill = 3,
        ShrinkCenter = 4,
    }

    public class MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus";
    }

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set
        {
            if (value == _customMinimumSize) return;
            _customMinimumSize = value;
            MinimumSizeChanged?.Invoke();
        }
    }

    public Vector2 Size { get; set; }

    public CursorShape MouseDefaultCursorShape { get; set; }

    public MouseFilterEnum MouseFilter { get; set; }

    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;

    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;

    public float SizeFlagsStretchRatio { get; set; } = 1f;

    public StringName ThemeTypeVariation { get; set; } = string.Empty;

    public string TooltipText { get; set; } = string.Empty;

    /// <summary>Setting a theme tells this control and the controls under it that their theme changed.</summary>
    public Theme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            foreach (var node in Walk().ToList())
                if (node is Control control) control.NotifyThemeChanged();
        }
    }

    public void AddThemeColorOverride(StringName name, Color color) => _overrides["color/" + name] = color;

    public void AddThemeConstantOverride(StringName name, int constant) => _overrides["constant/" + name] = constant;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _overrides["font_size/" + name] = fontSize;

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _overrides["stylebox/" + name] = stylebox;

    public bool HasThemeConstantOverride(StringName name) => _overrides.ContainsKey("constant/" + name);

    /// <summary>The override, else the nearest theme above that sets it for this control's type.</summary>
    public int GetThemeConstant(StringName name, StringName themeType = null)
    {
        if (themeType is null && _overrides.TryGetValue("constant/" + name, out var constant)) return (int)constant;
        string type = themeType ?? (string.IsNullOrEmpty(ThemeTypeVariation) ? GetType().Name : ThemeTypeVariation);
        for (Node node = this; node is not null; node = node.GetParent())
            if (node is Control { Theme: { } theme } && theme.TryGetConstant(name, type, out var value)) return value;
        return 0;
    }

    /// <summary>The larger of the custom minimum size and what the control needs (nothing, without layout).</summary>
    public Vector2 GetCombinedMinimumSize() => new(Math.Max(_customMinimumSize.X, 0), Math.Max(_customMinimumSize.Y, 0));

    /// <summary>Without layout every control sits at the origin.</summary>
    public Vector2 GetScreenPosition() => Vector2.Zero;

    public void GrabFocus()
    {
        if (GetViewport() is { } viewport) viewport.FocusOwner = this;
    }

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        if (preset == LayoutPreset.FullRect && GetViewport() is { } viewport)
            Size = new Vector2(viewport.PixelSize.X, viewport.PixelSize.Y);
    }

    internal override void Entered()
    {
        base.Entered();
        NotifyThemeChanged();
    }

    private void NotifyThemeChanged()
    {
        _Notification((int)NotificationThemeChanged);
        ThemeChanged?.Invoke();
    }
}

public partial class Viewport
{
    internal Control FocusOwner { get; set; }
}

public partial class Container : Control
{
}

public partial class BoxContainer : Container
{
}

public partial class HBoxContainer : BoxContainer
{
}

public partial class VBoxContainer : BoxContainer
{
}

public partial class MarginContainer : Container
{
}

public partial class PanelContainer : Container
{
}

public partial class ScrollContainer : Container
{
    private readonly HScrollBar _horizontal = new();
    private readonly VScrollBar _vertical = new();

    public enum ScrollMode : long
    {
        Disabled = 0,
        Auto = 1,
    }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;

    public HScrollBar GetHScrollBar() => _horizontal;

    public VScrollBar GetVScrollBar() => _vertical;
}

public partial class ScrollBar : Control
{
}

public partial class HScrollBar : ScrollBar
{
}

public partial class VScrollBar : ScrollBar
{
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1);
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long
    {
        KeepSize = 0,
        IgnoreSize = 1,
    }

    public enum StretchModeEnum : long
    {
        Scale = 0,
        KeepAspectCovered = 6,
    }

    public ExpandModeEnum ExpandMode { get; set; }

    public StretchModeEnum StretchMode { get; set; }

    public Texture2D Texture { get; set; }
}

public partial class Label : Control
{
    public string Text { get; set; } = string.Empty;

    public TextServer.AutowrapMode AutowrapMode { get; set; }

    public bool ClipText { get; set; }

    public HorizontalAlignment HorizontalAlignment { get; set; }
}

public partial class LineEdit : Control
{
    private string _text = string.Empty;

    public delegate void TextSubmittedEventHandler(string newText);

    public event TextSubmittedEventHandler TextSubmitted;

    /// <summary>Cut to MaxLength when one is set.</summary>
    public string Text
    {
        get => _text;
        set => _text = MaxLength > 0 && value?.Length > MaxLength ? value[..MaxLength] : value ?? string.Empty;
    }

    public int MaxLength { get; set; }

    public string PlaceholderText { get; set; } = string.Empty;

    public HorizontalAlignment Alignment { get; set; }

    internal void Submit() => TextSubmitted?.Invoke(_text);
}

public partial class ButtonGroup : Resource
{
    internal List<BaseButton> Buttons { get; } = [];
}

public partial class BaseButton : Control
{
    private ButtonGroup _group;
    private bool _pressed;

    public event Action Pressed;

    public class SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }

    public bool Disabled { get; set; }

    public bool ToggleMode { get; set; }

    public bool ButtonPressed
    {
        get => _pressed;
        set => SetPressedNoSignal(value);
    }

    /// <summary>Joining a group makes the buttons in it exclusive: pressing one releases the others.</summary>
    public ButtonGroup ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (!ToggleMode) return;
        _pressed = pressed;
        if (pressed && _group is not null)
            foreach (var other in _group.Buttons)
                if (other != this) other._pressed = false;
    }

    internal override void RaiseSignal(string signal, Variant[] args)
    {
        if (signal == SignalName.Pressed) Pressed?.Invoke();
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = string.Empty;

    public Texture2D Icon { get; set; }

    public bool Flat { get; set; }

    public bool ExpandIcon { get; set; }

    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;

    public HorizontalAlignment IconAlignment { get; set; }
}
