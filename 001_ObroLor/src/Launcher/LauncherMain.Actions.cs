/*
 * Handles what the window's buttons start, and the game check behind them. CheckAsync is the hub:
 * it checks with the current credential, records patch notes, and calls InstallAsync when a newer
 * build should go in. The credential is the Discord session when one is stored, otherwise the
 * tester code; a local source folder bypasses both. Access errors decide which screen comes back:
 * a missing role, a stale session that is cleared, or a rejected code that is cleared.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Install;
using ObroLor.Launcher.Core.Manifests;
using ObroLor.Launcher.Core.Platform;
using ObroLor.Launcher.Core.Preferences;

namespace ObroLor.Launcher;

/// <summary>
/// What the page's controls do: signing in and out, codes, launching the
/// game, and how a screen is presented.
/// </summary>
public partial class LauncherMain
{
    private async Task SubmitCodeAsync(string text)
    {
        // Only the form is tested here; whether the code grants access is settled by the check.
        if (TesterCode.Normalize(text) is null)
        {
            _status.CodeNeeded("That is not a tester code. It is 20 letters and numbers, like 7K3QD-M2XWA-9RTHE-Q4N8B.");
            Present();
            return;
        }
        // The trimmed text is sent, not the form that Normalize returned.
        await CheckAsync(installIfNewer: true, code: text.Trim());
    }

    private async Task SignInAsync()
    {
        // Ignored while busy, or when no access URL is configured.
        if (_status.Busy || _config.AccessUrl is not { } url) return;
        DiscordSignIn signIn = new(Http, url);
        var verifier = DiscordSignIn.NewVerifier();
        // Linked to _quit, so shutting down also ends the wait.
        CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(_quit.Token);
        try
        {
            _signIn = cancel;
            // Shows a confirmation code taken from the verifier while the browser opens the
            // sign-in page.
            _status.SignInStarted(DiscordSignIn.ConfirmationCode(verifier));
            Present();
            OS.ShellOpen(signIn.StartUri(verifier).AbsoluteUri);
            DiscordSession session;
            try { session = await signIn.WaitAsync(verifier, cancel.Token); }
            catch (OperationCanceledException) when (!_quit.IsCancellationRequested)
            {
                _status.SignInNeeded();
                Present();
                return;
            }
            catch (Exception exception) when (exception is SignInTimedOutException or
                                                     AccessUnavailableException)
            {
                _status.SignInNeeded(exception.Message);
                Present();
                return;
            }
            finally { _signIn = null; }

            // Only the session is saved here; the check after it proves the access.
            _sessions.Save(session.Serialize());
            _status.SignedIn(session.Name);
            Log("Signed in with Discord.");
            await CheckAsync(installIfNewer: true);
        }
        finally { cancel.Dispose(); }
    }

    private async Task SignOutAsync()
    {
        if (_status.Busy) return;
        var session = Session();
        // Local state is cleared before the sign-out call, so the launcher is signed out even if
        // that call throws.
        _sessions.Clear();
        _offer = null;
        _status.SignInNeeded();
        Present();
        if (session is not null && _config.AccessUrl is { } url)
            await new DiscordSignIn(Http, url).SignOutAsync(session.Token, _quit.Token);
    }

    private string LauncherData => _config.LauncherData ?? LauncherConfig.LauncherData;

    private DiscordSession? Session() => DiscordSession.Parse(_sessions.Load());

    private async Task<RepairResult> RepairAsync() =>
        await Updater(Credential()).RepairAsync(new Reporter(SetProgress), _quit.Token);

    /// <summary>
    /// What the Play chevron's menu (and the Settings page's Open button) chose: verify and repair
    /// the installed files, or open the install folder.
    /// </summary>
    private async Task PlayMenuAsync(PlayMenuItem item)
    {
        // The same rule that enables the menu's items; a choice it no longer allows does nothing.
        if (!CanPlayMenu(item)) return;
        if (item == PlayMenuItem.OpenGameFolder)
        {
            OS.ShellOpen(_install.Root);
            return;
        }

        _status.VerifyStarted();
        Present();
        try
        {
            var result = await RepairAsync();
            Log(result is null
                ? "Verify: no complete build is installed."
                : $"Verified {result.Version}: {result.Checked} files checked, {result.Repaired} repaired " +
                  $"({result.BytesDownloaded} bytes downloaded)");
            _status.VerifyFinished();
        }
        catch (Exception exception) when (exception is AccessUnavailableException or
                                                 ManifestRejectedException or
                                                 IntegrityException or
                                                 IOException or
                                                 HttpRequestException or
                                                 UnauthorizedAccessException)
        {
            LogError($"Verify failed: {exception}");
            _status.VerifyFailed(exception.Message);
        }
        finally
        {
            lock (_progressLock) _progress = null;
        }
        Present();
    }

    /// <summary>
    /// Whether a Play-menu item can be chosen now: PlayMenu's rule, given whether a current build
    /// is installed and whether the install folder exists.
    /// </summary>
    private bool CanPlayMenu(PlayMenuItem item) =>
        PlayMenu.IsEnabled(item, _status, _install.Current is not null, Directory.Exists(_install.Root));

    private async Task CheckAsync(bool installIfNewer, string? code = null)
    {
        if (_status.Busy) return;
        _status.CheckStarted(DateTimeOffset.UtcNow);
        Present();
        // A code submit carries the typed code even before anything is
        // stored: the answer is what saves it.
        var updater = Updater(code is null ? Credential() : AccessCredential.FromCode(code));
        try
        {
            var check = await updater.CheckAsync(_quit.Token);
            // A typed code is stored only after a check succeeds, and never for a local source.
            if (code is not null && _config.LocalSource is null) _codes.Save(code);
            _window!.SetPatchNotes(check.Manifest.DisplayVersion, check.Manifest.Changelog);
            _notes!.Record(check.Manifest);
            _window.SetEarlierNotes(_notes.Before(check.Manifest.Version));
            _offer = check;
            _status.CheckSucceeded(check.Manifest.DisplayVersion, check.UpToDate, check.LaunchTicket);

            // Installs when asked to, and also whenever nothing is installed yet.
            if (!check.UpToDate && (installIfNewer || _install.Current is null))
            {
                await InstallAsync(updater, check);
                // InstallAsync presents its own result, so the Present below is skipped.
                return;
            }
        }
        catch (AccessDeniedException exception) when (exception.Reason == AccessDeniedReason.NoRole)
        {
            _status.RoleNeeded(exception.DiscordName);
        }
        catch (AccessDeniedException exception) when (exception.Reason == AccessDeniedReason.Session)
        {
            _sessions.Clear();
            _status.SignInNeeded(exception.Message);
        }
        catch (AccessDeniedException exception)
        {
            // Any other denial blames the code, so the stored code is dropped.
            _codes.Clear();
            _status.CodeNeeded(exception.Message);
        }
        catch (Exception exception) when (exception is AccessUnavailableException or
                                                 ManifestRejectedException or
                                                 IOException or
                                                 HttpRequestException or
                                                 UnauthorizedAccessException)
        {
            LogError($"Check failed: {exception}");
            _status.CheckFailed(exception.Message);
        }

        Present();
    }

    private async Task InstallAsync(GameUpdater updater, UpdateCheck check)
    {
        _status.UpdateStarted();
        Present();
        try
        {
            // Task.Run keeps the install's synchronous parts off the main thread; progress goes
            // through SetProgress and its lock.
            var result = await Task.Run(() => updater.InstallAsync(
                check,
                new Reporter(SetProgress),
                _quit.Token));
            // When any file was reused or patched, the footer gives both the downloaded size and
            // the full size; otherwise it gives only the bytes downloaded.
            var transferred = result.Reused + result.Patched > 0
                ? $"Downloaded {LauncherWindow.Size(result.BytesDownloaded)} of {LauncherWindow.Size(result.FullSize)}."
                : $"Downloaded {LauncherWindow.Size(result.BytesDownloaded)}.";
            Log($"Installed {check.Manifest.DisplayVersion}: {result.BytesDownloaded} bytes downloaded of {result.FullSize} " +
                $"({result.Reused} reused, {result.Patched} patched, {result.Downloaded} downloaded whole)");
            _window!.SetFooter("Installed: " + check.Manifest.DisplayVersion + ". " + transferred);
            _status.UpdateInstalled();
        }
        catch (Exception exception) when (exception is AccessUnavailableException or
                                                 ManifestRejectedException or
                                                 IntegrityException or
                                                 IOException or
                                                 HttpRequestException or
                                                 UnauthorizedAccessException)
        {
            LogError($"Update failed: {exception}");
            // Integrity and disk errors add that the previous build stayed in place.
            _status.UpdateFailed(exception is IntegrityException or IOException
                ? exception.Message + " The installed build was kept."
                : exception.Message);
        }
        finally
        {
            lock (_progressLock) _progress = null;
        }
        Present();
    }

    private async Task PlayOrUpdateAsync()
    {
        // With a newer build on offer, the button (reading "Update") installs that offer instead of
        // playing.
        if (_status.Screen == LauncherScreen.UpdateAvailable && !_status.Busy && _offer is { } current)
        {
            await InstallAsync(Updater(Credential()), current);
            return;
        }

        if (!_status.CanPlay) return;

        // Checks again, without installing, right before launching; a failed or denied check
        // clears CanPlay and the game does not start.
        await CheckAsync(installIfNewer: false);
        if (_status.CanPlay) Launch();
    }

    private void Launch()
    {
        if (_install.LaunchTarget() is not var (program, workingDirectory, _))
        {
            Fail("No complete build is installed yet.");
            return;
        }

        ProcessStartInfo start = new(program) { WorkingDirectory = workingDirectory, UseShellExecute = false };
        var argument = GameWindowArgument.For(_preferences.GameWindow);
        // The "--" separator goes in only when game arguments follow; with both, the order is
        // "--", "--launch-ticket=<ticket>", then the window argument.
        if (_status.LaunchTicket is not null || argument is not null) start.ArgumentList.Add("--");
        if (_status.LaunchTicket is { } ticket) start.ArgumentList.Add("--launch-ticket=" + ticket);
        if (argument is not null) start.ArgumentList.Add(argument);

        try { Process.Start(start)?.Dispose(); }
        catch (Exception exception) when (exception is Win32Exception or IOException)
        {
            Fail("The game could not start: " + exception.Message);
            return;
        }

        // The launcher quits once the game process has started.
        Quit();
    }

    private AccessCredential Credential() => Session() is { } session
        ? AccessCredential.FromSession(session.Token)
        : AccessCredential.FromCode(_codes.Load() ?? string.Empty);

    private GameUpdater Updater(AccessCredential credential)
    {
        var platform = _platform!;
        IBuildAccess access = _config.LocalSource is { } folder
            ? new FolderAccess(folder, _config.Channel, platform)
            : new WorkerAccess(Http, _config.AccessUrl!, credential, _config.Channel, platform,
                DeviceId.LoadOrCreate(Path.Combine(LauncherData, "device-id")));
        return new(_install, access, new HttpObjectSource(Http),
            _config.PublicKey, _config.Channel, platform);
    }

    private void Fail(string problem)
    {
        _status.CheckFailed(problem);
        Present();
    }

    private void Present()
    {
        // Shows the code mode only when a code is stored and no session is.
        _window!.UsesTesterCode = Session() is null && _codes.Load() is not null;
        _window.Present(_status, InstalledText(), CanPlayMenu);
    }

    private void Log(string message)
    {
        GD.Print(message);
        _log?.Write(message);
    }

    private void LogError(string message)
    {
        GD.PrintErr(message);
        _log?.Write("ERROR " + message);
    }

    private string? InstalledText() => _install.LaunchTarget()?.Manifest.DisplayVersion;

    private void SetProgress(UpdateProgress progress)
    {
        // May run on a download thread; _Process picks up the latest value on its next frame.
        lock (_progressLock) _progress = progress;
    }
}
