/*
 * A stand-in for the Godot engine API (GodotSharp): the scene tree and its timers. Each frame
 * (Process, run by the host's main loop) follows the engine's order: the process_frame signal,
 * deferred calls, every node's _Process, deferred calls again, the nodes queued for freeing, then
 * the timers. Draw stands for rendering: it only runs pending _Draw calls and emits frame_post_draw.
 */
namespace Godot;

public partial class SceneTree : GodotObject
{
    private readonly List<SceneTreeTimer> _timers = [];
    private readonly List<Node> _deleting = [];

    public SceneTree()
    {
        Current = this;
        Root = new Window { Name = "root", Visible = true };
        Root.MakeRoot(this);
    }

    public delegate void NodeAddedEventHandler(Node node);

    public event NodeAddedEventHandler NodeAdded;

    public class SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    public Window Root { get; }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        SceneTreeTimer timer = new(timeSec);
        _timers.Add(timer);
        return timer;
    }

    /// <summary>Ends the main loop after the current frame.</summary>
    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    /// <summary>The tree the host runs; the engine's main loop.</summary>
    internal static SceneTree Current { get; private set; }

    internal bool QuitRequested { get; private set; }

    internal int ExitCode { get; private set; }

    internal void Added(Node node) => NodeAdded?.Invoke(node);

    internal static void QueueDelete(Node node)
    {
        if (Current is null) node.Free();
        else if (!Current._deleting.Contains(node)) Current._deleting.Add(node);
    }

    internal void Process(double delta)
    {
        Resume(SignalName.ProcessFrame, []);
        MessageQueue.Flush();
        foreach (var node in Root.Walk().ToList())
            if (node.IsInsideTree && !node.Freed) Guarded(() => node._Process(delta));
        MessageQueue.Flush();
        FlushDeletes();

        foreach (var timer in _timers.ToList())
        {
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            _timers.Remove(timer);
            Guarded(timer.Fire);
        }
    }

    /// <summary>Rendering's part: the queued _Draw calls, then frame_post_draw.</summary>
    internal void Draw()
    {
        foreach (var node in Root.Walk().ToList())
            if (node is CanvasItem item) Guarded(item.DrawIfQueued);
        RenderingServer.Singleton.Resume(RenderingServer.SignalName.FramePostDraw, []);
    }

    /// <summary>Takes the root's children out of the tree, as the engine does when it shuts down.</summary>
    internal void Finish()
    {
        FlushDeletes();
        foreach (var child in Root.Children.ToList()) Root.RemoveChild(child);
        MessageQueue.Flush();
    }

    /// <summary>
    /// Runs a callback into game code the way the engine does: an exception is printed as an error
    /// and the frame goes on.
    /// </summary>
    internal static void Guarded(Action callback)
    {
        try
        {
            callback();
        }
        catch (Exception exception)
        {
            GD.PrintErr($"ERROR: {exception}");
        }
    }

    private void FlushDeletes()
    {
        var deleting = _deleting.ToList();
        _deleting.Clear();
        foreach (var node in deleting) node.Free();
    }
}

public partial class SceneTreeTimer : RefCounted
{
    internal SceneTreeTimer(double timeSec) => TimeLeft = timeSec;

    public event Action Timeout;

    internal double TimeLeft { get; set; }

    internal void Fire()
    {
        Timeout?.Invoke();
        Resume("timeout", []);
    }
}
