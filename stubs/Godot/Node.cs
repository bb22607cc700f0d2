/*
 * A stand-in for the Godot engine API (GodotSharp): the node tree. Adding a node under one that is
 * in the scene tree enters it at once (_EnterTree, the tree's NodeAdded, then _Ready, children
 * before parents, once per node), as the engine does; removing it runs _ExitTree, children first.
 */
using System.Text.RegularExpressions;

namespace Godot;

public partial class Node : GodotObject
{
    public const long NotificationWMCloseRequest = 1006;
    public const long NotificationApplicationFocusIn = 2016;

    private static long _lastId;
    private readonly List<Node> _children = [];
    private Node _parent;
    private SceneTree _tree;
    private bool _ready;
    private StringName _name;

    public enum InternalMode : long
    {
        Disabled = 0,
    }

    public StringName Name
    {
        get => _name ?? GetType().Name;
        set => _name = value;
    }

    public virtual void _EnterTree()
    {
    }

    public virtual void _ExitTree()
    {
    }

    public virtual void _Ready()
    {
    }

    public virtual void _Process(double delta)
    {
    }

    public virtual void _UnhandledKeyInput(InputEvent @event)
    {
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (node._parent is not null)
        {
            GD.PrintErr($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }

        // Unnamed nodes get the engine's generated names, which no search by a plain name matches.
        node._name ??= $"@{node.GetType().Name}@{Interlocked.Increment(ref _lastId)}";
        node._parent = this;
        _children.Add(node);
        if (_tree is not null)
        {
            node.EnterTree(_tree);
            node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (node._parent != this) return;
        if (node._tree is not null) node.ExitTree();
        _children.Remove(node);
        node._parent = null;
    }

    /// <summary>Frees the node at the end of the frame.</summary>
    public void QueueFree() => SceneTree.QueueDelete(this);

    /// <summary>The first descendant whose name matches the pattern (* and ? wildcards).</summary>
    public Node FindChild(string pattern, bool recursive = true, bool owned = true)
    {
        // Nodes made in code have no owner, so an owned search finds none of them.
        if (owned) return null;
        var match = new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        foreach (var child in _children)
            if (match.IsMatch(child.Name)) return child;
        if (!recursive) return null;
        foreach (var child in _children)
            if (child.FindChild(pattern, true, owned) is { } found) return found;
        return null;
    }

    public Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);

    public Node GetParent() => _parent;

    public SceneTree GetTree() => _tree;

    public Viewport GetViewport()
    {
        for (var node = this; node is not null; node = node._parent)
            if (node is Viewport viewport) return viewport;
        return null;
    }

    public Window GetWindow()
    {
        for (var node = this; node is not null; node = node._parent)
            if (node is Window window) return window;
        return null;
    }

    // Nodes made in code join no group.
    public bool IsInGroup(StringName group) => false;

    internal bool IsInsideTree => _tree is not null;

    internal IReadOnlyList<Node> Children => _children;

    /// <summary>This node and every descendant, parents before children.</summary>
    internal IEnumerable<Node> Walk()
    {
        yield return this;
        foreach (var child in _children)
            foreach (var node in child.Walk())
                yield return node;
    }

    /// <summary>Sends a notification to this node and all below it, as the engine propagates one.</summary>
    internal void Propagate(long what)
    {
        foreach (var node in Walk().ToList()) node._Notification((int)what);
    }

    internal void EnterTree(SceneTree tree)
    {
        _tree = tree;
        _Notification(10); // NOTIFICATION_ENTER_TREE
        _EnterTree();
        Entered();
        tree.Added(this);
        foreach (var child in _children.ToList())
            if (child._parent == this && child._tree is null) child.EnterTree(tree);
    }

    /// <summary>Hook for the classes that react to entering the tree (theme, redraw).</summary>
    internal virtual void Entered()
    {
    }

    internal void PropagateReady()
    {
        foreach (var child in _children.ToList())
            if (child._tree is not null) child.PropagateReady();
        if (_ready || _tree is null) return;
        _ready = true;
        _Notification(13); // NOTIFICATION_READY
        _Ready();
    }

    internal void ExitTree()
    {
        foreach (var child in Enumerable.Reverse(_children.ToList()))
            if (child._tree is not null) child.ExitTree();
        _Notification(11); // NOTIFICATION_EXIT_TREE
        _ExitTree();
        _tree = null;
    }

    internal void Free()
    {
        if (Freed) return;
        _parent?.RemoveChild(this);
        foreach (var child in _children.ToList()) child.Free();
        Freed = true;
    }
}
