/*
 * Stand-in for the Godot engine's object and node classes (GodotSharp's GodotObject, Node,
 * CanvasItem, Node2D, Control, Timer). The real ones call into the native engine, which does not
 * run here; these keep the tree, signals and meta in plain C#.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class GodotObject
{
    private static ulong _nextId = 1;
    private readonly ulong _id = _nextId++;
    private bool _freed;
    private readonly Dictionary<string, List<Callable>> _connections = new();
    private readonly Dictionary<string, Variant> _meta = new();

    public ulong GetInstanceId() => _id;

    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;

    public virtual void Free() => _freed = true;

    public void Connect(StringName signal, Callable callable)
    {
        // The same callable connected twice is stored twice here and runs twice per emit, whereas
        // Godot rejects a duplicate connection with an error.
        if (!_connections.TryGetValue(signal.ToString(), out var callables))
            _connections[signal.ToString()] = callables = new();
        callables.Add(callable);
    }

    public void EmitSignal(StringName signal, params Variant[] args)
    {
        if (_connections.TryGetValue(signal.ToString(), out var callables))
            foreach (var callable in callables.ToArray()) callable.Call(args);
    }

    /// <summary>Calls the method whose snake_case name is given: "add_child" is AddChild.</summary>
    public Variant Call(StringName method, params Variant[] args)
    {
        string name = string.Concat(method.ToString().Split('_').Select(part => char.ToUpper(part[0]) + part[1..]));
        var info = GetType().GetMethod(name);
        var parameters = info.GetParameters();
        return new Variant(info.Invoke(this, args.Select((arg, i) => arg.To(parameters[i].ParameterType)).ToArray()));
    }

    public void CallDeferred(StringName method, params Variant[] args) => SceneTree.Current.Defer(() => Call(method, args));

    public bool HasMeta(StringName name) => _meta.ContainsKey(name.ToString());
    public Variant GetMeta(StringName name) => _meta[name.ToString()];
    public void SetMeta(StringName name, Variant value) => _meta[name.ToString()] = value;
}

public class Node : GodotObject
{
    public class MethodName { public static readonly StringName AddChild = "add_child"; }
    public class SignalName { public static readonly StringName Ready = "ready"; }

    private readonly List<Node> _children = new();
    private Node _parent;
    private SceneTree _tree;
    private bool _ready;

    public StringName Name { get; set; } = "";

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }

    /// <summary>
    /// There is no check here for a node that already has a parent; Godot refuses to add such a
    /// node and reports an error.
    /// </summary>
    public void AddChild(Node node)
    {
        node._parent = this;
        _children.Add(node);
        if (_tree == null) return;
        node.Enter(_tree);
        node.BecomeReady();
    }

    public void RemoveChild(Node node)
    {
        _children.Remove(node);
        node._parent = null;
        node.Exit();
    }

    public override void Free()
    {
        _parent?.RemoveChild(this);
        foreach (var child in _children.ToArray()) child.Free();
        base.Free();
    }

    /// <summary>Enters top-down, the tree raising NodeAdded for each node as it enters.</summary>
    internal void Enter(SceneTree tree)
    {
        _tree = tree;
        tree.RaiseNodeAdded(this);
        foreach (var child in _children.ToArray()) child.Enter(tree);
    }

    /// <summary>Children first; _Ready and the ready signal once in a node's life.</summary>
    internal void BecomeReady()
    {
        foreach (var child in _children.ToArray()) child.BecomeReady();
        if (_ready) return;
        _ready = true;
        _Ready();
        EmitSignal(SignalName.Ready);
    }

    private void Exit()
    {
        _tree = null;
        foreach (var child in _children) child.Exit();
    }

    /// <summary>This node and every node below it, top-down.</summary>
    internal IEnumerable<Node> Subtree() => _children.ToArray().SelectMany(child => child.Subtree()).Prepend(this);

    public Node[] GetChildren() => _children.ToArray();

    /// <summary>Follows a relative path of names, "." and "..".</summary>
    public Node GetNodeOrNull(NodePath path)
    {
        Node node = this;
        foreach (string part in path.ToString().Split('/', StringSplitOptions.RemoveEmptyEntries))
            node = part == "." ? node : part == ".." ? node?._parent : node?._children.Find(child => child.Name.ToString() == part);
        return node;
    }

    public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;
    public Node GetNode(NodePath path) => GetNodeOrNull(path);
    public bool HasNode(NodePath path) => GetNodeOrNull(path) != null;
    public T GetParentOrNull<T>() where T : class => _parent as T;
    public bool IsInsideTree() => _tree != null;
    public SceneTree GetTree() => _tree;
    public Window GetWindow() => _tree?.Root;
}

public class CanvasItem : Node
{
    public new class SignalName : Node.SignalName { public static readonly StringName VisibilityChanged = "visibility_changed"; }

    private bool _visible = true;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            EmitSignal(SignalName.VisibilityChanged);
        }
    }

    public int ZIndex { get; set; }

    protected virtual Vector2 GlobalOrigin => Vector2.Zero;

    public Vector2 GetGlobalMousePosition() => GetWindow().GetMousePosition();
    public Vector2 GetLocalMousePosition() => GetGlobalMousePosition() - GlobalOrigin;
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = new(1, 1);
}

public class Control : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    /// <summary>
    /// Anchors are plain values in this stub; Godot uses them to place and size the control within
    /// its parent.
    /// </summary>
    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }

    public Vector2 GlobalPosition => (GetParentOrNull<Control>()?.GlobalPosition ?? Vector2.Zero) + Position;
    protected override Vector2 GlobalOrigin => GlobalPosition;

    public Rect2 GetGlobalRect() => new(GlobalPosition, Size);
}

/// <summary>
/// This Timer has no wait time and no start and never emits timeout by itself, unlike Godot's,
/// which counts down while processing.
/// </summary>
public class Timer : Node
{
    public new class SignalName : Node.SignalName { public static readonly StringName Timeout = "timeout"; }
}
