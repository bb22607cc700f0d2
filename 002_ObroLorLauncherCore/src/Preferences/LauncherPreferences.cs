/*
 * The launcher's own settings, kept as preferences.json in the launcher's data folder. A missing or
 * unreadable file reads as Default, and saving goes through a temporary file and a rename, so a
 * crash mid-save leaves the old settings whole.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObroLor.Launcher.Core.Preferences;

/// <summary>What the player chose in the launcher, and where its window was.</summary>
/// <param name="GameWindow">How the game's window is asked to open.</param>
/// <param name="GuiScale">The launcher's GUI scale step; 0 fits it to the screen.</param>
/// <param name="Window">The launcher window's last placement, when one was saved.</param>
public sealed record LauncherPreferences(GameWindowMode GameWindow, int GuiScale, WindowPlacement? Window)
{
    public const string FileName = "preferences.json";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static LauncherPreferences Default { get; } = new(GameWindowMode.GameSetting, 0, null);

    public static LauncherPreferences Load(string folder)
    {
        try
        {
            string path = Path.Combine(folder, FileName);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<LauncherPreferences>(File.ReadAllText(path), Json) ?? Default
                : Default;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return Default;
        }
    }

    /// <summary>Writes the preferences into <paramref name="folder"/>.</summary>
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, FileName);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}

/// <summary>Where the launcher window was: its windowed bounds, and whether it was full screen or maximised.</summary>
public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool FullScreen, bool Maximised)
{
    /// <summary>
    /// The placement put back within the monitors connected now. A window whose title bar (its top
    /// centre) is still on a monitor stays there, shrunk to that monitor and moved inside it; one
    /// that is on none is centred on the first monitor. With no monitor known, or only empty ones,
    /// the saved coordinates are trusted.
    /// </summary>
    public WindowPlacement FitTo(IReadOnlyList<ScreenArea> screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        var usable = screens.Where(screen => screen.Width > 0 && screen.Height > 0).ToList();
        if (usable.Count == 0)
        {
            return this;
        }

        int titleX = X + Width / 2;
        int holding = usable.FindIndex(screen => screen.Contains(titleX, Y));
        ScreenArea area = usable[Math.Max(holding, 0)];
        int width = Math.Min(Width, area.Width);
        int height = Math.Min(Height, area.Height);
        return holding < 0
            ? this with { X = area.X + (area.Width - width) / 2, Y = area.Y + (area.Height - height) / 2, Width = width, Height = height }
            : this with
            {
                X = Math.Clamp(X, area.X, area.X + area.Width - width),
                Y = Math.Clamp(Y, area.Y, area.Y + area.Height - height),
                Width = width,
                Height = height,
            };
    }
}
