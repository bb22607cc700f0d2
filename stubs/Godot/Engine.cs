/*
 * A stand-in for the Godot engine API (GodotSharp): the engine's singletons the launcher calls —
 * printing, the command line, one 1920x1080 screen, res:// files, JSON, resources and the
 * rendering server's frame signal.
 *
 * res:// is the project folder, 001_ObroLor/: the GODOT_RES_ROOT environment variable when set,
 * otherwise the 001_ObroLor folder found walking up from the program's own folder.
 */
using System.Text.Json;

namespace Godot;

public static class GD
{
    public static void Print(string what) => Console.Out.WriteLine(what);

    public static void Print(params object[] what) => Console.Out.WriteLine(string.Concat(what));

    public static void PrintErr(string what) => Console.Error.WriteLine(what);

    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));

    public static Resource Load(string path) => ResourceLoader.Load(path);

    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}

public static class OS
{
    private static string[] _arguments = [];

    /// <summary>The arguments the host was started with.</summary>
    public static string[] GetCmdlineArgs() => [.. _arguments];

    public static string GetExecutablePath() => Environment.ProcessPath ?? string.Empty;

    /// <summary>
    /// Stands in for the desktop opening a file, folder or address: the request is printed, and a
    /// page on this machine (loopback) is fetched as a browser would fetch it.
    /// </summary>
    public static Error ShellOpen(string uri)
    {
        GD.Print($"OS.ShellOpen: {uri}");
        if (Uri.TryCreate(uri, UriKind.Absolute, out var address) && address.Scheme is "http" or "https" && address.IsLoopback)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    using HttpClient browser = new() { Timeout = TimeSpan.FromSeconds(30) };
                    using var response = await browser.GetAsync(address);
                }
                catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
                {
                    GD.PrintErr($"OS.ShellOpen: {uri} could not be opened: {exception.Message}");
                }
            });
        }

        return Error.Ok;
    }

    internal static void SetCmdlineArgs(string[] arguments) => _arguments = [.. arguments];
}

public static class DisplayServer
{
    public const long MainWindowId = 0;

    private static readonly Vector2I ScreenSize = new(1920, 1080);

    public enum WindowMode : long
    {
        Windowed = 0,
        Minimized = 1,
        Maximized = 2,
        Fullscreen = 3,
        ExclusiveFullscreen = 4,
    }

    public static int GetScreenCount() => 1;

    public static Vector2I ScreenGetSize(int screen = -1) => ScreenSize;

    public static Rect2I ScreenGetUsableRect(int screen = -1) => new(Vector2I.Zero, ScreenSize);

    /// <summary>The main window is the scene tree's root window.</summary>
    public static WindowMode WindowGetMode(int windowId = 0) => (WindowMode)(SceneTree.Current?.Root.Mode ?? Window.ModeEnum.Windowed);

    public static void WindowSetMode(WindowMode mode, int windowId = 0)
    {
        if (SceneTree.Current is { } tree) tree.Root.Mode = (Window.ModeEnum)mode;
    }
}

/// <summary>Maps res:// paths onto the project folder.</summary>
internal static class ResourcePaths
{
    public const string Variable = "GODOT_RES_ROOT";

    private static readonly Lazy<string> Root = new(FindRoot);

    public static string Globalize(string path) =>
        path.StartsWith("res://", StringComparison.Ordinal) ? Path.Combine(Root.Value, path["res://".Length..]) : path;

    private static string FindRoot()
    {
        if (Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } chosen) return Path.GetFullPath(chosen);
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
        {
            var project = Path.Combine(folder.FullName, "001_ObroLor");
            if (Directory.Exists(project)) return project;
        }

        return AppContext.BaseDirectory;
    }
}

public partial class FileAccess : RefCounted
{
    private readonly string _path;

    private FileAccess(string path) => _path = path;

    public enum ModeFlags : long
    {
        Read = 1,
    }

    public static bool FileExists(string path) => File.Exists(ResourcePaths.Globalize(path));

    /// <summary>Null when the file cannot be opened, as the engine returns.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        var file = ResourcePaths.Globalize(path);
        return File.Exists(file) ? new FileAccess(file) : null;
    }

    public string GetAsText(bool skipCr = false)
    {
        var text = File.ReadAllText(_path);
        return skipCr ? text.Replace("\r", string.Empty) : text;
    }
}

public partial class Json : Resource
{
    /// <summary>Objects become dictionaries, arrays arrays and every number a double; bad text gives null.</summary>
    public static Variant ParseString(string jsonString)
    {
        try
        {
            using var document = JsonDocument.Parse(jsonString);
            return Convert(document.RootElement);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static Variant Convert(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                Collections.Dictionary dictionary = new();
                foreach (var property in element.EnumerateObject()) dictionary[property.Name] = Convert(property.Value);
                return dictionary;
            case JsonValueKind.Array:
                Collections.Array array = new();
                foreach (var item in element.EnumerateArray()) array.Add(Convert(item));
                return array;
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                return element.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return default;
        }
    }
}

/// <summary>Loads resources from res://: fonts and PNG images; anything else is not found.</summary>
public static class ResourceLoader
{
    public enum CacheMode : long
    {
        Ignore = 0,
        Reuse = 1,
    }

    public static bool Exists(string path, string typeHint = "") => File.Exists(ResourcePaths.Globalize(path));

    public static Resource Load(string path, string typeHint = "", CacheMode cacheMode = CacheMode.Reuse)
    {
        var file = ResourcePaths.Globalize(path);
        if (!File.Exists(file))
        {
            GD.PrintErr($"Resource file not found: {path}");
            return null;
        }

        switch (Path.GetExtension(file).ToLowerInvariant())
        {
            case ".ttf" or ".otf" or ".woff" or ".woff2":
                return new FontFile { Data = File.ReadAllBytes(file) };
            case ".png":
                var image = new Image();
                return image.LoadPngFromBuffer(File.ReadAllBytes(file)) == Error.Ok ? ImageTexture.CreateFromImage(image) : null;
            default:
                GD.PrintErr($"No loader for {path} in this stand-in.");
                return null;
        }
    }

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class =>
        Load(path, typeHint ?? string.Empty, cacheMode) as T;
}

public static class RenderingServer
{
    public static RenderingServerInstance Singleton { get; } = new();

    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }
}

public partial class RenderingServerInstance : GodotObject
{
}
