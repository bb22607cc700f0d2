/*
 * A stand-in for the Godot engine API (GodotSharp): the object base with signals, awaiting a
 * signal, and deferred calls. Signals are the classes' C# events; EmitSignal raises them, and
 * ToSignal resumes its awaiter the next time the signal is emitted.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

public class GodotObject : IDisposable
{
    private readonly Dictionary<string, List<Action<Variant[]>>> _waiting = new(StringComparer.Ordinal);

    /// <summary>Set once the object is freed; IsInstanceValid reads it.</summary>
    internal bool Freed { get; set; }

    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance.Freed;

    public virtual void _Notification(int what)
    {
    }

    /// <summary>Raises the signal's event, then resumes whatever awaits it.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        RaiseSignal(signal, args);
        Resume(signal, args);
        return Error.Ok;
    }

    /// <summary>Awaits the next emission of the source's signal.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    /// <summary>Calls the named method (snake_case, as the engine names it) once the frame's processing is done.</summary>
    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        var name = string.Concat(((string)method).Split('_').Select(part => part.Length == 0 ? part : char.ToUpperInvariant(part[0]) + part[1..]));
        var target = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(candidate => candidate.Name == name && candidate.GetParameters().Length == args.Length);
        if (target is null)
        {
            GD.PrintErr($"CallDeferred: {GetType().Name} has no method {method}.");
            return default;
        }

        MessageQueue.Post(() =>
        {
            if (IsInstanceValid(this)) target.Invoke(this, [.. args.Select(arg => arg.Obj)]);
        });
        return default;
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    /// <summary>Raises the C# event behind a signal this class declares.</summary>
    internal virtual void RaiseSignal(string signal, Variant[] args)
    {
    }

    /// <summary>Resumes the awaiters of a signal; each awaits one emission.</summary>
    internal void Resume(string signal, Variant[] args)
    {
        if (!_waiting.Remove(signal, out var waiting)) return;
        foreach (var resume in waiting) resume(args);
    }

    internal void Await(string signal, Action<Variant[]> resume)
    {
        if (!_waiting.TryGetValue(signal, out var waiting)) _waiting[signal] = waiting = [];
        waiting.Add(resume);
    }
}

public class RefCounted : GodotObject
{
}

public class Resource : RefCounted
{
}

/// <summary>What <c>await ToSignal(...)</c> waits on.</summary>
public sealed class SignalAwaiter : INotifyCompletion
{
    private Variant[] _result;

    internal SignalAwaiter(GodotObject source, StringName signal) =>
        source.Await(signal, args =>
        {
            _result = args;
            IsCompleted = true;
            var continuation = _continuation;
            _continuation = null;
            continuation?.Invoke();
        });

    private Action _continuation;

    public bool IsCompleted { get; private set; }

    public SignalAwaiter GetAwaiter() => this;

    public Variant[] GetResult() => _result;

    public void OnCompleted(Action continuation)
    {
        if (IsCompleted) continuation();
        else _continuation = continuation;
    }
}

/// <summary>The engine's queue of deferred calls, flushed by the scene tree during each frame.</summary>
internal static class MessageQueue
{
    private static readonly Queue<Action> Calls = new();

    internal static void Post(Action call)
    {
        lock (Calls) Calls.Enqueue(call);
    }

    internal static void Flush()
    {
        while (true)
        {
            Action call;
            lock (Calls)
                if (!Calls.TryDequeue(out call)) return;
            SceneTree.Guarded(call);
        }
    }
}
