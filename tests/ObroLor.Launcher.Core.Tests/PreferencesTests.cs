/*
 * Checks that launcher preferences survive a save and load, and that an unreadable file falls back
 * to the defaults. It also checks that a saved window is refitted to the monitors present, and
 * that patch-notes history keeps one entry per build in version order.
 */
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Launcher.Core.Preferences;

namespace ObroLor.Launcher.Core.Tests;

public sealed class PreferencesTests : IDisposable
{
    private readonly Kit _kit = new();

    public void Dispose() => _kit.Dispose();

    [Fact]
    public void PreferencesComeBackAndTheWindowIsFittedToTheMonitorsThere()
    {
        string folder = _kit.Folder("launcher");
        var saved = LauncherPreferences.Default with { GameWindow = GameWindowMode.Windowed, GuiScale = 2, Window = new WindowPlacement(3000, 100, 1200, 900, false, true) };
        saved.Save(folder);
        File.WriteAllText(Path.Combine(_kit.Folder("broken"), LauncherPreferences.FileName), "{");

        var loaded = LauncherPreferences.Load(folder);

        Assert.Equal(saved, loaded);
        Assert.Equal(LauncherPreferences.Default, LauncherPreferences.Load(Path.Combine(_kit.Root, "broken")));
        // The window at x 3000 lies on the right area (1920 to 4480), so with both areas it stays
        // put. With only the left area it is centred: (1920-1200)/2 = 360 and (1040-900)/2 = 70.
        // In a 1000×800 area it is shrunk and placed at the origin. With no areas it is left
        // unchanged.
        ScreenArea left = new(0, 0, 1920, 1040), right = new(1920, 0, 2560, 1400);
        Assert.Equal(loaded.Window, loaded.Window!.FitTo([left, right]));
        Assert.Equal(new WindowPlacement(360, 70, 1200, 900, false, true), loaded.Window.FitTo([left]));
        Assert.Equal(new WindowPlacement(0, 0, 1000, 800, false, true), (loaded.Window with { X = -50 }).FitTo([new ScreenArea(0, 0, 1000, 800)]));
        Assert.Equal(loaded.Window, loaded.Window.FitTo([]));
    }

    [Fact]
    public void PatchNotesKeepEachBuildOnceNewestFirst()
    {
        var history = new PatchNotesHistory(_kit.Folder("launcher"));
        BuildManifest Build(string version, string notes) =>
            new(2, "beta", GamePlatform.LinuxX64, Kit.Version(version), "c0ffee", default, "game", notes, []);

        // Versions compare numerically, so 0.10.0 sorts above 0.9.0. The repeated 0.9.0 replaces
        // the earlier notes, and 0.11.0, whose notes are blank, is not kept.
        foreach (var build in new[] { Build("0.10.0", "Ten"), Build("0.9.0", "Nine"), Build("0.9.0", "Nine, again"), Build("0.11.0", " ") })
        {
            history.Record(build);
        }

        Assert.Equal(["0.10.0 (c0ffee)", "0.9.0 (c0ffee)"], history.All.Select(n => n.DisplayVersion));
        Assert.Equal("Nine, again", Assert.Single(history.Before(Kit.Version("0.10.0"))).Notes);
    }
}
