/*
 * Holds the window's state as a small state machine driven by the UI. CheckDue decides whether to
 * ask the server, and CheckStarted marks the job as begun. One of the ending calls then sets the
 * outcome: success, sign-in, role, code or failure. Each event method sets Screen and Busy and
 * keeps or drops Problem and LaunchTicket. Line and CanPlay read this state back for display. Busy
 * is the shared lock: it is set by every start call and cleared by every end call, and while it
 * stays set, CheckDue refuses every check.
 */
using ObroLor.Launcher.Core.Access;
using ObroLor.Launcher.Core.Install;

namespace ObroLor.Launcher.Core.Install;

/// <summary>
///     What the launcher window is showing: one screen at a time, a single status line, and when
///     the channel server was last asked.
/// </summary>
public sealed class LauncherStatus
{
    /// <summary>How long a moment in the window is allowed to go stale before the server is asked again.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(10);

    /// <summary>Coming back to the window counts as a moment, but not so often another window is enough.</summary>
    public static readonly TimeSpan FocusGap = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Comes from the constructor and defaults to CheckInterval, so a shorter gap can be passed in.
    /// </summary>
    private readonly TimeSpan _interval;

    /// <summary>
    /// Null until the first CheckStarted, which is what makes the very first CheckDue true.
    /// </summary>
    private DateTimeOffset? _lastCheck;

    /// <summary>The screen to go back to when verifying ends, remembered when it starts.</summary>
    private LauncherScreen _beforeVerify = LauncherScreen.Ready;

    public LauncherScreen Screen { get; private set; }

    public bool Busy { get; private set; }

    /// <summary>
    /// Only CheckSucceeded sets this, and no failure clears it. An offer therefore survives going
    /// offline and keeps CheckStarted from switching the screen to Checking.
    /// </summary>
    public string? OfferedVersion { get; private set; }

    /// <summary>
    /// Every failure, sign-in, role and code path drops the ticket, and CheckSucceeded replaces it
    /// even with null. A ticket only ever comes from the latest successful check.
    /// </summary>
    public string? LaunchTicket { get; private set; }

    /// <summary>Why the last download stopped, for the one line.</summary>
    public string? Problem { get; private set; }

    /// <summary>Whose name Discord answered with, for the screen that says so.</summary>
    public string? SignedInAs { get; private set; }

    public string? SignInCode { get; private set; }

    /// <summary>
    ///     Why the launcher cannot update itself, set by <see cref="SelfUpdateFailed" />.
    ///     Deliberately never reset: no check that runs later can repair the launcher, so a line
    ///     saying it failed is still true after the check is gone.
    /// </summary>
    public string? SelfUpdateProblem { get; private set; }

    /// <summary>Where to download a fresh launcher, when it cannot fix itself.</summary>
    public Uri? DownloadPage { get; private set; }

    /// <summary>True only on the ready screen with nothing running.</summary>
    public bool CanPlay => Screen == LauncherScreen.Ready && !Busy;

    /// <summary>
    /// Screens with a fixed line return it first, so only Checking and Ready fall through to the
    /// self-update warning and the version text. If installed and OfferedVersion are both null, the
    /// text ends at "Up to date, ".
    /// </summary>
    public StatusLine Line(string? installed)
    {
        StatusLine? screenLine = Screen switch
        {
            LauncherScreen.Checking or LauncherScreen.Ready => null,
            LauncherScreen.SignIn => new StatusLine("Sign in to play", true),
            LauncherScreen.SigningIn => new StatusLine("Waiting for Discord", false),
            LauncherScreen.NoRole => new StatusLine("No Tester role yet", true),
            LauncherScreen.CodeEntry => new StatusLine("Enter your tester code to play", true),
            LauncherScreen.Updating => new StatusLine(OfferedVersion is { } v ? "Installing " + v : "Installing", false),
            LauncherScreen.Verifying => new StatusLine("Verifying files", false),
            LauncherScreen.UpdateAvailable => new StatusLine("Update " + OfferedVersion + " available, apply it to play", true),
            LauncherScreen.Offline => new StatusLine("Connection needed: test builds play only online", true),
            LauncherScreen.Moving => new StatusLine("Moving to ObroLor...", false),
            _ => new StatusLine(string.Empty, false),
        };

        if (screenLine is { } fixedLine)
        {
            return fixedLine;
        }

        if (SelfUpdateProblem is { } problem && DownloadPage is { } page)
        {
            // Only the host appears in the text, and the full address travels in Link for the
            // window to open.
            return new StatusLine($"Launcher update failed: {problem}. Get the new launcher at {page.Host}.", true, page);
        }

        // Ready with Busy set happens when CheckStarted runs with a version already on offer and
        // leaves the screen alone. It still reads as checking.
        return Screen == LauncherScreen.Checking
            ? new StatusLine("Checking for a new build", false)
            : new StatusLine(Busy ? "Checking for a new build" : "Up to date, " + (installed ?? OfferedVersion), false);
    }

    public LauncherStatus(TimeSpan? interval = null)
    {
        _interval = interval ?? CheckInterval;
    }

    /// <summary>Whether a check should begin now, given how long the window has been idle.</summary>
    public bool CheckDue(DateTimeOffset now, bool focusGained)
    {
        // Anything running, or any screen waiting on the user or on a job, blocks a check. Only
        // idle Checking, Ready, UpdateAvailable and Offline screens may be refreshed.
        if (Busy || Screen is LauncherScreen.CodeEntry or LauncherScreen.SignIn or LauncherScreen.SigningIn or LauncherScreen.NoRole or LauncherScreen.Updating or LauncherScreen.Verifying or LauncherScreen.Moving)
        {
            return false;
        }

        if (_lastCheck is not { } last)
        {
            return true;
        }

        var idle = now - last;
        // With the default ten minutes, after 90 idle seconds a plain tick gives false, but
        // regaining focus gives true because 90 is at least 60. After 30 idle seconds both give
        // false.
        return idle >= _interval || (focusGained && idle >= FocusGap);
    }

    public void CheckStarted(DateTimeOffset now)
    {
        Busy = true;
        // The time is stamped when the check starts, not when it ends, so a check that fails is
        // still spaced a full interval from the next one.
        _lastCheck = now;

        // A refresh while something is already on offer keeps showing it and the download behind it.
        if (OfferedVersion is null && Screen != LauncherScreen.Offline)
        {
            // The Offline screen also stays during a retry, so the connection message does not
            // flicker away while the server is asked.
            Screen = LauncherScreen.Checking;
        }
    }

    public void CheckSucceeded(string offeredVersion, bool upToDate, string? launchTicket)
    {
        Busy = false;
        Problem = null;
        OfferedVersion = offeredVersion;
        LaunchTicket = launchTicket;
        // The caller decides upToDate. A false value leads to UpdateAvailable, where CanPlay is
        // false until UpdateInstalled.
        Screen = upToDate ? LauncherScreen.Ready : LauncherScreen.UpdateAvailable;
    }

    /// <summary>The game falls away and there is a button: nothing has been checked, so nothing may play.</summary>
    public void SignInNeeded(string? problem = null)
    {
        Busy = false;
        Problem = problem;
        LaunchTicket = null;
        SignedInAs = null;
        // The name is dropped along with the ticket, so the sign-in screen never shows an earlier
        // account.
        Screen = LauncherScreen.SignIn;
    }

    public void SignInStarted(string? confirmationCode = null)
    {
        Busy = true;
        Problem = null;
        SignInCode = confirmationCode;
        Screen = LauncherScreen.SigningIn;
    }

    public void SignedIn(string name)
    {
        // Only clears Busy and leaves Screen on SigningIn. A later call such as RoleNeeded or
        // CheckSucceeded picks the next screen.
        SignedInAs = name ?? throw new ArgumentNullException(nameof(name));
        Busy = false;
    }

    public void RoleNeeded(string name)
    {
        Busy = false;
        Problem = null;
        LaunchTicket = null;
        // A null name keeps the name already known, so the no-role screen can still say who is
        // signed in.
        SignedInAs = name ?? SignedInAs;
        Screen = LauncherScreen.NoRole;
    }

    public void CodeNeeded(string? problem = null)
    {
        Busy = false;
        Problem = problem;
        LaunchTicket = null;
        // SignedInAs is kept here, unlike in SignInNeeded, so the code screen stays tied to the
        // account already known.
        Screen = LauncherScreen.CodeEntry;
    }

    /// <summary>
    ///     The channel could not be asked: the ticket is dropped and the offline screen shows.
    /// </summary>
    public void CheckFailed(string problem)
    {
        // Offline is not in CheckDue's blocked list, so the timer or a focus change retries from
        // here.
        Busy = false;
        Problem = problem;
        LaunchTicket = null;
        Screen = LauncherScreen.Offline;
    }

    public void UpdateStarted()
    {
        Busy = true;
        Screen = LauncherScreen.Updating;
    }

    public void UpdateInstalled()
    {
        // OfferedVersion is kept, and Line falls back to it for the "Up to date" text when no
        // installed version is passed.
        Busy = false;
        Problem = null;
        Screen = LauncherScreen.Ready;
    }

    /// <summary>
    ///     The launcher itself cannot be updated, so the window stops trying for good and points
    ///     at a fresh download.
    /// </summary>
    public void SelfUpdateFailed(string reason, Uri downloadPage)
    {
        // Both values are required because Line shows the failure only when both SelfUpdateProblem
        // and DownloadPage are set.
        SelfUpdateProblem = reason ?? throw new ArgumentNullException(nameof(reason));
        DownloadPage        = downloadPage ?? throw new ArgumentNullException(nameof(downloadPage));

        // Nothing is running, and leaving Busy set would also hold every future check off for good.
        Busy = false;

        // A launcher that cannot update itself must not offer a button that will never finish, so
        // there is nothing left to show except why and where to get the new one.
        Screen = LauncherScreen.Checking;
    }

    /// <summary>
    ///     The launcher is moving itself and will start again; everything else in the window waits.
    /// </summary>
    public void MovingStarted()
    {
        // Busy stays set and CheckDue refuses the Moving screen, so no check or update starts
        // while the move is under way.
        Busy   = true;
        Screen = LauncherScreen.Moving;
    }

    public void UpdateFailed(string problem)
    {
        // A failed update goes to the same Offline state with its ticket dropped, so playing needs
        // a fresh successful check.
        CheckFailed(problem);
    }

    /// <summary>
    ///     Remembers what was in front of somebody when they asked, so a finished scan goes back to it.
    /// </summary>
    public void VerifyStarted()
    {
        // The play menu enables verify only on an idle Ready screen, so from there this remembers
        // Ready.
        _beforeVerify = Screen;
        Busy          = true;
        Screen        = LauncherScreen.Verifying;
    }

    /// <summary>Back to the screen that was showing when the scan started.</summary>
    public void VerifyFinished()
    {
        Busy    = false;
        Problem = null;
        // Problem is cleared too, so any stale reason from before the scan does not outlive a
        // clean verify.
        Screen  = _beforeVerify;
    }

    public void VerifyFailed(string problem)
    {
        // Goes to Offline, so the screen remembered at VerifyStarted is not used after a failure.
        CheckFailed(problem);
    }
}
