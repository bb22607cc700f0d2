/*
 * Starts the launcher and keeps it current. StartAsync stops on a configuration problem or an
 * unsupported system, then runs UpdateLauncherAsync first. When that returns true the process is
 * already exiting for a Velopack update or a bridge, and nothing else runs. Otherwise the game
 * check starts, or the sign-in screen shows when there is no local source, session or code. Every
 * failure in either path ends in SelfUpdateFailedAsync, which shows a download page and returns
 * false, so the game check still goes ahead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Install;
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Launcher.Core.Preferences;
using Velopack;

namespace ObroLor.Launcher;

/// <summary>
/// How the launcher starts and keeps itself current: its own self-update
/// through Velopack, and the bridge to the new launcher.
/// </summary>
public partial class LauncherMain
{
    private async Task StartAsync()
    {
        if (_config.Problem is { } problem)
        {
            Fail(problem);
            return;
        }

        if (_platform is null)
        {
            Fail("Test builds are made for Windows and Linux on 64-bit PCs; this system is not one of them.");
            return;
        }

        // True means the process is quitting for an update or bridge, so no check is started.
        if (await UpdateLauncherAsync()) return;

        // Lets the per-frame interval check run. It stays false after the early returns above, so
        // a start that failed never polls.
        _started = true;
        Log("Checking the game");
        // A local source needs no credential; otherwise a session or a stored code must exist
        // before any check.
        if (_config.LocalSource is null && Session() is null && _codes.Load() is null)
        {
            _status.SignInNeeded();
            Present();
            return;
        }

        await CheckAsync(installIfNewer: true);
    }

    /// <summary>The launcher's feed is a second feed, a second UpdateManager.</summary>
    private async Task<bool> UpdateLauncherAsync()
    {
        if (_config.LauncherFeed is not { } feed)
        {
            Log("No launcher feed: this launcher does not update itself.");
            return false;
        }

        try
        {
            // Velopack channel per system: win on Windows, linux everywhere else.
            var channel = OperatingSystem.IsWindows() ? "win" : "linux";
            // The feed is read through SignedFeedSource with _config.PublicKey, the same key
            // _install is built with.
            UpdateManager manager = new(
                new SignedFeedSource(Http, feed, _config.PublicKey),
                new UpdateOptions { ExplicitChannel = channel });

            if (!manager.IsInstalled)
            {
                // An export: the editor, or a copy of the binary.
                Log("Launcher started from its export, not a Velopack install: no self-update.");
                return false;
            }

            // Keeps "dev" when Velopack reports no version.
            _launcherVersion = manager.CurrentVersion?.ToString() ?? _launcherVersion;
            _window!.SetLauncherVersion(_launcherVersion);
            Log($"Launcher {_launcherVersion} started (feed {channel})");

            // A non-null result names an update that a previous run marked pending but that is not
            // the version running now. As the log below says, no second attempt follows in this
            // run.
            var interrupted = LauncherSelfUpdate.TakeUnapplied(LauncherData, _launcherVersion);
            if (interrupted is not null)
            {
                Log("Launcher update failed: the update to " + interrupted + " that the last run started was " +
                    "not applied (Velopack's own log says why). Not trying again this run.");
                await SelfUpdateFailedAsync("the new version could not be installed", feed);
                return false;
            }

            // When a bridge feed is configured, the move to the new launcher replaces the ordinary
            // self-update check entirely.
            if (_config.BridgeFeed is { } bridgeFeed) return await BridgeAsync(bridgeFeed);

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                Log("Launcher feed: this launcher is current.");
                return false;
            }

            var target = update.TargetFullRelease.Version.ToString();
            Log("Launcher feed: " + target + " is available; downloading it.");
            _status.UpdateStarted();
            Present();
            // Velopack reports a percent, shown as Done out of a Total of 100; for example, 40
            // percent draws as 40 of 100 under "Downloading".
            await manager.DownloadUpdatesAsync(update, percent => SetProgress(new(UpdateStage.Downloading, percent, 100)),
                _quit.Token);

            // Every package in it has been checked against the signed index
            // by now (SignedFeedSource): an entry that did not match threw.
            Log("Downloaded launcher " + target + "; it matches the signed feed.");

            // Marked before exiting, so the next run's TakeUnapplied can tell whether this update
            // took.
            LauncherSelfUpdate.MarkPending(LauncherData, target);
            Log("Applying launcher " + target + ": exiting so Velopack can install it and restart.");
            // Cancelled first so other work stops. Cancellations raised after this point pass the
            // catch filter below instead of showing as a failure.
            _quit.Cancel();
            // Velopack waits for this process to exit, installs silently and restarts the
            // launcher; Quit makes that exit happen.
            manager.WaitExitThenApplyUpdates(update.TargetFullRelease, silent: true, restart: true);
            Quit();
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !_quit.IsCancellationRequested)
        {
            LauncherSelfUpdate.TakeUnapplied(LauncherData, string.Empty);
            Log($"Launcher update failed: {exception}");
            await SelfUpdateFailedAsync(LauncherSelfUpdate.ShortReason(exception), feed);
            return false;
        }
    }

    /// <summary>The move to the new launcher: install it for this system,
    /// start it, and remove this one.</summary>
    private async Task<bool> BridgeAsync(Uri feed)
    {
        Log($"Bridge: moving to ObroLor (new feed {feed.AbsoluteUri})");
        _status.MovingStarted();
        Present();

        try
        {
            var list = await LauncherBridge.ReadListAsync(Http, feed, _config.PublicKey, _quit.Token);
            // _platform is never null here: StartAsync returns earlier when it is.
            var entry = list.For(_platform!) ??
                        throw new BridgeFailedException($"the new launcher has no installer for {_platform}");
            Log($"Bridge: the signed installer list names {list.PackId} {list.Version}: {entry.File}");

            string launch;
            if (OperatingSystem.IsWindows())
                launch = await InstallForBridgeOnWindowsAsync(feed, list, entry);
            else
                launch = await InstallForBridgeOnLinuxAsync(feed, entry);

            // Started in its own folder, so the new launcher finds the files beside it.
            ProcessStartInfo started = new(launch)
            {
                WorkingDirectory = Path.GetDirectoryName(launch),
                UseShellExecute = false,
            };
            // If this launcher itself was started under a development override,
            // carry that same override across the bridge.
            var overrideArguments =
                LauncherBridge.DevelopmentArgumentsFor(System.Environment.GetEnvironmentVariable("GRAPHITE_LAUNCHER_DEV_ARGS"), feed);
            if (overrideArguments is not null)
                started.Environment["GRAPHITE_LAUNCHER_DEV_ARGS"] = overrideArguments;
            // The process handle is kept for LauncherBridge.StartedAfter. If the new launcher
            // exits within that time the bridge fails, so this launcher is removed only once the
            // new one has stayed up that long.
            using (var instance = Process.Start(started) ??
                                  throw new BridgeFailedException("the new launcher could not start"))
            {
                await Task.Delay(LauncherBridge.StartedAfter, _quit.Token);
                if (instance.HasExited)
                    throw new BridgeFailedException($"the new launcher closed at once (exit code {instance.ExitCode})");

                Log($"Bridge: started {launch} (process {instance.Id}); removing this launcher.");
            }

            // Removal comes only after the new launcher runs, and its failures are logged without
            // undoing the move.
            RemoveThisInstallForBridge(launch);
            _quit.Cancel();
            Quit();
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !_quit.IsCancellationRequested)
        {
            Log($"Bridge failed: {exception}");
            await SelfUpdateFailedAsync(LauncherSelfUpdate.ShortReason(exception), feed);
            return false;
        }
        finally
        {
            // Clears the progress bar whether the bridge succeeded or failed.
            lock (_progressLock) _progress = null;
        }
    }

    /// <summary>Runs the new launcher's installer with --silent, unless its
    /// program is installed already.</summary>
    private async Task<string> InstallForBridgeOnWindowsAsync(Uri feed, LauncherInstallers list, LauncherInstaller installer)
    {
        // BridgeInstallTo, when set, replaces the per-user local application data folder chosen by
        // the pack id, and is also passed to the installer.
        var install = _config.BridgeInstallTo
                      ?? LauncherBridge.WindowsInstallFolder(
                          System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), list.PackId);
        var program = LauncherBridge.InstalledProgram(install, installer.Program);
        // Already installed: the download and installer are skipped, and this program is started
        // directly.
        if (File.Exists(program))
        {
            Log($"Bridge: {program} is installed already.");
            return program;
        }

        var downloaded = await DownloadForBridgeAsync(feed, installer);
        ProcessStartInfo start = new(downloaded) { UseShellExecute = false };
        start.ArgumentList.Add("--silent");
        if (_config.BridgeInstallTo is { } folder)
        {
            start.ArgumentList.Add("--installto");
            start.ArgumentList.Add(folder);
        }

        Log($"Bridge: running {installer.File} --silent");
        using var setup = Process.Start(start) ??
                          throw new BridgeFailedException("the new launcher's installer could not start");
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(_quit.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        try { await setup.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) when (!_quit.IsCancellationRequested)
        { throw new BridgeFailedException("the new launcher's installer did not finish"); }

        // Success needs both a zero exit code and the program at the expected path.
        if (setup.ExitCode != 0 || !File.Exists(program))
            throw new BridgeFailedException($"the new launcher's installer failed (exit code {setup.ExitCode})");
        Log($"Bridge: installed {program}");
        return program;
    }

    /// <summary>The new launcher's AppImage, written into the chosen folder or
    /// next to the AppImage this launcher runs from.</summary>
    private async Task<string> InstallForBridgeOnLinuxAsync(Uri feed, LauncherInstaller installer)
    {
        var appImage = System.Environment.GetEnvironmentVariable("APPIMAGE");
        // Without a chosen folder, the folder of $APPIMAGE is used. If the variable is unset or
        // has no folder part, the result is empty and the bridge fails.
        var folder = _config.BridgeInstallTo
                     ?? Path.GetDirectoryName(appImage ?? string.Empty)
                     ?? string.Empty;
        if (folder.Length == 0)
            throw new BridgeFailedException("this launcher is not running from its AppImage");

        var target = Path.Combine(folder, installer.File);
        // Written to a .new file, made executable, then moved over the target, so the target never
        // holds a half-written or non-executable file.
        var temporary = target + ".new";
        var downloaded = await DownloadForBridgeAsync(feed, installer);
        File.Copy(downloaded, temporary, overwrite: true);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(temporary,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        File.Move(temporary, target, overwrite: true);
        Log($"Bridge: wrote {target}");
        return target;
    }

    /// <summary>Downloads this installer's exact file, checked against the
    /// signed installer list.</summary>
    private async Task<string> DownloadForBridgeAsync(Uri feed, LauncherInstaller installer)
    {
        // Chunk sizes add up in done through Interlocked, because reports may arrive on other
        // threads. For example, chunks of 8192 and 4096 bytes show as 12288 of installer.Size.
        long done = 0;
        var report = new Bytes(added =>
            SetProgress(new(UpdateStage.Downloading, Interlocked.Add(ref done, added), installer.Size)));
        var file = await LauncherBridge.DownloadInstallerAsync(
            Http, feed, installer, Path.Combine(LauncherData, "bridge"), report, _quit.Token);
        Log($"Bridge: downloaded {installer.File}; it matches the signed installer list.");
        return file;
    }

    /// <summary>Removes this launcher: on Windows through Velopack's
    /// Update.exe uninstall --silent; on Linux by deleting its AppImage,
    /// unless that file is the new launcher.</summary>
    private void RemoveThisInstallForBridge(string newProgram)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Update.exe sits in the folder above the one holding the executable. It is
                // started there and not waited for, since this process quits right after.
                var programFolder = Path.GetDirectoryName(OS.GetExecutablePath())!;
                var update = Path.Combine(Path.GetDirectoryName(programFolder)!, "Update.exe");
                ProcessStartInfo uninstall = new(update) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(programFolder) };
                uninstall.ArgumentList.Add("uninstall");
                uninstall.ArgumentList.Add("--silent");
                Process.Start(uninstall)?.Dispose();
                Log($"Bridge: started {update} uninstall --silent");
            }
            else
            {
                var appImage = System.Environment.GetEnvironmentVariable("APPIMAGE");
                // Skips the delete when the new AppImage was written to this one's own path, which
                // happens when the file names match.
                if (appImage is not null && appImage.Length > 0
                                        && File.Exists(appImage)
                                        && Path.GetFullPath(appImage) != Path.GetFullPath(newProgram))
                {
                    File.Delete(appImage);
                    Log($"Bridge: deleted {appImage}");
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                  or System.ComponentModel.Win32Exception)
        { LogError($"Bridge: removing this launcher failed: {exception.Message}"); }
    }

    private async Task SelfUpdateFailedAsync(string reason, Uri feed)
    {
        _status.SelfUpdateFailed(reason, LauncherSelfUpdate.DownloadPage(feed));
        Log("Status: " + _status.Line(InstalledText()).Text);
        Present();
        if (_config.CaptureFolder is { } capture)
        {
            // Waits for a frame to be processed and then drawn, so the PNG shows the failure
            // screen and not the one before it.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            Capture(capture, "self-update-failed");
        }
    }

    /// <summary>Passes each progress report on to the given action.</summary>
    private sealed class Reporter(System.Action<UpdateProgress> report) : System.IProgress<UpdateProgress>
    {
        void System.IProgress<UpdateProgress>.Report(UpdateProgress value) => report(value);
    }

    /// <summary>Passes each count of bytes on to the given action.</summary>
    private sealed class Bytes(System.Action<long> add) : IProgress<long>
    {
        void IProgress<long>.Report(long value) => add(value);
    }
}
