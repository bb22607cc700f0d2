/*
 * A stand-in for the Godot engine's own program (the part that is not the API): its main loop.
 * It makes the scene tree with the launcher's main node under the root window, passes the command
 * line on, and runs frames at 60 a second until the tree quits: each frame processes the tree
 * (signals, _Process, deferred calls, freeing, timers), stands in for drawing, then runs the await
 * continuations posted to the main thread, as Godot's synchronization context does.
 *
 * The desktop's part also arrives here: Ctrl+C or SIGTERM is the window's close button (the close
 * request goes to every node, then the tree quits), and a line on standard input of "focus",
 * "close", "key NAME" (F11, Alt+Enter), "choose ID" or "text STRING" is the window gaining focus,
 * being closed, a key press, a click on the item with that id in the open menu, or STRING typed
 * into the focused line edit followed by Enter.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Godot;

namespace GodotHost;

/// <summary>Runs a scene the way the engine runs its main scene.</summary>
public static class MainLoop
{
    private const double FrameSeconds = 1.0 / 60;

    /// <summary>Runs the scene whose root node <paramref name="main"/> makes, with these arguments; returns the exit code.</summary>
    public static int Run(Func<Node> main, string[] arguments)
    {
        MainThreadContext context = new();
        SynchronizationContext.SetSynchronizationContext(context);
        OS.SetCmdlineArgs(arguments);
        SceneTree tree = new();

        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Close);
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Close);
        Thread desktop = new(() =>
        {
            while (Console.In.ReadLine() is { } line)
            {
                if (line.Trim() == "focus") context.Post(_ => tree.Root.Propagate(Node.NotificationApplicationFocusIn), null);
                else if (line.Trim() == "close") context.Post(_ => CloseRequested(tree), null);
                else if (Key(line) is { } key) context.Post(_ => tree.Root.PushUnhandledKey(key), null);
                else if (line.Trim().Split(' ') is ["choose", var item] && long.TryParse(item, out var id))
                    context.Post(_ => Choose(tree, id), null);
                else if (line.TrimStart().StartsWith("text ", StringComparison.Ordinal))
                    context.Post(_ => Type(tree, line.TrimStart()[5..]), null);
            }
        }) { IsBackground = true, Name = "desktop events" };
        desktop.Start();

        SceneTree.Guarded(() => tree.Root.AddChild(main()));
        var clock = Stopwatch.StartNew();
        var last = clock.Elapsed.TotalSeconds;
        while (!tree.QuitRequested)
        {
            var now = clock.Elapsed.TotalSeconds;
            tree.Process(now - last);
            last = now;
            tree.Draw();
            context.RunPending();
            var rest = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
            if (rest > 0 && !tree.QuitRequested) Thread.Sleep(TimeSpan.FromSeconds(rest));
        }

        tree.Finish();
        context.RunPending();
        return tree.ExitCode;

        void Close(PosixSignalContext signal)
        {
            signal.Cancel = true;
            context.Post(_ => CloseRequested(tree), null);
        }
    }

    /// <summary>A "key F11" or "key Alt+Enter" line as the key press it stands for.</summary>
    private static InputEventKey? Key(string line)
    {
        var parts = line.Trim().Split(' ', 2);
        if (parts is not ["key", var name]) return null;
        var alt = name.StartsWith("Alt+", StringComparison.OrdinalIgnoreCase);
        return Enum.TryParse<Key>(alt ? name[4..] : name, ignoreCase: true, out var code)
            ? new InputEventKey { Keycode = code, Pressed = true, AltPressed = alt }
            : null;
    }

    /// <summary>A click on the item with this id in whichever menu is open.</summary>
    private static void Choose(SceneTree tree, long id)
    {
        foreach (var node in tree.Root.Walk().ToList())
            if (node is PopupMenu menu && menu.Choose(id)) return;
    }

    /// <summary>Typing into the focused line edit, then Enter.</summary>
    private static void Type(SceneTree tree, string text)
    {
        if (tree.Root.FocusOwner is not LineEdit edit) return;
        edit.Text = text;
        edit.Submit();
    }

    /// <summary>The window's close button: every node hears the request, then the tree quits.</summary>
    private static void CloseRequested(SceneTree tree)
    {
        tree.Root.Propagate(Node.NotificationWMCloseRequest);
        tree.Quit();
    }

    /// <summary>Queues work for the main thread, which runs it once a frame.</summary>
    private sealed class MainThreadContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = [];
        private readonly int _thread = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

        public override void Send(SendOrPostCallback d, object? state)
        {
            if (Environment.CurrentManagedThreadId == _thread)
            {
                d(state);
                return;
            }

            using ManualResetEventSlim done = new();
            Post(_ =>
            {
                try { d(state); }
                finally { done.Set(); }
            }, null);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs everything queued, including what the work queues while it runs.</summary>
        public void RunPending()
        {
            while (_queue.TryTake(out var work)) SceneTree.Guarded(() => work.Callback(work.State));
        }
    }
}
