/*
 * Builds the launcher's whole interface in code under one root control and turns button presses
 * and menu choices into events that the hosting code answers. The host pushes state in through the
 * setters and Present. Present rebuilds the Home panel only when the launcher screen, problem or
 * signed-in name changed, and SetProgress then fills the bar that panel created. Every value
 * pushed in is also kept in a field, so when the theme's pixel scale changes, Rebuild can free the
 * tree, build it again at the new size and replay that state. Announce records the visible screen
 * in Screen and raises ScreenShown a quarter second later if no other screen replaced it.
 */
using System.Globalization;
using ObroLor.Core.Art;
using ObroLor.Game.Art;
using ObroLor.Launcher.Core.Install;
using ObroLor.Launcher.Core.Preferences;
using Godot;

namespace ObroLor.Launcher;

/// <summary>
/// The launcher's window, built in code: a column with the sections and
/// the Play button, the section pages with their tabs, and a status bar.
/// </summary>
public partial class LauncherWindow : CanvasLayer
{
    /// <summary>
    /// Raised with the field's raw text, either when Enter is pressed in the code box or when
    /// Continue is pressed; nothing here checks the code's format.
    /// </summary>
    public event Action<string>? CodeSubmitted;

    /// <summary>
    /// Raised by the Discord sign-in button on the SignIn panel.
    /// </summary>
    public event Action? SignInRequested;

    /// <summary>
    /// Raised by Cancel on the SigningIn panel.
    /// </summary>
    public event Action? SignInCancelled;

    /// <summary>True switches to tester-code sign-in, false to Discord.</summary>
    public event Action<bool>? UseCodeRequested;

    /// <summary>
    /// Raised by Sign out on the Account page and on the NoRole panel.
    /// </summary>
    public event Action? SignOutRequested;

    /// <summary>
    /// Raised by the Play button whatever its label, so while it reads "Update" this same event
    /// asks for the update.
    /// </summary>
    public event Action? PlayRequested;

    /// <summary>An item of the Play chevron's menu was chosen.</summary>
    public event Action<PlayMenuItem>? PlayMenuChosen;

    /// <summary>
    /// Raised by Check again, Try again and the Settings page's Check for updates now button.
    /// </summary>
    public event Action? RetryRequested;

    /// <summary>
    /// Raised by the Quit item of the Options menu.
    /// </summary>
    public event Action? QuitRequested;

    /// <summary>
    /// Raised by the Discord button in the column and by the one on the NoRole panel.
    /// </summary>
    public event Action? DiscordRequested;

    /// <summary>
    /// Raised only when a player presses one of the window-mode tabs; SetSettings changes the tabs
    /// without raising it.
    /// </summary>
    public event Action<GameWindowMode>? GameWindowModeChosen;

    /// <summary>
    /// Raised with the GUI scale step taken from the Options menu item's id, counted from zero.
    /// </summary>
    public event Action<int>? GuiScaleChosen;

    /// <summary>
    /// Raised with a screen's name a quarter second after it was shown,
    /// unless another screen followed in the meantime.
    /// </summary>
    public event Action<string>? ScreenShown;

    /// <summary>
    /// Which of the launcher's screens is up, as last announced
    /// (<c>home</c>, <c>code</c>, <c>notes</c>, <c>notes-earlier</c> ...).
    /// Empty until the first one.
    /// </summary>
    public string Screen { get; private set; } = string.Empty;

    /// <summary>Whether there is a Discord server to link to.</summary>
    public bool HasDiscord { get; set; }

    /// <summary>Whether Discord sign-in is offered.</summary>
    public bool CanSignIn { get; set; }

    /// <summary>Whether a tester code, rather than a Discord account, signs this launcher in.</summary>
    public bool UsesTesterCode { get; set; }

    private const int ColumnWidth = 128;
    private const int Gap = 8;
    private const int RowHeight = 18;
    /// <summary>
    /// Heights and widths in grid pixels; every use passes them through UiTheme.Grid, so they grow
    /// with the theme's pixel scale.
    /// </summary>
    private const int PlayHeight = 26;
    private const int ArrowWidth = 18;
    private const int WordmarkPixels = 2;
    /// <summary>
    /// The section keys name the nav buttons, key _pages and _nav, and in lower case become the
    /// announced screen for Account and Settings; Home and Account are shown as the buttons' text
    /// too.
    /// </summary>
    private const string HomeSection = "Home";
    private const string NotesSection = "Notes";
    private const string AccountSection = "Account";
    private const string SettingsSection = "Settings";

    /// <summary>
    /// Filled while Build runs and cleared by Rebuild before it builds again, so they only ever
    /// hold the current tree's controls.
    /// </summary>
    private readonly Dictionary<string, Button> _nav = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Control> _pages = new(StringComparer.Ordinal);
    private readonly Dictionary<GameWindowMode, Button> _gameWindowButtons = new();
    /// <summary>
    /// Until the first Present every Play-menu item counts as disabled, which also keeps the
    /// chevron disabled.
    /// </summary>
    private Func<PlayMenuItem, bool> _menuEnabled = _ => false;

    private static readonly string[] Sections = [HomeSection, NotesSection, AccountSection, SettingsSection];
    /// <summary>
    /// Pixel art for PixelIcon: each '#' paints one grid cell and each '.' stays transparent; all
    /// rows of one picture must have the same length.
    /// </summary>
    private static readonly string[] Chevron = ["#.....#", ".#...#.", "..#.#..", "...#..."];
    private static readonly string[] Gear = [".#.###.#.", "#########", ".##...##.", "##.....##", "##.....##", "##.....##", ".##...##.", "#########", ".#.###.#."];
    private static readonly string[] Tick = ["#######", "#.....#", "#.###.#", "#.###.#", "#.###.#", "#.....#", "#######"];
    /// <summary>
    /// Tick and Untick are the checked and unchecked boxes the menus draw for check and radio
    /// items.
    /// </summary>
    private static readonly string[] Untick = ["#######", "#.....#", "#.....#", "#.....#", "#.....#", "#.....#", "#######"];

    /// <summary>
    /// Assigned by Build, so none of these may be touched before _Ready has run.
    /// </summary>
    private Control _root = null!;
    private HBoxContainer _tabs = null!;
    private VBoxContainer _heroColumn = null!;
    private Label _homeVersion = null!, _homeHeadline = null!, _homeNotes = null!;
    private Label _notesVersion = null!, _notesText = null!;
    private VBoxContainer _earlierList = null!;
    private Control _latestView = null!, _earlierView = null!;
    private VBoxContainer _accountColumn = null!;
    private Label _statusText = null!, _statusDetail = null!;
    private Uri? _statusLink;
    private Button _play = null!, _playArrow = null!;
    private PopupMenu _playMenu = null!, _options = null!;
    private Label _installFolder = null!, _launcherVersionLabel = null!;
    /// <summary>
    /// Set only while the Home panel shows a progress screen; Begin clears them so SetProgress
    /// never writes to a freed bar.
    /// </summary>
    private PixelBar? _bar;
    private Label? _progressNote;
    /// <summary>
    /// The UiTheme.Scale the current tree was built at; OnThemeRebuilt compares against it.
    /// </summary>
    private int _builtPixel;

    /// <summary>
    /// Everything pushed in from outside is kept here so Rebuild can replay it into the fresh
    /// controls.
    /// </summary>
    private LauncherStatus? _status;
    private string? _installed;
    private string _section = HomeSection, _launcherVersion = string.Empty;
    private (string Version, string Changelog) _latestNotes = (string.Empty, string.Empty);
    private IReadOnlyList<PatchNotes> _earlierNotes = [];
    private bool _earlierTab;
    private string _detail = string.Empty;
    private GameWindowMode _gameWindow;
    private string _installPath = string.Empty;
    /// <summary>
    /// Together these three record which hero panel is built; Present skips rebuilding while they
    /// all still match, and Rebuild sets _builtScreen to null to force a rebuild.
    /// </summary>
    private LauncherScreen? _builtScreen;
    private string? _builtProblem;
    private string? _builtName;

    public override void _Ready()
    {
        // Building comes before subscribing, so a theme change can only ever trigger Rebuild on a
        // tree that exists.
        Build();
        UiTheme.Rebuilt += OnThemeRebuilt;
    }

    /// <summary>
    /// Unsubscribes so a freed window no longer receives the theme's static event.
    /// </summary>
    public override void _ExitTree() => UiTheme.Rebuilt -= OnThemeRebuilt;

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Echo events are ignored so holding F11 or Alt+Enter toggles once, not repeatedly.
        if (@event is InputEventKey key && key.Pressed && !key.Echo
            && (key.Keycode == Key.F11 || (key.Keycode == Key.Enter && key.AltPressed)))
        {
            ToggleFullScreen();
            // Marks the key as handled so no other node also reacts to it.
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Chooses the named Play-menu item, or presses the named button,
    /// as a player would.
    /// </summary>
    public bool Press(string name)
    {
        // Enum.TryParse also accepts numbers, so IsDefined turns away values with no named item:
        // "7" parses but is refused unless some PlayMenuItem has that value.
        if (Enum.TryParse<PlayMenuItem>(name, out var item) && Enum.IsDefined(item))
        {
            // A disabled item counts as not pressed, just as it could not be clicked in the menu.
            if (!_menuEnabled(item))
                return false;

            // Menus are closed first, matching what happens when a player picks an item from an
            // open popup.
            CloseMenus();
            PlayMenuChosen?.Invoke(item);
            return true;
        }

        // owned: false is needed because nodes created in code have no owner, and FindChild
        // otherwise skips them; hidden or disabled buttons are refused like a player could not
        // press them.
        if (_root.FindChild(name, recursive: true, owned: false) is Button { Disabled: false } button && button.IsVisibleInTree())
        {
            // Emitting Pressed runs the same handlers a click would, so the resulting events are
            // the same.
            button.EmitSignal(BaseButton.SignalName.Pressed);
            return true;
        }

        return false;
    }

    /// <summary>Shows the launcher's own version in Settings.</summary>
    public void SetLauncherVersion(string text)
    {
        // Kept so Rebuild can write it into the fresh label.
        _launcherVersion = text;
        _launcherVersionLabel.Text = $"Launcher {text}";
    }

    /// <summary>
    /// Fills the Home and notes screens with the newest build's
    /// version and changelog.
    /// </summary>
    public void SetPatchNotes(string version, string changelog)
    {
        // A blank or whitespace-only changelog is replaced with a fixed sentence, so the notes
        // page and Home card never show empty text.
        _latestNotes = (version, string.IsNullOrWhiteSpace(changelog) ? "No notes for this build." : changelog);
        _notesVersion.Text = version;
        _notesText.Text = _latestNotes.Changelog;

        _homeVersion.Text = $"Build {version}";
        // The Home card shows the first meaningful line as its headline and everything after it as
        // the smaller notes.
        var headline = Headline(_latestNotes.Changelog);
        _homeHeadline.Text = headline;
        // Everything after the headline's own line.
        _homeNotes.Text = string.Join('\n', _latestNotes.Changelog.Split('\n').SkipWhile(line => Headline(line) != headline).Skip(1)).Trim();
    }

    public void SetEarlierNotes(IReadOnlyList<PatchNotes> notes)
    {
        // A null list counts as empty, so the placeholder is shown.
        _earlierNotes = notes ?? [];
        foreach (var child in _earlierList.GetChildren(includeInternal: false))
        {
            // Removing before QueueFree empties the list at once; otherwise the old labels stay in
            // the tree until the end of the frame next to the new ones.
            _earlierList.RemoveChild(child);
            child.QueueFree();
        }

        if (_earlierNotes.Count == 0)
        {
            // With no earlier builds a single muted explanation takes the place of the list.
            _earlierList.AddChild(Muted("None", "Notes of earlier builds appear here once this launcher has installed them."));
            return;
        }

        foreach (var patch in _earlierNotes)
        {
            // Each earlier build adds a title with its version followed by its wrapped notes, in
            // the list's order.
            _earlierList.AddChild(new Label { Text = patch.DisplayVersion, ThemeTypeVariation = "TitleLabel" });
            _earlierList.AddChild(Wrapped(patch.Notes));
        }
    }

    /// <summary>Sets the status bar's detail text, at its right.</summary>
    public void SetFooter(string text)
    {
        // Kept so Rebuild can restore it.
        _detail = text;
        _statusDetail.Text = text;
    }

    /// <summary>Shows the saved settings, under Settings.</summary>
    public void SetSettings(GameWindowMode gameWindow, string installFolder)
    {
        _gameWindow = gameWindow;
        _installPath = installFolder;
        _installFolder.Text = installFolder;
        // SetPressedNoSignal marks the saved mode's tab without raising GameWindowModeChosen back
        // to the caller.
        foreach (var (mode, button) in _gameWindowButtons)
            button.SetPressedNoSignal(mode == gameWindow);
    }

    /// <summary>
    /// Shows a new launcher state: the status line, what Play says, what
    /// the chevron's menu offers, the account page, and the Home panel
    /// when its screen changed.
    /// </summary>
    public void Present(LauncherStatus status, string? installed, Func<PlayMenuItem, bool>? menuEnabled)
    {
        // A null status throws before any field changes, so the window keeps showing the previous
        // state.
        ArgumentNullException.ThrowIfNull(status);
        _status = status;
        _installed = installed;
        // A null predicate disables every item, the same as before the first call.
        _menuEnabled = menuEnabled ?? (_ => false);

        // The status line supplies the text, whether it needs attention and an optional link.
        var line = status.Line(installed);
        _statusText.Text = line.Text;
        _statusText.Modulate = line.Attention ? Palette.Current.Swatch("ui_warning") : Colors.White;
        _statusLink = line.Link;
        // With a link the text wraps, can be clicked and shows its full text as a tooltip, and the
        // detail text on the right is hidden to give it room; without one the line is clipped to a
        // single row and ignores the mouse.
        _statusText.ClipText = line.Link is null;
        _statusText.AutowrapMode = line.Link is null ? TextServer.AutowrapMode.Off : TextServer.AutowrapMode.WordSmart;
        _statusText.MouseFilter = line.Link is null ? Control.MouseFilterEnum.Ignore : Control.MouseFilterEnum.Stop;
        _statusText.MouseDefaultCursorShape = line.Link is null ? Control.CursorShape.Arrow : Control.CursorShape.PointingHand;
        _statusText.TooltipText = line.Link is null ? string.Empty : line.Text;
        _statusDetail.Visible = line.Link is null;

        // The Play button names the busy work while an update, verification or move runs, and
        // reads "Update" when a build is waiting.
        _play.Text = status.Screen switch
        {
            LauncherScreen.UpdateAvailable => "Update",
            LauncherScreen.Updating => "Updating",
            LauncherScreen.Verifying => "Verifying",
            LauncherScreen.Moving => "Moving",
            _ => "Play",
        };
        // Play is enabled when the status allows playing, or when an update is available and
        // nothing is busy; for example UpdateAvailable with Busy false and CanPlay false leaves it
        // enabled, reading "Update".
        _play.Disabled = !status.CanPlay && !(status.Screen == LauncherScreen.UpdateAvailable && !status.Busy);
        // The chevron stays disabled when not a single menu item is enabled.
        _playArrow.Disabled = !PlayMenu.Items.Any(_menuEnabled);

        // The Account page is rebuilt every time, because the signed-in name and the sign-in mode
        // can change without the screen changing.
        BuildAccount();
        // Skipping an unchanged panel keeps its controls alive, so text typed into the code box
        // and the progress bar's state survive repeated calls.
        if (_builtScreen == status.Screen && _builtProblem == status.Problem && _builtName == status.SignedInAs)
            return;

        _builtScreen = status.Screen;
        _builtProblem = status.Problem;
        _builtName = status.SignedInAs;
        BuildHero(status, installed);
    }

    /// <summary>
    /// Fills the progress bar for a download, verification or move: a
    /// byte count where known, otherwise just a note that work
    /// continues.
    /// </summary>
    public void SetProgress(string what, long done, long total)
    {
        // Only a Home panel that built a bar for one of the three progress screens takes updates;
        // with any other built panel the call returns.
        if (_bar is null || _progressNote is null || _builtScreen is not (LauncherScreen.Updating or LauncherScreen.Verifying or LauncherScreen.Moving))
            return;

        // A total of zero or less fills the bar and shows only the description; otherwise the
        // fraction is clamped to 0 to 1, so 1536 of 3072 bytes gives 0.5 and "Downloading: 1.5 KB
        // of 3 KB".
        _bar.Fraction = total <= 0 ? 1f : (float)Math.Clamp(done / (double)total, 0, 1);
        _progressNote.Text = total <= 0 ? what : $"{what}: {Size(done)} of {Size(total)}";
    }

    /// <summary>
    /// Uses binary units and the invariant culture, so the decimal mark is always a point; 1023
    /// gives "1023 B", 1536 gives "1.5 KB" and 1610612736 gives "1.5 GB", with one decimal place
    /// below gigabytes and two from there on.
    /// </summary>
    public static string Size(long bytes)
    {
        if (bytes < 1024) return string.Create(CultureInfo.InvariantCulture, $"{bytes} B");
        if (bytes < 1024 * 1024) return string.Create(CultureInfo.InvariantCulture, $"{bytes / 1024.0:0.#} KB");
        if (bytes < 1024L * 1024 * 1024) return string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024):0.#} MB");
        return string.Create(CultureInfo.InvariantCulture, $"{bytes / (1024.0 * 1024 * 1024):0.##} GB");
    }

    /// <summary>The first non-empty line of a changelog, without leading '-', '*' or '#' marks.</summary>
    public static string Headline(string? changelog)
    {
        // Null counts as empty. Each line is trimmed first, so the '\r' of Windows line ends goes
        // too; "  ## New maps\r" becomes "New maps".
        foreach (var line in (changelog ?? string.Empty).Split('\n'))
        {
            // TrimStart only removes marks at the very start, so "## - Fixes" keeps its dash after
            // the space and yields "- Fixes".
            var text = line.Trim().TrimStart('-', '*', '#').Trim();
            if (text.Length > 0)
                return text;
        }

        // A changelog with no visible text yields an empty headline.
        return string.Empty;
    }

    private void OnThemeRebuilt()
    {
        // Controls take their pixel sizes when they are built, so only a change of scale needs a
        // rebuild; other theme rebuilds leave the tree as it is.
        if (UiTheme.Scale != _builtPixel)
            Rebuild();
    }

    private void ToggleFullScreen()
    {
        var mode = DisplayServer.WindowGetMode();
        // Both full-screen modes switch to windowed; any other mode, such as maximized, goes to
        // full screen.
        DisplayServer.WindowSetMode(mode is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen ? DisplayServer.WindowMode.Windowed : DisplayServer.WindowMode.Fullscreen, (int)DisplayServer.MainWindowId);
    }

    private void Rebuild()
    {
        // Saves the announced screen; replaying Present and ShowSection overwrites Screen, and it
        // is put back at the end.
        var screen = Screen;
        // Removing the old root before freeing it keeps the old and the new trees from sharing the
        // layer until the end of the frame.
        RemoveChild(_root);
        _root.QueueFree();
        _nav.Clear();
        _pages.Clear();
        _gameWindowButtons.Clear();
        // Forces Present to rebuild the Home panel into the new hero column.
        _builtScreen = null;
        Build();
        SetLauncherVersion(_launcherVersion);
        // The notes are replayed only once a version has arrived, so a never-filled card keeps its
        // "No build checked yet" placeholder.
        if (_latestNotes.Version.Length > 0)
            SetPatchNotes(_latestNotes.Version, _latestNotes.Changelog);

        SetEarlierNotes(_earlierNotes);
        SetFooter(_detail);
        SetSettings(_gameWindow, _installPath);
        if (_status is not null)
            Present(_status, _installed, _menuEnabled);

        // Shows the section remembered in _section again, which Present may have switched to Home,
        // and rebuilds the tabs for it.
        ShowSection(_section, announce: false);
        // Because Screen is restored after Present re-announced the panel, that announcement's
        // timer only raises ScreenShown if the saved name equals it.
        Screen = screen;
    }

    // --- construction -------------------------------------------------

    private void Build()
    {
        // Palette and scale are read once here and baked into every style box and icon, which is
        // why a scale change needs Rebuild.
        var palette = Palette.Current;
        _builtPixel = UiTheme.Scale;

        // The root ignores the mouse so only the controls inside it catch clicks; Rebuild frees
        // this one node to drop the whole tree.
        _root = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        var backdrop = new TextureRect
        {
            Name = "Backdrop", Texture = SharedLook.Backdrop(), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest, MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Children draw in the order added: the backdrop first, the translucent shade over it,
        // then the layout frame on top.
        _root.AddChild(backdrop);

        var shade = new ColorRect { Name = "Shade", Color = palette.Swatch("ui_panel", 0.7f), MouseFilter = Control.MouseFilterEnum.Ignore };
        shade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(shade);

        var frame = new VBoxContainer { Name = "Frame" };
        frame.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        frame.AddThemeConstantOverride("separation", 0);
        _root.AddChild(frame);

        // One padded body, with the status bar along its bottom.
        var body = Margin(8);
        body.Name = "Body";
        body.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        frame.AddChild(body);

        var columns = new HBoxContainer { Name = "Columns" };
        columns.AddThemeConstantOverride("separation", (int)UiTheme.Grid(Gap));
        body.AddChild(columns);

        // The column and the main area sit side by side; the status bar goes into the frame below
        // the padded body, spanning the full width.
        BuildColumn(columns, palette);
        BuildMain(columns, palette);
        BuildStatusBar(frame, palette);
        // Applies the remembered section, which on first build is Home, without announcing it.
        ShowSection(_section, announce: false);
    }

    private void BuildColumn(Container parent, Palette palette)
    {
        var column = new VBoxContainer
        {
            Name = "Column",
            CustomMinimumSize = new Vector2(UiTheme.Grid(ColumnWidth), 0),
        };
        column.AddThemeConstantOverride("separation", (int)UiTheme.Grid(4));
        parent.AddChild(column);

        // The wordmark on two lines, to fit the narrow column.
        var wordmark = new Label
        {
            Name = "Wordmark",
            Text = "Project\nGraphite",
            ThemeTypeVariation = "DisplayLabel",
        };
        // The wordmark's font size and outline both follow the wordmark's own pixel size rather
        // than the default text size.
        wordmark.AddThemeFontSizeOverride("font_size", UiTheme.DisplayFontSize(WordmarkPixels));
        wordmark.AddThemeConstantOverride("outline_size", (int)UiTheme.Grid(WordmarkPixels));
        column.AddChild(wordmark);
        column.AddChild(new Label { Name = "Edition", Text = "Closed test", ThemeTypeVariation = "MutedLabel" });
        // A fixed spacer separates the title block from the section buttons.
        column.AddChild(new Control { CustomMinimumSize = new Vector2(0, UiTheme.Grid(6)) });

        // Toggle buttons in one group; the pressed one marks the current section.
        var group = new ButtonGroup();
        foreach (var (section, text) in new[]
        {
            (HomeSection, HomeSection), (NotesSection, "Patch notes"), (AccountSection, AccountSection), (SettingsSection, SettingsSection),
        })
        {
            var nav = ColumnButton(column, section, text, palette);
            nav.ToggleMode = true;
            nav.ButtonGroup = group;
            // Each button captures its own section key and shows that section, announcing it.
            nav.Pressed += () => ShowSection(section, announce: true);
            _nav[section] = nav;
        }

        // Named "Discord" so Press can reach it; its visibility is read from HasDiscord only here,
        // so that property has to be set before the window is built or rebuilt.
        var discord = WithDiscordMark(ColumnButton(column, "Discord", "Official Discord", palette));
        discord.Pressed += () => DiscordRequested?.Invoke();
        discord.Visible = HasDiscord;

        // This expanding spacer takes the spare height and pushes the Play row to the bottom of
        // the column.
        column.AddChild(new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill });
        var playRow = new HBoxContainer { Name = "PlayRow" };
        playRow.AddThemeConstantOverride("separation", 0);
        column.AddChild(playRow);

        _play = new Button
        {
            Name = "Play",
            Text = "Play",
            Disabled = true,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, UiTheme.Grid(PlayHeight)),
        };
        _play.AddThemeFontSizeOverride("font_size", UiTheme.TextFontSize());
        StylePlay(_play, palette);
        _play.Pressed += () => PlayRequested?.Invoke();
        playRow.AddChild(_play);

        _playArrow = new Button
        {
            Name = "PlayMenu",
            Icon = PixelIcon(Chevron, palette.Swatch("ui_panel")),
            IconAlignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(UiTheme.Grid(ArrowWidth), UiTheme.Grid(PlayHeight)),
        };
        StylePlay(_playArrow, palette);
        // An icon_max_width of zero places no limit on the icon, so the chevron keeps its natural
        // pixel size.
        _playArrow.AddThemeConstantOverride("icon_max_width", 0);
        _playArrow.Pressed += OpenPlayMenu;
        playRow.AddChild(_playArrow);

        _playMenu = Menu("PlayMenuItems", palette);
        // Items are added with the enum's integer value as id, so the id converts straight back to
        // the item.
        _playMenu.IdPressed += id => PlayMenuChosen?.Invoke((PlayMenuItem)id);
        // Both popups are children of the root so Rebuild frees them along with it.
        _root.AddChild(_playMenu);
    }

    private void BuildMain(Container parent, Palette palette)
    {
        var main = new VBoxContainer { Name = "Main", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        main.AddThemeConstantOverride("separation", (int)UiTheme.Grid(4));
        parent.AddChild(main);

        var top = new HBoxContainer { Name = "Top" };
        top.AddThemeConstantOverride("separation", (int)UiTheme.Grid(2));
        main.AddChild(top);

        _tabs = new HBoxContainer { Name = "Tabs", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _tabs.AddThemeConstantOverride("separation", (int)UiTheme.Grid(2));
        top.AddChild(_tabs);
        var options = new Button { Name = "Options", Text = "Options", Icon = PixelIcon(Gear, palette.Swatch("ui_text")), Flat = true, CustomMinimumSize = new Vector2(0, UiTheme.Grid(RowHeight)) };
        options.AddThemeConstantOverride("h_separation", (int)UiTheme.Grid(3));
        // The Options menu is filled each time it opens, so its full-screen tick and scale steps
        // match the window at that moment.
        options.Pressed += () => OpenMenu(_options, options, "options", OptionsItems);
        top.AddChild(options);
        _options = Menu("OptionsItems", palette);
        _options.IdPressed += OptionChosen;
        _root.AddChild(_options);

        var content = new PanelContainer { Name = "Content", SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        // All four pages sit in one panel; ShowSection keeps exactly one of them visible.
        content.AddThemeStyleboxOverride("panel", Box(palette.Swatch("ui_panel", 0.82f), palette.Swatch("ui_border"), 10));
        main.AddChild(content);
        content.AddChild(BuildHome(palette));
        content.AddChild(BuildNotes());
        content.AddChild(BuildAccountPage());
        content.AddChild(BuildSettings(palette));
    }

    private Control BuildHome(Palette palette)
    {
        var page = new HBoxContainer { Name = "HomePage" };
        page.AddThemeConstantOverride("separation", (int)UiTheme.Grid(12));
        _pages[HomeSection] = page;

        // A stretch ratio of 1.2 gives the hero column a little more width than the notes card
        // next to it, at 1.2 to 1.
        _heroColumn = new VBoxContainer { Name = "Hero", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1.2f };
        _heroColumn.AddThemeConstantOverride("separation", (int)UiTheme.Grid(5));
        page.AddChild(_heroColumn);

        // The newest build's notes, so knowing what changed is not one
        // click away.
        var latest = new PanelContainer { Name = "LatestCard", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        latest.AddThemeStyleboxOverride("panel", Box(palette.Swatch("ui_panel", 0.6f), palette.Swatch("ui_border", 0.7f), 6));
        page.AddChild(latest);

        var card = new VBoxContainer();
        card.AddThemeConstantOverride("separation", (int)UiTheme.Grid(3));
        latest.AddChild(card);
        card.AddChild(new Label { Text = "Latest patch notes", ThemeTypeVariation = "TitleLabel" });
        _homeVersion = Muted("Version", "No build checked yet");
        card.AddChild(_homeVersion);
        _homeHeadline = Wrapped(string.Empty);
        _homeHeadline.Name = "Headline";
        // The headline stands out in the highlight colour while the rest of the notes use the
        // muted style below it.
        _homeHeadline.Modulate = palette.Swatch("ui_highlight");
        card.AddChild(_homeHeadline);
        _homeNotes = Wrapped(string.Empty);
        _homeNotes.ThemeTypeVariation = "MutedLabel";
        card.AddChild(Scrolling(_homeNotes));

        // Takes the player to the Patch notes section, announcing it.
        var more = new Button { Name = "AllNotes", Text = "All patch notes", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
        more.Pressed += () => ShowSection(NotesSection, announce: true);
        card.AddChild(more);
        return page;
    }

    private Control BuildNotes()
    {
        var page = new VBoxContainer { Name = "NotesPage" };
        _pages[NotesSection] = page;

        // The Latest view and the Earlier list both live on this page; ShowNotesTab shows one of
        // them at a time.
        var latest = new VBoxContainer { Name = "Latest", SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        latest.AddThemeConstantOverride("separation", (int)UiTheme.Grid(3));
        page.AddChild(latest);
        _notesVersion = new Label { Name = "Version", ThemeTypeVariation = "TitleLabel" };
        latest.AddChild(_notesVersion);
        _notesText = Wrapped(string.Empty);
        latest.AddChild(Scrolling(_notesText));
        _latestView = latest;

        _earlierList = new VBoxContainer { Name = "Earlier", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _earlierList.AddThemeConstantOverride("separation", (int)UiTheme.Grid(3));
        _earlierView = Scrolling(_earlierList);
        page.AddChild(_earlierView);
        return page;
    }

    private Control BuildAccountPage()
    {
        // Left empty here; BuildAccount fills it on each Present.
        _accountColumn = new VBoxContainer { Name = "AccountPage" };
        _accountColumn.AddThemeConstantOverride("separation", (int)UiTheme.Grid(5));
        _pages[AccountSection] = _accountColumn;
        return _accountColumn;
    }

    private Control BuildSettings(Palette palette)
    {
        var page = new VBoxContainer { Name = "SettingsPage" };
        page.AddThemeConstantOverride("separation", (int)UiTheme.Grid(4));
        _pages[SettingsSection] = page;

        page.AddChild(new Label { Text = "Start the game", ThemeTypeVariation = "TitleLabel" });
        var windowRow = new HBoxContainer { Name = "GameWindow" };
        windowRow.AddThemeConstantOverride("separation", (int)UiTheme.Grid(2));
        page.AddChild(windowRow);
        var windowGroup = new ButtonGroup();
        // The node names given here, such as "StartFullScreen", are the names Press finds the tabs
        // by.
        foreach (var (mode, id, text) in new[]
        {
            (GameWindowMode.GameSetting, "AsGameSetting", "As the game's setting"),
            (GameWindowMode.FullScreen, "StartFullScreen", "Full screen"),
            (GameWindowMode.Windowed, "StartWindowed", "Windowed"),
        })
        {
            var button = Tab(windowRow, id, text, palette);
            button.ButtonGroup = windowGroup;
            var chosen = mode;
            button.Pressed += () =>
            {
                // The choice is kept before the event is raised, so Rebuild restores it even if
                // the host never calls SetSettings again.
                _gameWindow = chosen;
                GameWindowModeChosen?.Invoke(chosen);
            };
            _gameWindowButtons[mode] = button;
        }

        page.AddChild(Muted("GameWindowNote", "\"As the game's setting\" keeps the Fullscreen box in the game's Esc menu. The others set it each time the game starts."));
        page.AddChild(new Control { CustomMinimumSize = new Vector2(0, UiTheme.Grid(4)) });
        page.AddChild(new Label { Text = "Install folder", ThemeTypeVariation = "TitleLabel" });
        var folderRow = new HBoxContainer();
        folderRow.AddThemeConstantOverride("separation", (int)UiTheme.Grid(4));
        page.AddChild(folderRow);
        _installFolder = Muted("InstallFolder", string.Empty);
        _installFolder.AutowrapMode = TextServer.AutowrapMode.Arbitrary;
        _installFolder.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        folderRow.AddChild(_installFolder);
        var open = new Button { Name = "OpenFolder", Text = "Open", SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        // Raises the same event as choosing the install folder item from the Play menu, so the
        // host handles both alike.
        open.Pressed += () => PlayMenuChosen?.Invoke(PlayMenuItem.OpenGameFolder);
        folderRow.AddChild(open);

        page.AddChild(new Control { CustomMinimumSize = new Vector2(0, UiTheme.Grid(4)) });
        page.AddChild(new Label { Text = "Updates", ThemeTypeVariation = "TitleLabel" });
        _launcherVersionLabel = Muted("LauncherVersion", string.Empty);
        page.AddChild(_launcherVersionLabel);
        HeroButton(page, "CheckNow", "Check for updates now", () => RetryRequested?.Invoke());
        return page;
    }

    private void BuildStatusBar(Container frame, Palette palette)
    {
        var bar = new PanelContainer { Name = "StatusBar" };
        var style = Box(palette.Swatch("ui_panel", 0.96f), palette.Swatch("ui_border"), 0);
        // Only the top border is kept, as a line between the body and the bar.
        style.BorderWidthLeft = style.BorderWidthRight = style.BorderWidthBottom = 0;
        style.ContentMarginLeft = UiTheme.Grid(8);
        style.ContentMarginRight = UiTheme.Grid(8);
        style.ContentMarginTop = UiTheme.Grid(3);
        style.ContentMarginBottom = UiTheme.Grid(3);
        bar.AddThemeStyleboxOverride("panel", style);
        frame.AddChild(bar);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", (int)UiTheme.Grid(Gap));
        bar.AddChild(row);
        _statusText = new Label { Name = "Status", ClipText = true, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _statusText.GuiInput += input =>
        {
            // Only a left press opens the link, and the label only gets mouse input at all while
            // Present has set a link and made it stop the mouse.
            if (_statusLink is not null && input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                OS.ShellOpen(_statusLink.AbsoluteUri);
        };
        row.AddChild(_statusText);
        _statusDetail = new Label { Name = "Detail", ThemeTypeVariation = "MutedLabel", HorizontalAlignment = HorizontalAlignment.Right };
        row.AddChild(_statusDetail);
    }

    private void ShowSection(string section, bool announce)
    {
        // The section is remembered so Rebuild and later calls return to it.
        _section = section;
        CloseMenus();
        foreach (var name in Sections)
        {
            // Every section must have a page and a nav button; both dictionaries are filled during
            // Build, and a missing key would throw here.
            _pages[name].Visible = name == section;
            // SetPressedNoSignal marks the nav button without firing its Pressed handler, which
            // would call ShowSection again.
            _nav[name].SetPressedNoSignal(name == section);
        }

        foreach (var child in _tabs.GetChildren(includeInternal: false))
        {
            // The tab row is rebuilt from scratch on each call, removed first so the old tabs are
            // gone at once.
            _tabs.RemoveChild(child);
            child.QueueFree();
        }

        // The notes page gets Latest and Earlier tabs; every other page
        // a single tab with its name.
        var palette = Palette.Current;
        var group = new ButtonGroup();
        if (section == NotesSection)
        {
            var latest = Tab(_tabs, "Latest", "Latest", palette);
            var earlier = Tab(_tabs, "Earlier", "Earlier builds", palette);
            latest.ButtonGroup = earlier.ButtonGroup = group;
            // The notes tabs reopen on whichever tab was last chosen, since _earlierTab survives
            // section changes.
            latest.ButtonPressed = !_earlierTab;
            earlier.ButtonPressed = _earlierTab;
            latest.Pressed += () => ShowNotesTab(earlier: false);
            earlier.Pressed += () => ShowNotesTab(earlier: true);
            // The view is switched without its own announcement; the announcement below covers it.
            ShowNotesTab(_earlierTab, announce: false);
        }
        else
        {
            // Other pages get one tab named after the nav button's text and already pressed, for
            // example "Account" gives "AccountTab".
            var tab = Tab(_tabs, section + "Tab", _nav[section].Text, palette);
            tab.ButtonGroup = group;
            tab.ButtonPressed = true;
        }

        // Notes announces "notes" or "notes-earlier", Home the name of its current panel, and the
        // other sections their lower-case key, such as "settings".
        if (announce)
            Announce(section == NotesSection ? (_earlierTab ? "notes-earlier" : "notes") : section == HomeSection ? HomeScreen() : section.ToLowerInvariant());
    }

    /// <summary>Shows the notes screen's Latest or Earlier tab.</summary>
    private void ShowNotesTab(bool earlier, bool announce = true)
    {
        // Remembered so the next visit to the notes section opens the same tab.
        _earlierTab = earlier;
        // Tabs are matched by node name, which is why ShowSection names them "Latest" and
        // "Earlier".
        foreach (var child in _tabs.GetChildren(includeInternal: false))
            if (child is Button button)
                button.SetPressedNoSignal(button.Name == (earlier ? "Earlier" : "Latest"));

        _latestView.Visible = !earlier;
        _earlierView.Visible = earlier;
        if (announce)
            Announce(earlier ? "notes-earlier" : "notes");
    }

    /// <summary>Which of the accessibility announcements the Home section narrates.</summary>
    private string HomeScreen() => _builtScreen switch
    {
        LauncherScreen.Checking => "checking",
        LauncherScreen.SignIn => "sign-in",
        LauncherScreen.SigningIn => "signing-in",
        LauncherScreen.NoRole => "no-role",
        LauncherScreen.CodeEntry => "code",
        LauncherScreen.Updating => "update",
        LauncherScreen.Verifying => "verify",
        LauncherScreen.Ready => "ready",
        LauncherScreen.UpdateAvailable => "update-available",
        LauncherScreen.Offline => "offline",
        LauncherScreen.Moving => "moving",
        _ => HomeSection.ToLowerInvariant(),
    };

    /// <summary>
    /// The account under Account: who is signed in and how to switch,
    /// or that there is nothing to sign in for.
    /// </summary>
    private void BuildAccount()
    {
        // Removed before freeing so the page is empty immediately and the new controls keep their
        // intended names.
        foreach (var child in _accountColumn.GetChildren(includeInternal: false))
        {
            _accountColumn.RemoveChild(child);
            child.QueueFree();
        }

        _accountColumn.AddChild(new Label { Text = AccountSection, ThemeTypeVariation = "TitleLabel" });
        // The cases are tried in order: a signed-in name wins, then tester-code use, then a
        // launcher with no sign-in at all, and last the not-signed-in case.
        var signedIn = _status?.SignedInAs;
        if (signedIn is not null)
        {
            _accountColumn.AddChild(Muted("Mode", "Signed in with Discord as"));
            _accountColumn.AddChild(new Label { Name = "Name", Text = signedIn, ClipText = true });
            HeroButton(_accountColumn, "SignOut", "Sign out", () => SignOutRequested?.Invoke());
        }
        else if (UsesTesterCode)
        {
            _accountColumn.AddChild(Muted("Mode", "Using a tester code on this computer."));
            // Asking for code sign-in again is how the code gets changed; Choose then returns to
            // Home, where the code panel appears.
            HeroButton(_accountColumn, "ChangeCode", "Change code", () => Choose(() => UseCodeRequested?.Invoke(true)));
            if (CanSignIn)
                HeroButton(_accountColumn, "UseDiscord", "Sign in with Discord instead", () => Choose(() => UseCodeRequested?.Invoke(false)));
        }
        else if (!CanSignIn)
        {
            _accountColumn.AddChild(Muted("Mode", "This launcher installs from a local test folder; no account is needed."));
        }
        else
        {
            _accountColumn.AddChild(Muted("Mode", "Not signed in. Sign in on Home to play."));
            // Takes the player to Home, where the sign-in panel is, and announces it.
            HeroButton(_accountColumn, "GoHome", HomeSection, () => ShowSection(HomeSection, announce: true));
        }
    }

    // Makes the change, then returns to Home, where the sign-in screens show.
    private void Choose(Action change)
    {
        // The change is raised first, then Home is shown without an announcement of its own.
        change();
        ShowSection(HomeSection, announce: false);
    }

    /// <summary>
    /// Rebuilds the Home panel for the current launcher screen: a title,
    /// a line or two, and its buttons.
    /// </summary>
    private void BuildHero(LauncherStatus status, string? installed)
    {
        // Every case starts with Begin, which clears the panel and sets Screen, and the switch
        // ends with End, which announces the panel if Home is visible.
        switch (status.Screen)
        {
            case LauncherScreen.Checking:
                Begin("checking");
                Status("Checking for a new build...");
                break;
            case LauncherScreen.SignIn:
                Begin("sign-in");
                BuildSignIn(status.Problem);
                break;
            case LauncherScreen.SigningIn:
                Begin("signing-in");
                Status("Waiting for Discord");
                // The code is shown twice, inside the instructions and on its own line below in
                // the title style so it stands out.
                Note("Browser", "Your browser should say \"Signing in the launcher showing " + status.SignInCode + "\". If it shows another code, close that tab. Finish signing in there, then come back here; the launcher waits up to five minutes.");
                Note("Code", status.SignInCode ?? string.Empty).ThemeTypeVariation = "TitleLabel";
                // Focus goes straight to Cancel so Enter or Space can stop waiting.
                HeroButton(_heroColumn, "Cancel", "Cancel", () => SignInCancelled?.Invoke()).GrabFocus();
                break;
            case LauncherScreen.NoRole:
                Begin("no-role");
                Status("No Tester role yet");
                Note("Ask", "Signed in as " + status.SignedInAs + ". Ask for the Tester role in the ObroLor Discord, then choose Check again.");
                // The Discord button appears only when there is a server to link to.
                if (HasDiscord)
                    WithDiscordMark(HeroButton(_heroColumn, "OpenDiscord", "Official Discord", () => DiscordRequested?.Invoke()));
                HeroButton(_heroColumn, "CheckAgain", "Check again", () => RetryRequested?.Invoke()).GrabFocus();
                HeroButton(_heroColumn, "SignOutHere", "Sign out", () => SignOutRequested?.Invoke());
                break;
            case LauncherScreen.CodeEntry:
                Begin("code");
                BuildCodeEntry(status.Problem);
                break;
            case LauncherScreen.Updating:
                Begin("update");
                // Shows the offered version when there is one, for example "Installing 1.2";
                // otherwise just "Installing".
                Status(status.OfferedVersion is { } offered ? "Installing " + offered : "Installing");
                // The panel's new bar starts empty and is filled by later SetProgress calls.
                AddProgress();
                break;
            case LauncherScreen.Verifying:
                Begin("verify");
                Status("Verifying files");
                Note("Explain", "Every file of the installed build is checked against its signed hash; any that are damaged or missing are downloaded again.");
                AddProgress();
                break;
            case LauncherScreen.Ready:
                Begin("ready");
                Status("Ready to play");
                // Shows the installed version, falling back to the offered one and then to empty
                // text.
                Note("Build", installed ?? status.OfferedVersion ?? string.Empty);
                break;
            case LauncherScreen.UpdateAvailable:
                Begin("update-available");
                Status("A new build was published");
                // With nothing installed the sentence names "the installed build" in place of a
                // version.
                Note("Explain", status.OfferedVersion + " replaces " + (installed ?? "the installed build") + ". Choose Update; only what changed is downloaded.");
                break;
            case LauncherScreen.Offline:
                Begin("offline");
                Status("Connection needed");
                // Warning adds nothing when there is no problem text.
                Warning(status.Problem);
                // The note differs depending on whether any build is installed; either way play
                // needs a completed update check.
                Note("OnlineOnly", installed is null ? "The launcher needs to reach the update service before you can play." : "Installed: " + installed + ". Test builds play only once the launcher has checked for updates.");
                HeroButton(_heroColumn, "Retry", "Try again", () => RetryRequested?.Invoke()).GrabFocus();
                break;
            case LauncherScreen.Moving:
                Begin("moving");
                Status("Moving to ObroLor...");
                Note("Explain", "The game has a new name. This launcher is installing the ObroLor Launcher, which opens in a moment; this one then removes itself. Your sign-in, settings and installed builds come with you.");
                AddProgress();
                break;
        }

        // Runs for every screen, including any value the switch does not handle, which leaves the
        // hero column empty.
        End();
    }

    private void BuildSignIn(string? problem)
    {
        Status("Sign in to play");
        Note("Ask", "Testers sign in with their Discord account. Playing needs the Tester role in the ObroLor Discord.");
        // WithDiscordMark returns the same button, so it can be kept for focusing.
        var signIn = WithDiscordMark(HeroButton(_heroColumn, "SignIn", "Sign in with Discord", () => SignInRequested?.Invoke()));
        HeroButton(_heroColumn, "UseCode", "Use a tester code instead", () => UseCodeRequested?.Invoke(true));
        Warning(problem);
        // Focus is requested deferred, once the newly added button has finished entering the tree.
        signIn.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void BuildCodeEntry(string? problem)
    {
        Status("Enter your tester code");
        Note("Ask", "The code you were sent unlocks the test builds. The launcher remembers it on this computer.");
        // The placeholder shows the expected code format; MaxLength stops typing after 32
        // characters.
        var code = new LineEdit
        {
            Name = "Code",
            PlaceholderText = "XXXXX-XXXXX-XXXXX-XXXXX",
            Alignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Vector2(UiTheme.Grid(150), 0),
            MaxLength = 32,
        };
        // Enter in the field and the Continue button raise the same event with the same text.
        code.TextSubmitted += text => CodeSubmitted?.Invoke(text);
        _heroColumn.AddChild(code);
        HeroButton(_heroColumn, "Continue", "Continue", () => CodeSubmitted?.Invoke(code.Text));
        // Switching to Discord is only offered when Discord sign-in exists.
        if (CanSignIn)
            HeroButton(_heroColumn, "UseDiscord", "Sign in with Discord instead", () => UseCodeRequested?.Invoke(false));
        Warning(problem);
        code.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void AddProgress()
    {
        _bar = new PixelBar
        {
            Name = "Progress",
            CustomMinimumSize = new Vector2(0, UiTheme.Grid(9)),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _heroColumn.AddChild(_bar);
        // The note keeps "Starting..." until the first SetProgress call replaces it.
        _progressNote = Note("Bytes", "Starting...");
    }

    private void Begin(string screen)
    {
        // Screen changes at once, before any announcement, so SetProgress checks against the new
        // panel immediately.
        Screen = screen;
        // Clearing the references first means SetProgress ignores the old bar that is being freed
        // below.
        _bar = null;
        _progressNote = null;
        foreach (var child in _heroColumn.GetChildren(includeInternal: false))
        {
            _heroColumn.RemoveChild(child);
            child.QueueFree();
        }

        // Screens that wait for the player's answer bring Home to the front.
        if (_section != HomeSection && screen is "sign-in" or "signing-in" or "no-role" or "code")
            ShowSection(HomeSection, announce: false);
    }

    private void End()
    {
        // Panel updates behind another section stay quiet.
        if (_section == HomeSection)
            Announce(Screen);
    }

    /// <summary>
    /// Sets <see cref="Screen"/> and, a quarter second later, raises
    /// <see cref="ScreenShown"/> unless the screen has moved on meanwhile.
    /// </summary>
    private void Announce(string screen)
    {
        // Each call starts its own timer; for Announce("notes") followed within a quarter second
        // by Announce("home"), the first timer finds Screen changed and stays silent while the
        // second raises "home".
        Screen = screen;
        // processAlways lets the timer run even while the scene tree is paused.
        GetTree().CreateTimer(0.25, processAlways: true, processInPhysics: false, ignoreTimeScale: false)
            .Timeout += () => { if (Screen == screen) ScreenShown?.Invoke(screen); };
    }

    // --- the chevron menu ---------------------------------------------

    private void OpenPlayMenu() => OpenMenu(_playMenu, _playArrow, "play-menu", PlayMenuItems);

    private void PlayMenuItems(PopupMenu menu)
    {
        foreach (var item in PlayMenu.Items)
        {
            menu.AddItem(PlayMenu.Label(item), (int)item);
            // ItemCount - 1 is the index of the item just added, so each item's enabled state
            // comes from the current predicate.
            menu.SetItemDisabled(menu.ItemCount - 1, !_menuEnabled(item));
        }
    }

    // --- the Options menu ---------------------------------------------

    private void OptionsItems(PopupMenu menu)
    {
        // Either full-screen mode counts as ticked, matching what ToggleFullScreen treats as full
        // screen.
        var full = DisplayServer.WindowGetMode() is DisplayServer.WindowMode.Fullscreen or DisplayServer.WindowMode.ExclusiveFullscreen;
        // The GUI scale steps this window's size allows, with the saved
        // one checked.
        var size = GetTree().Root.Size;
        var saved = UiTheme.GuiScaleSetting;
        // A saved value of 0 ticks the first step directly; any other saved value is resolved
        // against the window's current size.
        var current = saved == 0 ? 0 : GuiScale.Resolve(saved, size.X, size.Y);
        var step = UiTheme.AutoStep;
        menu.AddCheckItem("Full screen (F11)", FullScreenOption);
        menu.SetItemChecked(menu.ItemCount - 1, full);
        menu.AddItem(SettingsSection, SettingsOption);
        menu.AddSeparator("GUI scale");
        // One radio item per step from 0 up to the largest this window allows; step 2 gets id 102.
        for (var option = 0; option <= GuiScale.MaxStep(size.X, size.Y); option++)
        {
            menu.AddRadioCheckItem(GuiScale.Label(option, step, size.X, size.Y), GuiScaleOption + option);
            menu.SetItemChecked(menu.ItemCount - 1, option == current);
        }

        menu.AddSeparator("");
        menu.AddItem("Quit", QuitOption);
    }

    private void OptionChosen(long id)
    {
        // Ids from 100 up are scale steps, so 102 raises GuiScaleChosen(2); the fixed items keep
        // the small ids below it.
        if (id >= GuiScaleOption)
        {
            GuiScaleChosen?.Invoke((int)id - GuiScaleOption);
            return;
        }

        switch (id)
        {
            case FullScreenOption: ToggleFullScreen(); break;
            case SettingsOption: ShowSection(SettingsSection, announce: true); break;
            case QuitOption: QuitRequested?.Invoke(); break;
        }
    }

    // Item ids of the Options menu; the GUI scale steps count up from
    // GuiScaleOption.
    private const int FullScreenOption = 1;
    private const int SettingsOption = 2;
    private const int QuitOption = 3;
    private const int GuiScaleOption = 100;

    private void OpenMenu(PopupMenu menu, Control from, string screen, Action<PopupMenu> fill)
    {
        // Only one popup is open at a time, and the menu is emptied and refilled so enabled states
        // and ticks are current.
        CloseMenus();
        menu.Clear();
        fill(menu);
        // ResetSize shrinks the popup to the new items before its size is used for placement.
        menu.ResetSize();

        // The menu opens under the button; when that would run past the window's bottom it opens
        // above instead, and its left edge moves left so its right edge stays inside the window.
        var position = from.GetScreenPosition() + new Vector2(0, from.Size.Y);
        var window = GetTree().Root.Size;
        // For example, with a 640-pixel-tall window, a button ending at 600 and a 120-pixel menu,
        // 720 is past 640, so the menu's top goes to the button's top minus 120.
        if (position.Y + menu.Size.Y > window.Y)
            position.Y = from.GetScreenPosition().Y - menu.Size.Y;
        position.X = Math.Min(position.X, window.X - menu.Size.X);
        menu.Popup(new Rect2I((Vector2I)position, menu.Size));
        // Opening a menu is announced as its own screen, such as "options".
        Announce(screen);
    }

    private void CloseMenus()
    {
        // Skips menus that are not yet built or already hidden.
        foreach (var menu in new[] { _playMenu, _options })
            if (menu is not null && menu.Visible)
                menu.Hide();
    }

    // --- pixel-look building blocks -----------------------------------

    private PopupMenu Menu(string name, Palette palette)
    {
        var menu = new PopupMenu { Name = name };
        menu.AddThemeStyleboxOverride("panel", Box(palette.Swatch("ui_panel", 0.97f), palette.Swatch("ui_border"), 3));
        // The hovered item is filled with the highlight colour and its text drawn in the panel
        // colour to contrast with it.
        menu.AddThemeStyleboxOverride("hover", Box(palette.Swatch("ui_highlight"), palette.Swatch("ui_highlight"), 2));
        menu.AddThemeColorOverride("font_color", palette.Swatch("ui_text"));
        menu.AddThemeColorOverride("font_hover_color", palette.Swatch("ui_panel"));
        menu.AddThemeColorOverride("font_disabled_color", palette.Swatch("ui_text_muted"));
        menu.AddThemeColorOverride("font_separator_color", palette.Swatch("ui_border"));
        menu.AddThemeConstantOverride("v_separation", (int)UiTheme.Grid(4));
        menu.AddThemeConstantOverride("h_separation", (int)UiTheme.Grid(4));
        menu.AddThemeFontSizeOverride("font_size", UiTheme.TextFontSize());
        // The pixel boxes replace the theme's check icons, with muted versions for disabled items.
        menu.AddThemeIconOverride("checked", PixelIcon(Tick, palette.Swatch("ui_highlight")));
        menu.AddThemeIconOverride("unchecked", PixelIcon(Untick, palette.Swatch("ui_border")));
        menu.AddThemeIconOverride("checked_disabled", PixelIcon(Tick, palette.Swatch("ui_text_muted")));
        menu.AddThemeIconOverride("unchecked_disabled", PixelIcon(Untick, palette.Swatch("ui_text_muted")));
        return menu;
    }

    /// <summary>
    /// Status, Note and Warning all add straight to the hero column, in call order, so the order of
    /// calls in BuildHero is the panel's layout from top to bottom.
    /// </summary>
    private Label Status(string text)
    {
        var label = new Label
        {
            Name = "Status",
            Text = text,
            ThemeTypeVariation = "TitleLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _heroColumn.AddChild(label);
        return label;
    }

    private Label Note(string name, string text)
    {
        var note = Muted(name, text);
        _heroColumn.AddChild(note);
        return note;
    }

    private void Warning(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return;

        var warning = Note("Warning", text);
        // Clearing the muted style and tinting the label in the warning colour sets it apart from
        // the notes around it.
        warning.ThemeTypeVariation = string.Empty;
        warning.Modulate = Palette.Current.Swatch("ui_warning");
    }

    private static Label Muted(string name, string text)
    {
        return new Label
        {
            Name = name,
            Text = text,
            ThemeTypeVariation = "MutedLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
    }

    private static Label Wrapped(string text) => new()
    {
        Text = text,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
    };

    private static ScrollContainer Scrolling(Control content)
    {
        var scroll = new ScrollContainer { Name = "Scroll", SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        // Horizontal scrolling is off so wrapped labels wrap to the visible width instead of
        // growing sideways.
        scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
        scroll.AddChild(content);
        return scroll;
    }

    private static Button HeroButton(Container column, string name, string text, Action pressed)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Vector2(UiTheme.Grid(150), UiTheme.Grid(RowHeight)),
        };
        button.Pressed += pressed;
        column.AddChild(button);
        return button;
    }

    private static Button ColumnButton(Container column, string name, string text, Palette palette)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            Alignment = HorizontalAlignment.Left,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, UiTheme.Grid(RowHeight)),
        };
        StyleSelectable(button, palette, 6);
        column.AddChild(button);
        return button;
    }

    private static Button Tab(Container row, string name, string text, Palette palette)
    {
        var button = new Button
        {
            Name = name,
            Text = text,
            ToggleMode = true,
            CustomMinimumSize = new Vector2(0, UiTheme.Grid(RowHeight)),
        };
        StyleSelectable(button, palette, 8);
        row.AddChild(button);
        return button;
    }

    private static void StyleSelectable(Button button, Palette palette, int sideMargin)
    {
        var normal = Box(palette.Swatch("ui_panel", 0.9f), palette.Swatch("ui_border", 0.55f), 0);
        var hover = Box(palette.Swatch("ui_panel", 0.95f), palette.Swatch("ui_highlight"), 0);
        var pressed = Box(palette.Swatch("ui_highlight"), palette.Swatch("ui_highlight"), 0);
        foreach (var style in new[] { normal, hover, pressed })
        {
            style.ContentMarginLeft = style.ContentMarginRight = UiTheme.Grid(sideMargin);
            style.ContentMarginTop = style.ContentMarginBottom = UiTheme.Grid(2);
        }

        // The pressed style is reused for hover_pressed so a selected tab or section button keeps
        // its highlight under the mouse, with its text in the panel colour.
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeStyleboxOverride("hover", hover);
        button.AddThemeStyleboxOverride("pressed", pressed);
        button.AddThemeStyleboxOverride("hover_pressed", pressed);
        button.AddThemeColorOverride("font_pressed_color", palette.Swatch("ui_panel"));
        button.AddThemeColorOverride("font_hover_pressed_color", palette.Swatch("ui_panel"));
    }

    private static void StylePlay(Button button, Palette palette)
    {
        // The Play button and chevron share these styles so they read as one control; pressed and
        // disabled states get their own colours.
        button.AddThemeStyleboxOverride("normal", Box(palette.Swatch("ui_highlight"), palette.Swatch("ui_highlight"), 4));
        button.AddThemeStyleboxOverride("hover", Box(palette.Swatch("ui_highlight", 0.88f), palette.Swatch("ui_text"), 4));
        button.AddThemeStyleboxOverride("pressed", Box(palette.Swatch("ui_border"), palette.Swatch("ui_text"), 4));
        button.AddThemeStyleboxOverride("disabled", Box(palette.Swatch("ui_border", 0.55f), palette.Swatch("ui_border", 0.7f), 4));
        button.AddThemeColorOverride("font_color", palette.Swatch("ui_panel"));
        button.AddThemeColorOverride("font_hover_color", palette.Swatch("ui_panel"));
        button.AddThemeColorOverride("font_pressed_color", palette.Swatch("ui_text"));
        button.AddThemeColorOverride("font_focus_color", palette.Swatch("ui_panel"));
        button.AddThemeColorOverride("font_disabled_color", palette.Swatch("ui_panel", 0.8f));
    }

    private static Button WithDiscordMark(Button button)
    {
        // The Discord mark is nine grid pixels high and kept at that size; left alignment puts it
        // before the text.
        button.Icon = SharedLook.DiscordMark((int)UiTheme.Grid(9));
        button.ExpandIcon = false;
        button.Alignment = HorizontalAlignment.Left;
        button.AddThemeConstantOverride("h_separation", (int)UiTheme.Grid(4));
        return button;
    }

    private static MarginContainer Margin(int gridPixels)
    {
        var margin = new MarginContainer();
        // Applies the same grid-scaled margin to all four sides.
        foreach (var side in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            margin.AddThemeConstantOverride(side, (int)UiTheme.Grid(gridPixels));
        return margin;
    }

    private static StyleBoxFlat Box(Color background, Color border, int contentMargin)
    {
        // Borders are one grid pixel wide and the content margin counts in those pixels; if
        // Grid(1) is 3, a margin of 10 pads by 30 pixels.
        int line = (int)UiTheme.Grid(1);
        var box = new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = border,
            AntiAliasing = false,
        };
        box.SetBorderWidthAll(line);
        box.SetCornerRadiusAll(0);
        box.SetContentMarginAll(contentMargin * line);
        return box;
    }

    /// <summary>
    /// A small pictogram as an ImageTexture, one grid cell per '#'.
    /// Rows are equal-length art, top down.
    /// </summary>
    private static ImageTexture PixelIcon(string[] rows, Color colour)
    {
        int cell = (int)UiTheme.Grid(1);
        // The image is the art's width and height times the cell size; the 7-by-4 Chevron at a
        // cell of 3 becomes 21 by 12 pixels, and rows[0] sets the width for every row.
        var image = Image.CreateEmpty(rows[0].Length * cell, rows.Length * cell, false, Image.Format.Rgba8);
        // The background is the same colour at zero alpha, so only the '#' cells are visible.
        image.Fill(new Color(colour, 0));
        for (int row = 0; row < rows.Length; row++)
            for (int column = 0; column < rows[row].Length; column++)
                if (rows[row][column] == '#')
                    image.FillRect(new Rect2I(column * cell, row * cell, cell, cell), colour);

        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// A progress bar drawn in whole grid pixels: a border, a panel
    /// trough and a highlight fill stepping left to right.
    /// </summary>
    private sealed partial class PixelBar : Control
    {
        /// <summary>How far the fill has reached, 0 to 1.</summary>
        public float Fraction
        {
            get => _fraction;
            // Setting a value queues a redraw so the new fill shows on the next frame.
            set { _fraction = value; QueueRedraw(); }
        }

        private float _fraction;

        public override void _Draw()
        {
            // The bar is drawn as three layers: a border-coloured rectangle, a panel-coloured one
            // inset by one line, and the fill inset by two.
            float line = UiTheme.Grid(1);
            var palette = Palette.Current;
            var full = new Rect2(Vector2.Zero, Size);
            DrawRect(full, palette.Swatch("ui_border"), filled: true);
            DrawRect(full.Grow(-line), palette.Swatch("ui_panel"), filled: true);
            var trough = full.Grow(-2 * line);
            // The fill's width is rounded down to whole grid pixels; with a 100-pixel trough, a
            // line of 3 and a fraction of 0.5, 50 / 3 floors to 16, giving 48 pixels.
            DrawRect(new Rect2(trough.Position, new Vector2(Mathf.Floor(trough.Size.X * _fraction / line) * line, trough.Size.Y)), palette.Swatch("ui_highlight"), filled: true);
        }
    }
}
