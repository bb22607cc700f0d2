/*
 * A stand-in for the Godot engine API (GodotSharp): viewports and windows. The root window is the
 * main window DisplayServer reports on; its size keeps within MinSize and MaxSize and follows the
 * screen when maximised or full screen. Nothing is drawn: a viewport's texture is a blank image of
 * its size.
 */
namespace Godot;

public partial class Viewport : Node
{
    public event Action SizeChanged;

    public ViewportTexture GetTexture() => new(this);

    public void SetInputAsHandled() => InputHandled = true;

    internal bool InputHandled { get; set; }

    internal virtual Vector2I PixelSize => Vector2I.Zero;

    /// <summary>A key no control took: offered to the nodes from the last in the tree up, until one handles it.</summary>
    internal void PushUnhandledKey(InputEventKey key)
    {
        InputHandled = false;
        foreach (var node in Walk().Reverse().ToList())
        {
            SceneTree.Guarded(() => node._UnhandledKeyInput(key));
            if (InputHandled) return;
        }
    }

    internal void RaiseSizeChanged() => SizeChanged?.Invoke();
}

public partial class Window : Viewport
{
    private Vector2I _size = new(1152, 648);
    private Vector2I _minSize;
    private Vector2I _maxSize;
    private Vector2I _windowedSize;
    private ModeEnum _mode = ModeEnum.Windowed;
    private readonly Dictionary<string, object> _overrides = new(StringComparer.Ordinal);

    public enum ModeEnum : long
    {
        Windowed = 0,
        Minimized = 1,
        Maximized = 2,
        Fullscreen = 3,
        ExclusiveFullscreen = 4,
    }

    public int CurrentScreen { get; set; }

    public Vector2I Position { get; set; }

    public bool Visible { get; set; }

    public Vector2I Size
    {
        get => _size;
        set
        {
            var width = Math.Max(value.X, _minSize.X);
            var height = Math.Max(value.Y, _minSize.Y);
            if (_maxSize.X > 0) width = Math.Min(width, _maxSize.X);
            if (_maxSize.Y > 0) height = Math.Min(height, _maxSize.Y);
            Vector2I size = new(width, height);
            if (size == _size) return;
            _size = size;
            RaiseSizeChanged();
        }
    }

    public Vector2I MinSize
    {
        get => _minSize;
        set
        {
            _minSize = value;
            Size = _size;
        }
    }

    public Vector2I MaxSize
    {
        get => _maxSize;
        set
        {
            _maxSize = value;
            Size = _size;
        }
    }

    /// <summary>Maximised and full screen take the screen's area; windowed again gives the old size back.</summary>
    public ModeEnum Mode
    {
        get => _mode;
        set
        {
            if (value == _mode) return;
            if (_mode == ModeEnum.Windowed) _windowedSize = _size;
            _mode = value;
            switch (value)
            {
                case ModeEnum.Windowed:
                    Size = _windowedSize;
                    break;
                case ModeEnum.Maximized:
                    Size = DisplayServer.ScreenGetUsableRect(CurrentScreen).Size;
                    break;
                case ModeEnum.Fullscreen or ModeEnum.ExclusiveFullscreen:
                    Size = DisplayServer.ScreenGetSize(CurrentScreen);
                    break;
            }
        }
    }

    public void AddThemeColorOverride(StringName name, Color color) => _overrides["color/" + name] = color;

    public void AddThemeConstantOverride(StringName name, int constant) => _overrides["constant/" + name] = constant;

    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _overrides["font_size/" + name] = fontSize;

    public void AddThemeIconOverride(StringName name, Texture2D texture) => _overrides["icon/" + name] = texture;

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _overrides["stylebox/" + name] = stylebox;

    public void Popup(Rect2I? rect = null)
    {
        if (rect is { } placed)
        {
            Position = placed.Position;
            Size = placed.Size;
        }

        Visible = true;
    }

    public void Hide() => Visible = false;

    /// <summary>Shrinks the window to the least its content needs.</summary>
    public void ResetSize() => Size = ContentSize();

    internal virtual Vector2I ContentSize() => _minSize;

    internal override Vector2I PixelSize => _size;

    internal void MakeRoot(SceneTree tree)
    {
        EnterTree(tree);
        PropagateReady();
    }
}

public partial class Popup : Window
{
}

/// <summary>A menu of items; a click on one raises IdPressed.</summary>
public partial class PopupMenu : Popup
{
    private readonly List<Item> _items = [];

    public delegate void IdPressedEventHandler(long id);

    public event IdPressedEventHandler IdPressed;

    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) _items.RemoveAt(_items.Count - 1);
            while (_items.Count < value) _items.Add(new(string.Empty, _items.Count, false));
        }
    }

    public void AddItem(string label, int id = -1, Key accel = Key.None) => _items.Add(new(label, id < 0 ? _items.Count : id, false));

    public void AddCheckItem(string label, int id = -1, Key accel = Key.None) => AddItem(label, id, accel);

    public void AddRadioCheckItem(string label, int id = -1, Key accel = Key.None) => AddItem(label, id, accel);

    public void AddSeparator(string label = "", int id = -1) => _items.Add(new(label, id, true));

    public void SetItemChecked(int index, bool @checked) => _items[index].Checked = @checked;

    public void SetItemDisabled(int index, bool disabled) => _items[index].Disabled = disabled;

    public void Clear() => _items.Clear();

    public void Clear(bool freeSubmenus) => _items.Clear();

    /// <summary>A click on the item with this id, when the menu is open and the item enabled.</summary>
    internal bool Choose(long id)
    {
        if (!Visible || _items.Find(item => item.Id == id && !item.Separator) is not { Disabled: false }) return false;
        Hide();
        IdPressed?.Invoke(id);
        return true;
    }

    /// <summary>Eight pixels a letter and twenty a row: enough to place the menu by.</summary>
    internal override Vector2I ContentSize() =>
        new(_items.Select(item => item.Label.Length * 8 + 40).DefaultIfEmpty(40).Max(), _items.Count * 20 + 8);

    private sealed class Item(string label, long id, bool separator)
    {
        public string Label { get; } = label;
        public long Id { get; } = id;
        public bool Separator { get; } = separator;
        public bool Checked { get; set; }
        public bool Disabled { get; set; }
    }
}

/// <summary>What a viewport shows, as a texture; with no renderer it is blank.</summary>
public partial class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;

    internal ViewportTexture(Viewport viewport) => _viewport = viewport;

    public override Image GetImage()
    {
        var size = _viewport.PixelSize;
        var image = Image.CreateEmpty(Math.Max(size.X, 1), Math.Max(size.Y, 1), false, Image.Format.Rgba8);
        image.Fill(new Color(0, 0, 0));
        return image;
    }
}
