/*
 * The launcher's local jobs through LauncherMain itself, run by the host's own main loop
 * (stubs/GodotHost) on a thread of its own: start, check and install from a local source staged
 * here with BuildStager, play, verify and open the game folder, settings and patch notes, and the
 * re-checks. Buttons are pressed the way the --auto-press aid presses them (LauncherWindow.Press on
 * the main thread); focus, keys and menu items arrive as the host's desktop lines on standard input.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Godot;
using GodotHost;
using ObroLor.Game.Art;
using ObroLor.Launcher.Core.Install;
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Launcher.Core.Platform;
using ObroLor.Launcher.Core.Preferences;
using ObroLor.Launcher.Core.Publishing;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace ObroLor.Launcher.Tests;

/// <summary>
/// Tests sharing this xUnit collection run one after another; this matters because Run replaces the
/// process-wide Console streams and resets UiTheme.AutoScreen.
/// </summary>
[Collection(nameof(LauncherJobTests))]
public sealed class LauncherJobTests : IDisposable
{
    /// <summary>
    /// Falls back to linux-x64 when GamePlatform.Current is null, so staging and log messages still
    /// have a platform.
    /// </summary>
    private static readonly string Platform = GamePlatform.Current ?? GamePlatform.LinuxX64;
    private readonly string _root = Directory.CreateTempSubdirectory("obrolor-launcher-").FullName;
    /// <summary>
    /// Raw Ed25519 private key bytes, used by BuildStager to sign manifests; PublicKey hands the
    /// matching key to the launcher as base64.
    /// </summary>
    private readonly byte[] _privateKey = new Ed25519PrivateKeyParameters(new SecureRandom()).GetEncoded();
    /// <summary>
    /// The previous Stage's manifest, passed back to BuildStager so the next version can be built
    /// on it.
    /// </summary>
    private BuildManifest? _staged;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Source => Path.Combine(_root, "source");
    private string Games => Path.Combine(_root, "games");
    private string Data => Path.Combine(_root, "data");
    private string PublicKey => Convert.ToBase64String(new Ed25519PrivateKeyParameters(_privateKey).GeneratePublicKey().GetEncoded());

    [Fact]
    public void Start_reads_the_switches_keeps_three_logs_restores_preferences_and_installs_the_look()
    {
        Stage(1);
        Directory.CreateDirectory(Data);
        // Three earlier logs are seeded at slots 0 to 2; after one run the new log takes slot 0,
        // the others shift down by one, and "oldest run" is dropped rather than moved to
        // launcher.3.log.
        File.WriteAllText(LauncherLog.RunPath(Data, 0), "last run\n");
        File.WriteAllText(LauncherLog.RunPath(Data, 1), "run before\n");
        File.WriteAllText(LauncherLog.RunPath(Data, 2), "oldest run\n");
        // The saved placement of 100,50 with size 1200x800 must come back as the window's position
        // and size.
        new LauncherPreferences(GameWindowMode.Windowed, 0, new WindowPlacement(100, 50, 1200, 800, false, false)).Save(Data);

        using (var run = Launcher())
        {
            run.Until("ready");
            Assert.Equal((new Vector2I(100, 50), new Vector2I(1200, 800)), run.On(w => (w.GetWindow().Position, w.GetWindow().Size)));
            Assert.True(run.On(w => ((Godot.Control)w.FindChild("Root", true, false)).Theme is not null));
            Assert.True(run.On(w => ((Button)w.FindChild("StartWindowed", true, false)).ButtonPressed));
        }

        Assert.Contains("channel beta, dry run", File.ReadAllText(LauncherLog.RunPath(Data, 0)));
        Assert.Equal("last run\n", File.ReadAllText(LauncherLog.RunPath(Data, 1)));
        Assert.Equal("run before\n", File.ReadAllText(LauncherLog.RunPath(Data, 2)));
        Assert.False(File.Exists(Path.Combine(Data, "launcher.3.log")));
        // ui_panel is the first shade of palette.json's ui ramp, #383530.
        var panel = Palette.Current.Swatch("ui_panel");
        // Colour channels are floats from 0 to 1, so each one is scaled by 255 and rounded before
        // comparing with the bytes of #383530.
        Assert.Equal((0x38, 0x35, 0x30), ((int)Math.Round(panel.R * 255), (int)Math.Round(panel.G * 255), (int)Math.Round(panel.B * 255)));
    }

    [Fact]
    public void Old_data_folders_move_under_the_renamed_root()
    {
        var local = Path.Combine(_root, "local");
        // The pre-rename layout is AntiquusMundus/Launcher/preferences.json under a private data
        // home.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(local, "AntiquusMundus", "Launcher")).FullName, "preferences.json"), "{}");
        var before = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The environment variable is process-wide, so its earlier value is put back in finally
        // even when an assertion fails.
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        try
        {
            Assert.StartsWith($"Renamed {Path.Combine(local, "AntiquusMundus")} to {Path.Combine(local, "ObroLor")} (Launcher)", LauncherConfig.MovePreRenameData());
            Assert.True(File.Exists(Path.Combine(local, "ObroLor", "Launcher", "preferences.json")));
            Assert.False(Directory.Exists(Path.Combine(local, "AntiquusMundus")));
        }
        finally { System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", before); }
    }

    [Fact]
    public void A_build_installs_from_the_local_source_and_the_next_as_an_update_with_its_patch_and_notes()
    {
        Stage(1);
        using (var run = Launcher())
        {
            run.Until("ready");
            // The Options menu opened and closed during an update leaves the bar taking progress.
            Assert.Equal("Downloading: 1.5 KB of 3 KB", run.On(w =>
            {
                var updating = new LauncherStatus();
                updating.UpdateStarted();
                w.Present(updating, null, _ => true);
                w.Press("Options");
                ((PopupMenu)w.FindChild("OptionsItems", true, false)).Hide();
                // 1536 and 3072 bytes are shown as 1.5 KB and 3 KB, which means the label divides
                // by 1024.
                w.SetProgress("Downloading", 1536, 3072);
                return ((Label)w.FindChild("Bytes", true, false)).Text;
            }));
        }

        // 262207 bytes are the 262144-byte world.bin plus the 63-byte script; both are new, so
        // both are downloaded whole.
        Assert.Contains("Installed 0.1.0 (test): 262207 bytes downloaded of 262207 (0 reused, 0 patched, 2 downloaded whole)", Log());
        Assert.Equal(File.ReadAllBytes(Path.Combine(_root, "export-1", "data", "world.bin")), File.ReadAllBytes(Path.Combine(Games, "versions", "0.1.0", "data", "world.bin")));

        Stage(2);
        using (var run = Launcher())
        {
            run.Until("ready");
            // Version 2 keeps the script, which is reused, and changes only world.bin's first 4096
            // bytes, which are patched; the patch size varies, hence \d+.
            Assert.Matches(@"Installed 0\.2\.0 \(test\): \d+ bytes downloaded of 262207 \(1 reused, 1 patched, 0 downloaded whole\)", Log());
            run.Press("Notes");
            Assert.Equal("0.2.0 (test)", run.On(w => ((Label)w.FindChild("NotesPage", true, false).FindChild("Version", true, false)).Text));
            run.Press("Earlier");
            run.Until("notes-earlier");
            Assert.Contains("Notes of 0.1.0.", run.On(w => string.Join('\n', w.FindChild("NotesPage", true, false).FindChild("Earlier", true, false)
                .GetChildren().OfType<Label>().Select(label => label.Text))));
        }

        // Read back with the same public key the launcher used, the install's current version is
        // 0.2.0.
        Assert.Equal(new GameVersion(0, 2, 0), new GameInstall(Games, Convert.FromBase64String(PublicKey)).Current);
    }

    [Fact]
    public void A_manifest_signed_with_another_key_is_refused()
    {
        Stage(1);
        // The other key comes first, and the first of two identical switches wins, so the helper's
        // own --public-key is ignored.
        using var run = Launcher("--public-key", Convert.ToBase64String(new Ed25519PrivateKeyParameters(new SecureRandom()).GeneratePublicKey().GetEncoded()));
        run.Until("offline");
        Assert.Contains("Check failed: ObroLor.Launcher.Core.Manifests.ManifestRejectedException", Log());
        // A rejected manifest leaves no versions folder behind at all.
        Assert.False(Directory.Exists(Path.Combine(Games, "versions")));
    }

    [Fact]
    public void Play_checks_again_then_starts_the_installed_game_with_its_window_mode_and_quits()
    {
        Stage(1);
        // The data folder is created before saving, so the preference exists before the launcher
        // starts.
        new LauncherPreferences(GameWindowMode.FullScreen, 0, null).Save(Directory.CreateDirectory(Data).FullName);
        using var run = Launcher();
        run.Until("ready");
        // Version 2 is staged only after the launcher is ready; the first Play re-checks, finds it
        // and stops at update-available without installing.
        Stage(2);
        run.Press("Play");
        run.Until("update-available");
        Assert.False(Directory.Exists(Path.Combine(Games, "versions", "0.2.0")));

        // The second Play installs 0.2.0 and returns to ready; the third Play starts the game and
        // the launcher quits.
        run.Press("Play");
        run.Until("ready");
        run.Press("Play");
        Assert.True(run.Ended(), "the launcher quits once the game started");
        var arguments = Path.Combine(Games, "versions", "0.2.0", "arguments.txt");
        // The started script writes arguments.txt on its own, so the test waits up to 10 s for a
        // non-empty file.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(arguments) && File.ReadAllText(arguments).Length > 0, 10_000));
        // The script's printf '%s\n' puts each argument on its own line.
        Assert.Equal(["--", "--window-mode=fullscreen"], File.ReadAllLines(arguments));
    }

    [Fact]
    public void Verify_repairs_a_damaged_file_and_the_game_folder_opens()
    {
        Stage(1);
        using (var run = Launcher())
            run.Until("ready");
        var world = Path.Combine(Games, "versions", "0.1.0", "data", "world.bin");
        var good = File.ReadAllBytes(world);
        // Zeros of the same length keep the size but change the content, so only a hash check can
        // catch the damage.
        File.WriteAllBytes(world, new byte[good.Length]);

        using (var run = Launcher())
        {
            run.Until("ready");
            // Play-menu items are pressed by their PlayMenuItem names.
            run.Press(nameof(PlayMenuItem.VerifyFiles));
            Assert.True(SpinWait.SpinUntil(() => Log().Contains("Verified 0.1.0: 2 files checked, 1 repaired"), 10_000));
            run.Press(nameof(PlayMenuItem.OpenGameFolder));
            // The folder open request shows up in the launcher's output as "OS.ShellOpen:"
            // followed by the games root.
            Assert.True(SpinWait.SpinUntil(() => run.Output.Contains($"OS.ShellOpen: {Games}{System.Environment.NewLine}"), 5_000));
        }

        Assert.Equal(good, File.ReadAllBytes(world));
    }

    [Fact]
    public void Window_mode_gui_scale_and_full_screen_are_saved_and_restored_on_the_next_start()
    {
        Stage(1);
        using (var run = Launcher())
        {
            run.Until("ready");
            run.Press("Settings");
            run.Press("StartWindowed");
            run.Press("Options");
            // Desktop lines are added to the launcher's standard input and read by the host.
            run.Desktop("choose 101");
            run.Desktop("key F11");
            Assert.True(SpinWait.SpinUntil(() => run.On(w => w.GetWindow().Mode) == Window.ModeEnum.Fullscreen, 5_000));
            run.Desktop("close");
            Assert.True(run.Ended());
        }

        // The saved preferences must hold the game window mode, the GUI scale and the launcher's
        // own full-screen state.
        Assert.Equal((GameWindowMode.Windowed, 1, true), LauncherPreferences.Load(Data) is var saved ? (saved.GameWindow, saved.GuiScale, saved.Window!.FullScreen) : default);
        using (var run = Launcher())
        {
            run.Until("ready");
            Assert.Equal(Window.ModeEnum.Fullscreen, run.On(w => w.GetWindow().Mode));
            Assert.Equal(1, run.On(_ => UiTheme.GuiScaleSetting));
            Assert.True(run.On(w => ((Button)w.FindChild("StartWindowed", true, false)).ButtonPressed));
        }
    }

    [Fact]
    public void Checks_come_again_on_the_timer_and_on_retry_and_a_missing_source_shows_the_failure_screen()
    {
        using (var run = Launcher())
        {
            // Nothing has been staged yet, so the first check fails and the failure names the
            // platform and the source folder.
            run.Until("offline");
            Assert.Contains($"No beta build for {Platform} is staged in {Source}", Log());
            Stage(1);
            run.Press("Retry");
            run.Until("ready");
        }

        // With --check-every 1, the timer re-checks without any press and finds version 2 once it
        // is staged.
        using (var run = Launcher("--check-every", "1"))
        {
            run.Until("ready");
            Stage(2);
            run.Until("update-available");
            Assert.False(Directory.Exists(Path.Combine(Games, "versions", "0.2.0")));
        }

        // Focus coming back asks again only once the minimum gap has passed since the last check.
        LauncherStatus status = new();
        var checkedAt = DateTimeOffset.UtcNow;
        status.CheckStarted(checkedAt);
        status.CheckSucceeded("0.1.0", upToDate: true, launchTicket: null);
        // With last check at t, t + FocusGap/2 is too soon, t + FocusGap is due, and without
        // focusGained the same time is not due.
        Assert.False(status.CheckDue(checkedAt + LauncherStatus.FocusGap / 2, focusGained: true));
        Assert.True(status.CheckDue(checkedAt + LauncherStatus.FocusGap, focusGained: true));
        Assert.False(status.CheckDue(checkedAt + LauncherStatus.FocusGap, focusGained: false));
    }

    [Fact]
    public void A_changed_code_is_refused_by_the_tester_service_and_the_code_screen_comes_back_with_the_problem()
    {
        using ObroLor.Stubs.AccessService service = new(AccessTests.FreePort());
        using Run run = new(["--access-url", service.Uri.AbsoluteUri, "--public-key", PublicKey, "--install-root", Games, "--launcher-data", Data]);
        // An access URL without --local-source starts at the sign-in screen.
        run.Until("sign-in");
        run.Press("UseCode");
        run.Until("code");
        run.On(w => ((LineEdit)w.FindChild("Code", true, false)).Text = "7K3QD-M2XWA-9RTHE-Q4N8B");
        run.Press("Continue");

        Assert.True(SpinWait.SpinUntil(() => run.On(w => (w.Screen, (w.FindChild("Warning", true, false) as Label)?.Text))
            == ("code", "This tester code is not valid any more. Ask for a new one."), 10_000), run.Output);
        // The refused code must not be written to the tester-code file in the data folder.
        Assert.False(File.Exists(Path.Combine(Data, "tester-code")), "a refused code is not kept");
    }

    /// <summary>The current run's log, read beside the launcher that writes it.</summary>
    private string Log()
    {
        using StreamReader log = new(new FileStream(LauncherLog.RunPath(Data, 0), FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return log.ReadToEnd();
    }

    /// <summary>A launcher on this test's source, key and folders; the first of two same switches wins, so these go first.</summary>
    private Run Launcher(params string[] switches) => new(
        [.. switches, "--local-source", Source, "--public-key", PublicKey, "--install-root", Games, "--launcher-data", Data]);

    /// <summary>
    /// Stages version 0.N.0 of a small game into the local source, as examples/Publish does: a
    /// program that records its arguments, and a data file of which one block changes per version.
    /// </summary>
    private void Stage(int minor)
    {
        // Each version gets its own export folder, which is later compared byte for byte with the
        // installed files.
        var export = Path.Combine(_root, "export-" + minor);
        Directory.CreateDirectory(Path.Combine(export, "data"));
        // The program is a shell script that writes each argument it was given to arguments.txt
        // beside itself.
        File.WriteAllText(Path.Combine(export, GamePlatform.Program(Platform)), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/arguments.txt\"\n");
        var data = new byte[256 * 1024];
        // Seed 1 is the same for every version, so only the first 4096 bytes differ, reseeded with
        // minor + 100.
        new Random(1).NextBytes(data);
        new Random(minor + 100).NextBytes(data.AsSpan(0, 4096));
        File.WriteAllBytes(Path.Combine(export, "data", "world.bin"), data);

        // The blob lookup returns a file already stored under Source for a hash, or null, so
        // BuildStager can reuse earlier content; the result replaces _staged.
        _staged = BuildStager.Stage(
            new StageRequest
            {
                ExportFolder = export, Channel = "beta", Platform = Platform, Version = new GameVersion(0, minor, 0),
                Commit = "test", Launch = GamePlatform.Program(Platform), Changelog = $"Notes of 0.{minor}.0.",
            },
            _staged,
            sha256 => ManifestPaths.ToDisk(Source, StorageKeys.Blob(sha256)) is var blob && File.Exists(blob) ? blob : null,
            _privateKey,
            Source).Manifest;
    }

    /// <summary>
    /// One launcher run: LauncherMain started by the host's main loop on its own thread with these
    /// switches, its standard input (the host's desktop lines) and output held here.
    /// </summary>
    private sealed class Run : IDisposable
    {
        /// <summary>
        /// The upper bound for each wait on the main loop, a screen, a join or a startup step.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The console streams in place before this run, restored in Dispose.
        /// </summary>
        private readonly TextReader _in = Console.In;
        private readonly TextWriter _out = Console.Out;
        private readonly TextWriter _error = Console.Error;
        private readonly Lines _desktop = new();
        private readonly StringWriter _printed = new();
        private readonly TextWriter _output;
        private readonly Thread _loop;
        /// <summary>
        /// Set on the loop thread and read from the test thread, hence volatile.
        /// </summary>
        private volatile SynchronizationContext? _main;
        private LauncherMain? _launcher;
        private volatile LauncherWindow? _window;

        public Run(string[] switches)
        {
            // Launcher threads write through one synchronized wrapper, and Output takes the same
            // wrapper's lock while reading the StringWriter.
            _output = TextWriter.Synchronized(_printed);
            // A process runs one launcher; the last one's screen lookup (its node is gone) stays behind in UiTheme.
            UiTheme.AutoScreen = null;
            // The desktop lines become standard input, and both output streams are captured into
            // one buffer.
            Console.SetIn(_desktop);
            Console.SetOut(_output);
            Console.SetError(_output);
            // MainLoop.Run gets a factory that runs on the loop thread; it captures that thread's
            // synchronization context before creating LauncherMain.
            _loop = new Thread(() => MainLoop.Run(() =>
            {
                _main = SynchronizationContext.Current;
                return _launcher = new LauncherMain { Name = "LauncherMain" };
            }, switches)) { Name = "launcher main loop" };
            _loop.Start();
            // The context must exist before On can post; the window appears only after _Ready.
            Assert.True(SpinWait.SpinUntil(() => _main is not null, Patience));
            // _Ready adds the window; until then the tree has only the launcher's node.
            Assert.True(SpinWait.SpinUntil(() => On(_ => _window is not null), Patience), Output);
        }

        /// <summary>What the launcher printed so far.</summary>
        public string Output
        {
            get { lock (_output) return _printed.ToString(); }
        }

        /// <summary>Reads or does something on the main thread, between frames.</summary>
        public T On<T>(Func<LauncherWindow, T> work)
        {
            // Continuations run asynchronously, so the test thread waiting on the task never
            // resumes inline on the main thread.
            TaskCompletionSource<T> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _main!.Post(_ =>
            {
                // The window is looked up lazily as LauncherMain's direct child named "Window",
                // and stays null until _Ready has added it.
                _window ??= _launcher!.FindChild("Window", false, false) as LauncherWindow;
                try { done.SetResult(work(_window!)); }
                catch (Exception exception) { done.SetException(exception); }
            }, null);
            // A false Wait means the posted work never ran within Patience, and it is reported as
            // a stopped main loop.
            Assert.True(done.Task.Wait(Patience), "the main loop stopped");
            return done.Task.Result;
        }

        /// <summary>Presses a button or Play-menu item as --auto-press does.</summary>
        public void Press(string name) => Assert.True(On(window => window.Press(name)), $"{name} could not be pressed on {On(w => w.Screen)}");

        /// <summary>A line from the desktop: focus, close, key NAME or choose ID.</summary>
        public void Desktop(string line) => _desktop.Add(line);

        /// <summary>Waits for the window to show this screen.</summary>
        public void Until(string screen)
        {
            // Each poll is a separate On call, so the screen is read between frames until it
            // matches or Patience runs out.
            if (!SpinWait.SpinUntil(() => On(window => window.Screen) == screen, Patience))
                Assert.Fail($"Waited for {screen}, the window shows {On(window => window.Screen)}:\n{Output}");
        }

        /// <summary>Whether the launcher quit and the main loop ended.</summary>
        public bool Ended() => _loop.Join(Patience);

        public void Dispose()
        {
            // A run still alive is asked to close the way the desktop does, then given Patience to
            // end.
            if (_loop.IsAlive)
            {
                Desktop("close");
                _loop.Join(Patience);
            }

            // Completing the lines makes any blocked ReadLine return null before the real console
            // is restored.
            _desktop.End();
            Console.SetIn(_in);
            Console.SetOut(_out);
            Console.SetError(_error);
        }
    }

    /// <summary>Standard input made of the lines the test adds.</summary>
    private sealed class Lines : TextReader
    {
        /// <summary>
        /// BlockingCollection's default store is a queue, so lines are read in the order they were
        /// added.
        /// </summary>
        private readonly BlockingCollection<string> _lines = [];

        public void Add(string line) => _lines.Add(line);

        public void End() => _lines.CompleteAdding();

        public override string? ReadLine()
        {
            // Take blocks until a line arrives; once End was called and no lines are left it
            // throws, and that becomes null, the end of input.
            try { return _lines.Take(); }
            catch (InvalidOperationException) { return null; }
        }
    }
}
